using Mafi;
using Mafi.Core.Entities.Static.Layout;

namespace TruckParking {
	/// <summary>
	/// Gives each parking-area variant its placeholder model: a blank plane of the area's size with
	/// one marking for each slot, where ParkingAreaLayout puts the slot.
	/// </summary>
	public sealed class ParkingAreaModelFactory : IEntityModelFactory<ParkingAreaProto> {
		public EntityModel CreateModel(ParkingAreaProto proto) {
			RelTile2i size = proto.Layout.Size;
			var model = new EntityModel(proto.Id.Value, new RelTile2f(size.X, size.Y), new RelTile2f(0, 0));
			for (int slotIndex = 0; slotIndex < proto.SlotCount; slotIndex++) {
				model.Children.Add(new EntityModel("SlotMarking", new RelTile2f(proto.SlotWidth, size.Y),
					ParkingAreaLayout.GetSlotCenterOffset(proto, slotIndex)));
			}
			return model;
		}
	}
}
