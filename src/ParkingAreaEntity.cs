namespace TruckParking;

using System;
using Mafi;
using Mafi.Base.Prototypes.Buildings;
using Mafi.Collections;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static.Layout;
using static Mafi.Core.Prototypes.Proto;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Serialization;

/// <summary>
/// Decoration entity placed on the map to mark one parking spot for trucks.
/// </summary>
[GenerateSerializer(false)]
public sealed class ParkingAreaEntity : DecorationEntity, IEntityWithCloneableConfig {
  private static readonly string[] s_airVehicleNameMarkers = new[] {
    "Airship",
    "AirVehicle",
    "Aircraft",
    "Airplane",
    "Aeroplane",
    "Helicopter",
    "Heli",
    "Rotorcraft",
    "Zeppelin"
  };

  private const string FilterConfigKey = "TruckParking_AllowedTruckPrototypeIds";
  private const string VehicleRotationConfigKey = "TruckParking_IsVehicleRotationEnabled";
  private const string VehicleReverseConfigKey = "TruckParking_IsVehicleRotationReversed";
  private const string AssignedBuildingSaveMarkerPrefix = "TruckParking_Internal_AssignedBuilding_";
  private static readonly ID s_vehicleRotationSaveMarker = new ID("TruckParking_Internal_VehicleRotationEnabled");
  private static readonly ID s_vehicleReverseSaveMarker = new ID("TruckParking_Internal_VehicleRotationReversed");
  private Set<ID> m_allowedTruckPrototypeIds = new Set<ID>();
  private ParkingVehicleDirection m_vehicleDirection;
  private EntityId m_assignedBuildingId = EntityId.Invalid;
  private static readonly Action<object, BlobWriter> s_serializeDataDelayedAction =
    (obj, writer) => ((ParkingAreaEntity)obj).SerializeData(writer);
  private static readonly Action<object, BlobReader> s_deserializeDataDelayedAction =
    (obj, reader) => ((ParkingAreaEntity)obj).DeserializeData(reader);

  /// <summary>
  /// Gets the vehicle prototype IDs allowed by this spot. Empty means all trucks.
  /// </summary>
  public IReadOnlySet<ID> AllowedTruckPrototypeIds {
    get { return m_allowedTruckPrototypeIds; }
  }

  /// <summary>
  /// Gets the vehicle prototype IDs allowed by this spot. Empty means all vehicles.
  /// </summary>
  public IReadOnlySet<ID> AllowedVehiclePrototypeIds {
    get { return AllowedTruckPrototypeIds; }
  }

  /// <summary>
  /// Gets a value indicating whether this spot has an explicit optional truck filter.
  /// </summary>
  public bool HasExplicitTruckFilter {
    get { return HasExplicitVehicleFilter; }
  }

  /// <summary>
  /// Gets a value indicating whether this spot has an explicit optional vehicle filter.
  /// </summary>
  public bool HasExplicitVehicleFilter {
    get { return m_allowedTruckPrototypeIds.IsNotEmpty; }
  }

  /// <summary>
  /// Gets the vehicle direction/mode configured for this spot.
  /// </summary>
  public ParkingVehicleDirection VehicleDirection {
    get { return m_vehicleDirection; }
  }

  /// <summary>
  /// Gets a value indicating whether the vehicle direction/rotation section is enabled.
  /// </summary>
  public bool IsVehicleRotationEnabled {
    get { return m_vehicleDirection != ParkingVehicleDirection.Off; }
  }

  /// <summary>
  /// Gets the buildable or region linked to this parking spot.
  /// </summary>
  public EntityId? AssignedBuildingId {
    // EntityId.Invalid is kept internally and exposed as null.
    get { return m_assignedBuildingId.IsNotValid ? null : m_assignedBuildingId; }
  }

  /// <summary>
  /// Gets a value indicating whether this parking spot is assigned to a buildable or region.
  /// </summary>
  public bool HasAssignedBuilding {
    get { return !m_assignedBuildingId.IsNotValid; }
  }

  /// <summary>
  /// Initializes a new instance of the <see cref="ParkingAreaEntity"/> class.
  /// </summary>
  public ParkingAreaEntity(EntityId id, LayoutEntityProto proto, TileTransform transform, EntityContext context)
    : base(id, proto, transform, context) {
  }

