/*
 * Input command naming one parking area whose vehicle filter should be cleared;
 * ParkingAreaCommandsProcessor resolves the id and calls ClearVehicleFilter on the entity.
 * Serialization happens in two stages. Serialize and Deserialize register the instance with the
 * writer or reader, and the per-type delegates later call SerializeData or DeserializeData. Those
 * two methods must handle the fields in the same order, base data first.
 */
using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Input;
using Mafi.Serialization;

namespace TruckParking;

[GenerateSerializer(false, null, 0)]
public sealed class ClearParkingVehicleFilterCmd : InputCommand {
    public readonly EntityId ParkingAreaId;

    /// <summary>
    /// Only the entity's Id is kept; the command never stores the entity.
    /// </summary>
    public ClearParkingVehicleFilterCmd(ParkingAreaEntity parkingArea) : this(parkingArea.Id) { }

    public ClearParkingVehicleFilterCmd(EntityId parkingAreaId) {
        ParkingAreaId = parkingAreaId;
    }

    public static void Serialize(ClearParkingVehicleFilterCmd value, BlobWriter writer) {
        if (writer.TryStartClassSerialization(value)) {
            writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
        }
    }

    protected override void SerializeData(BlobWriter writer) {
        base.SerializeData(writer);
        EntityId.Serialize(ParkingAreaId, writer);
    }

    public static ClearParkingVehicleFilterCmd Deserialize(BlobReader reader) {
        ClearParkingVehicleFilterCmd clearParkingVehicleFilterCmd;
        // When TryStartClassDeserialization returns false, no data read is enqueued and the out
        // value is returned as the reader set it.
        if (reader.TryStartClassDeserialization(out clearParkingVehicleFilterCmd)) {
            reader.EnqueueDataDeserialization(clearParkingVehicleFilterCmd, s_deserializeDataDelayedAction);
        }
        return clearParkingVehicleFilterCmd;
    }

    protected override void DeserializeData(BlobReader reader) {
        base.DeserializeData(reader);
        // The "ParkingAreaId" string must match the readonly field's name for SetField to assign
        // it.
        reader.SetField(this, "ParkingAreaId", EntityId.Deserialize(reader));
    }

    static ClearParkingVehicleFilterCmd() {
        s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer) { ((ClearParkingVehicleFilterCmd)obj).SerializeData(writer); };
        s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader) { ((ClearParkingVehicleFilterCmd)obj).DeserializeData(reader); };
    }

    private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;

    private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;
}
