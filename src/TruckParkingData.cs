/*
 * Registers the toolbar, then adds one parking-area prototype for each size, style and slot count.
 * Each prototype is filed under the toolbar category of its style and gets its name and
 * description from TruckParkingLocalization.
 */
using System;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;

namespace TruckParking {
	/// <summary>
	/// Registers the toolbar and the 48 parking-area variants: 4 sizes x 2 styles x 1 to 6 slots.
	/// </summary>
	internal static class TruckParkingData {
		internal const int MaxSlotCount = 6;

		public static void Register(ProtoRegistrator registrator) {
			// This must run before the loop, because each variant below looks up its style's
			// category.
			TruckParkingToolbar.Register(registrator);
			ProtosDb db = registrator.PrototypesDb;
			foreach (ParkingAreaSize size in Enum.GetValues<ParkingAreaSize>()) {
				foreach (ParkingAreaStyle style in Enum.GetValues<ParkingAreaStyle>()) {
					db.TryGetProto(TruckParkingToolbarIds.ForStyle(style), out ToolbarCategoryProto category);
					for (int slotCount = 1; slotCount <= MaxSlotCount; slotCount++) {
						// For example "TruckParking_ParkingArea_Medium_Paved_2".
						var id = new Proto.ID($"TruckParking_ParkingArea_{size}_{style}_{slotCount}");
						db.Add(new ParkingAreaProto(
							id,
							TruckParkingLocalization.ProtoStr(
								id,
								TruckParkingLocalization.ParkingAreaName(size, slotCount, style),
								TruckParkingLocalization.ParkingAreaDescription(ParkingAreaGeometry.For(size), slotCount, style)),
							size,
							style,
							slotCount,
							category));
					}
				}
			}
		}
	}
}
