// Part of the engine stand-in: StringName, NodePath and Callable.
using System;
using System.Collections.Generic;
using Godot.NativeInterop;

namespace Godot;

public sealed class StringName : IEquatable<StringName>
{
	private readonly string _name;

	public StringName(string name)
	{
		_name = name ?? "";
	}

	public bool IsEmpty => _name.Length == 0;

	public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
	public static implicit operator string(StringName from) => from?._name;

	public static bool operator ==(StringName left, StringName right) => left?._name == right?._name;
	public static bool operator !=(StringName left, StringName right) => !(left == right);
	public static bool operator ==(in godot_string_name left, StringName right) => left.Name == right?._name;
	public static bool operator !=(in godot_string_name left, StringName right) => !(left == right);

	public bool Equals(StringName other) => other is not null && other._name == _name;
	/// <summary>
	/// A string with the same text also counts as equal here, while Godot's
	/// StringName.Equals(object) accepts only a StringName.
	/// </summary>
	public override bool Equals(object obj) => obj is StringName s && Equals(s) || obj is string str && str == _name;
	public override int GetHashCode() => _name.GetHashCode();
	public override string ToString() => _name;
}

public sealed class NodePath : IEquatable<NodePath>
{
	private readonly string _path;

	public NodePath(string path)
	{
		_path = path ?? "";
	}

	/// <summary>The node part, without a ":property" tail.</summary>
	internal string NodePart => _path.Split(':')[0];

	public static implicit operator NodePath(string from) => new(from);
	public static implicit operator string(NodePath from) => from?._path;
	public bool Equals(NodePath other) => other is not null && other._path == _path;
	public override bool Equals(object obj) => obj is NodePath p && Equals(p);
	public override int GetHashCode() => _path.GetHashCode();
	public override string ToString() => _path;
}

/// <summary>A delegate that signals and tweens call with Variant arguments.</summary>
public readonly struct Callable : IEquatable<Callable>
{
	private readonly Delegate _delegate;
	private readonly Func<Variant[], Variant> _trampoline;
	private readonly GodotObject _target;
	private readonly StringName _method;

	private Callable(Delegate original, Func<Variant[], Variant> trampoline)
	{
		_delegate = original;
		_trampoline = trampoline;
		_target = original.Target as GodotObject;
		_method = original.Method.Name;
	}

	public Callable(GodotObject target, StringName method)
	{
		_delegate = null;
		_trampoline = null;
		_target = target;
		_method = method;
	}

	/// <summary>A callable that takes the signal's arguments as they are.</summary>
	internal static Callable Raw(Func<Variant[], Variant> call) => new(call, call);

	public static Callable From(Action action) => new(action, _ => { action(); return default; });
	public static Callable From<T0>(Action<T0> action) => new(action, a => { action(Arg<T0>(a, 0)); return default; });
	public static Callable From<T0, T1>(Action<T0, T1> action) => new(action, a => { action(Arg<T0>(a, 0), Arg<T1>(a, 1)); return default; });
	public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new(action, a => { action(Arg<T0>(a, 0), Arg<T1>(a, 1), Arg<T2>(a, 2)); return default; });
	public static Callable From<T0, T1, T2, T3>(Action<T0, T1, T2, T3> action) => new(action, a => { action(Arg<T0>(a, 0), Arg<T1>(a, 1), Arg<T2>(a, 2), Arg<T3>(a, 3)); return default; });

	private static T Arg<T>(Variant[] args, int index)
	{
		if (index >= args.Length)
			throw new ArgumentException($"Callable expects argument {index + 1} of type {typeof(T).Name}, got {args.Length} arguments");
		return args[index].As<T>();
	}

	/// <summary>Whether the object a method callable targets is gone.</summary>
	internal bool IsDead => _target != null && !GodotObject.IsInstanceValid(_target);

	public Variant Call(params Variant[] args)
	{
		if (_trampoline != null)
			return _trampoline(args);
		return _target.Call(_method, args);
	}

	public bool Equals(Callable other) => _delegate != null ? Equals(_delegate, other._delegate) : other._delegate == null && _target == other._target && _method == other._method;
	public override bool Equals(object obj) => obj is Callable c && Equals(c);
	public override int GetHashCode() => _delegate?.GetHashCode() ?? HashCode.Combine(_target, _method?.ToString());
}
