/*
 * Supplies the mod's localized text through MultiLangLib under the mod id "TruckParking". Plain
 * strings are fetched with Get, while formatted strings go through Format with a "multilanglib."
 * prefixed key. Enum values are turned into key segments, and SlotWordId picks one of three plural
 * forms for the word "slot". Str and ProtoStr wrap text that is already translated into game
 * strings with fixed ids.
 */
using System;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using MultiLangLib;

namespace TruckParking
{
    internal static class TruckParkingLocalization
    {
	    private const string ModId = "TruckParking";
	    public static string ParkingToolbarName => Get("toolbar.name");
	    public static string ParkingToolbarDescription => Get("toolbar.description");
	    public static string LegacyName => Get("legacy.name");
	    public static string LegacyDescription => Get("legacy.description");

	    public static string FilterTitle => Get("inspector.filter.title");
	    public static string FilterTooltip => Get("inspector.filter.tooltip");
	    public static string ClearFilterTooltip => Get("inspector.filter.clear.tooltip");
	    public static string VehicleDirectionArrowTooltip => Get("inspector.rotation.tooltip");
	    public static string VehicleDirectionReverseTooltip => Get("inspector.rotation.reverse.tooltip");
	    public static string AssignmentTitle => Get("inspector.assignment.title");
	    public static string AssignmentTooltip => Get("inspector.assignment.tooltip");
	    public static string AssignmentCurrent => Get("inspector.assignment.current");
	    public static string ClearAssignmentTooltip => Get("inspector.assignment.clear.tooltip");
	    public static string NoAssignment => Get("inspector.assignment.none");
	    public static string ParkingSlotGoalName => Get("goal.parking_slot");

	    /// <summary>
	    /// Each property or method here runs a fresh lookup on every call, so it reflects the
	    /// current language.
	    /// </summary>
	    public static string SizeName(ParkingAreaSize size) => Get("size." + SizeId(size) + ".name");
	    public static string SizeDescription(ParkingAreaSize size) => Get("size." + SizeId(size) + ".description");
	    public static string StyleCategoryName(ParkingAreaStyle style) =>
		    Get("style." + StyleId(style) + ".category.name");
	    public static string StyleCategoryDescription(ParkingAreaStyle style) =>
		    Get("style." + StyleId(style) + ".category.description");
	    /// <summary>
	    /// Size, slot word and style names are resolved first and then passed as format arguments
	    /// along with the count.
	    /// </summary>
	    public static string ParkingAreaName(ParkingAreaSize size, int slotCount, ParkingAreaStyle style) =>
		    Format("area.name", Get("area.base_name"), Get("area.variant_size." + SizeId(size)), slotCount,
			    Get(SlotWordId(slotCount)), Get("style." + StyleId(style) + ".name"));
	    public static string ParkingAreaDescription(ParkingAreaGeometry geometry, int slotCount, ParkingAreaStyle style) =>
		    Format(slotCount == 1 ? "area.description.singular" : "area.description.plural", slotCount,
			    Get(SlotWordId(slotCount)), geometry.SlotLength, geometry.SlotWidth,
			    Get("style." + StyleId(style) + ".maintenance.description"));
	    public static string ParkingAreaNotFound(object parkingAreaId) =>
		    Format("error.parking_area_not_found", parkingAreaId);
	    public static string VehiclePrototypeUnsupported(object vehiclePrototypeId) =>
		    Format("error.vehicle_prototype_unsupported", vehiclePrototypeId);
	    public static string AssignedBuildingNotFound(object buildingId) =>
		    Format("error.assigned_building_not_found", buildingId);
	    public static string AssignedBuildingUnsupported(object buildingId) =>
		    Format("error.assigned_building_unsupported", buildingId);

	    /// <summary>
	    /// Creates an already localized string with an explicit stable Mafi identifier.
	    /// </summary>
	    public static LocStrFormatted Str(string id, string localizedText) =>
		    LocalizationManager.CreateAlreadyLocalizedStr(id, localizedText);

	    /// <summary>
	    /// Creates an already localized prototype string with stable name and description identifiers.
	    /// </summary>
	    public static Proto.Str ProtoStr(Proto.ID id, string localizedName, string localizedDescription) =>
		    new Proto.Str(LocalizationManager.CreateAlreadyLocalizedStr(id.Value + "__name", localizedName),
			    LocalizationManager.CreateAlreadyLocalizedStr(id.Value + "__desc", localizedDescription));

	    static string Get(string textId) => Lang.Get(ModId, textId);

	    static string Format(string textId, params object[] arguments) =>
		    Lang.Format("multilanglib." + ModId + "." + textId, arguments);

	    /// <summary>
	    /// Any size outside the four listed values throws ArgumentOutOfRangeException instead of
	    /// building a key that does not exist.
	    /// </summary>
	    static string SizeId(ParkingAreaSize size) {
		    switch (size) {
			    case ParkingAreaSize.Small:
				    return "small";
			    case ParkingAreaSize.Medium:
				    return "medium";
			    case ParkingAreaSize.Large:
				    return "large";
			    case ParkingAreaSize.Super:
				    return "super";
			    default:
				    throw new ArgumentOutOfRangeException(nameof(size), size,
					    "Unsupported parking size.");
		    }
	    }

	    static string StyleId(ParkingAreaStyle style) {
		    switch (style) {
			    case ParkingAreaStyle.Transparent:
				    return "transparent";
			    case ParkingAreaStyle.Paved:
				    return "paved";
			    default:
				    throw new ArgumentOutOfRangeException(nameof(style), style,
					    "Unsupported parking style.");
		    }
	    }

	    /// <summary>
	    /// Counts ending in 11 to 14 take "slot.many" (12 and 112 both do), since this check comes
	    /// before the last-digit check.
	    /// </summary>
	    static string SlotWordId(int slotCount) {
		    var lastTwoDigits = slotCount % 100;
		    if (lastTwoDigits >= 11 && lastTwoDigits <= 14) {
			    return "slot.many";
		    }

		    // Last digit 1 gives "slot.singular" (1, 21), digits 2 to 4 give "slot.few" (3, 24),
		    // and any other digit, including 0, gives "slot.many".
		    switch (slotCount % 10) {
			    case 1:
				    return "slot.singular";
			    case 2:
			    case 3:
			    case 4:
				    return "slot.few";
			    default:
				    return "slot.many";
		    }
	    }
    }
}
