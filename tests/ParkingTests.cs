/*
 * Checks when an idle vehicle is sent to park, which slot it gets and what parking does to its
 * maintenance. The tests cover readiness over several polls, slots that are blocked by a building,
 * off limits or in another zone, and vehicles that do not fit. They also cover the cap on vehicles
 * sent per poll, vehicles that never park, and the events that take a parked vehicle out of its
 * slot.
 */
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.SpaceProgram;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles.RocketTransporters;
using Mafi.Core.Vehicles.Trucks;
using Xunit;

namespace TruckParking.Tests {
	public class ParkingTests {
		[Fact]
		public void ReadyTruckParksInTheNearestSlotAfterThreePollsSnappedToItsCentre() {
			using var world = new World();
			world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 3, 20, 20);
			Truck truck = world.AddTruck(27.5, 30.5);
			// The truck must be seen ready at three polls 30 ticks apart, so it has no job after
			// 89 ticks and gets one at tick 90.
			world.Game.Update(89);
			Assert.False(truck.HasJobs);
			world.Game.Update(1);
			Assert.True(truck.HasJobs);
			world.Game.Update(30);
			// Of the slots at x 16, 20 and 24, the one at 24 is nearest to x 27.5. The truck is
			// snapped to the slot's centre (24, 20) rather than keeping its half-tile position.
			Assert.Equal(new Tile2f(24, 20), truck.Position2f);
			// Parked on plain terrain, the multiplier drops from its native 100% by five points to
			// 95%.
			Assert.Equal(95.Percent(), truck.Maintenance.DynamicExtraMultiplier);
		}

