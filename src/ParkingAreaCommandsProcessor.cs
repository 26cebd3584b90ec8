/*
 * Executes the parking-area input commands against live entities. Each handler first resolves the
 * command's ParkingAreaId through IEntitiesManager and reports ParkingAreaNotFound if the area is
 * absent. It then validates any other input, changes the ParkingAreaEntity and marks the command
 * successful. Rotation and direction commands share SetVehicleDirection. After a direction or
 * building change that actually alters the entity, TruckParkingManager is asked to refresh that
 * area; requests that change nothing still succeed without a refresh.
 */
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Input;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.RocketTransporters;

namespace TruckParking;

public sealed class ParkingAreaCommandsProcessor :
    ICommandProcessor<SetParkingTruckFilterCmd>, IAction<SetParkingTruckFilterCmd>,
    ICommandProcessor<ClearParkingVehicleFilterCmd>, IAction<ClearParkingVehicleFilterCmd>,
    ICommandProcessor<SetParkingVehicleRotationCmd>, IAction<SetParkingVehicleRotationCmd>,
    ICommandProcessor<SetParkingVehicleDirectionCmd>, IAction<SetParkingVehicleDirectionCmd>,
    ICommandProcessor<SetParkingBuildingAssignmentCmd>, IAction<SetParkingBuildingAssignmentCmd>,
    ICommandProcessor<ClearParkingBuildingAssignmentCmd>, IAction<ClearParkingBuildingAssignmentCmd> {

    private readonly IEntitiesManager m_entitiesManager;
    private readonly ProtosDb m_protosDb;
    /// <summary>
    /// Notified only when an area's direction or assigned building really changes.
    /// </summary>
    private readonly TruckParkingManager m_parkingManager;

    public ParkingAreaCommandsProcessor(
        IEntitiesManager entitiesManager,
        ProtosDb protosDb,
        TruckParkingManager parkingManager) {
        m_entitiesManager = entitiesManager;
        m_protosDb = protosDb;
        m_parkingManager = parkingManager;
    }

    public void Invoke(SetParkingTruckFilterCmd command) {
        if (!m_entitiesManager.TryGetEntity(command.ParkingAreaId, out ParkingAreaEntity parkingArea)) {
            command.SetResultError(TruckParkingLocalization.ParkingAreaNotFound(command.ParkingAreaId));
            return;
        }
        // Checks run only when allowing: the prototype must resolve as a DrivingEntityProto whose
        // entity type is a Vehicle and not a RocketTransporter. Disallowing skips them, so an id
        // that no longer resolves can still be removed from the filter.
        if (command.IsAllowed
            && (!m_protosDb.TryGetProto(command.VehiclePrototypeId, out DrivingEntityProto vehicleProto)
                || !typeof(Vehicle).IsAssignableFrom(vehicleProto.EntityType)
                || typeof(RocketTransporter).IsAssignableFrom(vehicleProto.EntityType))) {
            command.SetResultError(TruckParkingLocalization.VehiclePrototypeUnsupported(command.VehiclePrototypeId));
            return;
        }

        // Reached for any disallow and for an allow that passed the checks above.
        parkingArea.SetVehicleAllowed(command.VehiclePrototypeId, command.IsAllowed);
        command.SetResultSuccess();
    }

    public void Invoke(ClearParkingVehicleFilterCmd command) {
        if (!m_entitiesManager.TryGetEntity(command.ParkingAreaId, out ParkingAreaEntity parkingArea)) {
            command.SetResultError(TruckParkingLocalization.ParkingAreaNotFound(command.ParkingAreaId));
            return;
        }
        // No further check is made; clearing an already empty filter still succeeds.
        parkingArea.ClearVehicleFilter();
        command.SetResultSuccess();
    }

    /// <summary>
    /// True maps to Arrow and false to Off, as ParkingAreaEntity.SetVehicleRotationEnabled maps its
    /// flag, so this command and the direction command share one path.
    /// </summary>
    public void Invoke(SetParkingVehicleRotationCmd command) {
        SetVehicleDirection(
            command.ParkingAreaId,
            command.IsEnabled
                ? ParkingVehicleDirection.Arrow
                : ParkingVehicleDirection.Off,
            command);
    }

    public void Invoke(SetParkingVehicleDirectionCmd command) {
        SetVehicleDirection(command.ParkingAreaId, command.Direction, command);
    }

    private void SetVehicleDirection(EntityId parkingAreaId, ParkingVehicleDirection direction, InputCommand command) {
        if (!m_entitiesManager.TryGetEntity(parkingAreaId, out ParkingAreaEntity parkingArea)) {
            command.SetResultError(TruckParkingLocalization.ParkingAreaNotFound(parkingAreaId));
            return;
        }

        // The direction is read back after the setter rather than compared with the requested
        // value, so a request that leaves the stored direction unchanged, e.g. Arrow on an area
        // already at Arrow, skips the refresh.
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
        // The building must exist and not be destroyed; otherwise the command fails with
        // AssignedBuildingNotFound.
        if (!m_entitiesManager.TryGetEntity(command.BuildingId, out IEntity building)
            || building.IsDestroyed) {
            command.SetResultError(TruckParkingLocalization.AssignedBuildingNotFound(command.BuildingId));
            return;
        }
        // Only static entities that take vehicle assignments can be targets; anything else yields
        // AssignedBuildingUnsupported.
        if (building is not IEntityAssignedWithVehicles || building is not Mafi.Core.Entities.Static.IStaticEntity) {
            command.SetResultError(TruckParkingLocalization.AssignedBuildingUnsupported(command.BuildingId));
            return;
        }

        // Re-assigning the same building changes nothing but still reports success; a different
        // id, or no current assignment, updates the entity and refreshes the manager.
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

        // When nothing is assigned, both the entity change and the refresh are skipped, but the
        // command still reports success.
        if (parkingArea.HasAssignedBuilding) {
            parkingArea.ClearAssignedBuilding();
            m_parkingManager.RefreshBuildingAssignment(parkingArea);
        }
        command.SetResultSuccess();
    }
}