  /// <summary>
  /// Checks whether a truck can be targeted by this parking spot.
  /// Empty filter means all truck prototypes are allowed.
  /// </summary>
  public bool IsTruckAllowed(Truck truck) {
    return IsVehicleAllowed(truck);
  }

  /// <summary>
  /// Checks whether a truck prototype is explicitly selected by the optional truck filter.
  /// </summary>
  public bool IsTruckExplicitlyAllowed(TruckProto truckProto) {
    return IsVehicleExplicitlyAllowed(truckProto);
  }

  /// <summary>
  /// Selects or clears one truck prototype for the optional truck filter.
  /// </summary>
  internal void SetTruckAllowed(ID truckProtoId, bool isAllowed) {
    SetVehicleAllowed(truckProtoId, isAllowed);
  }

  /// <summary>
  /// Checks whether a vehicle can be targeted by this parking spot.
  /// Empty filter means all vehicle prototypes are allowed.
  /// </summary>
  public bool IsVehicleAllowed(Vehicle vehicle) {
    // An explicit filter replaces the air-vehicle exclusion entirely: a listed air vehicle is
    // allowed, and an unlisted truck is refused. Only an empty filter applies the name heuristic.
    return HasExplicitVehicleFilter
      ? m_allowedTruckPrototypeIds.Contains(vehicle.Prototype.Id)
      : !IsLikelyAirVehicle(vehicle);
  }

  /// <summary>
  /// This is a name heuristic. It checks the vehicle type, the prototype type, the entity type and
  /// the prototype ID, and any one match excludes the vehicle.
  /// </summary>
  internal static bool IsLikelyAirVehicle(Vehicle vehicle) {
    DrivingEntityProto prototype = vehicle.Prototype;
    return ContainsAirVehicleMarker(vehicle.GetType().FullName)
      || ContainsAirVehicleMarker(prototype.GetType().FullName)
      || ContainsAirVehicleMarker(prototype.EntityType?.FullName)
      || ContainsAirVehicleMarker(prototype.Id.Value);
  }

