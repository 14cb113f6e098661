// Part of the engine stand-in: 2D and GUI nodes. They keep their plain state (position, size,
// visibility, colours, text, textures) and draw nothing. Global positions follow the chain of
// canvas-item parents.
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>A 2D affine transform: x' = A*x + C*y + Tx, y' = B*x + D*y + Ty.</summary>
internal readonly struct Xform
{
	public readonly float A, B, C, D, Tx, Ty;

	public Xform(float a, float b, float c, float d, float tx, float ty)
	{
		A = a; B = b; C = c; D = d; Tx = tx; Ty = ty;
	}

	public static readonly Xform Identity = new(1, 0, 0, 1, 0, 0);

	public static Xform Make(Vector2 position, float rotation, Vector2 scale)
	{
		float cos = MathF.Cos(rotation), sin = MathF.Sin(rotation);
		return new Xform(cos * scale.X, sin * scale.X, -sin * scale.Y, cos * scale.Y, position.X, position.Y);
	}

	public Vector2 Apply(Vector2 v) => new(A * v.X + C * v.Y + Tx, B * v.X + D * v.Y + Ty);

	public static Xform operator *(Xform p, Xform l) => new(
		p.A * l.A + p.C * l.B, p.B * l.A + p.D * l.B,
		p.A * l.C + p.C * l.D, p.B * l.C + p.D * l.D,
		p.A * l.Tx + p.C * l.Ty + p.Tx, p.B * l.Tx + p.D * l.Ty + p.Ty);

	public Xform Inverse()
	{
		float det = A * D - B * C;
		if (det == 0)
			return Identity;
		float ia = D / det, ib = -B / det, ic = -C / det, id = A / det;
		return new Xform(ia, ib, ic, id, -(ia * Tx + ic * Ty), -(ib * Tx + id * Ty));
	}

	public Vector2 Origin => new(Tx, Ty);
	public Vector2 Scale => new(MathF.Sqrt(A * A + B * B), MathF.Sqrt(C * C + D * D));
}

public partial class CanvasItem : Node
{
	public new class MethodName : Node.MethodName { }
	public new class PropertyName : Node.PropertyName
	{
	}
	public new class SignalName : Node.SignalName
	{
		public static readonly StringName VisibilityChanged = "visibility_changed";
	}

	private bool _visible = true;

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

	public Color Modulate { get; set; } = Colors.White;
	public Color SelfModulate { get; set; } = Colors.White;
	public int ZIndex { get; set; }
	public bool TopLevel { get; set; }
	private Material _material;

	/// <summary>A blank node stands for a scene's node, whose material the game sets shader parameters on.</summary>
	public Material Material
	{
		// Godot leaves Material null until one is set; here a blank node gets a new ShaderMaterial
		// on first read, kept for later reads, while other nodes still read null.
		get => _material ??= IsBlank ? new ShaderMaterial() : null;
		set => _material = value;
	}

	public void Show() => Visible = true;
	public void Hide() => Visible = false;
	public Color GetSelfModulate() => SelfModulate;
	public void SetSelfModulate(Color color) => SelfModulate = color;

	internal virtual Xform LocalXform => Xform.Identity;

	internal Xform GlobalXform
	{
		get
		{
			var local = LocalXform;
			if (TopLevel)
				return local;
			return GetParent() is CanvasItem parent ? parent.GlobalXform * local : local;
		}
	}

	internal Xform ParentXform => !TopLevel && GetParent() is CanvasItem parent ? parent.GlobalXform : Xform.Identity;

	public Vector2 GetGlobalMousePosition() => GetViewport()?.GetMousePosition() ?? Vector2.Zero;
	public Vector2 MakeCanvasPositionLocal(Vector2 viewportPoint) => GlobalXform.Inverse().Apply(viewportPoint);
	public World2D GetWorld2D() => GetViewport()?.World2D;
}

public partial class Node2D : CanvasItem
{
	public new class MethodName : CanvasItem.MethodName { }
	public new class PropertyName : CanvasItem.PropertyName
	{
	}
	public new class SignalName : CanvasItem.SignalName { }

	public Vector2 Position { get; set; }
	public float Rotation { get; set; }
	public Vector2 Scale { get; set; } = Vector2.One;

	public float RotationDegrees
	{
		get => Mathf.RadToDeg(Rotation);
		set => Rotation = Mathf.DegToRad(value);
	}

	internal override Xform LocalXform => Xform.Make(Position, Rotation, Scale);

	public Vector2 GlobalPosition
	{
		get => GlobalXform.Origin;
		set => Position = ParentXform.Inverse().Apply(value);
	}

	public Vector2 GlobalScale
	{
		get => GlobalXform.Scale;
		set
		{
			var parent = ParentXform.Scale;
			Scale = new Vector2(parent.X == 0 ? value.X : value.X / parent.X, parent.Y == 0 ? value.Y : value.Y / parent.Y);
		}
	}

	public Vector2 ToGlobal(Vector2 localPoint) => GlobalXform.Apply(localPoint);
	public Vector2 ToLocal(Vector2 globalPoint) => GlobalXform.Inverse().Apply(globalPoint);
}

public partial class Marker2D : Node2D
{
}

public partial class Sprite2D : Node2D
{
	public new class MethodName : Node2D.MethodName { }
	public new class PropertyName : Node2D.PropertyName { }
	public new class SignalName : Node2D.SignalName
	{
	}

