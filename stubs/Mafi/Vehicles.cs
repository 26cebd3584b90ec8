// Stand-in for the game (stubs/): vehicles, their jobs and a plain navigation that drives a vehicle
// a tile an update to the tiles its goal names. Not the game's code or path finder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi.Collections;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.PathFinding;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.SpaceProgram;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Localization;
using Mafi.Serialization;

namespace Mafi.Core.Entities.Dynamic {
	public class DrivingEntityProto : EntityProto {
		public DrivingEntityProto(ID id, Str strings, Type entityType, RelTile2f size, bool isAmphibious = false)
			: base(id, strings, entityType) {
			Size = size;
			IsAmphibious = isAmphibious;
		}

		/// <summary>The footprint: X along the vehicle's facing, Y across it.</summary>
		public RelTile2f Size { get; }
		public bool IsAmphibious { get; }
	}

	public abstract class PathFindingEntity : Entity, IPathFindingVehicle {
		protected PathFindingEntity(EntityId id, Tile2f position) : base(id) {
			Position2f = position;
		}

		public Tile2f Position2f { get; private set; }
		public AngleDegrees1f Direction { get; internal set; }
		public Tile2i GroundPositionTile2i => new Tile2i((int)Math.Floor(Position2f.X), (int)Math.Floor(Position2f.Y));
		public bool IsDriving { get; internal set; }
		public bool NavigatedSuccessfully { get; internal set; }

		/// <summary>Drives at most the given distance towards the target; true once it stands there.</summary>
		internal bool DriveTowards(Tile2f target, double maxDistance) {
			double distance = Math.Sqrt(Position2f.DistanceSqrTo(target).Value);
			IsDriving = distance > maxDistance;
			Position2f = IsDriving
				? Position2f + new RelTile2f((target.X - Position2f.X) * maxDistance / distance, (target.Y - Position2f.Y) * maxDistance / distance)
				: target;
			return !IsDriving;
		}

		private void TeleportTo(Tile2f position, AngleDegrees1f? direction) {
			Position2f = position;
			if (direction.HasValue) {
				Direction = direction.Value;
			}
		}
	}

	public abstract class Vehicle : PathFindingEntity {
		private readonly List<VehicleJob> m_jobs = new List<VehicleJob>();

		protected Vehicle(EntityId id, DrivingEntityProto prototype, Tile2f position) : base(id, position) {
			Prototype = prototype;
		}

		public DrivingEntityProto Prototype { get; }
		public bool IsSpawned { get; set; } = true;
		public bool CanBeAssigned { get; set; } = true;
		public bool IsOnWayToDepotForScrap { get; set; }
		public bool IsOnWayToDepotForReplacement { get; set; }
		public bool ReplaceQueued { get; set; }
		public bool NeedsRefueling { get; set; }
		public bool IsDrivingOnRoad { get; set; }
		public ulong ZoneMask { get; set; } = 1UL;
		public Option<IEntityAssignedWithVehicles> AssignedTo { get; private set; }
		public VehicleMaintenance Maintenance { get; } = new VehicleMaintenance();

		public bool HasJobs => m_jobs.Count > 0;
		public bool HasTrueJob => m_jobs.Exists(job => job.IsTrueJob);
		/// <summary>A vehicle is idle while it does no true job.</summary>
		public bool IsIdle => !HasTrueJob;
		public Option<VehicleJob> CurrentJob => HasJobs ? m_jobs[0] : Option<VehicleJob>.None;

		public void AssignTo(IEntityAssignedWithVehicles owner) => AssignedTo = new Option<IEntityAssignedWithVehicles>(owner);

		public void CancelAllJobsAndResetState() {
			m_jobs.Clear();
			IsDriving = false;
			NavigatedSuccessfully = false;
		}

		internal void EnqueueJob(VehicleJob job) => m_jobs.Add(job);

		internal void UpdateJobs() {
			if (HasJobs && m_jobs[0] is var job && job.Update(this)) {
				m_jobs.Remove(job);
			}
		}
	}
}

namespace Mafi.Core.PathFinding {
	public interface IPathFindingVehicle {
	}