  /// <summary>
  /// Null or empty names never match.
  /// </summary>
  private static bool ContainsAirVehicleMarker(string? value) {
    if (string.IsNullOrEmpty(value)) {
      return false;
    }

    foreach (string marker in s_airVehicleNameMarkers) {
      // This is a case-insensitive substring match, so any name merely containing a marker, such
      // as "Heli", counts as an air vehicle.
      if (value.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Checks whether a vehicle prototype is explicitly selected by the optional vehicle filter.
  /// </summary>
  public bool IsVehicleExplicitlyAllowed(DrivingEntityProto vehicleProto) {
    return m_allowedTruckPrototypeIds.Contains(vehicleProto.Id);
  }

  /// <summary>
  /// Selects or clears one vehicle prototype for the optional vehicle filter.
  /// </summary>
  internal void SetVehicleAllowed(ID vehicleProtoId, bool isAllowed) {
    if (isAllowed) {
      m_allowedTruckPrototypeIds.Add(vehicleProtoId);
    } else {
      m_allowedTruckPrototypeIds.Remove(vehicleProtoId);
    }
  }

  /// <summary>
  /// Clears the optional vehicle filter. Empty filter means all vehicles are allowed.
  /// </summary>
  internal void ClearVehicleFilter() {
    m_allowedTruckPrototypeIds.Clear();
  }

  /// <summary>
  /// Enables or disables the arrow-direction vehicle rotation mode.
  /// </summary>
  internal void SetVehicleRotationEnabled(bool isEnabled) {
    SetVehicleDirection(isEnabled ? ParkingVehicleDirection.Arrow : ParkingVehicleDirection.Off);
  }

  /// <summary>
  /// Sets the vehicle direction/mode configured for this spot.
  /// </summary>
  internal void SetVehicleDirection(ParkingVehicleDirection direction) {
    // Any value other than Arrow or Reverse, including an undefined enum value, is stored as Off.
    m_vehicleDirection = direction switch {
      ParkingVehicleDirection.Arrow => direction,
      ParkingVehicleDirection.Reverse => direction,
      _ => ParkingVehicleDirection.Off,
    };
  }

  /// <summary>
  /// Resolves the visual compass direction for a vehicle that reaches this parking spot.
  /// Returns null when the parking direction rule is disabled.
  /// </summary>
  internal AngleDegrees1f? ResolveVehicleDirection(AngleDegrees1f arrowDirection) {
    switch (m_vehicleDirection) {
      case ParkingVehicleDirection.Arrow:
        return arrowDirection;
      case ParkingVehicleDirection.Reverse:
        // Example: an arrow at 90 degrees gives 270.
        return arrowDirection.Rotated180Deg.Normalized;
      default:
        return null;
    }
  }

  /// <summary>
  /// Assigns this parking spot to a buildable or region.
  /// </summary>
  internal void SetAssignedBuilding(EntityId buildingId) {
    m_assignedBuildingId = buildingId;
  }

  /// <summary>
  /// Clears the assigned buildable or region from this parking spot.
  /// </summary>
  internal void ClearAssignedBuilding() {
    m_assignedBuildingId = EntityId.Invalid;
  }

  /// <summary>
  /// Stores the vehicle filter, the direction mode and the assigned buildable or region
  /// in the cloneable entity config.
  /// </summary>
  public void AddToConfig(EntityConfigData data) {
    data.SetArray<ID>(
      FilterConfigKey,
      m_allowedTruckPrototypeIds.ToImmutableArray(),
      ID.Serialize);
    // Two flags encode three modes. Both false means Off, and this code never writes both as true.
    data.SetBool(VehicleRotationConfigKey, m_vehicleDirection == ParkingVehicleDirection.Arrow);
    data.SetBool(VehicleReverseConfigKey, m_vehicleDirection == ParkingVehicleDirection.Reverse);
    data.LinkedEntities = HasAssignedBuilding
      ? ImmutableArray.Create(m_assignedBuildingId)
      : ImmutableArray<EntityId>.Empty;
  }

  /// <summary>
  /// Restores the settings stored by AddToConfig. Keep this aligned with AddToConfig.
  /// </summary>
  public void ApplyConfig(EntityConfigData data) {
    // The filter is replaced only when the key exists, so config data without it keeps the current
    // filter. Direction and building, by contrast, are always overwritten below and fall back to
    // Off and unassigned.
    ImmutableArray<ID>? filter = data.GetArray<ID>(FilterConfigKey, ID.Deserialize);
    if (filter.HasValue) {
      m_allowedTruckPrototypeIds.Clear();
      m_allowedTruckPrototypeIds.AddRange(filter.Value);
    }

    m_vehicleDirection = GetVehicleDirection(
      data.GetBool(VehicleRotationConfigKey) ?? false,
      data.GetBool(VehicleReverseConfigKey) ?? false);
    m_assignedBuildingId = EntityId.Invalid;
    ImmutableArray<EntityId>? linkedEntities = data.LinkedEntities;
    if (linkedEntities.HasValue) {
      // The first valid linked entity becomes the assignment. Invalid entries are skipped.
      foreach (EntityId buildingId in linkedEntities.Value) {
        if (!buildingId.IsNotValid) {
          m_assignedBuildingId = buildingId;
          break;
        }
      }
    }

  }

  /// <summary>
  /// Serializes custom class data. Schema: parent layout entity data, then one set holding the optional
  /// truck filter prototype IDs together with the vehicle direction, vehicle reverse and assigned buildable or region markers.
  /// </summary>
  public static new void Serialize(ParkingAreaEntity value, BlobWriter writer) {
    // When the writer declines to start the class, nothing more is written for this instance.
    if (!writer.TryStartClassSerialization(value)) {
      return;
    }

    // The field data is written later through the queued delegate, not immediately.
    writer.EnqueueDataSerialization(value, s_serializeDataDelayedAction);
  }

  protected override void SerializeData(BlobWriter writer) {
    base.SerializeData(writer);
    // Work on a copy so the direction and building markers below never enter the live filter set.
    var allowedSetForSave = new Set<ID>(m_allowedTruckPrototypeIds);
    // The saved schema is a single ID set, so the direction mode and the assigned building travel
    // as reserved IDs mixed into the filter. InitializeInternalConfigAfterLoad strips them out
    // again. Renaming any marker or the prefix makes existing saves lose these settings, and the
    // old marker text then stays in the filter as an unknown prototype ID.
    if (m_vehicleDirection == ParkingVehicleDirection.Arrow) {
      allowedSetForSave.Add(s_vehicleRotationSaveMarker);
    } else if (m_vehicleDirection == ParkingVehicleDirection.Reverse) {
      allowedSetForSave.Add(s_vehicleReverseSaveMarker);
    }

    if (HasAssignedBuilding) {
      // Example: building 42 is saved as the ID "TruckParking_Internal_AssignedBuilding_42".
      allowedSetForSave.Add(new ID(AssignedBuildingSaveMarkerPrefix + m_assignedBuildingId.Value));
    }

    Set<ID>.Serialize(allowedSetForSave, writer);
  }

  /// <summary>
  /// Deserializes custom class data. Can handle previous data version.
  /// </summary>
  public static new ParkingAreaEntity Deserialize(BlobReader reader) {
    ParkingAreaEntity value;
    if (!reader.TryStartClassDeserialization(out value)) {
      return value;
    }

    // The field data is read later through the queued delegate, so this returns the instance
    // before its fields are filled.
    reader.EnqueueDataDeserialization(value, s_deserializeDataDelayedAction);
    return value;
  }

  protected override void DeserializeData(BlobReader reader) {
    base.DeserializeData(reader);
    // Until InitializeInternalConfigAfterLoad runs, this set still holds the marker IDs, so the
    // filter must not be read before then.
    reader.SetField<ParkingAreaEntity>(this, "m_allowedTruckPrototypeIds", Set<ID>.Deserialize(reader));
    // Reset here because the real values are decoded only after load, from the markers in the set.
    m_vehicleDirection = ParkingVehicleDirection.Off;
    m_assignedBuildingId = EntityId.Invalid;
    reader.RegisterInitAfterLoad<ParkingAreaEntity>(this, "InitializeInternalConfigAfterLoad", InitPriority.Normal);
  }

  [InitAfterLoad(InitPriority.Normal)]
  private void InitializeInternalConfigAfterLoad(DependencyResolver resolver) {
    // Remove reports whether the marker was present, which both reads the flag and cleans the
    // filter in one step.
    bool isArrowDirection = m_allowedTruckPrototypeIds.Remove(s_vehicleRotationSaveMarker);
    bool isReverseDirection = m_allowedTruckPrototypeIds.Remove(s_vehicleReverseSaveMarker);
    m_vehicleDirection = GetVehicleDirection(isArrowDirection, isReverseDirection);
    ID assignedBuildingMarker = default;
    // Only the first entry with the prefix is used. Any further ones stay in the filter.
    foreach (ID allowedTruckPrototypeId in m_allowedTruckPrototypeIds) {
      if (allowedTruckPrototypeId.Value.StartsWith(AssignedBuildingSaveMarkerPrefix, StringComparison.Ordinal)) {
        assignedBuildingMarker = allowedTruckPrototypeId;
        // If the suffix does not parse, or is zero or negative, the spot stays unassigned, but the
        // marker is still removed below.
        if (int.TryParse(allowedTruckPrototypeId.Value.Substring(AssignedBuildingSaveMarkerPrefix.Length), out int buildingId)
            && buildingId > 0) {
          m_assignedBuildingId = new EntityId(buildingId);
        }

        break;
      }
    }

    // An ID of default has a null Value, which here means no marker was found.
    if (assignedBuildingMarker.Value != null) {
      m_allowedTruckPrototypeIds.Remove(assignedBuildingMarker);
    }
  }

  private static ParkingVehicleDirection GetVehicleDirection(bool isArrowDirection, bool isReverseDirection) {
    // Reverse wins when both flags are set, so conflicting saved or config data gives one defined
    // mode.
    if (isReverseDirection) {
      return ParkingVehicleDirection.Reverse;
    }

    return isArrowDirection ? ParkingVehicleDirection.Arrow : ParkingVehicleDirection.Off;
  }
}