	public Texture2D Texture { get; set; }
	public bool Centered { get; set; } = true;
	public Vector2 Offset { get; set; }
	public int Hframes { get; set; } = 1;
	public int Vframes { get; set; } = 1;

	public void SetTexture(Texture2D texture) => Texture = texture;

	public Rect2 GetRect()
	{
		var size = Texture?.GetSize() ?? Vector2.Zero;
		size = new Vector2(size.X / Math.Max(1, Hframes), size.Y / Math.Max(1, Vframes));
		var origin = Centered ? -size / 2 : Vector2.Zero;
		return new Rect2(origin + Offset, size);
	}
}

public partial class AnimatedSprite2D : Node2D
{
	public new class MethodName : Node2D.MethodName { }
	public new class PropertyName : Node2D.PropertyName { }
	public new class SignalName : Node2D.SignalName
	{
		public static readonly StringName AnimationFinished = "animation_finished";
	}

	/// <summary>Without sprite frames, an animation runs four frames at five per second and doesn't loop.</summary>
	private const int BlankFrames = 4;
	private const double BlankFps = 5;
	private double _time;
	private bool _playing;

	public event Action AnimationFinished
	{
		add => Connect(SignalName.AnimationFinished, Callable.From(value));
		remove => Disconnect(SignalName.AnimationFinished, Callable.From(value));
	}

	public StringName Animation { get; set; } = "default";
	public int Frame { get; set; }
	public float FrameProgress { get; set; }
	public float SpeedScale { get; set; } = 1;

	/// <summary>
	/// The customSpeed and fromEnd arguments are ignored, while Godot applies them; a null or empty
	/// name, or the current one, resumes the current animation without rewinding it.
	/// </summary>
	public void Play(StringName name = null, float customSpeed = 1, bool fromEnd = false)
	{
		if (name != null && !name.IsEmpty && name != Animation)
		{
			Animation = name;
			Frame = 0;
			_time = 0;
		}
		_playing = true;
	}

	public void Stop()
	{
		_playing = false;
		Frame = 0;
		FrameProgress = 0;
		_time = 0;
	}

	internal override void EngineProcess(double delta)
	{
		if (!_playing)
			return;
		_time += delta * SpeedScale;
		double frames = _time * BlankFps;
		if (frames >= BlankFrames)
		{
			_playing = false;
			Frame = BlankFrames - 1;
			FrameProgress = 1;
			EmitSignal(SignalName.AnimationFinished);
			return;
		}
		Frame = (int)frames;
		FrameProgress = (float)(frames - Frame);
	}
}

public partial class AnimationPlayer : Node
{
	public StringName CurrentAnimation { get; set; } = "";

	/// <summary>
	/// Only stores the name: no animation runs, and the blend, speed and fromEnd arguments are
	/// ignored, unlike Godot's AnimationPlayer, which plays the named animation.
	/// </summary>
	public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1, bool fromEnd = false) => CurrentAnimation = name ?? CurrentAnimation;
	public void Stop(bool keepState = false) => CurrentAnimation = "";
}

public partial class Polygon2D : Node2D
{
	/// <summary>Blank polygons are an 8-point outline, as the game's click areas have.</summary>
	private Vector2[] _polygon =
	{
		new(0, 0), new(0, 100), new(100, 100), new(100, 200), new(200, 200), new(200, 300), new(0, 300), new(0, 400),
	};

	/// <summary>A packed array, as in the engine: reading and writing it copies.</summary>
	public Vector2[] Polygon
	{
		get => (Vector2[])_polygon.Clone();
		set => _polygon = (Vector2[])value.Clone();
	}

	public Vector2 Offset { get; set; }

	public void SetPolygon(Vector2[] polygon) => Polygon = polygon;
}

public partial class Path2D : Node2D
{
}

public partial class CollisionObject2D : Node2D
{
	public new class MethodName : Node2D.MethodName { }
	public new class PropertyName : Node2D.PropertyName { }
	public new class SignalName : Node2D.SignalName
	{
		public static readonly StringName InputEvent = "input_event";
		public static readonly StringName MouseEntered = "mouse_entered";
		public static readonly StringName MouseExited = "mouse_exited";
	}

	public delegate void InputEventEventHandler(Node viewport, InputEvent @event, long shapeIdx);

	public event InputEventEventHandler InputEvent
	{
		add => Connect(SignalName.InputEvent, Callable.From<Node, InputEvent, long>(value.Invoke));
		remove => Disconnect(SignalName.InputEvent, Callable.From<Node, InputEvent, long>(value.Invoke));
	}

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

	/// <summary>
	/// Ignores the value; Godot's SetPickable sets input_pickable, which decides whether the object
	/// receives mouse input events.
	/// </summary>
	public void SetPickable(bool enabled) { }
}

public partial class Area2D : CollisionObject2D
{
	public new class MethodName : CollisionObject2D.MethodName { }
	public new class PropertyName : CollisionObject2D.PropertyName { }
	public new class SignalName : CollisionObject2D.SignalName
	{
	}

	public bool Monitoring { get; set; } = true;
	public bool Monitorable { get; set; } = true;
}

public partial class CollisionShape2D : Node2D
{
	/// <summary>Blank collision shapes hold a rectangle, as the game's click and hover areas have.</summary>
	public Shape2D Shape { get; set; } = new RectangleShape2D();
	public bool Disabled { get; set; }

	public Shape2D GetShape() => Shape;
}
