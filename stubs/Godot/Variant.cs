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

		public T As<T>() => (T)VariantConvert.To(_obj, typeof(T));

		/// <summary>
		/// Of Godot's typed getters, only AsBool and AsString are here. Godot's Variant also has
		/// AsInt32, AsSingle, AsVector2 and many more, which callers of this stub must reach
		/// through As&lt;T&gt;.
		/// </summary>
		public bool AsBool() => As<bool>();
		public string AsString() => _obj == null ? "<null>" : As<string>();

		/// <summary>
		/// Only these types convert to a Variant implicitly in this stub, and only bool and float
		/// convert back explicitly. Godot's Variant also converts vectors, StringName, NodePath,
		/// arrays and dictionaries both ways.
		/// </summary>
		public static implicit operator Variant(bool from) => new Variant(from);
		public static implicit operator Variant(byte from) => new Variant(from);
		public static implicit operator Variant(int from) => new Variant(from);
		public static implicit operator Variant(long from) => new Variant(from);
		public static implicit operator Variant(float from) => new Variant(from);
		public static implicit operator Variant(double from) => new Variant(from);
		public static implicit operator Variant(string from) => new Variant(from);
		public static implicit operator Variant(GodotObject from) => new Variant(from);
		public static implicit operator Variant(Color from) => new Variant(from);

		public static explicit operator bool(Variant from) => from.As<bool>();
		public static explicit operator float(Variant from) => from.As<float>();
	}

	public sealed class StringName : IEquatable<StringName>
	{
		private readonly string _name;

		public StringName(string name) { _name = name ?? ""; }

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

	public sealed class NodePath
	{
		private readonly string _path;

		public NodePath(string path) { _path = path ?? ""; }

		public bool IsEmpty => _path.Length == 0;
		public bool IsAbsolute() => _path.StartsWith('/');

		public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
		public static implicit operator string(NodePath from) => from?._path;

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
