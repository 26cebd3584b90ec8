// Does the game's part through the stand-in in stubs/: loads the mod, builds a small world with one
// parking area and an idle truck, and steps the simulation until the truck is parked.
using System;
using System.Linq;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Game;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Trucks;
using TruckParking;

// Disposing the host when the program ends disposes the mod and then every class its resolver
// built; the constructor has already registered and initialized the mod.
using var game = new GameHost(new TruckParkingMod(new ModManifest("TruckParking", AppContext.BaseDirectory)));

foreach (ToolbarCategoryProto category in game.ProtosDb.All<ToolbarCategoryProto>()) {
	Console.WriteLine($"Category {category.Id}: {category.Strings.Name}{(category.IsAvailable ? "" : " (hidden)")}");
}
var variants = game.ProtosDb.All<ParkingAreaProto>().ToList();
// First throws if no variant matches; this one is Medium, unpaved (no integrated surface) and two
// slots wide.
ParkingAreaProto proto = variants.First(p => p.SlotCount == 2 && p.Size == ParkingAreaSize.Medium && !p.HasIntegratedSurface);
Console.WriteLine($"{variants.Count} parking-area variants, for example:");
Console.WriteLine($"  {proto.Strings.Name}: {proto.Strings.Description}");
EntityModel model = game.Resolver.Resolve<IEntityModelFactory<ParkingAreaProto>>().CreateModel(proto);
// A Medium slot is 4 wide and 8 long, so this prints 8 x 8 tiles with 2 slot markings, whose
// centres lie at -2 and +2.
Console.WriteLine($"  model {model.Size.X} x {model.Size.Y} tiles with {model.Children.Count} slot markings");

var area = (ParkingAreaEntity)game.Entities.Place(proto, new TileTransform(new Tile2i(20, 20)));
// The 5 x 3 footprint fits the Medium slot's 8 x 4.
var truckProto = new TruckProto(new Proto.ID("ExampleTruck"), Proto.Str.Empty, new RelTile2f(5, 3));
Truck truck = game.Vehicles.Add(new Truck(game.Entities.NextId(), truckProto, new Tile2f(30.5, 30.5)));
for (int update = 1; update <= 600; update++) {
	game.Update();
	// A multiplier other than 100% is taken as the sign that the truck has parked; if that does
	// not happen within 600 updates, nothing is printed.
	if (truck.Maintenance.DynamicExtraMultiplier != Percent.Hundred) {
		Console.WriteLine($"After {update} updates the truck stands at {truck.Position2f} facing {truck.Direction}, " +
			$"maintenance multiplier {truck.Maintenance.DynamicExtraMultiplier}.");
		break;
	}
}
