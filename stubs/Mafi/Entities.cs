// Stand-in for the game (stubs/): entities, static entities with layouts, the entities manager,
// cloneable entity config and placeholder models. Not the game's code; written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Prototypes;
using Mafi.Core.Terrain;
using Mafi.Serialization;

namespace Mafi.Core.Entities {
	public interface IEntity {
		EntityId Id { get; }
		bool IsDestroyed { get; }
	}

	/// <summary>An entity that vehicles can be assigned to.</summary>
	public interface IEntityAssignedWithVehicles : IEntity {
	}

	public interface IEntityWithCloneableConfig {
		void AddToConfig(EntityConfigData data);
		void ApplyConfig(EntityConfigData data);
	}

	public abstract class Entity : IEntity {
		protected Entity(EntityId id) {
			Id = id;
		}

		public EntityId Id { get; protected set; }
		public bool IsDestroyed { get; internal set; }
		public bool IsEnabled { get; set; } = true;
	}

	public sealed class EntityContext {
	}

	public interface IEntitiesManager {
		bool TryGetEntity<T>(EntityId id, out T entity) where T : class, IEntity;
		IEnumerable<T> GetAllEntitiesOfType<T>() where T : class, IEntity;
	}

	public sealed class EntitiesManager : IEntitiesManager {
		private readonly Dictionary<EntityId, IEntity> m_entities = new Dictionary<EntityId, IEntity>();
		private readonly TerrainOccupancyManager m_occupancy;
		private readonly EntityContext m_context;
		private int m_lastId;

		public EntitiesManager(TerrainOccupancyManager occupancy, EntityContext context) {
			m_occupancy = occupancy;
			m_context = context;
		}

		public EntityId NextId() => new EntityId(++m_lastId);

		/// <summary>Adds a built or loaded entity; a static one occupies the tiles of its layout.</summary>
		public T Add<T>(T entity) where T : Entity {
			m_entities.Add(entity.Id, entity);
			m_lastId = Math.Max(m_lastId, entity.Id.Value);
			if (entity is StaticEntity staticEntity) {
				m_occupancy.Occupy(staticEntity);
			}
			return entity;
		}

		/// <summary>Builds the entity class that the prototype names, as the player places it.</summary>
		public StaticEntity Place(LayoutEntityProto proto, TileTransform transform) {
			return Add((StaticEntity)Activator.CreateInstance(proto.EntityType, NextId(), proto, transform, m_context));
		}

		public void Destroy(Entity entity) {
			m_entities.Remove(entity.Id);
			entity.IsDestroyed = true;
			if (entity is StaticEntity staticEntity) {
				m_occupancy.Release(staticEntity);
			}
		}

		public bool TryGetEntity<T>(EntityId id, out T entity) where T : class, IEntity {
			entity = m_entities.TryGetValue(id, out IEntity found) ? found as T : null;
			return entity != null;
		}

		public IEnumerable<T> GetAllEntitiesOfType<T>() where T : class, IEntity => m_entities.Values.OfType<T>();
	}

	/// <summary>Keeps what an entity stores of its settings for copying them to another.</summary>
	public sealed class EntityConfigData {
		private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

		public ImmutableArray<EntityId>? LinkedEntities { get; set; }

		public void SetArray<T>(string key, ImmutableArray<T> values, Action<T, BlobWriter> serializer) {
			var writer = new BlobWriter();
			writer.WriteInt(values.Length);
			foreach (T value in values) {
				serializer(value, writer);
			}
			m_values[key] = writer.ToArray();
		}

		public ImmutableArray<T>? GetArray<T>(string key, Func<BlobReader, T> deserializer) {
			if (!m_values.TryGetValue(key, out object stored) || !(stored is byte[] bytes)) {
				return null;
			}
			var reader = new BlobReader(bytes);
			var values = new T[reader.ReadInt()];
			for (int i = 0; i < values.Length; i++) {
				values[i] = deserializer(reader);
			}
			return ImmutableArray.Create(values);
		}

		public void SetBool(string key, bool value) => m_values[key] = value;

		public bool? GetBool(string key) => m_values.TryGetValue(key, out object stored) && stored is bool value ? value : (bool?)null;
	}
}

namespace Mafi.Core.Entities.Static {
	public interface IStaticEntity : IEntity {
	}

