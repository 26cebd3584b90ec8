using Mafi;
using Mafi.Core;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Input;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.RocketTransporters;
using Mafi.Core.Entities;

namespace TruckParking;

/// <summary>
/// Handles every parking-area command. Each handler checks its targets, sets exactly one result,
/// and makes no change when it reports an error.
/// </summary>
public sealed class ParkingAreaCommandsProcessor :
    ICommandProcessor<SetParkingTruckFilterCmd>, IAction<SetParkingTruckFilterCmd>,
    ICommandProcessor<ClearParkingVehicleFilterCmd>, IAction<ClearParkingVehicleFilterCmd>,
    ICommandProcessor<SetParkingVehicleRotationCmd>, IAction<SetParkingVehicleRotationCmd>,
    ICommandProcessor<SetParkingVehicleDirectionCmd>, IAction<SetParkingVehicleDirectionCmd>,
    ICommandProcessor<SetParkingBuildingAssignmentCmd>, IAction<SetParkingBuildingAssignmentCmd>,
    ICommandProcessor<ClearParkingBuildingAssignmentCmd>, IAction<ClearParkingBuildingAssignmentCmd> {

    private readonly IEntitiesManager m_entitiesManager;
    private readonly ProtosDb m_protosDb;
    private readonly TruckParkingManager m_parkingManager;

    public ParkingAreaCommandsProcessor(
        IEntitiesManager entitiesManager,
        ProtosDb protosDb,
        TruckParkingManager parkingManager) {
        m_entitiesManager = entitiesManager;
        m_protosDb = protosDb;
        m_parkingManager = parkingManager;
    }

    /// <summary>
    /// A missing parking area is reported as an error, and the method returns before anything
    /// changes.
    /// </summary>
    public void Invoke(SetParkingTruckFilterCmd command) {
        if (!m_entitiesManager.TryGetEntity(command.ParkingAreaId, out ParkingAreaEntity parkingArea)) {
            command.SetResultError(TruckParkingLocalization.ParkingAreaNotFound(command.ParkingAreaId));
            return;
        }
        // Validation applies only when allowing a prototype. Forbidding skips it, so stale
        // prototype ids can still be removed from the filter.
        if (command.IsAllowed
            && (!m_protosDb.TryGetProto(command.VehiclePrototypeId, out DrivingEntityProto vehicleProto)
                || !typeof(Vehicle).IsAssignableFrom(vehicleProto.EntityType)
                || typeof(RocketTransporter).IsAssignableFrom(vehicleProto.EntityType))) {
            command.SetResultError(TruckParkingLocalization.VehiclePrototypeUnsupported(command.VehiclePrototypeId));
            return;
        }

        parkingArea.SetVehicleAllowed(command.VehiclePrototypeId, command.IsAllowed);
        command.SetResultSuccess();
    }

    public void Invoke(ClearParkingVehicleFilterCmd command) {
        if (!m_entitiesManager.TryGetEntity(command.ParkingAreaId, out ParkingAreaEntity parkingArea)) {
            command.SetResultError(TruckParkingLocalization.ParkingAreaNotFound(command.ParkingAreaId));
            return;
        }
        parkingArea.ClearVehicleFilter();
        command.SetResultSuccess();
    }

    /// <summary>
    /// True maps to Backward and false to Forward, then this shares the path of the direction
    /// command.
    /// </summary>
    public void Invoke(SetParkingVehicleRotationCmd command) {
        SetVehicleDirection(
            command.ParkingAreaId,
            command.IsEnabled
                ? ParkingVehicleDirection.Backward
                : ParkingVehicleDirection.Forward,
            command);
    }

    public void Invoke(SetParkingVehicleDirectionCmd command) {
        SetVehicleDirection(command.ParkingAreaId, command.Direction, command);
    }

    /// <summary>
    /// Takes the base InputCommand so both direction commands can report their result through it.
    /// </summary>
    private void SetVehicleDirection(EntityId parkingAreaId, ParkingVehicleDirection direction, InputCommand command) {
        if (!m_entitiesManager.TryGetEntity(parkingAreaId, out ParkingAreaEntity parkingArea)) {
            command.SetResultError(TruckParkingLocalization.ParkingAreaNotFound(parkingAreaId));
            return;
        }

        // The old value is read before the set, so the rotation refresh runs only when the
        // direction actually changes.
        ParkingVehicleDirection previousDirection = parkingArea.VehicleDirection;
        parkingArea.SetVehicleDirection(direction);
        if (parkingArea.VehicleDirection != previousDirection) {
            m_parkingManager.RefreshVehicleRotation(parkingArea);
        }
        command.SetResultSuccess();
    }

    public void Invoke(SetParkingBuildingAssignmentCmd command) {
        if (!m_entitiesManager.TryGetEntity(command.ParkingAreaId, out ParkingAreaEntity parkingArea)) {
            command.SetResultError(TruckParkingLocalization.ParkingAreaNotFound(command.ParkingAreaId));
            return;
        }
        // A destroyed entity counts as not found, even when its id still resolves.
        if (!m_entitiesManager.TryGetEntity(command.BuildingId, out IEntity building)
            || building.IsDestroyed) {
            command.SetResultError(TruckParkingLocalization.AssignedBuildingNotFound(command.BuildingId));
            return;
        }
        // The building must take assigned vehicles and also be a static entity. Meeting only one
        // condition is rejected.
        if (building is not IEntityAssignedWithVehicles || building is not Mafi.Core.Entities.Static.IStaticEntity) {
            command.SetResultError(TruckParkingLocalization.AssignedBuildingUnsupported(command.BuildingId));
            return;
        }

        // Assigning the current building again succeeds and skips the manager refresh.
        if (!parkingArea.AssignedBuildingId.HasValue || parkingArea.AssignedBuildingId.Value != command.BuildingId) {
            parkingArea.SetAssignedBuilding(command.BuildingId);
            m_parkingManager.RefreshBuildingAssignment(parkingArea);
        }
        command.SetResultSuccess();
    }

    public void Invoke(ClearParkingBuildingAssignmentCmd command) {
        if (!m_entitiesManager.TryGetEntity(command.ParkingAreaId, out ParkingAreaEntity parkingArea)) {
            command.SetResultError(TruckParkingLocalization.ParkingAreaNotFound(command.ParkingAreaId));
            return;
        }

        // Without an assignment, this succeeds and skips the manager refresh.
        if (parkingArea.HasAssignedBuilding) {
            parkingArea.ClearAssignedBuilding();
            m_parkingManager.RefreshBuildingAssignment(parkingArea);
        }
        command.SetResultSuccess();
    }
}
