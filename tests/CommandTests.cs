/*
 * Exercises the parking-area input commands for vehicle filter, facing and building link. It also
 * checks the error message each command gives for a bad target. Each test builds a fresh World,
 * places areas and vehicles, sends commands through World.Schedule and advances time with
 * Game.Update. It then checks where vehicles stand, which way they face and their maintenance
 * multiplier. A scheduled command comes back from Schedule, and a null ErrorMessage means it was
 * accepted.
 */
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.RocketTransporters;
using Mafi.Core.Vehicles.Trucks;
using Xunit;

namespace TruckParking.Tests {
	public class CommandTests {
		/// <summary>
		/// An entity that implements IEntityAssignedWithVehicles but has no vehicles assigned, so
		/// linking an area to it has to be refused.
		/// </summary>
		private sealed class Convoy : Entity, IEntityAssignedWithVehicles {
			public Convoy(EntityId id) : base(id) {
			}
		}

		[Fact]
		public void FilterAllowsForbidsAndClearsPrototypesAndReportsBadTargets() {
			using var world = new World();
			// A second truck prototype with the same 5 x 3 size as TestTruck, so it fits a Medium
			// slot and differs from TestTruck only in id.
			var otherTruckProto = world.Game.ProtosDb.Add(new TruckProto(new Proto.ID("OtherTruck"), Proto.Str.Empty, new RelTile2f(5, 3)));
			ParkingAreaEntity near = world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 20, 20);
			world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 40, 20);
			Truck truck = world.AddTruck(20.5, 30.5);
			// The truck starts 10 tiles from the near area at (20, 20) and 20 tiles from the far
			// one at (40, 20). After 150 ticks it stands at the near area's centre.
			world.Game.Update(150);
			Assert.Equal(new Tile2f(20, 20), truck.Position2f);

			// Allowing only OtherTruck gives the near area a filter that leaves TestTruck out, so
			// the next updates move the parked truck to the far area.
			Assert.Null(world.Schedule(new SetParkingTruckFilterCmd(near, otherTruckProto, true)).ErrorMessage);
			world.Game.Update(150);
			Assert.Equal(new Tile2f(40, 20), truck.Position2f);

			// Forbidding an id that no prototype in ProtosDb carries is expected to succeed with
			// no message.
			Assert.Null(world.Schedule(new SetParkingTruckFilterCmd(near.Id, new Proto.ID("GoneTruck"), false)).ErrorMessage);
			// An unknown area id is reported with the id written into the message.
			Assert.Equal("Parking area #999 was not found.",
				world.Schedule(new SetParkingTruckFilterCmd(new EntityId(999), World.TruckProto.Id, true)).ErrorMessage);
			var rock = world.Game.ProtosDb.Add(new ProductProto(new Proto.ID("TestRock"), Proto.Str.Empty));
			// A product prototype is refused by its id text because it is not a vehicle.
			Assert.Equal("'TestRock' is not a vehicle that can park.", world.Schedule(new SetParkingTruckFilterCmd(near.Id, rock.Id, true)).ErrorMessage);
			var transporter = world.Game.ProtosDb.Add(new DrivingEntityProto(new Proto.ID("TestTransporter"), Proto.Str.Empty, typeof(RocketTransporter), new RelTile2f(5, 3)));
			// A rocket transporter prototype is refused too. None of the refused commands changes
			// the filter, which still holds only OtherTruck.
			Assert.NotNull(world.Schedule(new SetParkingTruckFilterCmd(near, transporter, true)).ErrorMessage);
			Assert.Equal(new[] { otherTruckProto.Id }, near.AllowedVehiclePrototypeIds);

