// Part of the engine stand-in: objects, signals, method calls by name and signal awaiters.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot.Bridge;
using Godot.NativeInterop;

namespace Godot;

public partial class GodotObject : IDisposable
{
	public const long NotificationPredelete = 1;

	public class MethodName
	{
	}

	public class PropertyName
	{
	}

	public class SignalName
	{
	}

	[Flags]
	public enum ConnectFlags : long
	{
		Deferred = 1,
		Persist = 2,
		OneShot = 4,
		ReferenceCounted = 8,
	}

	private sealed class Connection
	{
		public Callable Callable;
		public uint Flags;
	}

	private readonly Dictionary<string, List<Connection>> _connections = new();
	private bool _freed;

	public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;

	/// <summary>
	/// Built from the runtime hash code, which two live objects may share. Godot's instance ids are
	/// unique.
	/// </summary>
	public ulong GetInstanceId() => (ulong)RuntimeHelpers.GetHashCode(this);

	public virtual void _Notification(int what)
	{
	}

	internal void SafeNotify(int what) => SceneTree.Guard(() => _Notification(what));

	internal void MarkFreed()
	{
		if (_freed)
			return;
		SafeNotify((int)NotificationPredelete);
		_freed = true;
		_connections.Clear();
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing)
	{
	}

	public Error Connect(StringName signal, Callable callable, uint flags = 0)
	{
		if (!_connections.TryGetValue(signal, out var list))
			_connections[signal] = list = new List<Connection>();
		// ConnectFlags.ReferenceCounted is not honoured here, so a second identical connection is
		// always refused. Godot counts such a connection instead of reporting an error.
		if (list.Any(c => c.Callable.Equals(callable)))
		{
			GD.PushError($"Signal '{signal}' is already connected to the given callable.");
			return Error.InvalidParameter;
		}
		list.Add(new Connection { Callable = callable, Flags = flags });
		return Error.Ok;
	}

	/// <summary>
	/// An unknown signal or callable is skipped silently here, where Godot reports an error.
	/// </summary>
	public void Disconnect(StringName signal, Callable callable)
	{
		if (_connections.TryGetValue(signal, out var list))
			list.RemoveAll(c => c.Callable.Equals(callable));
	}

	public bool IsConnected(StringName signal, Callable callable) =>
		_connections.TryGetValue(signal, out var list) && list.Any(c => c.Callable.Equals(callable));

	public Error EmitSignal(StringName signal, params Variant[] args)
	{
		if (_freed)
			return Error.Unavailable;
		args ??= System.Array.Empty<Variant>();
		var nativeArgs = args.Select(a => new godot_variant(a.Obj)).ToArray();
		var name = new godot_string_name(signal);
		SceneTree.Guard(() => RaiseGodotClassSignalCallbacks(name, new NativeVariantPtrArgs(nativeArgs)));
		if (_connections.TryGetValue(signal, out var list))
		{
			foreach (var connection in list.ToList())
			{
				if (!list.Contains(connection))
					continue;
				if (connection.Callable.IsDead)
				{
					list.Remove(connection);
					continue;
				}
				if ((connection.Flags & (uint)ConnectFlags.OneShot) != 0)
					list.Remove(connection);
				if ((connection.Flags & (uint)ConnectFlags.Deferred) != 0)
					SceneTree.Deferred(() => connection.Callable.Call(args));
				else
					SceneTree.Guard(() => connection.Callable.Call(args));
			}
		}
		return Error.Ok;
	}

	/// <summary>Calls a script method by name through the generated InvokeGodotClassMethod.</summary>
	public Variant Call(StringName method, params Variant[] args)
	{
		args ??= System.Array.Empty<Variant>();
		var nativeArgs = args.Select(a => new godot_variant(a.Obj)).ToArray();
		if (InvokeGodotClassMethod(new godot_string_name(method), new NativeVariantPtrArgs(nativeArgs), out var ret))
			return new Variant(ret.Obj);
		// Godot reports a missing method as an error and returns a nil Variant; this stub throws.
		throw new MissingMethodException(GetType().Name, $"{method} with {args.Length} arguments");
	}

	public Variant Get(StringName property)
	{
		if (GetGodotClassPropertyValue(new godot_string_name(property), out var value))
			return new Variant(value.Obj);
		return PropertyAccess.Get(this, property);
	}

	public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal, this);

	/// <summary>
	/// The context argument is ignored and the translation looks up the message alone.
	/// </summary>
	public string Tr(StringName message, StringName context = null) => TranslationServer.Translate(message);

	protected internal virtual bool InvokeGodotClassMethod(in godot_string_name method, NativeVariantPtrArgs args, out godot_variant ret)
	{
		ret = default;
		return false;
	}

	protected internal virtual bool HasGodotClassMethod(in godot_string_name method) => false;

	protected internal virtual bool HasGodotClassSignal(in godot_string_name signal) => false;

	protected internal virtual bool SetGodotClassPropertyValue(in godot_string_name name, in godot_variant value) => false;

	protected internal virtual bool GetGodotClassPropertyValue(in godot_string_name name, out godot_variant value)
	{
		value = default;
		return false;
	}

	protected internal virtual void RaiseGodotClassSignalCallbacks(in godot_string_name signal, NativeVariantPtrArgs args)
	{
	}

	protected internal virtual void SaveGodotObjectData(GodotSerializationInfo info)
	{
	}

	protected internal virtual void RestoreGodotObjectData(GodotSerializationInfo info)
	{
	}

	public override string ToString() => $"<{GetType().Name}#{GetInstanceId()}>";
}

public interface IAwaiter<out TResult> : INotifyCompletion
{
	bool IsCompleted { get; }
	TResult GetResult();
}

public interface IAwaitable<out TResult>
{
}

/// <summary>
/// Completes when the source emits the signal; the awaiting code resumes right there. With no
/// source (a node's GetTree() outside the tree) the engine reports an error and it never completes.
/// </summary>
public class SignalAwaiter : IAwaiter<Variant[]>, IAwaitable<Variant[]>
{
	private Action _continuation;
	private Variant[] _result;

	public SignalAwaiter(GodotObject source, StringName signal, GodotObject target)
	{
		if (source == null)
		{
			GD.PushError($"Parameter \"p_source\" is null (awaiting signal '{signal}').");
			return;
		}
		Func<Variant[], Variant> onSignal = args =>
		{
			Complete(args);
			return default;
		};
		source.Connect(signal, Callable.Raw(onSignal), (uint)GodotObject.ConnectFlags.OneShot);
	}

	internal void Complete(Variant[] args)
	{
		_result = args;
		IsCompleted = true;
		var continuation = _continuation;
		_continuation = null;
		continuation?.Invoke();
	}

	public bool IsCompleted { get; private set; }
	public Variant[] GetResult() => _result;
	public IAwaiter<Variant[]> GetAwaiter() => this;
	public void OnCompleted(Action continuation) => _continuation = continuation;
}