		[Fact]
		public void SlotsMustBeFreeOnTerrainAndInASharedZoneAndVehiclesMustFit() {
			using var world = new World();
			// Slot tiles at x 16, 20 and 24: the first gets a building, the second goes off limits.
			world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 3, 20, 20);
			world.AddMine(16, 20);
			world.Game.Terrain.SetOffLimits(new Tile2i(20, 20), true);
			world.Game.LogisticsZones.AddZone(2UL, new Tile2i(40, 0), new Tile2i(63, 63));
			world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 50, 20);
			Truck truck = world.AddTruck(16.5, 30.5);
			// A truck 9 tiles long does not fit a Medium slot, which is only 8 tiles deep, so it
			// never gets a job.
			Truck tooLong = world.AddTruck(16.5, 40.5, new TruckProto(new Proto.ID("LongTruck"), Proto.Str.Empty, new RelTile2f(9, 3)));
			// This truck stands by the area at (50, 20), which lies in zone 2, but its default
			// zone mask does not share that zone.
			Truck otherZone = world.AddTruck(50.5, 30.5);
			world.Game.Update(150);
			Assert.Equal(new Tile2f(24, 20), truck.Position2f);
			Assert.False(tooLong.HasJobs);
			Assert.Equal(new Tile2f(16.5, 40.5), tooLong.Position2f);
			Assert.Equal(new Tile2f(50.5, 30.5), otherZone.Position2f);

			// Mask 3 includes zone 2, so the area is shared and the truck parks there within four
			// polls.
			otherZone.ZoneMask = 3UL;
			world.Game.Update(120);
			Assert.Equal(new Tile2f(50, 20), otherZone.Position2f);
		}

		[Fact]
		public void AtMostFourVehiclesAreSentAPoll() {
			using var world = new World();
			// Six trucks and six free slots: the test expects only four jobs at the first sending
			// poll and all six trucks parked 90 ticks later.
			world.PlaceArea(ParkingAreaSize.Small, ParkingAreaStyle.Transparent, 6, 30, 20);
			var trucks = new Truck[6];
			for (int i = 0; i < trucks.Length; i++) {
				trucks[i] = world.AddTruck(22.5 + 3 * i, 40.5);
			}
			world.Game.Update(90);
			Assert.Equal(4, System.Array.FindAll(trucks, t => t.HasJobs).Length);
			world.Game.Update(90);
			Assert.All(trucks, t => Assert.Equal(95.Percent(), t.Maintenance.DynamicExtraMultiplier));
		}

		[Fact]
		public void SlotThatCouldNotBeReachedIsSkippedForThatVehicle() {
			using var world = new World();
			// Slot tiles at x 18 and 22; the truck stands nearest the first.
			world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 2, 20, 20);
			Truck truck = world.AddTruck(18.5, 30.5);
			world.Game.Update(90);
			// Putting the truck's chosen slot off limits after its job was given cancels that job
			// by the next poll.
			world.Game.Terrain.SetOffLimits(new Tile2i(18, 20), true);
			world.Game.Update(30);
			Assert.False(truck.HasJobs);
			world.Game.Terrain.SetOffLimits(new Tile2i(18, 20), false);
			world.Game.Update(120);
			// Even with the tile allowed again, the truck goes to the slot at x 22, so the slot it
			// could not reach stays skipped for that truck.
			Assert.Equal(new Tile2f(22, 20), truck.Position2f);
		}

		[Fact]
		public void AirVehiclesAndBoundRocketTransportersNeverPark() {
			using var world = new World();
			world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 3, 20, 20);
			// An airship built as a TruckProto is expected to stay where it was.
			Truck airship = world.AddTruck(16.5, 30.5, new TruckProto(new Proto.ID("TestAirship"), Proto.Str.Empty, new RelTile2f(5, 3)));
			var transporterProto = new DrivingEntityProto(new Proto.ID("TestTransporter"), Proto.Str.Empty, typeof(RocketTransporter), new RelTile2f(5, 3));
			RocketTransporter bound = world.Game.Vehicles.Add(new RocketTransporter(world.Game.Entities.NextId(), transporterProto, new Tile2f(20.5, 30.5)));
			// A transporter with an owning depot stays put, while the one without a depot parks in
			// the nearest slot.
			bound.OwningDepot = new RocketDepot(world.Game.Entities.NextId(), World.BuildingProto, new TileTransform(new Tile2i(5, 5)));
			RocketTransporter free = world.Game.Vehicles.Add(new RocketTransporter(world.Game.Entities.NextId(), transporterProto, new Tile2f(24.5, 30.5)));
			world.Game.Update(150);
			Assert.Equal(new Tile2f(16.5, 30.5), airship.Position2f);
			Assert.Equal(new Tile2f(20.5, 30.5), bound.Position2f);
			Assert.Equal(new Tile2f(24, 20), free.Position2f);
		}

		[Fact]
		public void ParkedMaintenanceIsNativeLessFivePercentOrHalfWhenPavedAndNativeComesBackOnDispose() {
			// The World is not put in a using block so that the test can dispose it and then read
			// the restored multipliers.
			var world = new World();
			var gravel = new TerrainTileSurfaceProto(new Proto.ID("TestGravel"), Proto.Str.Empty, 3.Percent());
			for (int x = 16; x < 24; x++) {
				for (int y = 16; y < 24; y++) {
					world.Game.Terrain.SetSurface(new Tile2i(x, y), gravel);
				}
			}
			world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 20, 20);
			world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Paved, 1, 40, 20);
			Truck onGravel = world.AddTruck(20.5, 30.5);
			Truck onPaved = world.AddTruck(40.5, 30.5);
			world.Game.Update(150);
			// Gravel gives a native 3%. Taking five points off that would go below zero, so the
			// parked truck ends at zero. A paved area halves the native 100% to 50%.
			Assert.Equal(Percent.Zero, onGravel.Maintenance.DynamicExtraMultiplier);
			Assert.Equal(50.Percent(), onPaved.Maintenance.DynamicExtraMultiplier);
			world.Dispose();
			// Disposing the game puts each truck's native multiplier back: 3% on gravel and 100%
			// elsewhere.
			Assert.Equal(3.Percent(), onGravel.Maintenance.DynamicExtraMultiplier);
			Assert.Equal(Percent.Hundred, onPaved.Maintenance.DynamicExtraMultiplier);
		}

		[Fact]
		public void ParkedVehicleLosesItsSlotOnCargoWorkOrWhenItsAreaIsDisabledOrDestroyed() {
			using var world = new World();
			ParkingAreaEntity area = world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 20, 20);
			Truck truck = world.AddTruck(20.5, 30.5);
			world.Game.Update(150);
			Assert.Equal(95.Percent(), truck.Maintenance.DynamicExtraMultiplier);

			truck.Cargo.Add(new ProductProto(new Proto.ID("TestRock"), Proto.Str.Empty), new Quantity(5));
			world.Game.Update(1);
			// Cargo on board takes the truck out of its slot within one tick. After the cargo is
			// cleared, it parks again within 120 ticks.
			Assert.Equal(Percent.Hundred, truck.Maintenance.DynamicExtraMultiplier);
			truck.Cargo.Clear();
			world.Game.Update(120);
			Assert.Equal(95.Percent(), truck.Maintenance.DynamicExtraMultiplier);

			// A true job to a mine 40 tiles away also ends the parking. The truck comes back to
			// the slot once that job is over.
			world.SendTo(truck, world.AddMine(20, 60), isTrueJob: true);
			world.Game.Update(30);
			Assert.Equal(Percent.Hundred, truck.Maintenance.DynamicExtraMultiplier);
			Assert.True(truck.HasTrueJob);
			world.Game.Update(150);
			Assert.Equal(new Tile2f(20, 20), truck.Position2f);

			// Disabling the area releases the truck, and enabling it lets the truck park again.
			area.IsEnabled = false;
			world.Game.Update(30);
			Assert.Equal(Percent.Hundred, truck.Maintenance.DynamicExtraMultiplier);
			area.IsEnabled = true;
			world.Game.Update(120);
			Assert.Equal(95.Percent(), truck.Maintenance.DynamicExtraMultiplier);

			world.Game.Entities.Destroy(area);
			world.Game.Update(30);
			Assert.Equal(Percent.Hundred, truck.Maintenance.DynamicExtraMultiplier);
		}
	}
}
