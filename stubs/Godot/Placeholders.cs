// Part of the engine stand-in: what a missing scene would have set. A script's [Export] node,
// resource and array members that are still empty when its scene is instantiated, or when the
// node first enters the tree, get blank ones: nodes become internal children named after the
// member, resources blank resources, a scene named after a script class is rooted by that class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

internal static class Placeholders
{
	/// <summary>How many blank elements an exported array gets.</summary>
	public const int ArrayLength = 12;

	private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

	/// <summary>Blank script-class nodes given when a scene was instantiated, before its ancestors were known.</summary>
	private static readonly ConditionalWeakTable<Node, HashSet<Node>> EarlyBlanks = new();

	/// <summary>
	/// A scene's exported members are set when it is instantiated, so the script can use them
	/// before the node enters the tree. A blank made then for a script class is swapped for an
	/// ancestor of that class when the node enters the tree under one.
	/// </summary>
	public static void FillExports(Node node, bool instantiating = false)
	{
		for (var type = node.GetType(); type != null && type.Assembly != typeof(Node).Assembly; type = type.BaseType)
		{
			foreach (var field in type.GetFields(Members).Where(f => f.IsDefined(typeof(ExportAttribute))))
			{
				if (Fill(node, field.FieldType, field.Name, field.GetValue(node), instantiating, out var value))
					field.SetValue(node, value);
			}
			foreach (var property in type.GetProperties(Members).Where(p => p.IsDefined(typeof(ExportAttribute)) && p.CanRead && p.CanWrite))
			{
				if (property.GetIndexParameters().Length == 0 && Fill(node, property.PropertyType, property.Name, property.GetValue(node), instantiating, out var value))
					property.SetValue(node, value);
			}
		}
	}

	private static bool Fill(Node owner, Type type, string name, object current, bool instantiating, out object value)
	{
		if (current == null)
		{
			if (!TryMake(owner, type, name, out value))
				return false;
			if (instantiating && value is Node made && made.GetType().Assembly != typeof(Node).Assembly)
			{
				// A script node inside a scene is itself instantiated with its exports set.
				EarlyBlanks.GetOrCreateValue(owner).Add(made);
				FillExports(made, instantiating: true);
			}
			return true;
		}
		value = null;
		if (instantiating || current is not Node blank || !EarlyBlanks.TryGetValue(owner, out var early) || !early.Remove(blank))
			return false;
		value = InOwnChain(owner, type) ? Ancestor(owner, type) : null;
		if (value == null)
			return false;
		blank.FreeNow();
		return true;
	}

	private static Node Ancestor(Node owner, Type type)
	{
		for (var node = owner.GetParent(); node != null; node = node.GetParent())
			if (type.IsInstanceOfType(node))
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

	/// <summary>
	/// A script node that, in _Ready, lists the children of a blank node below it into a List or
	/// array of a script class that it has not set yet and holds none of: the blank node gets them.
	/// </summary>
	public static void FillListedChildrenOf(Node owner, Node container)
	{
		for (var type = owner.GetType(); type != null && type.Assembly != typeof(Node).Assembly; type = type.BaseType)
		{
			foreach (var field in type.GetFields(Members))
			{
				var fieldType = field.FieldType;
				var element = fieldType.IsArray ? fieldType.GetElementType()
					: fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>) ? fieldType.GetGenericArguments()[0] : null;
				if (element == null || element.Assembly == typeof(Node).Assembly || !element.IsSubclassOf(typeof(Node)) || element.IsAbstract || element == owner.GetType())
					continue;
				if (field.GetValue(owner) != null || owner.AllChildren.Any(c => HasOfType(c, element)))
					continue;
				for (int i = 1; i <= ArrayLength; i++)
					container.AddChild(Node.CreateBlank(element, element.Name + i));
			}
		}
	}

	private static bool HasOfType(Node node, Type type) => type.IsInstanceOfType(node) || node.AllChildren.Any(c => HasOfType(c, type));

	/// <summary>
	/// A script node exporting its own kind, directly or through others, stops the chain; a window
	/// export is the window the node sits in.
	/// </summary>
	private static bool InOwnChain(Node owner, Type type)
	{
		if (type.Assembly == typeof(Node).Assembly)
			return type == typeof(Window);
		for (var node = owner; node != null; node = node.GetParent())
			if (type.IsInstanceOfType(node))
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

	/// <summary>An exported scene named after a script class ("_chestScene", "_decorationItemPrefab") is rooted by it.</summary>
	private static Type SceneRootByName(string member)
	{
		if (ResourceLoader.SceneRoots.TryGetValue(member, out var known))
			return ResourceLoader.ClassNamed(known);
		var name = member.TrimStart('_');
		foreach (var suffix in new[] { "Prefab", "Scene" })
			if (name.Length > suffix.Length && name.EndsWith(suffix))
				name = name[..^suffix.Length];
		return name.Length == 0 ? null : Bridge.ScriptManagerBridge.FindByName(char.ToUpperInvariant(name[0]) + name[1..]);
	}
}
