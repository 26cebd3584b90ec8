/*
 * Input command that allows or disallows one vehicle prototype at one parking area.
 * ParkingAreaCommandsProcessor reads the prototype through VehiclePrototypeId. When IsAllowed is
 * true, the processor rejects prototypes that are not vehicles or that are rocket transporters.
 * The three fields go through two-stage blob serialization: Serialize and Deserialize register the
 * instance, then the cached delegates run SerializeData and DeserializeData. Both must agree on
 * the order area id, prototype id, flag.
 */
using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Input;
using Mafi.Core.Prototypes;
using Mafi.Serialization;

namespace TruckParking;

[GenerateSerializer(false, null, 0)]
public sealed class SetParkingTruckFilterCmd : InputCommand {
    public readonly EntityId ParkingAreaId;
    /// <summary>
    /// Holds any driving entity prototype id, not only trucks; the constructor taking a
    /// DrivingEntityProto fills it from vehicleProto.Id.
    /// </summary>
    public readonly Proto.ID TruckPrototypeId;
    public readonly bool IsAllowed;

    /// <summary>
    /// Read-only alias of TruckPrototypeId; the processor uses this name, while serialization and
    /// SetField use the underlying field.
    /// </summary>
    public Proto.ID VehiclePrototypeId => TruckPrototypeId;

    public SetParkingTruckFilterCmd(ParkingAreaEntity parkingArea, DrivingEntityProto vehicleProto, bool isAllowed) :
        this(parkingArea.Id, vehicleProto.Id, isAllowed) { }

    public SetParkingTruckFilterCmd(EntityId parkingAreaId, Proto.ID truckPrototypeId, bool isAllowed) {
        ParkingAreaId = parkingAreaId;
        TruckPrototypeId = truckPrototypeId;
        IsAllowed = isAllowed;
    }

    public static void Serialize(SetParkingTruckFilterCmd value, BlobWriter writer) {
        if (writer.TryStartClassSerialization(value)) {
            writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
        }
    }

    protected override void SerializeData(BlobWriter writer) {
        base.SerializeData(writer);
        EntityId.Serialize(ParkingAreaId, writer);
        Proto.ID.Serialize(TruckPrototypeId, writer);
        // The bool is written last, so DeserializeData must read it last.
        writer.WriteBool(IsAllowed);
    }

    public static SetParkingTruckFilterCmd Deserialize(BlobReader reader) {
        SetParkingTruckFilterCmd setParkingTruckFilterCmd;
        if (reader.TryStartClassDeserialization(out setParkingTruckFilterCmd)) {
            reader.EnqueueDataDeserialization(setParkingTruckFilterCmd, s_deserializeDataDelayedAction);
        }
        return setParkingTruckFilterCmd;
    }

    protected override void DeserializeData(BlobReader reader) {
        base.DeserializeData(reader);
        reader.SetField(this, "ParkingAreaId", EntityId.Deserialize(reader));
        // The name passed is "TruckPrototypeId", the stored field, not the VehiclePrototypeId
        // property, which has no field of its own.
        reader.SetField(this, "TruckPrototypeId", Proto.ID.Deserialize(reader));
        reader.SetField(this, "IsAllowed", reader.ReadBool());
    }

    static SetParkingTruckFilterCmd() {
        s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer) { ((SetParkingTruckFilterCmd)obj).SerializeData(writer); };
        s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader) { ((SetParkingTruckFilterCmd)obj).DeserializeData(reader); };
    }

    private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;

    private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;
}
