// Part of the engine stand-in: Variant holds any engine value as a plain .NET object.
using System;

using Godot.Collections;

namespace Godot;

public partial struct Variant : IEquatable<Variant>
{
	public enum Type
	{
		Nil, Bool, Int, Float, String, Vector2, Vector2I, Rect2, Rect2I, Vector3, Vector3I, Transform2D,
		Vector4, Vector4I, Plane, Quaternion, Aabb, Basis, Transform3D, Projection, Color, StringName,
		NodePath, Rid, Object, Callable, Signal, Dictionary, Array, PackedByteArray, PackedInt32Array,
		PackedInt64Array, PackedFloat32Array, PackedFloat64Array, PackedStringArray, PackedVector2Array,
		PackedVector3Array, PackedColorArray, PackedVector4Array, Max
	}

	internal readonly object Obj;

	internal Variant(object obj)
	{
		Obj = Normalize(obj);
	}

	internal static object Normalize(object o)
	{
		switch (o)
		{
			case null: return null;
			case Variant v: return v.Obj;
			case int i: return (long)i;
			case uint u: return (long)u;
			case short s: return (long)s;
			case ushort us: return (long)us;
			case byte b: return (long)b;
			case sbyte sb: return (long)sb;
			case ulong ul: return (long)ul;
			case float f: return (double)f;
			case Enum e: return Convert.ToInt64(e);
			case IGenericGodotArray ga: return ga.UnderlyingArray;
			case IGenericGodotDictionary gd: return gd.UnderlyingDictionary;
			case GodotObject[] objects: return new Collections.Array(objects);
			case string[] strings: return strings;
			default: return o;
		}
	}

	/// <summary>
	/// Only the types listed here get their own kind. Any other held value, for instance an int[]
	/// or long[] array, reports Type.Object in this stub. Godot would report its real type, such as
	/// Type.PackedInt32Array.
	/// </summary>
	public Type VariantType => Obj switch
	{
		null => Type.Nil,
		bool => Type.Bool,
		long => Type.Int,
		double => Type.Float,
		string => Type.String,
		StringName => Type.StringName,
		NodePath => Type.NodePath,
		Vector2 => Type.Vector2,
		Vector2I => Type.Vector2I,
		Rect2 => Type.Rect2,
		Rect2I => Type.Rect2I,
		Color => Type.Color,
		GodotObject => Type.Object,
		Callable => Type.Callable,
		Dictionary => Type.Dictionary,
		Collections.Array => Type.Array,
		byte[] => Type.PackedByteArray,
		string[] => Type.PackedStringArray,
		Vector2[] => Type.PackedVector2Array,
		_ => Type.Object,
	};


	public static Variant From<T>(in T from) => new(from);
	public static Variant CreateFrom<T>(in T from) => new(from);
	public static Variant CreateFrom<TKey, TValue>(Dictionary<TKey, TValue> from) => new(from);

	public T As<T>() => VariantConversion.To<T>(Obj);
	public bool AsBool() => As<bool>();
	public int AsInt32() => As<int>();
	public long AsInt64() => As<long>();
	public string AsString() => As<string>();
	public byte[] AsByteArray() => As<byte[]>();
	public Collections.Array AsGodotArray() => As<Collections.Array>();
	public Dictionary AsGodotDictionary() => As<Dictionary>();
	public Dictionary<TKey, TValue> AsGodotDictionary<TKey, TValue>() => As<Dictionary<TKey, TValue>>();
	public T[] AsGodotObjectArray<T>() where T : GodotObject => As<T[]>();

	public static implicit operator Variant(bool from) => new(from);
	public static implicit operator Variant(int from) => new(from);
	public static implicit operator Variant(long from) => new(from);
	public static implicit operator Variant(uint from) => new(from);
	public static implicit operator Variant(float from) => new(from);
	public static implicit operator Variant(double from) => new(from);
	public static implicit operator Variant(string from) => new(from);
	public static implicit operator Variant(Vector2 from) => new(from);
	public static implicit operator Variant(Color from) => new(from);
	public static implicit operator Variant(GodotObject from) => new(from);
	public static implicit operator Variant(Collections.Array from) => new(from);
	public static implicit operator Variant(Dictionary from) => new(from);
	public static implicit operator Variant(byte[] from) => new(from);

