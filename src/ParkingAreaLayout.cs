using System;
using Mafi;

namespace TruckParking {
	/// <summary>
	/// Where the slots of an area lie: side by side across the area, in slot order, as offsets from
	/// the area's centre.
	/// </summary>
	public static class ParkingAreaLayout {
		/// <summary>
		/// The tile under the slot's centre, relative to the area's centre tile. An area of odd width
		/// has its centre in the middle of that tile, an even one on its lower edge.
		/// </summary>
		public static RelTile2i GetSlotOffset(int slotCount, int slotIndex, ParkingAreaSize size) {
			int slotWidth = ParkingAreaGeometry.For(size).SlotWidth;
			double centerOffset = GetSlotCenterOffset(slotCount, slotIndex, slotWidth);
			return new RelTile2i((int)Math.Floor(centerOffset + (slotCount * slotWidth % 2) / 2.0), 0);
		}

		public static RelTile2f GetSlotCenterOffset(ParkingAreaProto proto, int slotIndex) {
			return new RelTile2f(GetSlotCenterOffset(proto.SlotCount, slotIndex, proto.SlotWidth), 0);
		}

		private static double GetSlotCenterOffset(int slotCount, int slotIndex, int slotWidth) {
			return (slotIndex + 0.5) * slotWidth - slotCount * slotWidth / 2.0;
		}
	}
}
