// Stand-in for the game (stubs/): the plain value types, options and logging of the game's API that
// the mod calls. Not the game's code; written from the mod's calls.
using System;

namespace Mafi {
	/// <summary>An optional reference: either a value or none.</summary>
	public readonly struct Option<T> where T : class {
		public static readonly Option<T> None = default;
		private readonly T m_value;

		public Option(T value) {
			m_value = value;
		}

		public bool HasValue => m_value != null;
		public bool IsNone => m_value == null;
		public T Value => m_value ?? throw new InvalidOperationException("Option has no value.");
		public T ValueOrNull => m_value;

		public T ValueOr(T other) => m_value ?? other;

		public static implicit operator Option<T>(T value) => new Option<T>(value);
	}

	public static class Log {
		public static void Info(string message) => Console.WriteLine("[info] " + message);
		public static void Error(string message) => Console.Error.WriteLine("[error] " + message);
	}

	public interface IAction<in T> {
		void Invoke(T obj);
	}

	public readonly struct VersionSlim {
	}

	/// <summary>A number of the game's fixed-point kind; the stand-in keeps a double.</summary>
	public readonly record struct Fix64(double Value) : IComparable<Fix64> {
		public static readonly Fix64 MaxValue = new Fix64(double.MaxValue);

		public int CompareTo(Fix64 other) => Value.CompareTo(other.Value);
		public static bool operator <(Fix64 a, Fix64 b) => a.Value < b.Value;
		public static bool operator >(Fix64 a, Fix64 b) => a.Value > b.Value;
		public static bool operator <=(Fix64 a, Fix64 b) => a.Value <= b.Value;
		public static bool operator >=(Fix64 a, Fix64 b) => a.Value >= b.Value;
	}

	/// <summary>A percentage kept in hundredths of a percent, so that sums stay exact.</summary>
	public readonly record struct Percent(int RawValue) {
		public static readonly Percent Zero = new Percent(0);
		public static readonly Percent Hundred = new Percent(10000);

		public Percent Max(Percent other) => RawValue >= other.RawValue ? this : other;
		public static Percent operator -(Percent a, Percent b) => new Percent(a.RawValue - b.RawValue);
		public override string ToString() => (RawValue / 100.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
	}

	public readonly record struct Tile2i(int X, int Y) {
		public Tile2f CenterTile2f => new Tile2f(X + 0.5, Y + 0.5);

		public static RelTile2i operator -(Tile2i a, Tile2i b) => new RelTile2i(a.X - b.X, a.Y - b.Y);
		public static Tile2i operator +(Tile2i a, RelTile2i b) => new Tile2i(a.X + b.X, a.Y + b.Y);

		public static void Serialize(Tile2i value, Serialization.BlobWriter writer) {
			writer.WriteInt(value.X);
			writer.WriteInt(value.Y);
		}

		public static Tile2i Deserialize(Serialization.BlobReader reader) => new Tile2i(reader.ReadInt(), reader.ReadInt());

		public override string ToString() => $"[{X}, {Y}]";
	}

	public readonly record struct RelTile2i(int X, int Y) {
		public long LengthSqr => (long)X * X + (long)Y * Y;
	}

	public readonly record struct RelTile1i(int Value) {
		public static readonly RelTile1i Zero = new RelTile1i(0);

		public long Squared => (long)Value * Value;
		public static RelTile1i operator *(RelTile1i a, int b) => new RelTile1i(a.Value * b);
		public static bool operator <=(RelTile1i a, RelTile1i b) => a.Value <= b.Value;
		public static bool operator >=(RelTile1i a, RelTile1i b) => a.Value >= b.Value;
	}

	public readonly record struct RelTile1f(double Value) {
		public Fix64 Squared => new Fix64(Value * Value);
	}

	public readonly record struct Tile2f(double X, double Y) {
		public Fix64 DistanceSqrTo(Tile2f other) => new Fix64((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
		public Tile3f ExtendHeight(HeightTilesF height) => new Tile3f(X, Y, height.Value);

		public static Tile2f operator +(Tile2f a, RelTile2f b) => new Tile2f(a.X + b.X, a.Y + b.Y);
		public override string ToString() => $"({X}, {Y})";
	}

	public readonly record struct RelTile2f(double X, double Y);

	public readonly record struct Tile3f(double X, double Y, double Z) {
		public Tile2f Xy => new Tile2f(X, Y);
	}

	public readonly record struct HeightTilesF(double Value) {
		public static readonly HeightTilesF Zero = new HeightTilesF(0);
	}

	/// <summary>A compass direction in degrees.</summary>
	public readonly record struct AngleDegrees1f(double Degrees) {
		public AngleDegrees1f Rotated180Deg => new AngleDegrees1f(Degrees + 180);
		public AngleDegrees1f Normalized => new AngleDegrees1f(((Degrees % 360) + 360) % 360);

		public static void Serialize(AngleDegrees1f value, Serialization.BlobWriter writer) => writer.WriteDouble(value.Degrees);
		public static AngleDegrees1f Deserialize(Serialization.BlobReader reader) => new AngleDegrees1f(reader.ReadDouble());

		public override string ToString() => Degrees + "°";
	}

	public static class NumberExtensions {
		public static AngleDegrees1f Degrees(this int degrees) => new AngleDegrees1f(degrees);
		public static Percent Percent(this int percent) => new Percent(percent * 100);
		public static RelTile1f Tiles(this double tiles) => new RelTile1f(tiles);
	}

	public static class MafiMath {
		/// <summary>Calls the action for every tile offset that lies on the circle of the radius.</summary>
		public static void IterateCirclePoints(int radius, Action<int, int> action) {
			for (int dx = -radius; dx <= radius; dx++) {
				for (int dy = -radius; dy <= radius; dy++) {
					if ((int)Math.Round(Math.Sqrt(dx * dx + dy * dy)) == radius) {
						action(dx, dy);
					}
				}
			}
		}
	}
}
