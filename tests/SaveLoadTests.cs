/*
 * Round-trips parking areas, a ParkingVehicleGoal and every parking command through BlobWriter and
 * BlobReader. It also copies area settings through EntityConfigData and checks what becomes of a
 * parking job loaded from a save. Saved parts are read back in the order they were written, with
 * FinishLoading after the last Deserialize. Loading into a fresh game runs in the loadSave
 * callback given to the World constructor.
 */
using System.Linq;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Serialization;
using Xunit;

namespace TruckParking.Tests {
	public class SaveLoadTests {
		[Fact]
		public void AreaFilterFacingAndLinkSurviveSaveAndLoad() {
			byte[] save;
			EntityId mineId;
			using (var world = new World()) {
				// Three areas cover a filter with Reverse facing and a link, Arrow facing alone,
				// and untouched defaults.
				ParkingAreaEntity linked = world.PlaceArea(ParkingAreaSize.Small, ParkingAreaStyle.Paved, 2, 20, 20);
				ParkingAreaEntity arrow = world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 40, 20);
				ParkingAreaEntity plain = world.PlaceArea(ParkingAreaSize.Large, ParkingAreaStyle.Transparent, 1, 20, 45);
				mineId = world.AddMine(50, 50).Id;
				world.Schedule(new SetParkingTruckFilterCmd(linked, World.TruckProto, true));
				world.Schedule(new SetParkingVehicleDirectionCmd(linked, ParkingVehicleDirection.Reverse));
				world.Schedule(new SetParkingBuildingAssignmentCmd(linked.Id, mineId));
				world.Schedule(new SetParkingVehicleDirectionCmd(arrow, ParkingVehicleDirection.Arrow));
				var writer = new BlobWriter();
				foreach (ParkingAreaEntity area in new[] { linked, arrow, plain }) {
					ParkingAreaEntity.Serialize(area, writer);
				}
				save = writer.ToArray();
			}

			ParkingAreaEntity[] loaded = null;
			// The callback reads the three areas in the order they were written.
			using var loadedWorld = new World(game => {
				var reader = new BlobReader(save, game.Resolver);
				loaded = new[] { ParkingAreaEntity.Deserialize(reader), ParkingAreaEntity.Deserialize(reader), ParkingAreaEntity.Deserialize(reader) };
				reader.FinishLoading();
			});
			Assert.Equal(new[] { World.TruckProto.Id }, loaded[0].AllowedVehiclePrototypeIds);
			Assert.Equal(ParkingVehicleDirection.Reverse, loaded[0].VehicleDirection);
			Assert.Equal(mineId, loaded[0].AssignedBuildingId);
			// The prototype comes back with the area, so the Small size is kept.
			Assert.Equal(ParkingAreaSize.Small, ((ParkingAreaProto)loaded[0].Prototype).Size);
			Assert.Equal(ParkingVehicleDirection.Arrow, loaded[1].VehicleDirection);
			Assert.Empty(loaded[1].AllowedVehiclePrototypeIds);
			Assert.Null(loaded[1].AssignedBuildingId);
			Assert.Equal(ParkingVehicleDirection.Off, loaded[2].VehicleDirection);
			Assert.Null(loaded[2].AssignedBuildingId);
		}

		[Fact]
		public void GoalAndCommandsComeBackEqual() {
			using var world = new World();
			var goal = new ParkingVehicleGoal(world.Game.Resolver.Resolve<IVehicleSurfaceProvider>(), world.Game.Entities);
			// Built only to be written and read back, with no area or vehicle behind it.
			goal.Initialize(new Tile2i(3, 4), 90.Degrees(), new EntityId(7), 2);
			var area = new EntityId(5);
			var writer = new BlobWriter();
			ParkingVehicleGoal.Serialize(goal, writer);
			SetParkingTruckFilterCmd.Serialize(new SetParkingTruckFilterCmd(area, World.TruckProto.Id, true), writer);
			ClearParkingVehicleFilterCmd.Serialize(new ClearParkingVehicleFilterCmd(area), writer);
			SetParkingVehicleDirectionCmd.Serialize(new SetParkingVehicleDirectionCmd(area, ParkingVehicleDirection.Reverse), writer);
			SetParkingVehicleRotationCmd.Serialize(new SetParkingVehicleRotationCmd(area, true), writer);
			SetParkingBuildingAssignmentCmd.Serialize(new SetParkingBuildingAssignmentCmd(area, new EntityId(9)), writer);
			ClearParkingBuildingAssignmentCmd.Serialize(new ClearParkingBuildingAssignmentCmd(area), writer);

			// All six commands follow the goal in one blob and must be read back in exactly that
			// order.
			var reader = new BlobReader(writer.ToArray(), world.Game.Resolver);
			ParkingVehicleGoal loadedGoal = ParkingVehicleGoal.Deserialize(reader);
			var filter = SetParkingTruckFilterCmd.Deserialize(reader);
			var clearFilter = ClearParkingVehicleFilterCmd.Deserialize(reader);
			var direction = SetParkingVehicleDirectionCmd.Deserialize(reader);
			var rotation = SetParkingVehicleRotationCmd.Deserialize(reader);
			var link = SetParkingBuildingAssignmentCmd.Deserialize(reader);
			var clearLink = ClearParkingBuildingAssignmentCmd.Deserialize(reader);
			reader.FinishLoading();

			// Without an equality check on the goal, the two goals are compared through their text
			// forms.
			Assert.Equal(goal.ToString(), loadedGoal.ToString());
			// A job built from the loaded goal is still recognised as a parking job.
			Assert.True(ParkingVehicleGoal.IsParkingJob(EnqueueAndGet(world, loadedGoal)));
			Assert.Equal((area, World.TruckProto.Id, true), (filter.ParkingAreaId, filter.TruckPrototypeId, filter.IsAllowed));
			Assert.Equal(area, clearFilter.ParkingAreaId);
			Assert.Equal((area, ParkingVehicleDirection.Reverse), (direction.ParkingAreaId, direction.Direction));
			Assert.Equal((area, true), (rotation.ParkingAreaId, rotation.IsEnabled));
			Assert.Equal((area, new EntityId(9)), (link.ParkingAreaId, link.BuildingId));
			Assert.Equal(area, clearLink.ParkingAreaId);
		}

