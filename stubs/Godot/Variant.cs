// Stand-in for the Godot 4 C# API's value types: Variant (a box around any value, with the
// conversions the game uses), StringName and NodePath; plus the one conversion routine the stand-in
// uses for signal arguments, deferred calls, tweens and text resources.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Godot
{
	public readonly struct Variant
	{
		private readonly object _obj;

		internal Variant(object obj) { _obj = obj is Variant v ? v._obj : obj; }

		public object Obj => _obj;

		public static Variant From<T>(T from) => new Variant(from);
		public T As<T>() => (T)VariantConvert.To(_obj, typeof(T));

		public bool AsBool() => As<bool>();
		public int AsInt32() => As<int>();
		public long AsInt64() => As<long>();
		public float AsSingle() => As<float>();
		public double AsDouble() => As<double>();
		public string AsString() => _obj == null ? "<null>" : As<string>();
		public GodotObject AsGodotObject() => As<GodotObject>();

		public override string ToString() => AsString();

		public static implicit operator Variant(bool from) => new Variant(from);
		public static implicit operator Variant(byte from) => new Variant(from);
		public static implicit operator Variant(sbyte from) => new Variant(from);
		public static implicit operator Variant(short from) => new Variant(from);
		public static implicit operator Variant(ushort from) => new Variant(from);
		public static implicit operator Variant(int from) => new Variant(from);
		public static implicit operator Variant(uint from) => new Variant(from);
		public static implicit operator Variant(long from) => new Variant(from);
		public static implicit operator Variant(ulong from) => new Variant(from);
		public static implicit operator Variant(float from) => new Variant(from);
		public static implicit operator Variant(double from) => new Variant(from);
		public static implicit operator Variant(string from) => new Variant(from);
		public static implicit operator Variant(StringName from) => new Variant(from);
		public static implicit operator Variant(NodePath from) => new Variant(from);
		public static implicit operator Variant(GodotObject from) => new Variant(from);
		public static implicit operator Variant(Color from) => new Variant(from);
		public static implicit operator Variant(Vector2 from) => new Variant(from);
		public static implicit operator Variant(Vector2I from) => new Variant(from);
		public static implicit operator Variant(Rect2 from) => new Variant(from);
		public static implicit operator Variant(Rect2I from) => new Variant(from);

		public static explicit operator bool(Variant from) => from.As<bool>();
		public static explicit operator int(Variant from) => from.As<int>();
		public static explicit operator long(Variant from) => from.As<long>();
		public static explicit operator float(Variant from) => from.As<float>();
		public static explicit operator double(Variant from) => from.As<double>();
		public static explicit operator string(Variant from) => from.As<string>();
		public static explicit operator GodotObject(Variant from) => from.As<GodotObject>();
	}

	public sealed class StringName : IEquatable<StringName>
	{
		private readonly string _name;

		public StringName() : this("") { }
		public StringName(string name) { _name = name ?? ""; }

		public bool IsEmpty => _name.Length == 0;

		public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
		public static implicit operator string(StringName from) => from?._name;

		public static bool operator ==(StringName left, StringName right) =>
			ReferenceEquals(left, right) || (left is not null && left.Equals(right));
		public static bool operator !=(StringName left, StringName right) => !(left == right);

		public bool Equals(StringName other) => other is not null && other._name == _name;
		public override bool Equals(object obj) => obj is StringName other && Equals(other);
		public override int GetHashCode() => _name.GetHashCode();
		public override string ToString() => _name;
	}

	public sealed class NodePath : IEquatable<NodePath>
	{
		private readonly string _path;

		public NodePath() : this("") { }
		public NodePath(string path) { _path = path ?? ""; }

		public bool IsEmpty => _path.Length == 0;
		public bool IsAbsolute() => _path.StartsWith('/');

		public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
		public static implicit operator string(NodePath from) => from?._path;

		public static bool operator ==(NodePath left, NodePath right) =>
			ReferenceEquals(left, right) || (left is not null && left.Equals(right));
		public static bool operator !=(NodePath left, NodePath right) => !(left == right);

		public bool Equals(NodePath other) => other is not null && other._path == _path;
		public override bool Equals(object obj) => obj is NodePath other && Equals(other);
		public override int GetHashCode() => _path.GetHashCode();
		public override string ToString() => _path;
	}

	// Converts a value held by a Variant (or read from a text resource) to the type a parameter,
	// property or field declares, the way Godot's marshalling does: numbers widen or narrow, ints
	// become enums, strings become StringName/NodePath, lists become typed arrays/dictionaries.
	internal static class VariantConvert
	{
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		internal static object To(object value, Type type)
		{
			if (type == typeof(Variant))
				return new Variant(value);
			if (value is Variant v)
				value = v.Obj;
			if (Nullable.GetUnderlyingType(type) is Type underlying)
			{
				if (value == null)
					return null;
				type = underlying;
			}
			if (value == null)
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type.IsInstanceOfType(value))
				return value;
			if (type.IsEnum)
				return value is string s ? Enum.Parse(type, s) : Enum.ToObject(type, Convert.ToInt64(value, Inv));
			if (type == typeof(string))
				return Text(value);
			if (type == typeof(StringName))
				return new StringName(Text(value));
			if (type == typeof(NodePath))
				return new NodePath(Text(value));
			if (type.IsPrimitive)
				return Convert.ChangeType(value is Enum ? Convert.ToInt64(value, Inv) : value, type, Inv);
			if (type == typeof(Vector2) && value is Vector2I vi)
				return (Vector2)vi;
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Collections.Array<>) && value is IEnumerable items)
			{
				var array = Activator.CreateInstance(type);
				var add = type.GetMethod("Add");
				Type itemType = type.GetGenericArguments()[0];
				foreach (var item in items)
					add.Invoke(array, new[] { To(item, itemType) });
				return array;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Collections.Dictionary<,>) && value is IEnumerable<KeyValuePair<object, object>> pairs)
			{
				var dictionary = Activator.CreateInstance(type);
				var indexer = type.GetProperty("Item");
				Type[] kv = type.GetGenericArguments();
				foreach (var pair in pairs)
					indexer.SetValue(dictionary, To(pair.Value, kv[1]), new[] { To(pair.Key, kv[0]) });
				return dictionary;
			}
			throw new InvalidCastException($"Cannot convert a {value.GetType().Name} to {type.Name}.");
		}

		internal static string Text(object value) => value switch
		{
			bool b => b ? "true" : "false",
			float f => f.ToString("R", Inv),
			double d => d.ToString("R", Inv),
			IFormattable f => f.ToString(null, Inv),
			_ => value.ToString()
		};
	}
}
