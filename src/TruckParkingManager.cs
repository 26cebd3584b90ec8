/*
 * Reserves parking-area slots for vehicles that have nothing to do, sends them there, and keeps
 * those reservations valid while the simulation runs. OnSimulationUpdateEnd runs after every
 * simulation update and does two things. On every tick it releases vehicles whose cargo
 * disqualifies them and cancels return trips for vehicles already standing in their slot. Every
 * PollIntervalTicks it runs a poll that refreshes existing assignments, rebuilds the list of
 * unreserved slots, and assigns vehicles that stayed ready for several polls. m_assignments
 * (vehicle to slot) and m_reservations (slot to vehicle) mirror each other: ReserveAndEnqueue adds
 * to both and ReleaseReservation removes from both. Vehicles that arrive are moved to the exact
 * slot centre by a TeleportTo method found at run time, and get a lower maintenance multiplier
 * until they are released.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Base.Prototypes.Buildings;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.PathFinding.Goals;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Products;
using Mafi.Core.SpaceProgram;
using Mafi.Core.Simulation;
using Mafi.Core.Terrain;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Jobs;
using Mafi.Core.Vehicles.RocketTransporters;
using Mafi.Core.Vehicles.TreeHarvesters;
using Mafi.Core.Vehicles.TreePlanters;
using Mafi.Core.Vehicles.Trucks;

namespace TruckParking {
    public sealed class TruckParkingManager : IDisposable {
        /// <summary>
        /// Kept squared so distance checks need no square root: 1.75 tiles gives 3.0625 tile², and
        /// IsVehicleAtSlot treats anything within that radius of the slot centre as parked.
        /// </summary>
        private static readonly Fix64 ParkedDistanceSquared = 1.75.Tiles().Squared;
        /// <summary>
        /// 2.5 tiles gives 6.25 tile²; TrySnapVehicleToSlot moves only vehicles that navigation
        /// already brought this close.
        /// </summary>
        private static readonly Fix64 MaximumSnapDistanceSquared = 2.5.Tiles().Squared;
        /// <summary>
        /// Subtracted from the vehicle's native surface multiplier on areas without their own
        /// surface, e.g. 100% - 5% = 95%, clamped at zero.
        /// </summary>
        private static readonly Percent TransparentMaintenanceBonus = 5.Percent();
        /// <summary>
        /// Fixed multiplier for areas whose prototype has an integrated surface; the ground
        /// underneath is then ignored.
        /// </summary>
        private static readonly Percent PavedMaintenanceMultiplier = 50.Percent();
        /// <summary>
        /// Looked up once for all instances; GetMethod returns null when no non-public method
        /// matches this signature, and TrySnapVehicleToSlot then turns snapping off and logs it.
        /// </summary>
        private static readonly MethodInfo s_vehicleTeleportMethod = typeof(PathFindingEntity)
            .GetMethod("TeleportTo", BindingFlags.Instance | BindingFlags.NonPublic,
                null, new Type[] { typeof(Tile2f), typeof(AngleDegrees1f?) }, null);
        /// <summary>
        /// Read by HasExactStaticOwnerGoal; when this is null that check is always false, so owner
        /// return trips are never replaced or cancelled.
        /// </summary>
        private static readonly FieldInfo s_navigateToJobGoalField =
            typeof(NavigateToJob).GetField("m_goal", BindingFlags.Instance | BindingFlags.NonPublic);

        private const int PollIntervalTicks = 30;
        /// <summary>
        /// A vehicle must be ready on this many polls in a row; any poll on which it is not ready
        /// removes its counter and starts the count again.
        /// </summary>
        private const int IdlePollsBeforeParking = 3;
        /// <summary>
        /// Vehicles over the cap keep a counter at the threshold, so they are assigned on the next
        /// poll without another wait.
        /// </summary>
        private const int MaxAssignmentsPerPoll = 4;
        private const int AssignmentLogLimit = 20;
        /// <summary>
        /// With 30 ticks per poll, a slot a vehicle failed to reach is skipped for that vehicle for
        /// about 900 ticks.
        /// </summary>
        private const int FailedSlotCooldownPolls = 30;
        private readonly IVehiclesManager m_vehiclesManager;
        private readonly IEntitiesManager m_entitiesManager;
        private readonly ISimLoopEvents m_simLoopEvents;
        private readonly NavigateToJob.Factory m_navigateToJobFactory;
        private readonly ILogisticsZonesManager m_logisticsZones;
        private readonly TerrainOccupancyManager m_occupancyManager;
        private readonly IVehicleSurfaceProvider m_surfaceProvider;
        /// <summary>
        /// Consecutive ready polls per vehicle that has no assignment yet.
        /// </summary>
        private readonly Dictionary<Vehicle, int> m_idlePolls = new Dictionary<Vehicle, int>();
        /// <summary>
        /// Together with m_reservations this forms a one-to-one map: each vehicle holds at most one
        /// slot and each slot at most one vehicle.
        /// </summary>
        private readonly Dictionary<Vehicle, SlotKey> m_assignments = new Dictionary<Vehicle, SlotKey>();
        private readonly Dictionary<SlotKey, Vehicle> m_reservations = new Dictionary<SlotKey, Vehicle>();
        /// <summary>
        /// Vehicles whose maintenance multiplier this manager changed; RestoreNativeMaintenance
        /// acts only on members, and Dispose restores every member.
        /// </summary>
        private readonly HashSet<Vehicle> m_maintenanceAdjustedVehicles = new HashSet<Vehicle>();
        /// <summary>
        /// Scratch list shared by several methods; a dictionary or set cannot be changed while it
        /// is enumerated, so vehicles are collected here and handled after the loop.
        /// </summary>
        private readonly List<Vehicle> m_vehiclesToRelease = new List<Vehicle>();
        /// <summary>
        /// Unreserved slots with their occupancy as measured at the start of each poll's assignment
        /// pass.
        /// </summary>
        private readonly List<ParkingSlot> m_candidateSlots = new List<ParkingSlot>();
        /// <summary>
        /// The value is the poll number from which the vehicle may try that slot again.
        /// </summary>
        private readonly Dictionary<VehicleSlotKey, int> m_failedSlots = new Dictionary<VehicleSlotKey, int>();
        private readonly List<VehicleSlotKey> m_failedSlotsToRemove = new List<VehicleSlotKey>();
        /// <summary>
        /// Starts at the full interval, so the first poll runs 30 ticks after construction.
        /// </summary>
        private int m_ticksUntilPoll = PollIntervalTicks;
        private int m_totalAssignments;
        private int m_pollNumber;
        private bool m_isDisposed;
        /// <summary>
        /// Set by PrepareAfterLoad and cleared at the first poll, which then cancels parking jobs
        /// restored from the save.
        /// </summary>
        private bool m_reconcileParkingJobsAfterLoad;
        /// <summary>
        /// One-way latch: once set, TrySnapVehicleToSlot never teleports again in this instance.
        /// </summary>
        private bool m_vehicleTeleportDisabled;

        public TruckParkingManager(
            IVehiclesManager vehiclesManager,
            IEntitiesManager entitiesManager,
            ISimLoopEvents simLoopEvents,
            NavigateToJob.Factory navigateToJobFactory,
            ILogisticsZonesManager logisticsZones,
            TerrainOccupancyManager occupancyManager,
            IVehicleSurfaceProvider surfaceProvider) {
            m_vehiclesManager = vehiclesManager;
            m_entitiesManager = entitiesManager;
            m_simLoopEvents = simLoopEvents;
            m_navigateToJobFactory = navigateToJobFactory;
            m_logisticsZones = logisticsZones;
            m_occupancyManager = occupancyManager;
            m_surfaceProvider = surfaceProvider;
            // The subscription is non-saveable; Dispose removes it with the matching call.
            m_simLoopEvents.UpdateEnd.AddNonSaveable<TruckParkingManager>(this, OnSimulationUpdateEnd);
        }

        /// <summary>
        /// Only records the flag. A newly built manager starts with no reservations, so the next
        /// poll cancels saved parking jobs that no reservation matches.
        /// </summary>
        public void PrepareAfterLoad(bool gameWasLoaded) {
            m_reconcileParkingJobsAfterLoad = gameWasLoaded;
        }

        /// <summary>
        /// Re-snaps each vehicle reserved in this area so it takes the area's current direction. A
        /// vehicle that cannot be re-snapped loses its parking job and its reservation.
        /// </summary>
        internal void RefreshVehicleRotation(ParkingAreaEntity parkingArea) {
            m_vehiclesToRelease.Clear();
            foreach (var assignment in m_assignments) {
                SlotKey slot = assignment.Value;
                if (slot.ParkingAreaId != parkingArea.Id) {
                    continue;
                }
                Vehicle vehicle = assignment.Key;
                ParkingSlot parkingSlot = CreateSlot(parkingArea, slot.SlotIndex);
                // Exact equality lets a vehicle that sits precisely on the centre count as arrived
                // even when NavigatedSuccessfully is false.
                bool spawnedAtSlot = vehicle.Position2f.Equals(parkingSlot.Center);
                if (IsEligibleForParking(vehicle) && IsVehicleCargoReadyForParking(vehicle) &&
                    !vehicle.HasJobs && !vehicle.IsDriving &&
                    (spawnedAtSlot || vehicle.NavigatedSuccessfully) && TrySnapVehicleToSlot(vehicle, parkingSlot)) {
                    ApplyParkingMaintenance(vehicle, parkingArea);
                } else {
                    // Cancels only when the current job is this manager's parking navigation and
                    // the vehicle holds no true job, so real work is never dropped here.
                    var assignedJob = vehicle.CurrentJob;
                    if (!vehicle.IsDestroyed && assignedJob.HasValue &&
                        assignedJob.Value is NavigateToJob j && !j.IsTrueJob &&
                        !vehicle.HasTrueJob && ParkingVehicleGoal.IsParkingJob(j)) {
                        vehicle.CancelAllJobsAndResetState();
                    }
                    m_vehiclesToRelease.Add(vehicle);
                }
            }
            // Released after the loop because ReleaseReservation removes entries from
            // m_assignments, which is being enumerated above.
            foreach (Vehicle vehicle in m_vehiclesToRelease) {
                ReleaseReservation(vehicle);
            }
            m_vehiclesToRelease.Clear();
            // The handler decrements first, so 1 makes the very next tick run a full poll instead
            // of waiting up to 30 ticks.
            m_ticksUntilPoll = 1;
        }

        /// <summary>
        /// Checks again each vehicle reserved in this area against the area's current allow rules
        /// and the cargo rule, releasing those that no longer pass and polling on the next tick.
        /// </summary>
        internal void RefreshBuildingAssignment(ParkingAreaEntity parkingArea) {
            m_vehiclesToRelease.Clear();
            foreach (var assignment in m_assignments) {
                if (assignment.Value.ParkingAreaId != parkingArea.Id) {
                    continue;
                }
                if (!IsVehicleAllowed(parkingArea, assignment.Key) || !IsVehicleCargoReadyForParking(assignment.Key)) {
                    CancelParkingJobIfNeeded(assignment.Key);
                    m_vehiclesToRelease.Add(assignment.Key);
                }
            }
            foreach (Vehicle vehicle in m_vehiclesToRelease) {
                ReleaseReservation(vehicle);
            }
            m_vehiclesToRelease.Clear();
            m_ticksUntilPoll = 1;
        }

        /// <summary>
        /// Idempotent. The set is copied to the list first because RestoreNativeMaintenance removes
        /// vehicles from m_maintenanceAdjustedVehicles, which cannot change while it is enumerated.
        /// </summary>
        public void Dispose() {
            if (m_isDisposed) {
                return;
            }
            m_isDisposed = true;
            m_simLoopEvents.UpdateEnd.RemoveNonSaveable<TruckParkingManager>(this, OnSimulationUpdateEnd);
            m_vehiclesToRelease.Clear();
            foreach (Vehicle vehicle in m_maintenanceAdjustedVehicles) {
                m_vehiclesToRelease.Add(vehicle);
            }
            foreach (Vehicle vehicle in m_vehiclesToRelease) {
                RestoreNativeMaintenance(vehicle);
            }
            m_idlePolls.Clear();
            m_assignments.Clear();
            m_reservations.Clear();
            m_maintenanceAdjustedVehicles.Clear();
            m_vehiclesToRelease.Clear();
            m_candidateSlots.Clear();
            m_failedSlots.Clear();
            m_failedSlotsToRemove.Clear();
        }

        private void OnSimulationUpdateEnd() {
            // Runs every tick, so a vehicle that picks up cargo loses its slot at once rather than
            // up to 30 ticks later.
            ReleaseCargoIneligibleAssignments();
            SuppressFuelStationReturnTrips();
            SuppressLinkedBuildingReturnTrips();
            m_ticksUntilPoll--;
            if (m_ticksUntilPoll > 0) {
                return;
            }
            m_ticksUntilPoll = PollIntervalTicks;
            m_pollNumber++;
            // Serialized parking jobs are cancelled before assignments are rebuilt, so no vehicle
            // drives to a slot the new reservations may give to another.
            if (m_reconcileParkingJobsAfterLoad) {
                m_reconcileParkingJobsAfterLoad = false;
                CancelSerializedParkingJobs();
            }
            // Order matters: refreshing first frees slots, CollectCandidateSlots then skips only
            // slots still reserved, and AssignWaitingVehicles picks from that list.
            RefreshExistingAssignments();
            CollectCandidateSlots();
            AssignWaitingVehicles();
        }

        /// <summary>
        /// Cancels only non-true navigation jobs recognised as parking jobs on vehicles without a
        /// true job, and logs the count if any were cancelled.
        /// </summary>
        private void CancelSerializedParkingJobs() {
            int cancelledJobs = 0;
            foreach (Vehicle vehicle in m_vehiclesManager.AllVehicles) {
                var assignedJob = vehicle.CurrentJob;
                if (!assignedJob.HasValue) {
                    continue;
                }
                NavigateToJob job = assignedJob.Value as NavigateToJob;
                if (job == null || job.IsTrueJob || vehicle.HasTrueJob || !ParkingVehicleGoal.IsParkingJob(job)) {
                    continue;
                }
                vehicle.CancelAllJobsAndResetState();
                cancelledJobs++;
            }
            if (cancelledJobs > 0) {
                Log.Info(
                    $"TruckParking: cancelled {cancelledJobs} serialized " +
                    "parking job(s) before rebuilding slot reservations.");
            }
        }

        /// <summary>
        /// A reservation is released when its area is gone, unfinished, disabled, no longer allows
        /// or fits the vehicle, or when the vehicle is no longer eligible or cargo-ready. Otherwise
        /// a vehicle that arrived is snapped and gets parking maintenance. A vehicle still
        /// travelling keeps its slot, and one with no jobs left that did not reach the slot gets a
        /// cooldown and loses it.
        /// </summary>
        private void RefreshExistingAssignments() {
            m_vehiclesToRelease.Clear();
            foreach (var assignment in m_assignments) {
                Vehicle vehicle = assignment.Key;
                SlotKey slot = assignment.Value;
                if (!TryGetParkingArea(slot.ParkingAreaId, out DecorationEntity parkingArea) ||
                    !parkingArea.IsConstructed || parkingArea.IsDestroyed || !parkingArea.IsEnabled ||
                    !IsVehicleAllowed(parkingArea, vehicle) ||
                    !((ParkingAreaProto)parkingArea.Prototype).FitsVehicle(vehicle.Prototype)) {
                    CancelParkingJobIfNeeded(vehicle);
                    m_vehiclesToRelease.Add(vehicle);
                    continue;
                }
                if (!IsEligibleForParking(vehicle) || !IsVehicleCargoReadyForParking(vehicle)) {
                    CancelParkingJobIfNeeded(vehicle);
                    m_vehiclesToRelease.Add(vehicle);
                    continue;
                }
                ParkingSlot parkingSlot = CreateSlot(parkingArea, slot.SlotIndex);
                if (!vehicle.HasJobs && !vehicle.IsDriving && vehicle.NavigatedSuccessfully &&
                    TrySnapVehicleToSlot(vehicle, parkingSlot)) {
                    ApplyParkingMaintenance(vehicle, parkingArea);
                } else if (IsVehicleAtSlot(vehicle, parkingSlot)) {
                    ApplyParkingMaintenance(vehicle, parkingArea);
                } else {
                    RestoreNativeMaintenance(vehicle);
                    // Only once the vehicle has no jobs is navigation over, so a vehicle still
                    // driving keeps its reservation.
                    if (!vehicle.HasJobs) {
                        MarkSlotTemporarilyUnreachable(vehicle, slot);
                        m_vehiclesToRelease.Add(vehicle);
                    }
                }
            }
            foreach (Vehicle vehicle in m_vehiclesToRelease) {
                ReleaseReservation(vehicle);
            }
        }

        /// <summary>
        /// Builds a snapshot of every unreserved slot in each constructed, enabled, intact
        /// parking-area decoration. Each slot carries the zone mask of its area's default logistics
        /// zone, or of the global default zone when the area has none.
        /// </summary>
        private void CollectCandidateSlots() {
            m_candidateSlots.Clear();
            foreach (DecorationEntity decorationEntity in
                m_entitiesManager.GetAllEntitiesOfType<DecorationEntity>()) {
                if (decorationEntity.IsDestroyed || !decorationEntity.IsConstructed ||
                    !decorationEntity.IsEnabled ||
                    !(decorationEntity.Prototype is ParkingAreaProto parkingArea)) {
                    continue;
                }
                LogisticsZone defaultZone =
                    m_logisticsZones.GetDefaultLogisticsZoneFor(decorationEntity)
                        .ValueOr(m_logisticsZones.DefaultZone);
                for (int slotIndex = 0; slotIndex < parkingArea.SlotCount; slotIndex++) {
                    SlotKey slot = new SlotKey(decorationEntity.Id, slotIndex);
                    if (m_reservations.ContainsKey(slot)) {
                        continue;
                    }
                    ParkingSlot parkingSlot = CreateSlot(decorationEntity, slotIndex, defaultZone.Mask);
                    // Occupancy is measured once per poll; TrySnapVehicleToSlot measures it again
                    // right before moving a vehicle.
                    GetSlotOccupancy(parkingSlot, out Vehicle occupyingVehicle, out bool multipleOccupants);
                    m_candidateSlots.Add(parkingSlot.WithOccupancy(occupyingVehicle, multipleOccupants));
                }
            }
        }

        /// <summary>
        /// Example: a vehicle ready on polls 5, 6 and 7 has counters 1, 2 and 3 and is assigned on
        /// poll 7 if a slot is free and fewer than 4 vehicles were assigned this poll. If it is not
        /// ready on poll 6, the count restarts.
        /// </summary>
        private void AssignWaitingVehicles() {
            int assignmentsThisPoll = 0;
            foreach (Vehicle vehicle in m_vehiclesManager.AllVehicles) {
                // Vehicles that hold a reservation never collect idle polls.
                if (m_assignments.ContainsKey(vehicle)) {
                    m_idlePolls.Remove(vehicle);
                    continue;
                }
                bool readyToStart = IsReadyToStartParking(vehicle);
                NavigateToJob ownerReturnJob = null;
                // A vehicle driving back to its live owner also counts as waiting, because that
                // return trip can be replaced by a parking job.
                if (!readyToStart && !TryGetReplaceableAssignedOwnerReturnTrip(
                        vehicle, out ownerReturnJob)) {
                    m_idlePolls.Remove(vehicle);
                    // Vehicles that are neither ready nor returning to their owner get their
                    // native maintenance back and their counter dropped.
                    RestoreNativeMaintenance(vehicle);
                    continue;
                }
                int idlePolls = m_idlePolls.TryGetValue(vehicle, out int value) ? value : 0;
                idlePolls++;
                if (idlePolls < IdlePollsBeforeParking) {
                    m_idlePolls[vehicle] = idlePolls;
                    continue;
                }
                if (assignmentsThisPoll >= MaxAssignmentsPerPoll) {
                    // Per-poll limit reached; try again on the next poll.
                    m_idlePolls[vehicle] = IdlePollsBeforeParking;
                    continue;
                }
                if (!TryFindBestFreeSlot(vehicle, out ParkingSlot bestSlot)) {
                    // With no usable slot the counter is dropped, so the vehicle waits three more
                    // polls before trying again.
                    m_idlePolls.Remove(vehicle);
                    continue;
                }
                // A source-owned return is cancelled immediately before its
                // replacement job is enqueued.
                if (ownerReturnJob != null &&
                    !TryCancelAssignedOwnerReturnTripForParking(vehicle, ownerReturnJob)) {
                    m_idlePolls.Remove(vehicle);
                    continue;
                }
                // Readiness is checked again right before enqueueing, so a parking job is added
                // only to a vehicle that still has no jobs and is not driving.
                if (ownerReturnJob == null && !IsReadyToStartParking(vehicle)) {
                    m_idlePolls.Remove(vehicle);
                    continue;
                }
                m_idlePolls.Remove(vehicle);
                ReserveAndEnqueue(vehicle, bestSlot);
                assignmentsThisPoll++;
            }
            RemoveStaleIdleCounters();
            RemoveExpiredFailedSlots();
        }

        /// <summary>
        /// Vehicles with a live owner may park even when they are not idle or cannot be assigned,
        /// and fuel-station trucks that meet the fuel rule may park when not idle. All vehicles are
        /// excluded when they hold a true job, head to a depot, have a replacement queued or need
        /// refuelling.
        /// </summary>
        private static bool IsEligibleForParking(Vehicle vehicle) {
            if (vehicle is RocketTransporter transporter &&
                (transporter.OwningDepot != null || transporter.AttachedRocketBase.HasValue)) {
                // Rocket transporters bound to a depot or a rocket base never park.
                return false;
            }
            bool fuelStationParkingCandidate = IsFuelStationParkingCandidate(vehicle);
            bool hasAssignmentOwner = TryGetLiveAssignmentOwner(vehicle, out _);
            return !vehicle.IsDestroyed && vehicle.IsSpawned && vehicle.IsEnabled &&
                (vehicle.CanBeAssigned || hasAssignmentOwner) &&
                (vehicle.IsIdle || hasAssignmentOwner || fuelStationParkingCandidate) && !vehicle.HasTrueJob &&
                !vehicle.IsOnWayToDepotForScrap && !vehicle.IsOnWayToDepotForReplacement &&
                !vehicle.ReplaceQueued && !vehicle.NeedsRefueling;
        }

        /// <summary>
        /// Adds the conditions for starting a new trip: no queued jobs, not driving, and the cargo
        /// rule met.
        /// </summary>
        private static bool IsReadyToStartParking(Vehicle vehicle) {
            if (!IsEligibleForParking(vehicle) || vehicle.HasJobs || vehicle.IsDriving) {
                return false;
            }
            return IsVehicleCargoReadyForParking(vehicle);
        }

        /// <summary>
        /// Trucks assigned to a fuel station follow the fuel rule instead of needing to be empty.
        /// Other trucks must be empty, excavators idle and empty, and harvesters and planters
        /// waiting with nothing pending. Any other vehicle type always passes.
        /// </summary>
        private static bool IsVehicleCargoReadyForParking(Vehicle vehicle) {
            if (vehicle is Truck truck && TryGetFuelStationAssignment(vehicle, out FuelStation fuelStation)) {
                return IsFuelStationParkingCandidate(truck, fuelStation);
            }
            return vehicle switch {
                Truck activeTruck => activeTruck.IsEmpty,
                Excavator excavator => excavator.IsIdle && excavator.IsEmpty,
                TreeHarvester harvester =>
                    harvester.State == TreeHarvesterState.WaitingForCommand &&
                    harvester.Cargo.IsEmpty &&
                    !harvester.TreeToBeCut.HasValue &&
                    harvester.TruckToBeLoaded.IsNone,
                TreePlanter planter =>
                    planter.State == TreePlanterState.WaitingForCommand &&
                    !planter.PlantingData.HasValue,
                _ => true
            };
        }

        /// <summary>
        /// Returns true only when the current job is a non-true, non-parking navigation whose goal
        /// is the vehicle's own live owner, i.e. a plain trip home that parking may replace.
        /// </summary>
        private static bool TryGetReplaceableAssignedOwnerReturnTrip(
            Vehicle vehicle,
            out NavigateToJob ownerReturnJob) {
            ownerReturnJob = null;
            if (!IsEligibleForParking(vehicle) || vehicle.HasTrueJob ||
                !IsVehicleCargoReadyForParking(vehicle) ||
                !TryGetLiveAssignmentOwner(vehicle, out IEntityAssignedWithVehicles owner)) {
                return false;
            }
            var assignedJob = vehicle.CurrentJob;
            if (!assignedJob.HasValue ||
                !(assignedJob.Value is NavigateToJob navigateJob) ||
                navigateJob.IsTrueJob || ParkingVehicleGoal.IsParkingJob(navigateJob) ||
                !HasExactStaticOwnerGoal(navigateJob, owner)) {
                return false;
            }
            ownerReturnJob = navigateJob;
            return true;
        }

        private static bool TryCancelAssignedOwnerReturnTripForParking(
            Vehicle vehicle,
            NavigateToJob expectedOwnerReturnJob) {
            // Finds the trip again and compares by reference, so a job that changed since the
            // earlier check is left alone.
            if (!TryGetReplaceableAssignedOwnerReturnTrip(vehicle, out NavigateToJob ownerReturnJob) ||
                !ReferenceEquals(ownerReturnJob, expectedOwnerReturnJob)) {
                return false;
            }
            vehicle.CancelAllJobsAndResetState();
            return true;
        }

        /// <summary>
        /// Reads the private goal by reflection and matches on entity id; a missing field, another
        /// goal type, a destroyed goal entity or any read error all give false.
        /// </summary>
        private static bool HasExactStaticOwnerGoal(
            NavigateToJob navigateJob,
            IEntityAssignedWithVehicles owner) {
            if (s_navigateToJobGoalField == null) {
                return false;
            }
            try {
                var goal = s_navigateToJobGoalField.GetValue(navigateJob) as StaticEntityVehicleGoal;
                if (goal == null || !goal.GoalStaticEntity.HasValue) {
                    return false;
                }
                var goalEntity = goal.GoalStaticEntity.Value;
                return !goalEntity.IsDestroyed && goalEntity.Id == owner.Id;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Destroyed vehicles and vehicles whose cargo no longer qualifies lose their parking job
        /// and slot on the same tick.
        /// </summary>
        private void ReleaseCargoIneligibleAssignments() {
            m_vehiclesToRelease.Clear();
            foreach (KeyValuePair<Vehicle, SlotKey> assignment in m_assignments) {
                if (assignment.Key.IsDestroyed || !IsVehicleCargoReadyForParking(assignment.Key)) {
                    CancelParkingJobIfNeeded(assignment.Key);
                    m_vehiclesToRelease.Add(assignment.Key);
                }
            }
            foreach (Vehicle vehicle in m_vehiclesToRelease) {
                ReleaseReservation(vehicle);
            }
            m_vehiclesToRelease.Clear();
        }

        private void SuppressLinkedBuildingReturnTrips() {
            // Cancel a trip back to the owning building when the vehicle already
            // stands in a slot of a parking area linked to that building.
            foreach (var assignment in m_assignments) {
                Vehicle vehicle = assignment.Key;
                if (vehicle.IsDestroyed || vehicle.HasTrueJob || !IsVehicleCargoReadyForParking(vehicle) ||
                    !TryGetLiveAssignmentOwner(vehicle, out IEntityAssignedWithVehicles owner) ||
                    !TryGetParkingArea(assignment.Value.ParkingAreaId, out DecorationEntity parkingArea)) {
                    continue;
                }
                // Applies only when the area is linked to a building and that building is the
                // vehicle's own owner.
                if (!(parkingArea is ParkingAreaEntity linkedParking) ||
                    !TryGetActiveAssignedBuilding(linkedParking, out IEntityAssignedWithVehicles linkedOwner) ||
                    linkedOwner.Id != owner.Id) {
                    continue;
                }
                var assignedJob = vehicle.CurrentJob;
                if (!assignedJob.HasValue ||
                    !(assignedJob.Value is NavigateToJob assignedNavigateJob) ||
                    assignedNavigateJob.IsTrueJob || ParkingVehicleGoal.IsParkingJob(assignedNavigateJob) ||
                    !HasExactStaticOwnerGoal(assignedNavigateJob, owner) ||
                    !IsVehicleAtSlot(vehicle, CreateSlot(parkingArea, assignment.Value.SlotIndex))) {
                    continue;
                }
                vehicle.CancelAllJobsAndResetState();
            }
        }

        /// <summary>
        /// Unlike the linked-building case, the area need not be linked to the station; the vehicle
        /// only has to be a fuel-station candidate standing within 1.75 tiles of its slot centre.
        /// </summary>
        private void SuppressFuelStationReturnTrips() {
            // Cancel a trip back to the fuel station when the vehicle already
            // stands in its reserved slot and may park.
            foreach (var assignment in m_assignments) {
                Vehicle vehicle = assignment.Key;
                if (vehicle.IsDestroyed || vehicle.HasTrueJob || !IsFuelStationParkingCandidate(vehicle) ||
                    !TryGetFuelStationAssignment(vehicle, out FuelStation fuelStation) ||
                    !TryGetParkingArea(assignment.Value.ParkingAreaId, out DecorationEntity parkingArea)) {
                    continue;
                }
                var assignedJob = vehicle.CurrentJob;
                if (!assignedJob.HasValue ||
                    !(assignedJob.Value is NavigateToJob navigateJob) ||
                    navigateJob.IsTrueJob || ParkingVehicleGoal.IsParkingJob(navigateJob) ||
                    !HasExactStaticOwnerGoal(navigateJob, fuelStation) ||
                    !IsVehicleAtSlot(vehicle, CreateSlot(parkingArea, assignment.Value.SlotIndex))) {
                    continue;
                }
                vehicle.CancelAllJobsAndResetState();
            }
        }

        /// <summary>
        /// False when the vehicle has no owner or its owner is destroyed; owner is null only in the
        /// first case.
        /// </summary>
        private static bool TryGetLiveAssignmentOwner(Vehicle vehicle, out IEntityAssignedWithVehicles owner) {
            owner = vehicle.AssignedTo.ValueOrNull;
            return owner != null && !owner.IsDestroyed;
        }

        private static bool TryGetFuelStationAssignment(
            Vehicle vehicle,
            out FuelStation fuelStation) {
            fuelStation = vehicle.AssignedTo.ValueOrNull as FuelStation;
            return fuelStation != null && !fuelStation.IsDestroyed;
        }

        private static bool IsFuelStationParkingCandidate(Vehicle vehicle) {
            return vehicle is Truck truck && TryGetFuelStationAssignment(vehicle, out FuelStation fuelStation) &&
                IsFuelStationParkingCandidate(truck, fuelStation);
        }

        /// <summary>
        /// A truck whose first cargo is the station's fuel product qualifies. An empty truck
        /// qualifies only when the station is disabled or holds no fuel, so an empty truck of a
        /// stocked, enabled station does not.
        /// </summary>
        private static bool IsFuelStationParkingCandidate(Truck truck, FuelStation fuelStation) {
            if (truck.IsNotEmpty && truck.Cargo.FirstOrPhantom.Product == fuelStation.FuelProto) {
                return true;
            }
            return truck.IsEmpty && (!fuelStation.IsEnabled || fuelStation.StoredFuel.IsZero);
        }

        /// <summary>
        /// Drops counters of vehicles that were destroyed or despawned, since the assignment loop
        /// no longer visits them.
        /// </summary>
        private void RemoveStaleIdleCounters() {
            m_vehiclesToRelease.Clear();
            foreach (Vehicle vehicle in m_idlePolls.Keys) {
                if (vehicle.IsDestroyed || !vehicle.IsSpawned) {
                    m_vehiclesToRelease.Add(vehicle);
                }
            }
            foreach (Vehicle vehicle in m_vehiclesToRelease) {
                m_idlePolls.Remove(vehicle);
            }
        }

        /// <summary>
        /// Picks the nearest candidate that passes every filter. The comparison is strict, so of
        /// two equally distant slots the one earlier in m_candidateSlots wins.
        /// </summary>
        private bool TryFindBestFreeSlot(Vehicle vehicle, out ParkingSlot bestSlot) {
            bestSlot = default(ParkingSlot);
            Fix64 bestDistanceSquared = Fix64.MaxValue;
            bool foundSlot = false;
            foreach (ParkingSlot slot in m_candidateSlots) {
                if (m_reservations.ContainsKey(slot.Key) || IsSlotCoolingDown(vehicle, slot.Key) ||
                    !IsSlotZoneCompatible(slot, vehicle) ||
                    !slot.Prototype.FitsVehicle(vehicle.Prototype) ||
                    !IsVehicleAllowed(slot.ParkingArea, vehicle) ||
                    !IsSlotUsableFor(vehicle, slot)) {
                    continue;
                }
                Fix64 distanceSquared = vehicle.Position2f.DistanceSqrTo(slot.Center);
                if (distanceSquared >= bestDistanceSquared) {
                    continue;
                }
                bestDistanceSquared = distanceSquared;
                bestSlot = slot;
                foundSlot = true;
            }
            return foundSlot;
        }

        /// <summary>
        /// A slot in an area linked to the vehicle's own owner is accepted whatever its zone.
        /// Otherwise the masks must share a bit, e.g. 0b0110 &amp; 0b0100 = 0b0100 is accepted and
        /// 0b0110 &amp; 0b1000 = 0 is refused.
        /// </summary>
        private bool IsSlotZoneCompatible(ParkingSlot slot, Vehicle vehicle) {
            if (slot.ParkingArea is ParkingAreaEntity linkedParking &&
                TryGetActiveAssignedBuilding(
                    linkedParking, out IEntityAssignedWithVehicles assignedBuilding) &&
                TryGetLiveAssignmentOwner(vehicle, out IEntityAssignedWithVehicles owner) &&
                assignedBuilding.Id == owner.Id) {
                return true;
            }
            return (vehicle.ZoneMask & slot.ZoneMask) != 0UL;
        }

        private void MarkSlotTemporarilyUnreachable(Vehicle vehicle, SlotKey slot) {
            // Example: a failure on poll 10 stores 40, and IsSlotCoolingDown refuses the slot for
            // that vehicle while the poll number is below 40.
            m_failedSlots[new VehicleSlotKey(vehicle, slot)] = m_pollNumber + FailedSlotCooldownPolls;
        }

        private bool IsSlotCoolingDown(Vehicle vehicle, SlotKey slot) {
            VehicleSlotKey failedSlot = new VehicleSlotKey(vehicle, slot);
            if (!m_failedSlots.TryGetValue(failedSlot, out int retryPoll)) {
                return false;
            }
            if (retryPoll > m_pollNumber) {
                return true;
            }
            // Expired entries are removed here as they are met; RemoveExpiredFailedSlots clears
            // the rest after each assignment pass.
            m_failedSlots.Remove(failedSlot);
            return false;
        }

        private void RemoveExpiredFailedSlots() {
            m_failedSlotsToRemove.Clear();
            foreach (var failedSlot in m_failedSlots) {
                if (failedSlot.Value <= m_pollNumber || failedSlot.Key.Vehicle.IsDestroyed ||
                    !failedSlot.Key.Vehicle.IsSpawned) {
                    m_failedSlotsToRemove.Add(failedSlot.Key);
                }
            }
            foreach (VehicleSlotKey failedSlot in m_failedSlotsToRemove) {
                m_failedSlots.Remove(failedSlot);
            }
        }

        /// <summary>
        /// The slot's anchor tile must be valid, occupied by no entity other than the parking area
        /// itself, and have a surface this vehicle can drive on (amphibious counts). There must
        /// also be no other vehicle in the slot, so a single occupant is accepted only when it is
        /// the candidate itself.
        /// </summary>
        private bool IsSlotUsableFor(Vehicle candidate, ParkingSlot slot) {
            TerrainManager terrain = m_occupancyManager.TerrainManager;
            if (terrain.IsOffLimitsOrInvalid(slot.Tile)) {
                return false;
            }
            Tile2iIndex tileIndex = terrain.GetTileIndex(slot.Tile);
            if (m_occupancyManager.TryGetAnyOccupyingEntityExcept(
                    tileIndex, slot.Key.ParkingAreaId, out _)) {
                return false;
            }
            m_surfaceProvider.GetVehicleSurfaceAt(
                slot.Tile, candidate.Prototype.IsAmphibious, out bool hasSurface);
            return hasSurface && !slot.HasMultipleOccupants &&
                (slot.OccupyingVehicle == null || ReferenceEquals(slot.OccupyingVehicle, candidate));
        }

        /// <summary>
        /// Counts spawned vehicles within half the slot width plus a quarter tile of the centre; a
        /// 3-tile slot gives 1.75 tiles, or 3.0625 tile². It stops at the second match, because
        /// only "none", "which one" and "more than one" matter.
        /// </summary>
        private void GetSlotOccupancy(
            ParkingSlot slot,
            out Vehicle occupyingVehicle,
            out bool hasMultipleOccupants) {
            occupyingVehicle = null;
            hasMultipleOccupants = false;
            Fix64 nearestVehicleDistanceSquared =
                (slot.Prototype.SlotWidth / 2d + 0.25).Tiles().Squared;
            foreach (Vehicle registeredVehicle in m_vehiclesManager.AllVehicles) {
                if (registeredVehicle.IsDestroyed || !registeredVehicle.IsSpawned ||
                    registeredVehicle.Position2f.DistanceSqrTo(slot.Center) >
                        nearestVehicleDistanceSquared) {
                    continue;
                }
                if (occupyingVehicle == null) {
                    occupyingVehicle = registeredVehicle;
                } else {
                    hasMultipleOccupants = true;
                    return;
                }
            }
        }

        /// <summary>
        /// The goal stores the slot's tile, direction, area id and index, which
        /// ParkingVehicleGoal.IsParkingJob later uses to recognise the job. Dictionary.Add throws
        /// on a duplicate key, so callers must pass a vehicle without an assignment and an
        /// unreserved slot.
        /// </summary>
        private void ReserveAndEnqueue(Vehicle vehicle, ParkingSlot slot) {
            ParkingVehicleGoal goal = new ParkingVehicleGoal(m_surfaceProvider, m_entitiesManager);
            goal.Initialize(slot.Tile, slot.Direction, slot.Key.ParkingAreaId, slot.Key.SlotIndex);
            m_navigateToJobFactory.EnqueueJob(vehicle, goal, false, false, false, false);
            m_assignments.Add(vehicle, slot.Key);
            m_reservations.Add(slot.Key, vehicle);
            m_totalAssignments++;

            // The first 20 assignments are logged, the 21st logs a single notice, and later ones
            // log nothing; the slot number is shown one-based.
            if (m_totalAssignments <= AssignmentLogLimit) {
                Log.Info(
                    $"TruckParking: assigned vehicle {vehicle.Id} " +
                    $"({vehicle.Prototype.Id}) to parking " +
                    $"{slot.Key.ParkingAreaId}, slot " +
                    $"{slot.Key.SlotIndex + 1}, tile {slot.Tile}. " +
                    $"Total assignments={m_totalAssignments}.");
            } else if (m_totalAssignments == AssignmentLogLimit + 1) {
                Log.Info(
                    "TruckParking: assignment logging limit reached; " +
                    "parking remains active without per-vehicle log spam.");
            }
        }

        /// <summary>
        /// Also works for a vehicle with no assignment, where it only restores maintenance and
        /// drops the idle counter.
        /// </summary>
        private void ReleaseReservation(Vehicle vehicle) {
            RestoreNativeMaintenance(vehicle);
            if (m_assignments.TryGetValue(vehicle, out SlotKey slot)) {
                m_assignments.Remove(vehicle);
                m_reservations.Remove(slot);
            }
            m_idlePolls.Remove(vehicle);
        }

        /// <summary>
        /// Leaves every job other than this manager's parking navigation in place.
        /// </summary>
        private static void CancelParkingJobIfNeeded(Vehicle vehicle) {
            var assignedJob = vehicle.CurrentJob;
            if (vehicle.IsDestroyed || !assignedJob.HasValue) {
                return;
            }
            NavigateToJob job = assignedJob.Value as NavigateToJob;
            if (job != null && !job.IsTrueJob && ParkingVehicleGoal.IsParkingJob(job)) {
                vehicle.CancelAllJobsAndResetState();
            }
        }

        /// <summary>
        /// A linked area takes only vehicles its own filter allows and, when it has a live
        /// building, only vehicles owned by that building. A plain decoration area refuses air
        /// vehicles. Otherwise the vehicle must be unassigned or a fuel-station candidate.
        /// </summary>
        private bool IsVehicleAllowed(DecorationEntity parkingArea, Vehicle vehicle) {
            if (parkingArea is ParkingAreaEntity parkingAreaEntity) {
                if (!parkingAreaEntity.IsVehicleAllowed(vehicle)) {
                    return false;
                }
                if (TryGetActiveAssignedBuilding(parkingAreaEntity, out IEntityAssignedWithVehicles assignedBuilding)) {
                    return TryGetLiveAssignmentOwner(vehicle, out IEntityAssignedWithVehicles owner) &&
                        owner.Id == assignedBuilding.Id;
                }
            } else if (ParkingAreaEntity.IsLikelyAirVehicle(vehicle)) {
                return false;
            }
            return vehicle.AssignedTo.IsNone || IsFuelStationParkingCandidate(vehicle);
        }

        /// <summary>
        /// The stored building id counts only if it resolves to an existing static entity that is
        /// not destroyed.
        /// </summary>
        private bool TryGetActiveAssignedBuilding(
            ParkingAreaEntity parkingArea,
            out IEntityAssignedWithVehicles assignedBuilding) {
            EntityId? assignedId = parkingArea.AssignedBuildingId;
            if (assignedId.HasValue &&
                m_entitiesManager.TryGetEntity(
                    assignedId.Value, out assignedBuilding) &&
                assignedBuilding is Mafi.Core.Entities.Static.IStaticEntity &&
                !assignedBuilding.IsDestroyed) {
                return true;
            }
            assignedBuilding = null;
            return false;
        }

        /// <summary>
        /// Null for plain decorations, and TrySnapVehicleToSlot then checks position but not
        /// direction.
        /// </summary>
        private static AngleDegrees1f? ResolveVehicleDirection(
            DecorationEntity parkingArea,
            AngleDegrees1f arrowDirection) {
            return (parkingArea as ParkingAreaEntity)?.ResolveVehicleDirection(arrowDirection);
        }

        private bool TryGetParkingArea(
            EntityId id,
            out DecorationEntity parkingArea) {
            if (m_entitiesManager.TryGetEntity(id, out DecorationEntity entity) &&
                entity.Prototype is ParkingAreaProto) {
                parkingArea = entity;
                return true;
            }
            parkingArea = null;
            return false;
        }

        /// <summary>
        /// The tile comes from the layout's slot offset and the centre from the layout centre plus
        /// the slot's rotated centre offset. The direction is 180° turned by the area's transform.
        /// The zone mask defaults to all bits set; only CollectCandidateSlots passes a real mask.
        /// </summary>
        private static ParkingSlot CreateSlot(
            DecorationEntity parkingArea,
            int slotIndex,
            ulong zoneMask = ulong.MaxValue) {
            ParkingAreaProto prototype = (ParkingAreaProto)parkingArea.Prototype;
            EntityLayout layout = parkingArea.Prototype.Layout;
            Tile2i tile = layout.TransformPoint_RelToCenterTile(
                ParkingAreaLayout.GetSlotOffset(prototype.SlotCount, slotIndex, prototype.Size),
                parkingArea.Transform);
            RelTile2f slotOffset = ParkingAreaLayout.GetSlotCenterOffset(prototype, slotIndex);
            Tile2f center = layout.GetCenter(parkingArea.Transform).Xy +
                layout.TransformDirection(slotOffset, parkingArea.Transform);
            AngleDegrees1f direction =
                parkingArea.Transform.Transform(180.Degrees());
            return new ParkingSlot(
                new SlotKey(parkingArea.Id, slotIndex),
                parkingArea,
                prototype,
                tile,
                center,
                direction,
                zoneMask);
        }

        private static bool IsVehicleAtSlot(Vehicle vehicle, ParkingSlot slot) {
            return vehicle.Position2f.DistanceSqrTo(slot.Center) <= ParkedDistanceSquared;
        }

        /// <summary>
        /// Returns true at once when the vehicle is already exact. Otherwise it teleports only
        /// within 2.5 tiles, while teleporting is on and the method exists, and only after
        /// measuring occupancy again shows the slot is still usable. Success is then checked on the
        /// resulting position and direction.
        /// </summary>
        private bool TrySnapVehicleToSlot(Vehicle vehicle, ParkingSlot slot) {
            Tile2f target = slot.Center;
            AngleDegrees1f? direction = ResolveVehicleDirection(slot.ParkingArea, slot.Direction);
            if (vehicle.Position2f.Equals(target) &&
                (!direction.HasValue || vehicle.Direction.Equals(direction.Value))) {
                return true;
            }
            if (vehicle.Position2f.DistanceSqrTo(target) > MaximumSnapDistanceSquared) {
                return false;
            }
            if (m_vehicleTeleportDisabled) {
                return false;
            }
            if (s_vehicleTeleportMethod == null) {
                DisableVehicleTeleport("the game's exact vehicle positioning API was not found");
                return false;
            }
            GetSlotOccupancy(
                slot,
                out Vehicle occupyingVehicle,
                out bool hasMultipleOccupants);
            if (!IsSlotUsableFor(
                    vehicle,
                    slot.WithOccupancy(occupyingVehicle, hasMultipleOccupants))) {
                return false;
            }
            try {
                s_vehicleTeleportMethod.Invoke(vehicle, new object[] { target, direction });
                return vehicle.Position2f.Equals(target) &&
                    (!direction.HasValue || vehicle.Direction.Equals(direction.Value));
            } catch (Exception ex) {
                // Invoke wraps exceptions thrown by the called method in
                // TargetInvocationException, so the inner one is logged when present.
                Exception actual = ex is TargetInvocationException ? ex.InnerException ?? ex : ex;
                DisableVehicleTeleport($"exact vehicle positioning failed: {actual}");
                return false;
            }
        }

        /// <summary>
        /// Logs the reason only the first time; every later call returns at once.
        /// </summary>
        private void DisableVehicleTeleport(string reason) {
            if (m_vehicleTeleportDisabled) {
                return;
            }
            m_vehicleTeleportDisabled = true;
            Log.Error(
                $"TruckParking: {reason}. " +
                "Vehicles will remain at their navigation end position.");
        }

        /// <summary>
        /// Replaces the vehicle's dynamic multiplier and records the vehicle so
        /// RestoreNativeMaintenance or Dispose can undo it.
        /// </summary>
        private void ApplyParkingMaintenance(
            Vehicle vehicle,
            DecorationEntity parkingArea) {
            if (((ParkingAreaProto)parkingArea.Prototype).HasIntegratedSurface) {
                vehicle.Maintenance.SetDynamicExtraMultiplier(PavedMaintenanceMultiplier);
                m_maintenanceAdjustedVehicles.Add(vehicle);
                return;
            }
            Percent nativeMultiplier = GetNativeMaintenanceMultiplier(vehicle);
            vehicle.Maintenance.SetDynamicExtraMultiplier(
                (nativeMultiplier - TransparentMaintenanceBonus).Max(Percent.Zero));
            m_maintenanceAdjustedVehicles.Add(vehicle);
        }

        private void RestoreNativeMaintenance(Vehicle vehicle) {
            // Removes and restores in one step, so a vehicle is restored at most once per
            // adjustment; destroyed vehicles are only dropped from the set.
            if (!m_maintenanceAdjustedVehicles.Remove(vehicle) || vehicle.IsDestroyed) {
                return;
            }
            vehicle.Maintenance.SetDynamicExtraMultiplier(GetNativeMaintenanceMultiplier(vehicle));
        }

        /// <summary>
        /// Road scale while on a road, otherwise the maintenance scale of the surface under the
        /// vehicle, and 100% when the tile is invalid or has no surface.
        /// </summary>
        private Percent GetNativeMaintenanceMultiplier(Vehicle vehicle) {
            if (vehicle.IsDrivingOnRoad) {
                return Mafi.Core.Roads.RoadEntityProtoBase.ROAD_MAINTENANCE_SCALE;
            }
            TerrainManager terrain = m_occupancyManager.TerrainManager;
            Tile2i tile = vehicle.GroundPositionTile2i;
            if (!terrain.IsOffLimitsOrInvalid(tile) &&
                terrain.TryGetTileSurface(terrain.GetTileIndex(tile), out var surface)) {
                return surface.SurfaceSlimId.AsProtoOrPhantom(terrain).MaintenanceScale;
            }
            return Percent.Hundred;
        }

        /// <summary>
        /// Identifies a slot by parking-area id and slot index; used as key in m_reservations and
        /// inside VehicleSlotKey.
        /// </summary>
        private readonly struct SlotKey : IEquatable<SlotKey> {
            public readonly EntityId ParkingAreaId;
            public readonly int SlotIndex;

            public SlotKey(EntityId parkingAreaId, int slotIndex) {
                ParkingAreaId = parkingAreaId;
                SlotIndex = slotIndex;
            }

            public bool Equals(SlotKey other) {
                return ParkingAreaId == other.ParkingAreaId &&
                    SlotIndex == other.SlotIndex;
            }

            public override bool Equals(object obj) {
                return obj is SlotKey other && Equals(other);
            }
        }

        /// <summary>
        /// Slot geometry plus occupancy; occupancy is filled only through WithOccupancy.
        /// </summary>
        private readonly struct ParkingSlot {
            public readonly SlotKey Key;
            public readonly DecorationEntity ParkingArea;
            public readonly ParkingAreaProto Prototype;
            public readonly Tile2i Tile;
            public readonly Tile2f Center;
            public readonly AngleDegrees1f Direction;
            public readonly ulong ZoneMask;
            public readonly Vehicle OccupyingVehicle;
            public readonly bool HasMultipleOccupants;

            public ParkingSlot(
                SlotKey key,
                DecorationEntity parkingArea,
                ParkingAreaProto prototype,
                Tile2i tile,
                Tile2f center,
                AngleDegrees1f direction,
                ulong zoneMask,
                Vehicle occupyingVehicle = null,
                bool hasMultipleOccupants = false) {
                Key = key;
                ParkingArea = parkingArea;
                Prototype = prototype;
                Tile = tile;
                Center = center;
                Direction = direction;
                ZoneMask = zoneMask;
                OccupyingVehicle = occupyingVehicle;
                HasMultipleOccupants = hasMultipleOccupants;
            }

            /// <summary>
            /// Returns a copy with new occupancy, so the geometry computed by CreateSlot is reused.
            /// </summary>
            public ParkingSlot WithOccupancy(
                Vehicle occupyingVehicle,
                bool hasMultipleOccupants) {
                return new ParkingSlot(
                    Key,
                    ParkingArea,
                    Prototype,
                    Tile,
                    Center,
                    Direction,
                    ZoneMask,
                    occupyingVehicle,
                    hasMultipleOccupants);
            }
        }

        /// <summary>
        /// Pairs a vehicle, compared by reference, with a slot for the per-vehicle cooldown in
        /// m_failedSlots.
        /// </summary>
        private readonly struct VehicleSlotKey : IEquatable<VehicleSlotKey> {
            public readonly Vehicle Vehicle;
            public readonly SlotKey Slot;

            public VehicleSlotKey(Vehicle vehicle, SlotKey slot) {
                Vehicle = vehicle;
                Slot = slot;
            }

            public bool Equals(VehicleSlotKey other) {
                return ReferenceEquals(Vehicle, other.Vehicle) && Slot.Equals(other.Slot);
            }

            public override bool Equals(object obj) {
                return obj is VehicleSlotKey other && Equals(other);
            }

            public override int GetHashCode() {
                return Vehicle.GetHashCode() * 397 ^ Slot.GetHashCode();
            }
        }
    }
}
