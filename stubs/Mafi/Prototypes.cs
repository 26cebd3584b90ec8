// Stand-in for the game (stubs/): localized strings, entity ids and transforms, prototypes, the
// prototypes db and the mod contract. Not the game's code; written from the mod's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi.Core.Prototypes;
using Mafi.Serialization;

namespace Mafi.Localization {
	public readonly record struct LocStrFormatted(string Id, string Value) {
		public override string ToString() => Value;
	}

	public static class LocalizationManager {
		public static LocStrFormatted CreateAlreadyLocalizedStr(string id, string localizedText) => new LocStrFormatted(id, localizedText);
	}
}

namespace Mafi.Core {
	public readonly record struct EntityId(int Value) {
		public static readonly EntityId Invalid = new EntityId(0);

		public bool IsNotValid => Value <= 0;

		public static void Serialize(EntityId value, BlobWriter writer) => writer.WriteInt(value.Value);
		public static EntityId Deserialize(BlobReader reader) => new EntityId(reader.ReadInt());

		public override string ToString() => "#" + Value;
	}

	/// <summary>Where a static entity stands: its centre tile and quarter turns counter-clockwise.</summary>
	public readonly record struct TileTransform(Tile2i Position, int QuarterTurns = 0) {
		public AngleDegrees1f Transform(AngleDegrees1f angle) => new AngleDegrees1f(angle.Degrees + 90 * QuarterTurns).Normalized;

		public RelTile2f Transform(RelTile2f vector) {
			for (int i = 0; i < ((QuarterTurns % 4) + 4) % 4; i++) {
				vector = new RelTile2f(-vector.Y, vector.X);
			}
			return vector;
		}

		public static void Serialize(TileTransform value, BlobWriter writer) {
			Tile2i.Serialize(value.Position, writer);
			writer.WriteInt(value.QuarterTurns);
		}

		public static TileTransform Deserialize(BlobReader reader) => new TileTransform(Tile2i.Deserialize(reader), reader.ReadInt());
	}
}

namespace Mafi.Core.Prototypes {
	public class Proto {
		public Proto(ID id, Str strings) {
			Id = id;
			Strings = strings;
		}

		public ID Id { get; }
		public Str Strings { get; }
		public bool IsAvailable { get; private set; } = true;

		public void SetAvailability(bool isAvailable) => IsAvailable = isAvailable;

		public override string ToString() => Id.Value;

		public readonly struct ID : IEquatable<ID> {
			public readonly string Value;

			public ID(string value) {
				Value = value;
			}

			public bool Equals(ID other) => Value == other.Value;
			public override bool Equals(object obj) => obj is ID other && Equals(other);
			public override int GetHashCode() => Value?.GetHashCode() ?? 0;
			public static bool operator ==(ID a, ID b) => a.Equals(b);
			public static bool operator !=(ID a, ID b) => !a.Equals(b);
			public override string ToString() => Value;

			public static void Serialize(ID value, BlobWriter writer) => writer.WriteString(value.Value);
			public static ID Deserialize(BlobReader reader) => new ID(reader.ReadString());
		}

		public readonly record struct Str(Localization.LocStrFormatted Name, Localization.LocStrFormatted Description) {
			public static readonly Str Empty = default;
		}
	}

	/// <summary>A prototype of an entity, which names the class of its entities.</summary>
	public class EntityProto : Proto {
		public EntityProto(ID id, Str strings, Type entityType) : base(id, strings) {
			EntityType = entityType;
		}

		public Type EntityType { get; }
	}

	public enum AllSubcategoryPolicy {
		Disabled,
	}

	public sealed class ToolbarCategoryProto : Proto {
		public ToolbarCategoryProto(ID id, Str strings, float order, string iconPath, bool forceOrder, string editorPrefix,
			AllSubcategoryPolicy? allSubcategoryPolicy, string[] tags, ToolbarCategoryProto parent) : base(id, strings) {
			Parent = parent;
		}

		public ToolbarCategoryProto Parent { get; }
	}

	public sealed class ProtosDb {
		private readonly Dictionary<Proto.ID, Proto> m_protos = new Dictionary<Proto.ID, Proto>();

		public T Add<T>(T proto) where T : Proto {
			if (!m_protos.TryAdd(proto.Id, proto)) {
				throw new InvalidOperationException($"Prototype '{proto.Id}' is already registered.");
			}
			return proto;
		}

		public bool TryGetProto<T>(Proto.ID id, out T proto) where T : Proto {
			proto = m_protos.TryGetValue(id, out Proto found) ? found as T : null;
			return proto != null;
		}

		public IEnumerable<T> All<T>() where T : Proto => m_protos.Values.OfType<T>();
	}
}

namespace Mafi.Core.Mods {
	public interface IMod {
		void RegisterPrototypes(ProtoRegistrator registrator);
		void RegisterDependencies(DependencyResolverBuilder depBuilder, ProtosDb protosDb, bool gameWasLoaded);
		void EarlyInit(DependencyResolver resolver);
		void Initialize(DependencyResolver resolver, bool gameWasLoaded);
	}

	public interface IConfig {
	}

	public sealed class ModManifest {
		public ModManifest(string id, string rootDirectoryPath) {
			Id = id;
			RootDirectoryPath = rootDirectoryPath;
		}

		public string Id { get; }
		public string RootDirectoryPath { get; }
	}

	public sealed class ModJsonConfig {
		public ModJsonConfig(IMod mod) {
		}
	}

	public sealed class ProtoRegistrator {
		public ProtoRegistrator(ProtosDb prototypesDb) {
			PrototypesDb = prototypesDb;
		}

		public ProtosDb PrototypesDb { get; }
	}
}
