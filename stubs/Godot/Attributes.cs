// Part of the engine stand-in: the attributes scripts and the source generators use.
using System;

namespace Godot;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
	/// <summary>
	/// Both arguments are dropped here; Godot's ExportAttribute keeps them as its Hint and
	/// HintString properties.
	/// </summary>
	public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "")
	{
	}
}

[AttributeUsage(AttributeTargets.Delegate)]
public sealed class SignalAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute
{
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ScriptPathAttribute : Attribute
{
	public string Path { get; }

	public ScriptPathAttribute(string path)
	{
		Path = path;
	}
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class AssemblyHasScriptsAttribute : Attribute
{
	public Type[] ScriptTypes { get; }

	public AssemblyHasScriptsAttribute(Type[] scriptTypes)
	{
		ScriptTypes = scriptTypes;
	}
}

public enum PropertyHint
{
	None = 0,
}

[Flags]
public enum PropertyUsageFlags : long
{
	None = 0,
}

[Flags]
public enum MethodFlags : long
{
	Normal = 1,
	Default = 1,
}
