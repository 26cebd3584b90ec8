/*
 * Defines a navigation goal that sends one vehicle to one parking tile and restores that goal from
 * a save. After construction, Initialize must be called to set the target tile, the slot's stored
 * direction, the parking area id and the slot index. Path finding asks GetGoalTilesInternal for
 * candidate tiles: first just the exact tile, then rings that widen as retries grow. The arrival
 * direction is looked up through the entities manager on every call, so it follows the parking
 * area's current rule. IsParkingJob recognises parking jobs by comparing goal names with the one
 * static name.
 */
using System;
using Mafi;
using Mafi.Collections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.PathFinding;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Localization;
using Mafi.Serialization;

namespace TruckParking {
    /// <summary>Navigation goal for a specific truck used during a parking area assignment.</summary>
    [GenerateSerializer(false, null, 0, null)]
    public sealed class ParkingVehicleGoal : VehicleGoalBase {
        /// <summary>
        /// Not written to saves; DeserializeData asks the reader to fill it back in after loading.
        /// </summary>
        readonly IEntitiesManager m_entitiesManager;

        public Tile2i GoalTile { get; private set; }
        public AngleDegrees1f Direction { get; private set; }
        public EntityId ParkingAreaId { get; private set; }
        public int SlotIndex { get; private set; }

        /// <summary>
        /// Shared by every instance, so a job's goal name matches this value only when it came from
        /// this goal type.
        /// </summary>
        static readonly LocStrFormatted s_goalName =
            TruckParkingLocalization.Str("TruckParking_VehicleGoal_ParkingSlot",
                TruckParkingLocalization.ParkingSlotGoalName);

        public override LocStrFormatted GoalName => s_goalName;

        public ParkingVehicleGoal(IVehicleSurfaceProvider vehicleSurfaceProvider, IEntitiesManager entitiesManager)
            : base(vehicleSurfaceProvider) {
            m_entitiesManager = entitiesManager;
        }

        public void Initialize(Tile2i goalTile, AngleDegrees1f direction, EntityId parkingAreaId, int slotIndex) {
            // The base class's parameterless Initialize runs first, and only then are this goal's
            // fields set.
            Initialize();
            GoalTile = goalTile;
            Direction = direction;
            ParkingAreaId = parkingAreaId;
            SlotIndex = slotIndex;
        }

        public static bool IsParkingJob(NavigateToJob job) => job.GoalName.Equals(s_goalName);

        public override Tile3f GetGoalPosition() {
            var surface = VehicleSurfaceProvider.GetVehicleSurfaceAt(GoalTile, out _);
            return GoalTile.CenterTile2f.ExtendHeight(surface);
        }

        protected override bool ShouldCheckGoalHeights(int retryNumber, out HeightTilesF goalHeightLow,
            out HeightTilesF goalHeightHigh) {
            goalHeightLow = HeightTilesF.Zero;
            goalHeightHigh = HeightTilesF.Zero;
            return false;
        }

        /// <summary>
        /// Search tolerance is extraTolerancePerRetry times retryNumber, so retry 0 always means
        /// zero tolerance; for example, 2 tiles per retry on retry 3 gives a radius of 6.
        /// </summary>
        protected override bool GetGoalTilesInternal(Tile2i startTile, in VehiclePathFindingParams pathFindingParams,
            Lyst<Tile2i> goalTiles, out AngleDegrees1f? goalDirection, out Tile2i distanceEstimationGoalTile,
            int retryNumber, RelTile1i extraTolerancePerRetry) {
            distanceEstimationGoalTile = GoalTile;
            goalDirection = ResolveVehicleDirection();
            var tolerance = extraTolerancePerRetry * retryNumber;
            if (tolerance <= RelTile1i.Zero) {
                // When the vehicle already stands on the goal tile, the list is reset to hold only
                // that tile and true is returned.
                if (startTile == GoalTile) {
                    goalTiles.Clear();
                    goalTiles.Add(GoalTile);
                    return true;
                }

                // Unlike the other branches, the list is not cleared before the goal tile is
                // added.
                goalTiles.Add(GoalTile);
                return false;
            }

            // With radius 6, any start tile whose squared distance to the goal is at most 36
            // returns true with only the goal tile.
            if ((startTile - GoalTile).LengthSqr <= tolerance.Squared) {
                goalTiles.Clear();
                goalTiles.Add(GoalTile);
                return true;
            }

            // Otherwise every point on a circle of that radius around the goal tile is added as a
            // candidate, and false is returned.
            MafiMath.IterateCirclePoints(tolerance.Value, delegate(int dx, int dy) {
                goalTiles.Add(GoalTile + new RelTile2i(dx, dy));
            });
            return false;
        }

        /// <summary>
        /// No state is checked here: the goal is always reported valid, and a retry is never
        /// requested.
        /// </summary>
        public override bool IsGoalValid(PathFindingEntity vehicle, out bool retryPathFinding) {
            retryPathFinding = false;
            return true;
        }

        public override void OnNavigationResult(bool isSuccess, IPathFindingVehicle vehicle) { }

        /// <summary>
        /// Returns null when there is no entities manager or when no ParkingAreaEntity exists for
        /// ParkingAreaId; otherwise the area converts the stored Direction.
        /// </summary>
        AngleDegrees1f? ResolveVehicleDirection() {
            if (m_entitiesManager != null &&
                m_entitiesManager.TryGetEntity(ParkingAreaId, out ParkingAreaEntity parkingArea)) {
                return parkingArea.ResolveVehicleDirection(Direction);
            }

            return null;
        }

        /// <summary>
        /// SlotIndex is zero-based, so index 0 is shown as slot 1.
        /// </summary>
        public override string ToString() =>
            $"Parking {ParkingAreaId}, slot {SlotIndex + 1}, " +
            $"tile {GoalTile}, {Direction}";

        static readonly Action<object, BlobWriter> s_serializeDataDelayedAction =
            delegate(object obj, BlobWriter writer) { ((ParkingVehicleGoal)obj).SerializeData(writer); };

        static readonly Action<object, BlobReader> s_deserializeDataDelayedAction =
            delegate(object obj, BlobReader reader) { ((ParkingVehicleGoal)obj).DeserializeData(reader); };

        public static void Serialize(ParkingVehicleGoal value, BlobWriter writer) {
            if (writer.TryStartClassSerialization(value)) {
                writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
            }
        }

        /// <summary>
        /// Field order here must match the read order in DeserializeData exactly.
        /// </summary>
        protected override void SerializeData(BlobWriter writer) {
            base.SerializeData(writer);
            Tile2i.Serialize(GoalTile, writer);
            AngleDegrees1f.Serialize(Direction, writer);
            EntityId.Serialize(ParkingAreaId, writer);
            writer.WriteInt(SlotIndex);
        }

        /// <summary>
        /// The object is returned as soon as it exists; its fields are filled later, by the queued
        /// delayed action.
        /// </summary>
        public static ParkingVehicleGoal Deserialize(BlobReader reader) {
            if (reader.TryStartClassDeserialization(out ParkingVehicleGoal value)) {
                reader.EnqueueDataDeserialization(value, s_deserializeDataDelayedAction);
            }

            return value;
        }

        protected override void DeserializeData(BlobReader reader) {
            base.DeserializeData(reader);
            GoalTile = Tile2i.Deserialize(reader);
            Direction = AngleDegrees1f.Deserialize(reader);
            ParkingAreaId = EntityId.Deserialize(reader);
            SlotIndex = reader.ReadInt();
            reader.RegisterResolvedMember(this, "m_entitiesManager", typeof(IEntitiesManager));
        }
    }
}