	public static explicit operator bool(Variant from) => from.As<bool>();
	public static explicit operator int(Variant from) => from.As<int>();
	public static explicit operator GodotObject(Variant from) => from.As<GodotObject>();

	public bool Equals(Variant other) => Equals(Obj, other.Obj) || (Obj is StringName or string && other.Obj is StringName or string && Obj.ToString() == other.Obj.ToString());
	public override bool Equals(object obj) => obj is Variant v && Equals(v);
	public override int GetHashCode() => Obj is StringName sn ? sn.ToString().GetHashCode() : Obj?.GetHashCode() ?? 0;

	public override string ToString() => Obj switch
	{
		null => "<null>",
		bool b => b ? "true" : "false",
		double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? ((long)d).ToString() : d.ToString(System.Globalization.CultureInfo.InvariantCulture),
		_ => Obj.ToString(),
	};
}

/// <summary>Converts the object a Variant holds to the type a caller asks for.</summary>
internal static class VariantConversion
{
	public static T To<T>(object o) => (T)To(o, typeof(T));

	public static object To(object o, System.Type t)
	{
		if (o is Variant v)
			o = v.Obj;
		if (t == typeof(Variant))
			return new Variant(o);
		if (t == typeof(object))
			return o;
		if (o == null)
		{
			if (t == typeof(string))
				return "";
			return t.IsValueType ? Activator.CreateInstance(t) : null;
		}
		if (t.IsInstanceOfType(o))
			return o;
		if (t.IsEnum)
			return Enum.ToObject(t, Convert.ToInt64(o is bool bb ? (bb ? 1 : 0) : o));
		if (t == typeof(string))
			return o is double ? new Variant(o).ToString() : o is bool b2 ? (b2 ? "true" : "false") : o.ToString();
		if (t == typeof(StringName))
			return new StringName(o.ToString());
		if (t == typeof(NodePath))
			return new NodePath(o.ToString());
		if (t == typeof(bool))
			return o switch { long l => l != 0, double d => d != 0, string s => s.Length > 0, _ => true };
		if (t.IsPrimitive || t == typeof(decimal))
		{
			if (o is bool b)
				o = b ? 1L : 0L;
			if (o is string s)
				o = double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : 0d;
			if (o is double d && t != typeof(float) && t != typeof(double) && t != typeof(decimal))
				o = (long)d;
			return Convert.ChangeType(o, t, System.Globalization.CultureInfo.InvariantCulture);
		}
		if (t == typeof(Vector2) && o is Vector2I vi)
			return (Vector2)vi;
		if (t == typeof(Vector2I) && o is Vector2 vf)
			return new Vector2I((int)vf.X, (int)vf.Y);
		if (o is Collections.Array array)
		{
			if (t.IsArray)
			{
				var elementType = t.GetElementType();
				var result = System.Array.CreateInstance(elementType, array.Count);
				for (int i = 0; i < array.Count; i++)
					result.SetValue(To(array[i].Obj, elementType), i);
				return result;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Array<>))
				return Activator.CreateInstance(t, array);
		}
		if (o is System.Array plain && t == typeof(Collections.Array))
		{
			var result = new Collections.Array();
			foreach (var item in plain)
				result.Add(new Variant(item));
			return result;
		}
		if (o is Dictionary dict && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
			return Activator.CreateInstance(t, dict);
		if (o is GodotObject && t.IsSubclassOf(typeof(GodotObject)))
			return null;
		throw new InvalidCastException($"Variant holding {o.GetType().Name} can't be converted to {t.Name}");
	}
}
