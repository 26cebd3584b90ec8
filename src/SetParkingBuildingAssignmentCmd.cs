/*
 * Input command pairing a parking area id with the id of the building the area should serve.
 * Before storing the building, ParkingAreaCommandsProcessor checks that it exists, is not
 * destroyed and is a static entity assigned with vehicles. The command carries ids only and goes
 * through the blob serializer. Serialize and Deserialize register the instance, and the cached
 * delegates later invoke SerializeData and DeserializeData, which write and read ParkingAreaId
 * then BuildingId in that fixed order.
 */
using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Input;
using Mafi.Serialization;

namespace TruckParking;

[GenerateSerializer(false, null, 0)]
public sealed class SetParkingBuildingAssignmentCmd : InputCommand {
    public readonly EntityId ParkingAreaId;
    public readonly EntityId BuildingId;

    /// <summary>
    /// This overload accepts only buildings implementing IEntityAssignedWithVehicles, while the
    /// id-based constructor accepts any id; the processor checks the building's type when the
    /// command runs.
    /// </summary>
    public SetParkingBuildingAssignmentCmd(ParkingAreaEntity parkingArea, IEntityAssignedWithVehicles building) :
        this(parkingArea.Id, building.Id) { }

    public SetParkingBuildingAssignmentCmd(EntityId parkingAreaId, EntityId buildingId) {
        ParkingAreaId = parkingAreaId;
        BuildingId = buildingId;
    }

    public static void Serialize(SetParkingBuildingAssignmentCmd value, BlobWriter writer) {
        if (writer.TryStartClassSerialization(value)) {
            writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
        }
    }

    protected override void SerializeData(BlobWriter writer) {
        base.SerializeData(writer);
        EntityId.Serialize(ParkingAreaId, writer);
        // The write order here must mirror the two reads in DeserializeData; swapping them would
        // give each field the other's id.
        EntityId.Serialize(BuildingId, writer);
    }

    public static SetParkingBuildingAssignmentCmd Deserialize(BlobReader reader) {
        SetParkingBuildingAssignmentCmd setParkingBuildingAssignmentCmd;
        if (reader.TryStartClassDeserialization(out setParkingBuildingAssignmentCmd)) {
            reader.EnqueueDataDeserialization(setParkingBuildingAssignmentCmd, s_deserializeDataDelayedAction);
        }
        return setParkingBuildingAssignmentCmd;
    }

    protected override void DeserializeData(BlobReader reader) {
        base.DeserializeData(reader);
        reader.SetField(this, "ParkingAreaId", EntityId.Deserialize(reader));
        // Each name passed to SetField must equal its readonly field's name.
        reader.SetField(this, "BuildingId", EntityId.Deserialize(reader));
    }

    static SetParkingBuildingAssignmentCmd() {
        s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer) { ((SetParkingBuildingAssignmentCmd)obj).SerializeData(writer); };
        s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader) { ((SetParkingBuildingAssignmentCmd)obj).DeserializeData(reader); };
    }

    private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;

    private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;
}
