/*
 * Input command that carries only a parking area's entity id and asks ParkingAreaCommandsProcessor
 * to drop that area's building assignment. The static Serialize and Deserialize entry points
 * register the instance with the blob writer or reader. The cached delegates later run
 * SerializeData or DeserializeData, so the fields written in SerializeData must be read back in
 * the same order, base data first.
 */
using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Input;
using Mafi.Serialization;

namespace TruckParking;

[GenerateSerializer(false, null, 0)]
public sealed class ClearParkingBuildingAssignmentCmd : InputCommand {
    public readonly EntityId ParkingAreaId;

    /// <summary>
    /// Convenience overload that reads the entity's Id at construction, so the command keeps no
    /// reference to the entity itself.
    /// </summary>
    public ClearParkingBuildingAssignmentCmd(ParkingAreaEntity parkingArea) : this(parkingArea.Id) { }

    public ClearParkingBuildingAssignmentCmd(EntityId parkingAreaId) {
        ParkingAreaId = parkingAreaId;
    }

    public static void Serialize(ClearParkingBuildingAssignmentCmd value, BlobWriter writer) {
        // Field data is enqueued only when TryStartClassSerialization returns true; otherwise
        // nothing further is written here.
        if (writer.TryStartClassSerialization(value)) {
            writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
        }
    }

    protected override void SerializeData(BlobWriter writer) {
        base.SerializeData(writer);
        EntityId.Serialize(ParkingAreaId, writer);
    }

    public static ClearParkingBuildingAssignmentCmd Deserialize(BlobReader reader) {
        ClearParkingBuildingAssignmentCmd clearParkingBuildingAssignmentCmd;
        if (reader.TryStartClassDeserialization(out clearParkingBuildingAssignmentCmd)) {
            reader.EnqueueDataDeserialization(clearParkingBuildingAssignmentCmd, s_deserializeDataDelayedAction);
        }
        return clearParkingBuildingAssignmentCmd;
    }

    protected override void DeserializeData(BlobReader reader) {
        base.DeserializeData(reader);
        // ParkingAreaId is readonly, so it is assigned through the reader by name, and the string
        // must stay equal to the field name.
        reader.SetField(this, "ParkingAreaId", EntityId.Deserialize(reader));
    }

    /// <summary>
    /// Both delegates are created once per type and cast the untyped object back to this command
    /// before calling its instance method.
    /// </summary>
    static ClearParkingBuildingAssignmentCmd() {
        s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer) { ((ClearParkingBuildingAssignmentCmd)obj).SerializeData(writer); };
        s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader) { ((ClearParkingBuildingAssignmentCmd)obj).DeserializeData(reader); };
    }

    private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;

    private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;
}
