using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;

namespace TruckParking {
	/// <summary>
	/// Slot dimensions of one area size, in tiles: the length runs along a parked vehicle, the width
	/// across it.
	/// </summary>
	public readonly struct ParkingAreaGeometry {
		public readonly int SlotLength;
		public readonly int SlotWidth;

		public ParkingAreaGeometry(int slotLength, int slotWidth) {
			SlotLength = slotLength;
			SlotWidth = slotWidth;
		}

		public static ParkingAreaGeometry For(ParkingAreaSize size) {
			return size switch {
				ParkingAreaSize.Small => new ParkingAreaGeometry(6, 3),
				ParkingAreaSize.Large => new ParkingAreaGeometry(10, 5),
				ParkingAreaSize.Super => new ParkingAreaGeometry(12, 6),
				_ => new ParkingAreaGeometry(8, 4)
			};
		}
	}

	/// <summary>
	/// Prototype of a parking area: its slots stand side by side across the area, each one slot
	/// width wide and one slot length long. ParkingAreaEntity is its entity.
	/// </summary>
	public sealed class ParkingAreaProto : LayoutEntityProto {
		private readonly ParkingAreaGeometry m_geometry;

		public ParkingAreaProto(ID id, Str strings, ParkingAreaSize size, ParkingAreaStyle style, int slotCount, ToolbarCategoryProto category)
			: this(id, strings, ParkingAreaGeometry.For(size), size, style, slotCount, category) {
		}

		private ParkingAreaProto(ID id, Str strings, ParkingAreaGeometry geometry, ParkingAreaSize size, ParkingAreaStyle style, int slotCount,
			ToolbarCategoryProto category)
			: base(id, strings, new EntityLayout(new Mafi.RelTile2i(slotCount * geometry.SlotWidth, geometry.SlotLength)), typeof(ParkingAreaEntity), category) {
			m_geometry = geometry;
			Size = size;
			SlotCount = slotCount;
			HasIntegratedSurface = style == ParkingAreaStyle.Paved;
		}

		public ParkingAreaSize Size { get; }
		public int SlotCount { get; }
		public int SlotWidth => m_geometry.SlotWidth;
		/// <summary>Paved areas bring their own surface.</summary>
		public bool HasIntegratedSurface { get; }

		/// <summary>A vehicle fits when its footprint fits one slot, lengthwise.</summary>
		public bool FitsVehicle(DrivingEntityProto vehicleProto) {
			return vehicleProto.Size.X <= m_geometry.SlotLength && vehicleProto.Size.Y <= m_geometry.SlotWidth;
		}
	}
}
