// Part of the engine stand-in: viewports and windows (plain state; the root window is the
// display server's main window), timers and audio players.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Viewport : Node
{
	public new class MethodName : Node.MethodName { }
	public new class PropertyName : Node.PropertyName { }
	public new class SignalName : Node.SignalName
	{
	}

	public World2D World2D { get; set; } = new();

	public World2D GetWorld2D() => World2D;
	/// <summary>
	/// The body is empty, so the call changes nothing in this stub. Godot would make the viewport's
	/// background transparent.
	/// </summary>
	public void SetTransparentBackground(bool enable) { }

	/// <summary>The mouse in this viewport's coordinates.</summary>
	public Vector2 GetMousePosition() => Input.MouseScreenPosition - (Vector2)(this is Window w ? w.Position : Vector2I.Zero);
}

public partial class Window : Viewport
{
	public new class MethodName : Viewport.MethodName { }
	public new class PropertyName : Viewport.PropertyName { }
	public new class SignalName : Viewport.SignalName
	{
		public static readonly StringName MouseEntered = "mouse_entered";
		public static readonly StringName MouseExited = "mouse_exited";
		public static readonly StringName VisibilityChanged = "visibility_changed";
	}

	public enum ModeEnum : long
	{
		Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen,
	}

	private static int _nextId;
	private bool _visible = true;

	public event Action MouseEntered
	{
		add => Connect(SignalName.MouseEntered, Callable.From(value));
		remove => Disconnect(SignalName.MouseEntered, Callable.From(value));
	}

	public event Action MouseExited
	{
		add => Connect(SignalName.MouseExited, Callable.From(value));
		remove => Disconnect(SignalName.MouseExited, Callable.From(value));
	}

	public int WindowId { get; } = _nextId++;
	public Vector2I Position { get; set; }
	public Vector2I Size { get; set; } = new(1152, 648);
	public Vector2I ContentScaleSize { get; set; }
	public ModeEnum Mode { get; set; }
	public bool AlwaysOnTop { get; set; }
	public bool Borderless { get; set; }
	public bool Transparent { get; set; }
	public Theme Theme { get; set; }

	public bool Visible
	{
		get => _visible;
		set
		{
			if (_visible == value)
				return;
			_visible = value;
			EmitSignal(SignalName.VisibilityChanged);
		}
	}

	public int GetWindowId() => WindowId;
	public Vector2I GetPosition() => Position;
	public Vector2I GetSize() => Size;
	public void SetSize(Vector2I size) => Size = size;
	public void Show() => Visible = true;
	public void Hide() => Visible = false;
	/// <summary>
	/// Does nothing in this stub, where Godot gives the window input focus.
	/// </summary>
	public void GrabFocus() { }
	/// <summary>
	/// The polygon is ignored in this stub. Godot would let mouse input pass through the window
	/// outside that polygon.
	/// </summary>
	public void SetMousePassthroughPolygon(Vector2[] polygon) { }
}

public partial class Timer : Node
{
	public new class SignalName : Node.SignalName
	{
		public static readonly StringName Timeout = "timeout";
	}

	private double _timeLeft;
	private bool _running;

	public event Action Timeout
	{
		add => Connect(SignalName.Timeout, Callable.From(value));
		remove => Disconnect(SignalName.Timeout, Callable.From(value));
	}

	public double WaitTime { get; set; } = 1;
	public bool OneShot { get; set; }
	public bool Autostart { get; set; }
	public bool Paused { get; set; }
	public bool IgnoreTimeScale { get; set; }

	public double TimeLeft => _running ? _timeLeft : 0;

	public void Start(double timeSec = -1)
	{
		if (timeSec > 0)
			WaitTime = timeSec;
		_timeLeft = WaitTime;
		_running = true;
	}

	public void Stop() => _running = false;
	public bool IsStopped() => !_running;

	public override void _Notification(int what)
	{
		if (what == NotificationReady && Autostart)
			Start();
	}

	internal override void EngineProcess(double delta)
	{
		if (!_running || Paused)
			return;
		_timeLeft -= IgnoreTimeScale ? delta / Math.Max(Engine.TimeScale, 1e-9) : delta;
		if (_timeLeft > 0)
			return;
		if (OneShot)
			_running = false;
		else
			_timeLeft += WaitTime;
		EmitSignal(SignalName.Timeout);
	}
}

public partial class AudioStreamPlayer : Node
{
	public new class MethodName : Node.MethodName { }
	public new class PropertyName : Node.PropertyName { }
	public new class SignalName : Node.SignalName
	{
		public static readonly StringName Finished = "finished";
	}