		[Fact]
		public void CopyingConfigCarriesFilterFacingAndLink() {
			using var world = new World();
			ParkingAreaEntity source = world.PlaceArea(ParkingAreaSize.Small, ParkingAreaStyle.Paved, 2, 20, 20);
			ParkingAreaEntity arrow = world.PlaceArea(ParkingAreaSize.Small, ParkingAreaStyle.Paved, 2, 40, 20);
			ParkingAreaEntity target = world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 20, 45);
			Mine mine = world.AddMine(50, 50);
			// The source area gets a filter, Reverse facing and a link to the mine.
			world.Schedule(new SetParkingTruckFilterCmd(source, World.TruckProto, true));
			world.Schedule(new SetParkingVehicleDirectionCmd(source, ParkingVehicleDirection.Reverse));
			world.Schedule(new SetParkingBuildingAssignmentCmd(source, mine));
			world.Schedule(new SetParkingVehicleRotationCmd(arrow, true));

			var data = new EntityConfigData();
			source.AddToConfig(data);
			// Applying the settings to a target of another size and style takes all three of them
			// over.
			target.ApplyConfig(data);
			Assert.Equal(new[] { World.TruckProto.Id }, target.AllowedVehiclePrototypeIds);
			Assert.Equal(ParkingVehicleDirection.Reverse, target.VehicleDirection);
			Assert.Equal(mine.Id, target.AssignedBuildingId);

			data = new EntityConfigData();
			arrow.AddToConfig(data);
			// The second source has no filter or link, and applying its settings clears the
			// target's filter and link. The copy overwrites the target's settings rather than
			// merging with them.
			target.ApplyConfig(data);
			Assert.Empty(target.AllowedVehiclePrototypeIds);
			Assert.Equal(ParkingVehicleDirection.Arrow, target.VehicleDirection);
			Assert.Null(target.AssignedBuildingId);
		}

		[Fact]
		public void ParkingJobRestoredFromASaveIsCancelledAtTheFirstPollAndTheSlotHandedOutAfresh() {
			byte[] save;
			using (var world = new World()) {
				ParkingAreaEntity area = world.PlaceArea(ParkingAreaSize.Medium, ParkingAreaStyle.Transparent, 1, 20, 20);
				var goal = new ParkingVehicleGoal(world.Game.Resolver.Resolve<IVehicleSurfaceProvider>(), world.Game.Entities);
				// The saved goal points at slot 0 of the area's tile at (20, 20).
				goal.Initialize(new Tile2i(20, 20), 180.Degrees(), area.Id, 0);
				var writer = new BlobWriter();
				ParkingAreaEntity.Serialize(area, writer);
				ParkingVehicleGoal.Serialize(goal, writer);
				save = writer.ToArray();
			}

			Truck truck = null;
			using var loadedWorld = new World(game => {
				var reader = new BlobReader(save, game.Resolver);
				ParkingAreaEntity area = ParkingAreaEntity.Deserialize(reader);
				ParkingVehicleGoal goal = ParkingVehicleGoal.Deserialize(reader);
				reader.FinishLoading();
				game.Entities.Add(area);
				truck = game.Vehicles.Add(new Truck(game.Entities.NextId(), World.TruckProto, new Tile2f(20.5, 60.5)));
				// The loaded job is handed to a new truck 40 tiles from the area.
				game.Resolver.Resolve<NavigateToJob.Factory>().EnqueueJob(truck, goal, false, false, false, false);
			});
			loadedWorld.Game.Update(29);
			Assert.True(truck.HasJobs);
			loadedWorld.Game.Update(1);
			// The job survives 29 ticks and is cancelled at the first poll at tick 30.
			Assert.False(truck.HasJobs);
			loadedWorld.Game.Update(60);
			// The slot is handed out again by tick 90, and the truck stands in it at (20, 20) by
			// tick 150.
			Assert.True(truck.HasJobs);
			loadedWorld.Game.Update(60);
			Assert.Equal(new Tile2f(20, 20), truck.Position2f);
		}

		/// <summary>
		/// Gives the goal to a new truck at (1.5, 1.5) and returns that truck's current job as a
		/// NavigateToJob.
		/// </summary>
		private static NavigateToJob EnqueueAndGet(World world, ParkingVehicleGoal goal) {
			Truck truck = world.AddTruck(1.5, 1.5);
			world.Game.Resolver.Resolve<NavigateToJob.Factory>().EnqueueJob(truck, goal, false, false, false, false);
			return (NavigateToJob)truck.CurrentJob.Value;
		}
	}
}