	public readonly struct VehiclePathFindingParams {
	}
}

namespace Mafi.Core.PathFinding.Goals {
	public abstract class VehicleGoalBase {
		private IVehicleSurfaceProvider m_vehicleSurfaceProvider;

		protected VehicleGoalBase(IVehicleSurfaceProvider vehicleSurfaceProvider) {
			m_vehicleSurfaceProvider = vehicleSurfaceProvider;
		}

		protected IVehicleSurfaceProvider VehicleSurfaceProvider => m_vehicleSurfaceProvider;
		/// <summary>Only an initialized goal can be navigated to.</summary>
		public bool IsInitialized { get; private set; }
		public abstract LocStrFormatted GoalName { get; }

		protected void Initialize() => IsInitialized = true;

		public abstract Tile3f GetGoalPosition();
		public abstract bool IsGoalValid(PathFindingEntity vehicle, out bool retryPathFinding);
		public abstract void OnNavigationResult(bool isSuccess, IPathFindingVehicle vehicle);
		protected abstract bool ShouldCheckGoalHeights(int retryNumber, out HeightTilesF goalHeightLow, out HeightTilesF goalHeightHigh);
		protected abstract bool GetGoalTilesInternal(Tile2i startTile, in VehiclePathFindingParams pathFindingParams,
			Lyst<Tile2i> goalTiles, out AngleDegrees1f? goalDirection, out Tile2i distanceEstimationGoalTile,
			int retryNumber, RelTile1i extraTolerancePerRetry);

		/// <summary>
		/// Fills the tiles to drive to; returns true when the start tile already reaches the goal.
		/// </summary>
		public bool GetGoalTiles(Tile2i startTile, in VehiclePathFindingParams pathFindingParams, Lyst<Tile2i> goalTiles,
			out AngleDegrees1f? goalDirection, out Tile2i distanceEstimationGoalTile, int retryNumber, RelTile1i extraTolerancePerRetry) {
			return GetGoalTilesInternal(startTile, pathFindingParams, goalTiles, out goalDirection, out distanceEstimationGoalTile,
				retryNumber, extraTolerancePerRetry);
		}

		protected virtual void SerializeData(BlobWriter writer) => writer.WriteBool(IsInitialized);

		protected virtual void DeserializeData(BlobReader reader) {
			IsInitialized = reader.ReadBool();
			reader.RegisterResolvedMember(this, nameof(m_vehicleSurfaceProvider), typeof(IVehicleSurfaceProvider));
		}
	}

	/// <summary>A trip to a static entity, such as a vehicle's trip back to its building.</summary>
	public sealed class StaticEntityVehicleGoal : VehicleGoalBase {
		private static readonly LocStrFormatted s_goalName = LocalizationManager.CreateAlreadyLocalizedStr("StaticEntityGoal", "Building");
		private readonly StaticEntity m_entity;

		public StaticEntityVehicleGoal(IVehicleSurfaceProvider vehicleSurfaceProvider, StaticEntity entity) : base(vehicleSurfaceProvider) {
			m_entity = entity;
			Initialize();
		}

		public Option<IStaticEntity> GoalStaticEntity => new Option<IStaticEntity>(m_entity);
		public override LocStrFormatted GoalName => s_goalName;

		public override Tile3f GetGoalPosition() => m_entity.Transform.Position.CenterTile2f.ExtendHeight(HeightTilesF.Zero);

		public override bool IsGoalValid(PathFindingEntity vehicle, out bool retryPathFinding) {
			retryPathFinding = false;
			return !m_entity.IsDestroyed;
		}

		public override void OnNavigationResult(bool isSuccess, IPathFindingVehicle vehicle) {
		}

		protected override bool ShouldCheckGoalHeights(int retryNumber, out HeightTilesF goalHeightLow, out HeightTilesF goalHeightHigh) {
			goalHeightLow = goalHeightHigh = HeightTilesF.Zero;
			return false;
		}