	public abstract class StaticEntity : Entity, IStaticEntity {
		protected StaticEntity(EntityId id, LayoutEntityProto prototype, TileTransform transform) : base(id) {
			Prototype = prototype;
			Transform = transform;
		}

		public LayoutEntityProto Prototype { get; protected set; }
		public TileTransform Transform { get; protected set; }
		public bool IsConstructed { get; set; } = true;
	}
}

namespace Mafi.Core.Entities.Static.Layout {
	public class LayoutEntityProto : EntityProto {
		public LayoutEntityProto(ID id, Str strings, EntityLayout layout, Type entityType, ToolbarCategoryProto category = null)
			: base(id, strings, entityType) {
			Layout = layout;
			Category = category;
		}

		public EntityLayout Layout { get; }
		public ToolbarCategoryProto Category { get; }
	}

	/// <summary>
	/// A rectangle of tiles around the centre tile of its transform; odd quarter turns swap its sides.
	/// </summary>
	public sealed class EntityLayout {
		public EntityLayout(RelTile2i size) {
			Size = size;
		}

		public RelTile2i Size { get; }

		public Tile3f GetCenter(TileTransform transform) {
			RelTile2i size = RotatedSize(transform);
			return new Tile3f(transform.Position.X - size.X / 2 + size.X / 2.0, transform.Position.Y - size.Y / 2 + size.Y / 2.0, 0);
		}

		public Tile2i TransformPoint_RelToCenterTile(RelTile2i point, TileTransform transform) {
			RelTile2f rotated = transform.Transform(new RelTile2f(point.X, point.Y));
			return transform.Position + new RelTile2i((int)rotated.X, (int)rotated.Y);
		}

		public RelTile2f TransformDirection(RelTile2f direction, TileTransform transform) => transform.Transform(direction);

		public IEnumerable<Tile2i> GetOccupiedTiles(TileTransform transform) {
			RelTile2i size = RotatedSize(transform);
			for (int x = 0; x < size.X; x++) {
				for (int y = 0; y < size.Y; y++) {
					yield return new Tile2i(transform.Position.X - size.X / 2 + x, transform.Position.Y - size.Y / 2 + y);
				}
			}
		}

		private RelTile2i RotatedSize(TileTransform transform) => transform.QuarterTurns % 2 == 0 ? Size : new RelTile2i(Size.Y, Size.X);
	}

	/// <summary>
	/// Stand-in for the renderer's side: it asks the factory registered for a prototype type for the
	/// model of each such prototype.
	/// </summary>
	public interface IEntityModelFactory<in TProto> where TProto : LayoutEntityProto {
		EntityModel CreateModel(TProto proto);
	}

	/// <summary>A placeholder model: a named flat box with child boxes placed relative to its centre.</summary>
	public sealed class EntityModel {
		public EntityModel(string name, RelTile2f size, RelTile2f offset) {
			Name = name;
			Size = size;
			Offset = offset;
		}

		public string Name { get; }
		public RelTile2f Size { get; }
		public RelTile2f Offset { get; }
		public List<EntityModel> Children { get; } = new List<EntityModel>();
	}
}

namespace Mafi.Base.Prototypes.Buildings {
	/// <summary>A static entity that only decorates the map.</summary>
	public class DecorationEntity : StaticEntity {
		public DecorationEntity(EntityId id, LayoutEntityProto proto, TileTransform transform, EntityContext context)
			: base(id, proto, transform) {
		}

		protected virtual void SerializeData(BlobWriter writer) {
			EntityId.Serialize(Id, writer);
			Proto.ID.Serialize(Prototype.Id, writer);
			TileTransform.Serialize(Transform, writer);
			writer.WriteBool(IsEnabled);
			writer.WriteBool(IsConstructed);
		}

		protected virtual void DeserializeData(BlobReader reader) {
			Id = EntityId.Deserialize(reader);
			Proto.ID protoId = Proto.ID.Deserialize(reader);
			Prototype = reader.Resolver.Resolve<ProtosDb>().TryGetProto(protoId, out LayoutEntityProto proto)
				? proto
				: throw new InvalidOperationException($"Prototype '{protoId}' of a saved entity is missing.");
			Transform = TileTransform.Deserialize(reader);
			IsEnabled = reader.ReadBool();
			IsConstructed = reader.ReadBool();
		}
	}
}
