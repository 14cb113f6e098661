// Part of the engine stand-in: the bridge types the source generators' code uses, and the script
// registry that maps script paths and class names to the game's types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot.Bridge;

public struct PropertyInfo
{
	public Variant.Type type;
	public StringName name;
	public PropertyHint hint;
	public string hintString;
	public PropertyUsageFlags usage;
	public StringName className;
	public bool exported;

	public PropertyInfo(Variant.Type type, StringName name, PropertyHint hint, string hintString, PropertyUsageFlags usage, bool exported)
		: this(type, name, hint, hintString, usage, null, exported)
	{
	}

	public PropertyInfo(Variant.Type type, StringName name, PropertyHint hint, string hintString, PropertyUsageFlags usage, StringName className, bool exported)
	{
		this.type = type;
		this.name = name;
		this.hint = hint;
		this.hintString = hintString;
		this.usage = usage;
		this.className = className;
		this.exported = exported;
	}
}

public struct MethodInfo
{
	public StringName name;
	public PropertyInfo returnVal;
	public MethodFlags flags;
	public List<PropertyInfo> arguments;
	public List<Variant> defaultArguments;

	public MethodInfo(StringName name, PropertyInfo returnVal, MethodFlags flags, List<PropertyInfo> arguments, List<Variant> defaultArguments)
	{
		this.name = name;
		this.returnVal = returnVal;
		this.flags = flags;
		this.arguments = arguments;
		this.defaultArguments = defaultArguments;
	}
}

public sealed class GodotSerializationInfo
{
	private readonly Dictionary<string, Variant> _properties = new();
	private readonly Dictionary<string, Delegate> _signalEvents = new();

	public void AddProperty(StringName name, Variant value) => _properties[name.ToString()] = value;
	public bool TryGetProperty(StringName name, out Variant value) => _properties.TryGetValue(name.ToString(), out value);
	public void AddSignalEventDelegate(StringName name, Delegate eventDelegate) => _signalEvents[name.ToString()] = eventDelegate;

	public bool TryGetSignalEventDelegate<T>(StringName name, out T value) where T : Delegate
	{
		value = _signalEvents.TryGetValue(name.ToString(), out var d) ? d as T : null;
		return value != null;
	}
}

public static class ManagedCallbacks
{
	/// <summary>The native engine takes the managed callbacks from here; the stand-in has none.</summary>
	public static void Create(IntPtr outManagedCallbacks)
	{
	}
}

public static class ScriptManagerBridge
{
	private static readonly Dictionary<string, Type> ScriptsByPath = new();
	// Scene file names give class names without their capitals ("gm_window" for GMWindow).
	private static readonly Dictionary<string, Type> ScriptsByName = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Registers the script classes that the assembly lists in AssemblyHasScripts.</summary>
	public static void LookupScriptsInAssembly(Assembly assembly)
	{
		var types = assembly.GetCustomAttribute<AssemblyHasScriptsAttribute>()?.ScriptTypes ?? Type.EmptyTypes;
		foreach (var type in types)
		{
			foreach (var attribute in type.GetCustomAttributes<ScriptPathAttribute>())
				ScriptsByPath[attribute.Path] = type;
			ScriptsByName.TryAdd(type.Name, type);
		}
	}

	internal static Type FindByPath(string path) => ScriptsByPath.GetValueOrDefault(path);

	internal static Type FindByName(string className) => ScriptsByName.GetValueOrDefault(className);
}