		protected override bool GetGoalTilesInternal(Tile2i startTile, in VehiclePathFindingParams pathFindingParams,
			Lyst<Tile2i> goalTiles, out AngleDegrees1f? goalDirection, out Tile2i distanceEstimationGoalTile,
			int retryNumber, RelTile1i extraTolerancePerRetry) {
			goalDirection = null;
			distanceEstimationGoalTile = m_entity.Transform.Position;
			goalTiles.Add(m_entity.Transform.Position);
			return startTile == m_entity.Transform.Position;
		}
	}
}

namespace Mafi.Core.Vehicles {
	public sealed class VehicleMaintenance {
		public Percent DynamicExtraMultiplier { get; private set; } = Percent.Hundred;

		public void SetDynamicExtraMultiplier(Percent multiplier) => DynamicExtraMultiplier = multiplier;
	}

	public interface IVehiclesManager {
		IEnumerable<Vehicle> AllVehicles { get; }
	}

	public sealed class VehiclesManager : IVehiclesManager {
		private readonly List<Vehicle> m_vehicles = new List<Vehicle>();
		private readonly EntitiesManager m_entitiesManager;

		public VehiclesManager(EntitiesManager entitiesManager) {
			m_entitiesManager = entitiesManager;
		}

		public IEnumerable<Vehicle> AllVehicles => m_vehicles.Where(v => !v.IsDestroyed);

		public T Add<T>(T vehicle) where T : Vehicle {
			m_vehicles.Add(m_entitiesManager.Add(vehicle));
			return vehicle;
		}

		internal void UpdateJobs() {
			foreach (Vehicle vehicle in AllVehicles) {
				vehicle.UpdateJobs();
			}
		}
	}

	public interface IVehicleSurfaceProvider {
		HeightTilesF GetVehicleSurfaceAt(Tile2i tile, out bool hasCloseoutSurface);
		HeightTilesF GetVehicleSurfaceAt(Tile2i tile, bool isAmphibious, out bool hasSurface);
	}

	/// <summary>The terrain is flat; every tile that is not off limits carries vehicles.</summary>
	public sealed class VehicleSurfaceProvider : IVehicleSurfaceProvider {
		private readonly TerrainManager m_terrain;

		public VehicleSurfaceProvider(TerrainManager terrain) {
			m_terrain = terrain;
		}

		public HeightTilesF GetVehicleSurfaceAt(Tile2i tile, out bool hasCloseoutSurface) {
			hasCloseoutSurface = false;
			return HeightTilesF.Zero;
		}

		public HeightTilesF GetVehicleSurfaceAt(Tile2i tile, bool isAmphibious, out bool hasSurface) {
			hasSurface = !m_terrain.IsOffLimitsOrInvalid(tile);
			return HeightTilesF.Zero;
		}
	}
}

namespace Mafi.Core.Vehicles.Jobs {
	public abstract class VehicleJob {
		protected VehicleJob(bool isTrueJob) {
			IsTrueJob = isTrueJob;
		}

		/// <summary>A true job is work; other jobs, such as going to park, leave the vehicle idle.</summary>
		public bool IsTrueJob { get; }

		/// <summary>Runs one update of the job; true when the job has ended.</summary>
		internal abstract bool Update(Vehicle vehicle);
	}

	public sealed class NavigateToJob : VehicleJob {
		private const double TilesPerUpdate = 1.0;
		private readonly VehicleGoalBase m_goal;
		private readonly TerrainManager m_terrain;
		private Tile2i? m_target;
		private AngleDegrees1f? m_goalDirection;

		private NavigateToJob(VehicleGoalBase goal, bool isTrueJob, TerrainManager terrain) : base(isTrueJob) {
			m_goal = goal;
			m_terrain = terrain;
		}

		public LocStrFormatted GoalName => m_goal.GoalName;

