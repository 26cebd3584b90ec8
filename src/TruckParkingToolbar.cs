/*
 * Registers the parking toolbar tree in the prototype database: one top-level category, two
 * visible style subcategories under it, and four size subcategories that are added but marked
 * unavailable. TruckParkingToolbarIds holds the fixed ids and maps enum values to them. Each
 * category's text comes from TruckParkingLocalization, keyed by the same id. The parent category
 * is added first so that each child can reference it.
 */
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;

namespace TruckParking {
	internal static class TruckParkingToolbarIds {
		public static readonly Proto.ID Parking = new Proto.ID("TruckParking_Toolbar_Parking");
		public static readonly Proto.ID Transparent = new Proto.ID("TruckParking_Toolbar_Parking_Transparent");
		public static readonly Proto.ID Paved = new Proto.ID("TruckParking_Toolbar_Parking_Paved");
		public static readonly Proto.ID Small = new Proto.ID("TruckParking_Toolbar_Parking_Small");
		public static readonly Proto.ID Medium = new Proto.ID("TruckParking_Toolbar_Parking_Medium");
		public static readonly Proto.ID Large = new Proto.ID("TruckParking_Toolbar_Parking_Large");
		public static readonly Proto.ID Super = new Proto.ID("TruckParking_Toolbar_Parking_Super");

		/// <summary>
		/// A size value outside the four declared ones falls back to the Medium id instead of
		/// throwing, unlike ForStyle.
		/// </summary>
		public static Proto.ID ForSize(ParkingAreaSize size) {
			return size switch {
				ParkingAreaSize.Small => Small,
				ParkingAreaSize.Medium => Medium,
				ParkingAreaSize.Large => Large,
				ParkingAreaSize.Super => Super,
				_ => Medium
			};
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException for a style outside Transparent and Paved, such as a
		/// cast integer like (ParkingAreaStyle)5.
		/// </summary>
		public static Proto.ID ForStyle(ParkingAreaStyle style) {
			return style switch {
				ParkingAreaStyle.Transparent => Transparent,
				ParkingAreaStyle.Paved => Paved,
				_ => throw new System.ArgumentOutOfRangeException(nameof(style), style, "Unsupported parking style.")
			};
		}
	}

	internal static class TruckParkingToolbar {
		internal const string ParkingCategoryIcon = "Assets/TruckParking/Icons/Parking-Category.png";
		internal const string TransparentParkingIcon = "Assets/TruckParking/Icons/Parking-Transparent.png";
		internal const string PavedParkingIcon = "Assets/TruckParking/Icons/Parking-Paved.png";

		public static void Register(ProtoRegistrator registrator) {
			var db = registrator.PrototypesDb;
			// The top-level category uses order 121 among toolbar categories, sets its
			// all-subcategory policy to Disabled, and has no parent.
			var parkingCategory = db.Add(new ToolbarCategoryProto(
				TruckParkingToolbarIds.Parking,
				TruckParkingLocalization.ProtoStr(
					TruckParkingToolbarIds.Parking,
					TruckParkingLocalization.ParkingToolbarName,
					TruckParkingLocalization.ParkingToolbarDescription),
				order: 121.0f,
				iconPath: ParkingCategoryIcon,
				forceOrder: false,
				editorPrefix: "",
				allSubcategoryPolicy: AllSubcategoryPolicy.Disabled,
				tags: null,
				parent: null
			));

			// Orders 1 and 2 place Transparent before Paved within the parking category.
			AddStyle(db, TruckParkingToolbarIds.Transparent, ParkingAreaStyle.Transparent, order: 1.0f, TransparentParkingIcon, parkingCategory);
			AddStyle(db, TruckParkingToolbarIds.Paved, ParkingAreaStyle.Paved, order: 2.0f, PavedParkingIcon, parkingCategory);

			// Size categories get orders 101 to 104, after both styles, and reuse the category
			// icon.
			AddHiddenLegacySize(db, TruckParkingToolbarIds.Small, ParkingAreaSize.Small, order: 101.0f, ParkingCategoryIcon, parkingCategory);
			AddHiddenLegacySize(db, TruckParkingToolbarIds.Medium, ParkingAreaSize.Medium, order: 102.0f, ParkingCategoryIcon, parkingCategory);
			AddHiddenLegacySize(db, TruckParkingToolbarIds.Large, ParkingAreaSize.Large, order: 103.0f, ParkingCategoryIcon, parkingCategory);
			AddHiddenLegacySize(db, TruckParkingToolbarIds.Super, ParkingAreaSize.Super, order: 104.0f, ParkingCategoryIcon, parkingCategory);
		}

		/// <summary>
		/// Style subcategories leave allSubcategoryPolicy null, unlike the Disabled policy on the
		/// parent.
		/// </summary>
		private static void AddStyle(ProtosDb db, Proto.ID id, ParkingAreaStyle style, float order, string iconPath, ToolbarCategoryProto parent) {
			db.Add(new ToolbarCategoryProto(
				id,
				TruckParkingLocalization.ProtoStr(id, TruckParkingLocalization.StyleCategoryName(style), TruckParkingLocalization.StyleCategoryDescription(style)),
				order,
				iconPath,
				forceOrder: false,
				editorPrefix: "",
				allSubcategoryPolicy: null,
				tags: null,
				parent: parent
			));
		}

		/// <summary>
		/// Builds a subcategory like AddStyle, but with size-based text, then calls
		/// SetAvailability(false) so it stays registered while marked unavailable.
		/// </summary>
		private static void AddHiddenLegacySize(ProtosDb db, Proto.ID id, ParkingAreaSize size, float order, string iconPath, ToolbarCategoryProto parent) {
			db.Add(new ToolbarCategoryProto(
				id,
				TruckParkingLocalization.ProtoStr(id, TruckParkingLocalization.SizeName(size), TruckParkingLocalization.SizeDescription(size)),
				order,
				iconPath,
				forceOrder: false,
				editorPrefix: "",
				allSubcategoryPolicy: null,
				tags: null,
				parent: parent
			)).SetAvailability(false);
		}
	}
}