			// Forbidding the one allowed prototype empties the filter, and the area counts as
			// having no explicit filter at all rather than one that forbids every vehicle.
			Assert.Null(world.Schedule(new SetParkingTruckFilterCmd(near, otherTruckProto, false)).ErrorMessage);
			Assert.False(near.HasExplicitVehicleFilter);
			world.Schedule(new SetParkingTruckFilterCmd(near, otherTruckProto, true));
			// Clearing removes a filter that is present in a single command.
			Assert.Null(world.Schedule(new ClearParkingVehicleFilterCmd(near)).ErrorMessage);
			Assert.False(near.HasExplicitVehicleFilter);
			Assert.NotNull(world.Schedule(new ClearParkingVehicleFilterCmd(new EntityId(999))).ErrorMessage);
		}

		[Fact]
		public void FacingCommandsTurnTheParkedVehicles() {
			using var world = new World();
			// The area is placed with one quarter turn, so the expected facings are 270 and 90
			// degrees.
			ParkingAreaEntity area = world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 20, 20, quarterTurns: 1);
			Truck truck = world.AddTruck(20.5, 30.5);
			world.Game.Update(150);
			Assert.Equal(new Tile2f(20, 20), truck.Position2f);

			Assert.Null(world.Schedule(new SetParkingVehicleDirectionCmd(area, ParkingVehicleDirection.Arrow)).ErrorMessage);
			// There is no Game.Update between the command and this check, so the command turns the
			// already parked truck at once.
			Assert.Equal(270.Degrees(), truck.Direction);
			world.Schedule(new SetParkingVehicleDirectionCmd(area, ParkingVehicleDirection.Reverse));
			// Reverse faces the truck opposite to Arrow, 90 degrees instead of 270, and leaves its
			// position unchanged.
			Assert.Equal(90.Degrees(), truck.Direction);
			Assert.Equal(new Tile2f(20, 20), truck.Position2f);

			// The rotation command maps true to Arrow and false to Off.
			world.Schedule(new SetParkingVehicleRotationCmd(area, true));
			Assert.Equal(ParkingVehicleDirection.Arrow, area.VehicleDirection);
			Assert.Equal(270.Degrees(), truck.Direction);
			world.Schedule(new SetParkingVehicleRotationCmd(area, false));
			Assert.Equal(ParkingVehicleDirection.Off, area.VehicleDirection);
			Assert.NotNull(world.Schedule(new SetParkingVehicleDirectionCmd(new EntityId(999), ParkingVehicleDirection.Arrow)).ErrorMessage);
		}

		[Fact]
		public void LinkedAreaTakesOnlyItsBuildingsVehiclesAndCancelsTheirTripsBack() {
			using var world = new World();
			ParkingAreaEntity area = world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 20, 20);
			Mine mine = world.AddMine(40, 40);
			Truck mineTruck = world.AddTruck(20.5, 30.5);
			mineTruck.AssignTo(mine);
			// The mine's truck gets a zone mask other than the default, yet the test expects it to
			// park in the linked area.
			mineTruck.ZoneMask = 2UL;
			Truck freeTruck = world.AddTruck(24.5, 30.5);

			// Once activated for the area, the picker links the area to the next entity picked.
			// PickEntity returns true when the pick is taken.
			var picker = world.Game.Resolver.Resolve<ParkingBuildingPickerInputController>();
			picker.ActivateFor(area);
			Assert.True(world.Game.InputControllers.PickEntity(mine));
			Assert.Equal(mine.Id, area.AssignedBuildingId);
			world.Game.Update(150);
			Assert.Equal(new Tile2f(20, 20), mineTruck.Position2f);
			// The unassigned truck stays where it was because the area takes only the linked
			// mine's vehicles.
			Assert.Equal(new Tile2f(24.5, 30.5), freeTruck.Position2f);

			// A plain trip back to the mine (isTrueJob false) for a truck already parked in the
			// linked area is gone after one tick.
			world.SendTo(mineTruck, mine);
			world.Game.Update(1);
			Assert.False(mineTruck.HasJobs);

			// A mine that was added and then destroyed gives an id that no longer leads to a
			// building.
			Mine destroyed = world.AddMine(50, 50);
			world.Game.Entities.Destroy(destroyed);
			Assert.Equal("Parking area #999 was not found.", world.Schedule(new SetParkingBuildingAssignmentCmd(new EntityId(999), mine.Id)).ErrorMessage);
			Assert.Equal("Building #999 was not found.", world.Schedule(new SetParkingBuildingAssignmentCmd(area.Id, new EntityId(999))).ErrorMessage);
			Assert.NotNull(world.Schedule(new SetParkingBuildingAssignmentCmd(area.Id, destroyed.Id)).ErrorMessage);
			Convoy convoy = world.Game.Entities.Add(new Convoy(world.Game.Entities.NextId()));
			Assert.Equal($"Building {convoy.Id} has no vehicles of its own.", world.Schedule(new SetParkingBuildingAssignmentCmd(area, convoy)).ErrorMessage);
			// Linking an area to itself is refused. After all of these refusals the link to the
			// mine still holds.
			Assert.NotNull(world.Schedule(new SetParkingBuildingAssignmentCmd(area.Id, area.Id)).ErrorMessage);
			Assert.Equal(mine.Id, area.AssignedBuildingId);

			Assert.Null(world.Schedule(new ClearParkingBuildingAssignmentCmd(area)).ErrorMessage);
			Assert.Null(area.AssignedBuildingId);
			Assert.NotNull(world.Schedule(new ClearParkingBuildingAssignmentCmd(new EntityId(999))).ErrorMessage);
			// Once the link is cleared, the mine truck's multiplier is back at 100%, so it no
			// longer counts as parked.
			Assert.Equal(Percent.Hundred, mineTruck.Maintenance.DynamicExtraMultiplier);
			world.SendTo(mineTruck, mine);
			world.Game.Update(150);
			// Without the link the single slot is open to any truck, and the free truck takes it
			// while the mine truck drives to the mine.
			Assert.Equal(new Tile2f(20, 20), freeTruck.Position2f);
		}

		[Fact]
		public void FuelStationTrucksParkUnderTheStationRuleAndTheirTripsBackAreCancelled() {
			using var world = new World();
			// A two-slot Medium area at (20, 20) has slots at x 18 and 22.
			world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 2, 20, 20);
			var diesel = new ProductProto(new Proto.ID("TestDiesel"), Proto.Str.Empty);
			FuelStation station = world.Game.Entities.Add(new FuelStation(world.Game.Entities.NextId(), World.BuildingProto,
				new TileTransform(new Tile2i(40, 40)), diesel));
			station.StoredFuel = new Quantity(100);
			Truck tanker = world.AddTruck(18.5, 30.5);
			tanker.AssignTo(station);
			// The tanker carries 20 units of the station's diesel and is still expected to park.
			// The empty truck assigned to the same enabled station is expected to stay put.
			tanker.Cargo.Add(diesel, new Quantity(20));
			Truck empty = world.AddTruck(22.5, 30.5);
			empty.AssignTo(station);
			world.Game.Update(150);
			Assert.Equal(new Tile2f(18, 20), tanker.Position2f);
			Assert.Equal(new Tile2f(22.5, 30.5), empty.Position2f);

			// A plain trip back to the station is cancelled for the parked tanker within one tick.
			world.SendTo(tanker, station);
			world.Game.Update(1);
			Assert.False(tanker.HasJobs);

			// Once the station is disabled, the empty truck parks in the free slot at x 22 within
			// 120 ticks.
			station.IsEnabled = false;
			world.Game.Update(120);
			Assert.Equal(new Tile2f(22, 20), empty.Position2f);
		}
	}
}
