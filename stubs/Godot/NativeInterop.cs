// Part of the engine stand-in: the interop types the source generators' code uses. Nothing here
// is native: a godot_variant holds a .NET object and a godot_string_name a string.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.NativeInterop;

public enum godot_bool : byte
{
	False = 0,
	True = 1,
}

public struct godot_string_name
{
	internal string Name;

	internal godot_string_name(string name)
	{
		Name = name;
	}

	public override string ToString() => Name;
}

public struct godot_variant
{
	internal object Obj;

	internal godot_variant(object obj)
	{
		Obj = Variant.Normalize(obj);
	}
}

public readonly ref struct NativeVariantPtrArgs
{
	private readonly godot_variant[] _args;

	internal NativeVariantPtrArgs(godot_variant[] args)
	{
		_args = args ?? System.Array.Empty<godot_variant>();
	}

	public int Count => _args.Length;

	public ref godot_variant this[int index] => ref _args[index];
}

public static class VariantUtils
{
	public static godot_variant CreateFrom<T>(scoped in T from) => new(from);
	public static godot_variant CreateFromDictionary<TKey, TValue>(Collections.Dictionary<TKey, TValue> from) => new(from);
	public static godot_variant CreateFromSystemArrayOfGodotObject<T>(T[] from) where T : GodotObject => new(from == null ? null : new Collections.Array(from));
	public static T ConvertTo<T>(in godot_variant variant) => VariantConversion.To<T>(variant.Obj);
	public static Collections.Dictionary<TKey, TValue> ConvertToDictionary<TKey, TValue>(in godot_variant variant) => ConvertTo<Collections.Dictionary<TKey, TValue>>(variant);
	public static T[] ConvertToSystemArrayOfGodotObject<T>(in godot_variant variant) where T : GodotObject => ConvertTo<T[]>(variant);
}

public static class NativeFuncs
{
	/// <summary>The native engine hands its function table here; the stand-in has none.</summary>
	public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
	{
	}
}

public class GodotDllImportResolver
{
	private readonly IntPtr _handle;

	public GodotDllImportResolver(IntPtr godotDllHandle)
	{
		_handle = godotDllHandle;
	}

	/// <summary>
	/// Every library name resolves to the same handle here. Godot's resolver answers only for its
	/// own library.
	/// </summary>
	public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) => _handle;
}
