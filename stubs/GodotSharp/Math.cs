// Stand-in for the Godot engine (GodotSharp): the math types, and the collections that Variant holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Godot
{
	public struct Vector2(float x, float y) : IEquatable<Vector2>
	{
		public float X = x;
		public float Y = y;
		public static readonly Vector2 Zero = new(0, 0);
		public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
		public readonly Vector2 Normalized() => Length() == 0 ? this : this / Length();
		public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
		public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
		public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
		public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
		public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
		public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
		public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
		public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
		public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
		public readonly bool Equals(Vector2 o) => X == o.X && Y == o.Y;
		public override readonly bool Equals(object o) => o is Vector2 v && Equals(v);
		public override readonly int GetHashCode() => HashCode.Combine(X, Y);
		public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X:0.###}, {Y:0.###})");
	}

	public struct Rect2(Vector2 position, Vector2 size)
	{
		public Vector2 Position { get; set; } = position;
		public Vector2 Size { get; set; } = size;
		public Rect2(float x, float y, float width, float height) : this(new(x, y), new(width, height)) { }
		public readonly Vector2 End => Position + Size;
		public readonly bool Intersects(Rect2 b) => Position.X < b.End.X && b.Position.X < End.X && Position.Y < b.End.Y && b.Position.Y < End.Y;
		public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
	}

	public struct Color(float r, float g, float b, float a = 1)
	{
		public float R = r, G = g, B = b, A = a;
		/// <summary>
		/// Only hex codes of six or eight digits, with or without '#', are read here, and a
		/// three-digit code or a color name throws; Godot's constructor accepts both.
		/// </summary>
		public Color(string rgba) : this(Hex(rgba, 0), Hex(rgba, 1), Hex(rgba, 2), rgba.TrimStart('#').Length >= 8 ? Hex(rgba, 3) : 1) { }
		static float Hex(string s, int i) => Convert.ToInt32(s.TrimStart('#').Substring(i * 2, 2), 16) / 255f;
		public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R:0.###}, {G:0.###}, {B:0.###}, {A:0.###})");
	}
}

namespace Godot.Collections
{
	/// <summary>
	/// Only enumeration is offered here, while Godot's Array also has Add, Count and an indexer.
	/// </summary>
	public class Array : IEnumerable<Variant>
	{
		readonly List<Variant> _items;
		public Array() => _items = new();
		public Array(IEnumerable<Variant> items) => _items = items.ToList();
		public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class Array<T> : IEnumerable<T>
	{
		readonly List<T> _items;
		public Array() => _items = new();
		public Array(IEnumerable<T> items) => _items = items.ToList();
		public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	/// <summary>
	/// Godot's Dictionary also has Count, Keys, Add and Remove, which this stub leaves out.
	/// </summary>
	public class Dictionary
	{
		readonly Dictionary<Variant, Variant> _items = new();
		public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }
		public bool ContainsKey(Variant key) => _items.ContainsKey(key);
	}
}
