// Part of the engine stand-in: properties by their engine names ("global_position",
// "modulate:a"), read and written through the script's generated accessors or the C# members.
using System;
using System.Linq;
using System.Reflection;
using Godot.NativeInterop;

namespace Godot;

internal static class PropertyAccess
{
	private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

	private static string Pascal(string name) =>
		name.Contains('_') || char.IsLower(name[0])
			? string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0]) + w[1..]))
			: name;

	public static Variant Get(GodotObject obj, string name)
	{
		if (obj.GetGodotClassPropertyValue(new godot_string_name(name), out var value))
			return new Variant(value.Obj);
		var member = Find(obj.GetType(), name);
		// A name found neither way throws MissingMemberException here, unlike Godot, where getting
		// an unknown property gives a null Variant.
		return member switch
		{
			PropertyInfo p => new Variant(p.GetValue(obj)),
			FieldInfo f => new Variant(f.GetValue(obj)),
			_ => throw new MissingMemberException(obj.GetType().Name, $"{name} (on {obj})"),
		};
	}

	public static void Set(GodotObject obj, string name, Variant value)
	{
		if (obj.SetGodotClassPropertyValue(new godot_string_name(name), new godot_variant(value.Obj)))
			return;
		switch (Find(obj.GetType(), name))
		{
			case PropertyInfo p:
				p.SetValue(obj, VariantConversion.To(value.Obj, p.PropertyType));
				break;
			case FieldInfo f:
				f.SetValue(obj, VariantConversion.To(value.Obj, f.FieldType));
				break;
			default:
				// Setting an unknown property throws here, unlike Godot, where setting it does
				// nothing.
				throw new MissingMemberException(obj.GetType().Name, name);
		}
	}

	private static MemberInfo Find(Type type, string name)
	{
		foreach (var candidate in new[] { name, Pascal(name) })
		{
			for (var t = type; t != null; t = t.BaseType)
			{
				var p = t.GetProperty(candidate, Members | BindingFlags.DeclaredOnly);
				if (p != null && p.CanRead)
					return p;
				var f = t.GetField(candidate, Members | BindingFlags.DeclaredOnly);
				if (f != null)
					return f;
			}
		}
		return null;
	}

	/// <summary>Reads "property" or "property:sub" (x, y, r, g, b, a, or a material's shader_parameter/name).</summary>
	public static Variant GetPath(GodotObject obj, NodePath path)
	{
		var parts = ((string)path).Split(':');
		var value = Get(obj, parts[0]);
		if (parts.Length > 1 && value.Obj is ShaderMaterial material && parts[1].StartsWith(ShaderParameter))
			return material.GetShaderParameter(parts[1][ShaderParameter.Length..]);
		return parts.Length > 1 ? GetSub(value, parts[1]) : value;
	}

	public static void SetPath(GodotObject obj, NodePath path, Variant value)
	{
		var parts = ((string)path).Split(':');
		if (parts.Length > 1 && Get(obj, parts[0]).Obj is ShaderMaterial material && parts[1].StartsWith(ShaderParameter))
		{
			material.SetShaderParameter(parts[1][ShaderParameter.Length..], value);
			return;
		}
		if (parts.Length > 1)
			value = SetSub(Get(obj, parts[0]), parts[1], value.As<float>());
		Set(obj, parts[0], value);
	}

	private const string ShaderParameter = "shader_parameter/";

	private static Variant GetSub(Variant value, string sub) => (value.Obj, sub) switch
	{
		(Vector2 v, "x") => v.X,
		(Vector2 v, "y") => v.Y,
		(Color c, "r") => c.R,
		(Color c, "g") => c.G,
		(Color c, "b") => c.B,
		(Color c, "a") => c.A,
		_ => throw new MissingMemberException(value.VariantType.ToString(), sub),
	};

	private static Variant SetSub(Variant value, string sub, float f)
	{
		switch (value.Obj)
		{
			case Vector2 v:
				if (sub == "x") v.X = f; else v.Y = f;
				return v;
			case Color c:
				if (sub == "r") c.R = f;
				else if (sub == "g") c.G = f;
				else if (sub == "b") c.B = f;
				else c.A = f;
				return c;
			default:
				throw new MissingMemberException(value.VariantType.ToString(), sub);
		}
	}

	/// <summary>Copies the plain state that Duplicate keeps: engine properties and the script's fields.</summary>
	public static void CopyState(Node from, Node to)
	{
		for (var t = from.GetType(); t != null && t != typeof(GodotObject); t = t.BaseType)
		{
			foreach (var f in t.GetFields(Members | BindingFlags.DeclaredOnly))
			{
				if (f.IsInitOnly || typeof(Node).IsAssignableFrom(f.FieldType) && t.Assembly == typeof(Node).Assembly)
					continue;
				if (t.Assembly == typeof(Node).Assembly && (f.FieldType.IsGenericType || f.Name.StartsWith("_children") || f.Name == "_parent" || f.Name == "_tree"))
					continue;
				if (t.Assembly == typeof(Node).Assembly || f.FieldType.IsValueType || f.FieldType == typeof(string) || typeof(Resource).IsAssignableFrom(f.FieldType))
					f.SetValue(to, f.GetValue(from));
			}
		}
	}
}
