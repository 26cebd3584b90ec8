using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Game;
using Mafi.Core.Input;
using Mafi.Core.Mods;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Xunit;

// MultiLangLib keeps its texts in one static table, which the slot word test swaps for a while.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TruckParking.Tests {
	/// <summary>A building of the test world that has vehicles of its own.</summary>
	internal sealed class Mine : StaticEntity, IEntityAssignedWithVehicles {
		public Mine(EntityId id, TileTransform transform) : base(id, World.BuildingProto, transform) {
		}
	}

	/// <summary>The mod loaded by the game's stand-in, with helpers to set up a small world.</summary>
	internal sealed class World : IDisposable {
		public static readonly TruckProto TruckProto = new TruckProto(new Proto.ID("TestTruck"), Proto.Str.Empty, new RelTile2f(5, 3));
		public static readonly LayoutEntityProto BuildingProto =
			new LayoutEntityProto(new Proto.ID("TestBuilding"), Proto.Str.Empty, new EntityLayout(new RelTile2i(1, 1)), typeof(Mine));
		public readonly GameHost Game;

		public World(Action<GameHost> loadSave = null) {
			Game = new GameHost(new TruckParkingMod(new ModManifest("TruckParking", AppContext.BaseDirectory)), loadSave);
			Game.ProtosDb.Add(TruckProto);
		}

		public ParkingAreaEntity PlaceArea(ParkingAreaSize size, ParkingAreaStyle style, int slotCount, int x, int y, int quarterTurns = 0) {
			Game.ProtosDb.TryGetProto(new Proto.ID($"TruckParking_ParkingArea_{size}_{style}_{slotCount}"), out ParkingAreaProto proto);
			return (ParkingAreaEntity)Game.Entities.Place(proto, new TileTransform(new Tile2i(x, y), quarterTurns));
		}

		public Truck AddTruck(double x, double y, TruckProto proto = null) =>
			Game.Vehicles.Add(new Truck(Game.Entities.NextId(), proto ?? TruckProto, new Tile2f(x, y)));

		public Mine AddMine(int x, int y) => Game.Entities.Add(new Mine(Game.Entities.NextId(), new TileTransform(new Tile2i(x, y))));

		public T Schedule<T>(T command) where T : InputCommand => Game.Resolver.Resolve<IInputScheduler>().ScheduleInputCmd(command);

		/// <summary>Sends the vehicle to the building, as work or as a plain trip back.</summary>
		public void SendTo(Vehicle vehicle, StaticEntity building, bool isTrueJob = false) {
			Game.Resolver.Resolve<NavigateToJob.Factory>().EnqueueJob(vehicle,
				new StaticEntityVehicleGoal(Game.Resolver.Resolve<IVehicleSurfaceProvider>(), building), isTrueJob, false, false, false);
		}

		public void Dispose() => Game.Dispose();
	}
}
