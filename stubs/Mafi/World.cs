// Stand-in for the game (stubs/): terrain, surfaces, occupancy, logistics zones, roads, products,
// fuel stations and the space program's buildings, as plain as the mod's calls allow. Not the
// game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Core.Terrain {
	public readonly record struct Tile2iIndex(int Value);

	public readonly record struct TileSurfaceSlimId(int Value) {
		public TerrainTileSurfaceProto AsProtoOrPhantom(TerrainManager terrain) => terrain.GetSurfaceProtoOrPhantom(this);
	}

	public readonly record struct TileSurfaceData(TileSurfaceSlimId SurfaceSlimId);

	public sealed class TerrainTileSurfaceProto : Proto {
		public static readonly TerrainTileSurfaceProto Phantom = new TerrainTileSurfaceProto(new ID("PhantomSurface"), Str.Empty, Percent.Hundred);

		public TerrainTileSurfaceProto(ID id, Str strings, Percent maintenanceScale) : base(id, strings) {
			MaintenanceScale = maintenanceScale;
		}

		public Percent MaintenanceScale { get; }
	}

	/// <summary>A flat rectangle of tiles, some off limits, some with a surface.</summary>
	public sealed class TerrainManager {
		private readonly HashSet<Tile2i> m_offLimits = new HashSet<Tile2i>();
		private readonly Dictionary<Tile2iIndex, TileSurfaceData> m_surfaces = new Dictionary<Tile2iIndex, TileSurfaceData>();
		private readonly List<TerrainTileSurfaceProto> m_surfaceProtos = new List<TerrainTileSurfaceProto> { TerrainTileSurfaceProto.Phantom };

		public TerrainManager(int width, int height) {
			Width = width;
			Height = height;
		}

		public int Width { get; }
		public int Height { get; }

		public bool IsOffLimitsOrInvalid(Tile2i tile) => tile.X < 0 || tile.Y < 0 || tile.X >= Width || tile.Y >= Height || m_offLimits.Contains(tile);

		public void SetOffLimits(Tile2i tile, bool isOffLimits) {
			if (isOffLimits) {
				m_offLimits.Add(tile);
			} else {
				m_offLimits.Remove(tile);
			}
		}

		public Tile2iIndex GetTileIndex(Tile2i tile) => new Tile2iIndex(tile.Y * Width + tile.X);

		public bool TryGetTileSurface(Tile2iIndex index, out TileSurfaceData surface) => m_surfaces.TryGetValue(index, out surface);

		public void SetSurface(Tile2i tile, TerrainTileSurfaceProto surface) {
			if (!m_surfaceProtos.Contains(surface)) {
				m_surfaceProtos.Add(surface);
			}
			m_surfaces[GetTileIndex(tile)] = new TileSurfaceData(new TileSurfaceSlimId(m_surfaceProtos.IndexOf(surface)));
		}

		internal TerrainTileSurfaceProto GetSurfaceProtoOrPhantom(TileSurfaceSlimId id) =>
			id.Value > 0 && id.Value < m_surfaceProtos.Count ? m_surfaceProtos[id.Value] : TerrainTileSurfaceProto.Phantom;
	}

	/// <summary>Which static entities stand on which tiles.</summary>
	public sealed class TerrainOccupancyManager {
		private readonly Dictionary<Tile2iIndex, List<EntityId>> m_occupants = new Dictionary<Tile2iIndex, List<EntityId>>();

		public TerrainOccupancyManager(TerrainManager terrainManager) {
			TerrainManager = terrainManager;
		}

		public TerrainManager TerrainManager { get; }

		public bool TryGetAnyOccupyingEntityExcept(Tile2iIndex index, EntityId except, out EntityId occupant) {
			occupant = m_occupants.TryGetValue(index, out var ids) ? ids.FirstOrDefault(id => id != except) : EntityId.Invalid;
			return !occupant.IsNotValid;
		}

		internal void Occupy(StaticEntity entity) {
			foreach (Tile2i tile in entity.Prototype.Layout.GetOccupiedTiles(entity.Transform)) {
				Tile2iIndex index = TerrainManager.GetTileIndex(tile);
				if (!m_occupants.TryGetValue(index, out var ids)) {
					m_occupants[index] = ids = new List<EntityId>();
				}
				ids.Add(entity.Id);
			}
		}

		internal void Release(StaticEntity entity) {
			foreach (var ids in m_occupants.Values) {
				ids.Remove(entity.Id);
			}
		}
	}
}

