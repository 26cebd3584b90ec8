/*
 * Checks what loading the mod puts into the game: the toolbar categories, the 48 parking area
 * prototypes with their texts, and a resolvable TruckParkingManager. It also checks how the slot
 * word is chosen for a count and where slots lie inside an area. The same tests check which
 * vehicle sizes fit a slot.
 */
using System;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;
using MultiLangLib;
using Xunit;

namespace TruckParking.Tests {
	public class LoadTests {
		[Fact]
		public void LoadingRegistersTheToolbarThe48VariantsAndTheManager() {
			using var world = new World();
			var categories = world.Game.ProtosDb.All<ToolbarCategoryProto>().ToList();
			ToolbarCategoryProto root = categories.Single(c => c.Parent == null);
			Assert.Equal("Parking", root.Strings.Name.Value);
			// Only the Transparent and Paved style categories are available under the root. The
			// four other children exist but are not available.
			Assert.Equal(new[] { "TruckParking_Toolbar_Parking_Transparent", "TruckParking_Toolbar_Parking_Paved" },
				categories.Where(c => c.Parent == root && c.IsAvailable).Select(c => c.Id.Value));
			Assert.Equal(4, categories.Count(c => c.Parent == root && !c.IsAvailable));

			var variants = world.Game.ProtosDb.All<ParkingAreaProto>().ToList();
			Assert.Equal(48, variants.Count);
			// Every variant has its own display name, so no two of the 48 read the same in the
			// toolbar.
			Assert.Equal(48, variants.Select(v => v.Strings.Name.Value).Distinct().Count());
			ParkingAreaProto paved = variants.Single(v => v.Size == ParkingAreaSize.Small && v.SlotCount == 1 && v.HasIntegratedSurface);
			Assert.Equal("Parking S, 1 slot, paved", paved.Strings.Name.Value);
			// A Small slot is 6 x 3 tiles, which is why the 5 x 3 test truck fits it further down.
			Assert.Equal("1 slot of 6 x 3 tiles. Parked vehicles need half the maintenance.", paved.Strings.Description.Value);
			Assert.Equal("TruckParking_Toolbar_Parking_Paved", paved.Category.Id.Value);
			Assert.NotNull(world.Game.Resolver.Resolve<TruckParkingManager>());
		}

		[Fact]
		public void SlotWordFollowsTheLastTwoDigitsOfTheCount() {
			// A fresh Guid keeps this test's language files in a directory of their own.
			string root = Path.Combine(Path.GetTempPath(), "TruckParkingLang" + Guid.NewGuid());
			Directory.CreateDirectory(Path.Combine(root, "Lang"));
			File.WriteAllText(Path.Combine(root, "Lang", "en.json"),
				"{\"area.name\": \"{2} {3}\", \"slot.singular\": \"one\", \"slot.few\": \"few\", \"slot.many\": \"many\"}");
			try {
				Lang.RegisterMod("TruckParking", root);
				// The word depends on the last two digits of the count. A last digit of 1 gives
				// singular unless the count ends in 11, and a last digit of 2 to 4 gives few
				// unless it ends in 12 to 14. Every other count gives many. For example, 21 gives
				// one, 22 gives few, 112 ends in 12 and gives many, and 0 gives many.
				Assert.Equal(
					new[] { "1 one", "21 one", "2 few", "4 few", "22 few", "0 many", "5 many", "11 many", "12 many", "14 many", "20 many", "112 many" },
					new[] { 1, 21, 2, 4, 22, 0, 5, 11, 12, 14, 20, 112 }.Select(n =>
						TruckParkingLocalization.ParkingAreaName(ParkingAreaSize.Small, n, ParkingAreaStyle.Paved)));
			} finally {
				// Registering again from the test base directory brings back the mod's real texts
				// for later tests, which rely on test parallelism being off for the assembly.
				Lang.RegisterMod("TruckParking", AppContext.BaseDirectory);
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void SlotsLieSideBySideWithAMarkingEachAndTakeVehiclesThatFitOne() {
			using var world = new World();
			world.Game.ProtosDb.TryGetProto(new Proto.ID("TruckParking_ParkingArea_Medium_Transparent_3"), out ParkingAreaProto medium);
			// In a three-slot Medium area the slot centres lie 4 tiles apart at -4, 0 and 4. The
			// tile offsets match.
			Assert.Equal(new[] { -4.0, 0.0, 4.0 }, Enumerable.Range(0, 3).Select(i => ParkingAreaLayout.GetSlotCenterOffset(medium, i).X));
			Assert.Equal(new[] { new RelTile2i(-4, 0), new RelTile2i(0, 0), new RelTile2i(4, 0) },
				Enumerable.Range(0, 3).Select(i => ParkingAreaLayout.GetSlotOffset(3, i, ParkingAreaSize.Medium)));
			// An odd-width area has its centre in the middle of its centre tile.
			Assert.Equal(new RelTile2i(-3, 0), ParkingAreaLayout.GetSlotOffset(3, 0, ParkingAreaSize.Small));
			// With two Small slots the first offset is -2, one tile less than the -3 of three
			// slots.
			Assert.Equal(new RelTile2i(-2, 0), ParkingAreaLayout.GetSlotOffset(2, 0, ParkingAreaSize.Small));

			EntityModel model = world.Game.Resolver.Resolve<IEntityModelFactory<ParkingAreaProto>>().CreateModel(medium);
			// The model from the registered factory is 12 x 8 tiles: three 4-tile slots side by
			// side. It has one child marking per slot at the same x offsets as the slot centres.
			Assert.Equal(new RelTile2f(12, 8), model.Size);
			Assert.Equal(new[] { -4.0, 0.0, 4.0 }, model.Children.Select(c => c.Offset.X));

			world.Game.ProtosDb.TryGetProto(new Proto.ID("TruckParking_ParkingArea_Small_Paved_1"), out ParkingAreaProto small);
			Assert.True(small.FitsVehicle(World.TruckProto));
			// A 7-tile-long truck overruns the 6-tile slot, and a 4-tile-wide one overruns its
			// 3-tile width.
			Assert.False(small.FitsVehicle(new Mafi.Core.Vehicles.Trucks.TruckProto(new Proto.ID("Long"), Proto.Str.Empty, new RelTile2f(7, 3))));
			Assert.False(small.FitsVehicle(new Mafi.Core.Vehicles.Trucks.TruckProto(new Proto.ID("Wide"), Proto.Str.Empty, new RelTile2f(5, 4))));
		}
	}
}
