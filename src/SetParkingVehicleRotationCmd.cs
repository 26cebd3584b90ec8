/*
 * Boolean input command that switches vehicle rotation on or off at one parking area, carrying the
 * area id and a flag. The processor turns the flag into a direction before the shared direction
 * path runs, so its effect matches SetParkingVehicleDirectionCmd with Arrow or Off. Its data
 * passes through the blob serializer in two stages. Serialize or Deserialize registers the
 * instance, and the cached delegates later call SerializeData or DeserializeData.
 */
using System;
using Mafi;
using Mafi.Core;
using Mafi.Core.Input;
using Mafi.Serialization;

namespace TruckParking;

/// <summary>
/// Command kept alongside the direction command. The processor maps true to Arrow and false to
/// Off.
/// </summary>
[GenerateSerializer(false, null, 0)]
public sealed class SetParkingVehicleRotationCmd : InputCommand {
    public readonly EntityId ParkingAreaId;
    /// <summary>
    /// Only two directions can be requested here; false requests Off whatever direction the area
    /// currently has.
    /// </summary>
    public readonly bool IsEnabled;

    public SetParkingVehicleRotationCmd(ParkingAreaEntity parkingArea, bool isEnabled) : this(parkingArea.Id, isEnabled) { }

    public SetParkingVehicleRotationCmd(EntityId parkingAreaId, bool isEnabled) {
        ParkingAreaId = parkingAreaId;
        IsEnabled = isEnabled;
    }

    public static void Serialize(SetParkingVehicleRotationCmd value, BlobWriter writer) {
        if (writer.TryStartClassSerialization(value)) {
            writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
        }
    }

    protected override void SerializeData(BlobWriter writer) {
        base.SerializeData(writer);
        EntityId.Serialize(ParkingAreaId, writer);
        // Writes the area id, then the flag; DeserializeData reads them back in that order.
        writer.WriteBool(IsEnabled);
    }

    public static SetParkingVehicleRotationCmd Deserialize(BlobReader reader) {
        SetParkingVehicleRotationCmd setParkingVehicleRotationCmd;
        if (reader.TryStartClassDeserialization(out setParkingVehicleRotationCmd)) {
            reader.EnqueueDataDeserialization(setParkingVehicleRotationCmd, s_deserializeDataDelayedAction);
        }
        return setParkingVehicleRotationCmd;
    }

    protected override void DeserializeData(BlobReader reader) {
        base.DeserializeData(reader);
        reader.SetField(this, "ParkingAreaId", EntityId.Deserialize(reader));
        // The names passed to SetField must match the readonly fields exactly.
        reader.SetField(this, "IsEnabled", reader.ReadBool());
    }

    /// <summary>
    /// The delegates cast the untyped object back to this command and call its instance methods.
    /// </summary>
    static SetParkingVehicleRotationCmd() {
        s_serializeDataDelayedAction = delegate(object obj, BlobWriter writer) { ((SetParkingVehicleRotationCmd)obj).SerializeData(writer); };
        s_deserializeDataDelayedAction = delegate(object obj, BlobReader reader) { ((SetParkingVehicleRotationCmd)obj).DeserializeData(reader); };
    }

    private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction;

    private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction;
}