	private readonly AudioPlayback _playback = new();

	public AudioStream Stream { get; set; }
	/// <summary>
	/// Stored but never read in this stub, unlike Godot, which applies it to the sound heard.
	/// PitchScale, by contrast, does scale how fast playback advances toward the Finished signal.
	/// </summary>
	public float VolumeDb { get; set; }
	public float PitchScale { get; set; } = 1;

	public void Play(float fromPosition = 0) => _playback.Play(Stream, fromPosition);

	internal override void EngineProcess(double delta)
	{
		if (_playback.Advance(delta * PitchScale))
			EmitSignal(SignalName.Finished);
	}
}

public partial class AudioStreamPlayer2D : Node2D
{
	public new class SignalName : Node2D.SignalName
	{
		public static readonly StringName Finished = "finished";
	}

	private readonly AudioPlayback _playback = new();

	public event Action Finished
	{
		add => Connect(SignalName.Finished, Callable.From(value));
		remove => Disconnect(SignalName.Finished, Callable.From(value));
	}

	public AudioStream Stream { get; set; }
	/// <summary>
	/// Stored only in this stub; as with Bus below, nothing is attenuated or routed, unlike Godot.
	/// </summary>
	public float VolumeDb { get; set; }
	public float PitchScale { get; set; } = 1;
	public StringName Bus { get; set; } = "Master";
	public bool StreamPaused { get => _playback.Paused; set => _playback.Paused = value; }

	public bool Playing
	{
		get => _playback.Playing;
		set
		{
			if (value)
				Play();
			else
				Stop();
		}
	}

	public void Play(float fromPosition = 0) => _playback.Play(Stream, fromPosition);
	public void Stop() => _playback.Stop();
	public bool IsPlaying() => _playback.Playing;

	internal override void EngineProcess(double delta)
	{
		if (_playback.Advance(delta * PitchScale))
			EmitSignal(SignalName.Finished);
	}
}

/// <summary>A stream "plays" for its length; nothing is heard.</summary>
internal sealed class AudioPlayback
{
	private double _length;
	public bool Playing { get; private set; }
	public bool Paused { get; set; }
	public double Position { get; private set; }

	public void Play(AudioStream stream, double from)
	{
		_length = stream?.GetLength() ?? 0;
		Position = from;
		Playing = stream != null;
	}

	public void Stop() => Playing = false;

	/// <summary>True when the stream has just played to its end.</summary>
	public bool Advance(double delta)
	{
		if (!Playing || Paused)
			return false;
		Position += delta;
		if (Position < _length)
			return false;
		Playing = false;
		return true;
	}
}

public partial class World2D : Resource
{
	public PhysicsDirectSpaceState2D DirectSpaceState { get; } = new();
}

public partial class PhysicsPointQueryParameters2D : RefCounted
{
	public Vector2 Position { get; set; }
	public bool CollideWithAreas { get; set; }
	public bool CollideWithBodies { get; set; } = true;
}

/// <summary>Point queries over the tree's collision shapes (rectangles, by their bounds).</summary>
public partial class PhysicsDirectSpaceState2D : GodotObject
{
	public Collections.Array<Collections.Dictionary> IntersectPoint(PhysicsPointQueryParameters2D parameters, int maxResults = 32)
	{
		var result = new Collections.Array<Collections.Dictionary>();
		var tree = SceneTree.Current;
		if (tree == null)
			return result;
		foreach (var shape in tree.Root.FindChildren("*", "CollisionShape2D", true, false).OfType<CollisionShape2D>())
		{
			if (result.Count >= maxResults)
				break;
			if (shape.Disabled || shape.Shape == null || shape.GetParent() is not CollisionObject2D collider || !shape.IsInsideTree())
				continue;
			if (collider is Area2D ? !parameters.CollideWithAreas : !parameters.CollideWithBodies)
				continue;
			var local = shape.ToLocal(parameters.Position);
			if (!shape.Shape.GetRect().HasPoint(local))
				continue;
			// This stub leaves "rid" as an empty Variant, where Godot gives the collider's RID.
			// "shape" is the shape's index among all of the collider's children, non-shape nodes
			// included, where Godot gives the index among the object's shapes.
			var hit = new Collections.Dictionary
			{
				["collider"] = collider,
				["collider_id"] = (long)collider.GetInstanceId(),
				["shape"] = collider.GetChildren().IndexOf(shape),
				["rid"] = default,
			};
			result.Add(hit);
		}
		return result;
	}
}
