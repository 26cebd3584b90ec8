/*
 * Input command that sets how vehicles are turned at one parking area, carrying the area id and a
 * ParkingVehicleDirection. ParkingAreaCommandsProcessor passes it down the same
 * SetVehicleDirection path used by the boolean rotation command. The processor refreshes the
 * parking manager only if the stored direction changes. Serialization is two-stage through the
 * blob writer and reader, with SerializeData and DeserializeData handling the id first and the
 * direction second.
 */
using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Input;
using Mafi.Serialization;

namespace TruckParking;

[GenerateSerializer(false, null, 0)]
public sealed class SetParkingVehicleDirectionCmd : InputCommand {
    public readonly EntityId ParkingAreaId;
    public readonly ParkingVehicleDirection Direction;

    /// <summary>
    /// Stores only the area's Id, taken when the command is built.
    /// </summary>
    public SetParkingVehicleDirectionCmd(ParkingAreaEntity parkingArea, ParkingVehicleDirection direction) :
        this(parkingArea.Id, direction) { }

    public SetParkingVehicleDirectionCmd(EntityId parkingAreaId, ParkingVehicleDirection direction) {
        ParkingAreaId = parkingAreaId;
        Direction = direction;
    }

    public static void Serialize(SetParkingVehicleDirectionCmd value, BlobWriter writer) {
        if (writer.TryStartClassSerialization(value)) {
            writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
        }
    }

    protected override void SerializeData(BlobWriter writer) {
        base.SerializeData(writer);
        EntityId.Serialize(ParkingAreaId, writer);
        // The enum goes out as its underlying int, so the numbers assigned to
        // ParkingVehicleDirection members decide what a written command means when it is read
        // back.
        writer.WriteInt((int)Direction);
    }

    public static SetParkingVehicleDirectionCmd Deserialize(BlobReader reader) {
        SetParkingVehicleDirectionCmd setParkingVehicleDirectionCmd;
        if (reader.TryStartClassDeserialization(out setParkingVehicleDirectionCmd)) {
            reader.EnqueueDataDeserialization(setParkingVehicleDirectionCmd, s_deserializeDataDelayedAction);
        }
        return setParkingVehicleDirectionCmd;
    }

    protected override void DeserializeData(BlobReader reader) {
        base.DeserializeData(reader);
        reader.SetField(this, "ParkingAreaId", EntityId.Deserialize(reader));
        // Read as an int and cast back to the enum, matching the WriteInt in SerializeData; the
        // two calls must change together.
        reader.SetField(this, "Direction", (ParkingVehicleDirection)reader.ReadInt());
    }

    static SetParkingVehicleDirectionCmd() {
        s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer) { ((SetParkingVehicleDirectionCmd)obj).SerializeData(writer); };
        s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader) { ((SetParkingVehicleDirectionCmd)obj).DeserializeData(reader); };
    }

    private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;

    private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;
}