namespace Mafi.Core.Vehicles {
	public sealed class LogisticsZone {
		private readonly Tile2i m_min;
		private readonly Tile2i m_max;

		public LogisticsZone(ulong mask, Tile2i min, Tile2i max) {
			Mask = mask;
			m_min = min;
			m_max = max;
		}

		public ulong Mask { get; }

		public bool Contains(Tile2i tile) => tile.X >= m_min.X && tile.Y >= m_min.Y && tile.X <= m_max.X && tile.Y <= m_max.Y;
	}

	public interface ILogisticsZonesManager {
		LogisticsZone DefaultZone { get; }
		Option<LogisticsZone> GetDefaultLogisticsZoneFor(StaticEntity entity);
	}

	/// <summary>Zones are rectangles; an entity belongs to the first zone that holds its centre tile.</summary>
	public sealed class LogisticsZonesManager : ILogisticsZonesManager {
		private readonly List<LogisticsZone> m_zones = new List<LogisticsZone>();

		public LogisticsZone DefaultZone { get; } = new LogisticsZone(1UL, new Tile2i(int.MinValue, int.MinValue), new Tile2i(int.MaxValue, int.MaxValue));

		public LogisticsZone AddZone(ulong mask, Tile2i min, Tile2i max) {
			var zone = new LogisticsZone(mask, min, max);
			m_zones.Add(zone);
			return zone;
		}

		public Option<LogisticsZone> GetDefaultLogisticsZoneFor(StaticEntity entity) => m_zones.FirstOrDefault(z => z.Contains(entity.Transform.Position));
	}
}

namespace Mafi.Core.Roads {
	public static class RoadEntityProtoBase {
		public static readonly Percent ROAD_MAINTENANCE_SCALE = 80.Percent();
	}
}

namespace Mafi.Core.Products {
	public sealed class ProductProto : Proto {
		public static readonly ProductProto Phantom = new ProductProto(new ID("PhantomProduct"), Str.Empty);

		public ProductProto(ID id, Str strings) : base(id, strings) {
		}
	}

	public readonly record struct Quantity(int Value) {
		public bool IsZero => Value == 0;
	}

	public readonly record struct ProductQuantity(ProductProto Product, Quantity Quantity);

	public sealed class VehicleCargo {
		private readonly List<ProductQuantity> m_products = new List<ProductQuantity>();

		public bool IsEmpty => m_products.Count == 0;
		public ProductQuantity FirstOrPhantom => IsEmpty ? new ProductQuantity(ProductProto.Phantom, default) : m_products[0];

		public void Add(ProductProto product, Quantity quantity) => m_products.Add(new ProductQuantity(product, quantity));
		public void Clear() => m_products.Clear();
	}
}

namespace Mafi.Core.Buildings.FuelStations {
	public sealed class FuelStation : StaticEntity, IEntityAssignedWithVehicles {
		public FuelStation(EntityId id, LayoutEntityProto proto, TileTransform transform, ProductProto fuelProto) : base(id, proto, transform) {
			FuelProto = fuelProto;
		}

		public ProductProto FuelProto { get; }
		public Quantity StoredFuel { get; set; }
	}
}

namespace Mafi.Core.SpaceProgram {
	public sealed class RocketDepot : StaticEntity {
		public RocketDepot(EntityId id, LayoutEntityProto proto, TileTransform transform) : base(id, proto, transform) {
		}
	}

	public sealed class RocketBase : StaticEntity {
		public RocketBase(EntityId id, LayoutEntityProto proto, TileTransform transform) : base(id, proto, transform) {
		}
	}
}
