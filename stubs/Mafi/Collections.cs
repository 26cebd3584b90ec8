// Stand-in for the game (stubs/): the collections of the game's API that the mod calls, on top of
// the framework's own. Not the game's code.
using System.Collections;
using System.Collections.Generic;
using Mafi.Serialization;

namespace Mafi.Collections {
	public class Lyst<T> : List<T> {
	}

	public class Dict<TKey, TValue> : Dictionary<TKey, TValue> {
	}

	public interface IReadOnlySet<T> : IReadOnlyCollection<T> {
		bool Contains(T item);
	}

	public class Set<T> : HashSet<T>, IReadOnlySet<T> {
		public Set() {
		}

		public Set(IEnumerable<T> items) : base(items) {
		}

		public bool IsNotEmpty => Count > 0;

		public void AddRange(IEnumerable<T> items) => UnionWith(items);

		public ImmutableCollections.ImmutableArray<T> ToImmutableArray() => new ImmutableCollections.ImmutableArray<T>(new List<T>(this).ToArray());

		public static void Serialize(Set<T> value, BlobWriter writer) {
			writer.WriteInt(value.Count);
			foreach (T item in value) {
				writer.WriteGeneric(item);
			}
		}

		public static Set<T> Deserialize(BlobReader reader) {
			var set = new Set<T>();
			for (int count = reader.ReadInt(); count > 0; count--) {
				set.Add(reader.ReadGeneric<T>());
			}
			return set;
		}
	}
}

namespace Mafi.Collections.ImmutableCollections {
	public readonly struct ImmutableArray<T> : IEnumerable<T> {
		public static readonly ImmutableArray<T> Empty = new ImmutableArray<T>(new T[0]);
		private readonly T[] m_items;

		internal ImmutableArray(T[] items) {
			m_items = items;
		}

		public int Length => m_items?.Length ?? 0;

		public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_items ?? new T[0])).GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public static class ImmutableArray {
		public static ImmutableArray<T> Create<T>(params T[] items) => new ImmutableArray<T>((T[])items.Clone());
	}
}