		/// <summary>
		/// Asks the goal for its tiles from where the vehicle stands, drives to the first one that is
		/// not off limits, and asks again there; it fails when no goal tile can be reached.
		/// </summary>
		internal override bool Update(Vehicle vehicle) {
			if (!m_goal.IsGoalValid(vehicle, out _)) {
				return Finish(vehicle, false);
			}
			if (!m_target.HasValue) {
				var goalTiles = new Lyst<Tile2i>();
				if (m_goal.GetGoalTiles(vehicle.GroundPositionTile2i, new VehiclePathFindingParams(), goalTiles, out m_goalDirection, out _, 0, RelTile1i.Zero)) {
					return Finish(vehicle, true);
				}
				m_target = goalTiles.Where(tile => !m_terrain.IsOffLimitsOrInvalid(tile)).Select(tile => (Tile2i?)tile).FirstOrDefault();
				if (!m_target.HasValue) {
					return Finish(vehicle, false);
				}
			}
			if (vehicle.DriveTowards(m_target.Value.CenterTile2f, TilesPerUpdate)) {
				m_target = null;
			}
			return false;
		}

		private bool Finish(Vehicle vehicle, bool isSuccess) {
			vehicle.IsDriving = false;
			vehicle.NavigatedSuccessfully = isSuccess;
			if (isSuccess && m_goalDirection.HasValue) {
				vehicle.Direction = m_goalDirection.Value;
			}
			m_goal.OnNavigationResult(isSuccess, vehicle);
			return true;
		}

		public sealed class Factory {
			private readonly TerrainManager m_terrain;

			public Factory(TerrainManager terrain) {
				m_terrain = terrain;
			}

			/// <summary>
			/// Gives the vehicle a job to the goal. The last three flags tune the game's path finder,
			/// which this stand-in does not have.
			/// </summary>
			public void EnqueueJob(Vehicle vehicle, VehicleGoalBase goal, bool isTrueJob, bool allowSimplePath, bool allowCloseEnough, bool highPriority) {
				if (!goal.IsInitialized) {
					throw new InvalidOperationException("The goal was not initialized.");
				}
				vehicle.EnqueueJob(new NavigateToJob(goal, isTrueJob, m_terrain));
			}
		}
	}
}

namespace Mafi.Core.Vehicles.Trucks {
	public sealed class TruckProto : DrivingEntityProto {
		public TruckProto(ID id, Str strings, RelTile2f size) : base(id, strings, typeof(Truck), size) {
		}
	}

	public sealed class Truck : Vehicle {
		public Truck(EntityId id, TruckProto prototype, Tile2f position) : base(id, prototype, position) {
		}

		public VehicleCargo Cargo { get; } = new VehicleCargo();
		public bool IsEmpty => Cargo.IsEmpty;
		public bool IsNotEmpty => !Cargo.IsEmpty;
	}
}

namespace Mafi.Core.Vehicles.Excavators {
	public sealed class Excavator : Vehicle {
		public Excavator(EntityId id, DrivingEntityProto prototype, Tile2f position) : base(id, prototype, position) {
		}

		public VehicleCargo Cargo { get; } = new VehicleCargo();
		public bool IsEmpty => Cargo.IsEmpty;
	}
}

namespace Mafi.Core.Vehicles.TreeHarvesters {
	public enum TreeHarvesterState {
		WaitingForCommand,
	}

	public sealed class TreeHarvester : Vehicle {
		public TreeHarvester(EntityId id, DrivingEntityProto prototype, Tile2f position) : base(id, prototype, position) {
		}

		public TreeHarvesterState State { get; set; }
		public VehicleCargo Cargo { get; } = new VehicleCargo();
		public Tile2i? TreeToBeCut { get; set; }
		public Option<Truck> TruckToBeLoaded { get; set; }
	}
}

namespace Mafi.Core.Vehicles.TreePlanters {
	public enum TreePlanterState {
		WaitingForCommand,
	}

	public sealed class TreePlanter : Vehicle {
		public TreePlanter(EntityId id, DrivingEntityProto prototype, Tile2f position) : base(id, prototype, position) {
		}

		public TreePlanterState State { get; set; }
		public Tile2i? PlantingData { get; set; }
	}
}

namespace Mafi.Core.Vehicles.RocketTransporters {
	public sealed class RocketTransporter : Vehicle {
		public RocketTransporter(EntityId id, DrivingEntityProto prototype, Tile2f position) : base(id, prototype, position) {
		}

		public RocketDepot OwningDepot { get; set; }
		public Option<RocketBase> AttachedRocketBase { get; set; }
	}
}
