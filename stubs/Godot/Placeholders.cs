// Part of the engine stand-in: what a missing scene would have set. A script's [Export] node,
// resource and array members that are still empty when its scene is instantiated or it first
// enters the tree get blank ones: nodes become internal children named after the member,
// resources blank resources, a scene named after a script class is rooted by that class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

internal static class Placeholders
{
	/// <summary>How many blank elements an exported array gets.</summary>
	public const int ArrayLength = 12;

	private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

	public static void FillExports(Node node)
	{
		for (var type = node.GetType(); type != null && type.Assembly != typeof(Node).Assembly; type = type.BaseType)
		{
			foreach (var field in type.GetFields(Members).Where(f => f.IsDefined(typeof(ExportAttribute))))
			{
				if (field.GetValue(node) == null && TryMake(node, field.FieldType, field.Name, out var value))
					field.SetValue(node, value);
			}
			foreach (var property in type.GetProperties(Members).Where(p => p.IsDefined(typeof(ExportAttribute)) && p.CanRead && p.CanWrite))
			{
				if (property.GetIndexParameters().Length == 0 && property.GetValue(node) == null && TryMake(node, property.PropertyType, property.Name, out var value))
					property.SetValue(node, value);
			}
		}
	}

	private static Node Ancestor(Node owner, Type type)
	{
		for (var node = owner.GetParent(); node != null; node = node.GetParent())
			if (node.GetType() == type)
				return node;
		return null;
	}

	/// <summary>
	/// The children "Prefix1".."PrefixN" that a scene would hold where the game lists them by a
	/// "Prefix*" pattern: blank sprites under 2D nodes, blank texture rects under controls.
	/// </summary>
	public static List<Node> MakeNumberedChildren(Node parent, string pattern, string className)
	{
		var made = new List<Node>();
		var prefix = pattern.TrimEnd('*');
		if (prefix.Length == 0 || prefix.Contains('*') || prefix.Contains('?') || pattern.Length != prefix.Length + 1)
			return made;
		var type = className != "" ? typeof(Node).Assembly.GetType("Godot." + className) : null;
		type ??= parent is Control ? typeof(TextureRect) : parent is Node2D ? typeof(Sprite2D) : typeof(Node);
		for (int i = 1; i <= ArrayLength; i++)
		{
			var child = Node.CreateBlank(type, prefix + i);
			parent.AddChild(child);
			made.Add(child);
		}
		return made;
	}

	/// <summary>
	/// A script node that lists its own children in _Ready, when it has none of a script class it
	/// keeps a List of: those are children its scene would hold, and it gets blank ones.
	/// </summary>
	public static void FillListedChildren(Node node)
	{
		for (var type = node.GetType(); type != null && type.Assembly != typeof(Node).Assembly; type = type.BaseType)
		{
			foreach (var field in type.GetFields(Members))
			{
				var fieldType = field.FieldType;
				if (!fieldType.IsGenericType || fieldType.GetGenericTypeDefinition() != typeof(List<>))
					continue;
				var element = fieldType.GetGenericArguments()[0];
				if (element.Assembly == typeof(Node).Assembly || !element.IsSubclassOf(typeof(Node)) || element.IsAbstract || element == node.GetType())
					continue;
				if (node.GetChildren().Any(element.IsInstanceOfType))
					continue;
				for (int i = 1; i <= ArrayLength; i++)
					node.AddChild(Node.CreateBlank(element, element.Name + i));
			}
		}
	}

	/// <summary>A script node exporting its own kind, directly or through others, stops the chain.</summary>
	private static bool InOwnChain(Node owner, Type type)
	{
		if (type.Assembly == typeof(Node).Assembly)
			return false;
		for (var node = owner; node != null; node = node.GetParent())
			if (node.GetType() == type)
				return true;
		return false;
	}

	private static bool TryMake(Node owner, Type type, string name, out object value)
	{
		value = null;
		if (type.IsArray)
		{
			var elementType = type.GetElementType();
			if (!elementType.IsSubclassOf(typeof(Node)) && !elementType.IsSubclassOf(typeof(Resource)))
				return false;
			var array = Array.CreateInstance(elementType, ArrayLength);
			for (int i = 0; i < ArrayLength; i++)
			{
				TryMake(owner, elementType, $"{name}{i}", out var element);
				array.SetValue(element, i);
			}
			value = array;
			return true;
		}
		if (type.IsSubclassOf(typeof(Node)) || type == typeof(Node))
		{
			if (InOwnChain(owner, type))
			{
				value = Ancestor(owner, type);
				return value != null;
			}
			var blank = Node.CreateBlank(type, name.TrimStart('_'));
			owner.AddChild(blank, false, Node.InternalMode.Back);
			value = blank;
			return true;
		}
		if (type.IsSubclassOf(typeof(Resource)) && !type.IsAbstract)
		{
			value = Activator.CreateInstance(type, true);
			if (value is PackedScene scene)
				scene.RootType = SceneRootByName(name);
			return true;
		}
		return false;
	}

	/// <summary>An exported scene named after a script class ("_chestScene", "_itemPrefab") is rooted by it.</summary>
	private static Type SceneRootByName(string member)
	{
		var name = member.TrimStart('_');
		foreach (var suffix in new[] { "Prefab", "Scene" })
			if (name.Length > suffix.Length && name.EndsWith(suffix))
				name = name[..^suffix.Length];
		return name.Length == 0 ? null : Bridge.ScriptManagerBridge.FindByName(char.ToUpperInvariant(name[0]) + name[1..]);
	}
}
