// Part of the engine stand-in: GUI controls, keeping their plain state. Containers don't lay out.
using System;

namespace Godot;

public partial class Control : CanvasItem
{
	public new class MethodName : CanvasItem.MethodName
	{
	}
	public new class PropertyName : CanvasItem.PropertyName
	{
	}
	public new class SignalName : CanvasItem.SignalName
	{
		public static readonly StringName MouseEntered = "mouse_entered";
		public static readonly StringName MouseExited = "mouse_exited";
		public static readonly StringName Resized = "resized";
	}

	public enum CursorShape : long
	{
		Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help,
	}

	private Vector2 _size;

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

	public Vector2 Position { get; set; }
	public float Rotation { get; set; }
	public Vector2 Scale { get; set; } = Vector2.One;
	public Vector2 PivotOffset { get; set; }
	public Vector2 CustomMinimumSize { get; set; }
	public bool ClipContents { get; set; }
	public Theme Theme { get; set; }
	public CursorShape MouseDefaultCursorShape { get; set; }

	public Vector2 Size
	{
		get => new(Math.Max(_size.X, CustomMinimumSize.X), Math.Max(_size.Y, CustomMinimumSize.Y));
		set
		{
			_size = value;
			// Emits resized on every set, even with an unchanged size, where Godot emits it only
			// when the size changes; the stored size isn't raised to CustomMinimumSize, only reads
			// are.
			EmitSignal(SignalName.Resized);
		}
	}

	internal override Xform LocalXform =>
		new Xform(1, 0, 0, 1, Position.X + PivotOffset.X, Position.Y + PivotOffset.Y)
		* Xform.Make(Vector2.Zero, Rotation, Scale)
		* new Xform(1, 0, 0, 1, -PivotOffset.X, -PivotOffset.Y);

	public Vector2 GlobalPosition
	{
		get => GlobalXform.Origin;
		set => Position = ParentXform.Inverse().Apply(value);
	}

	public Vector2 GetSize() => Size;
	/// <summary>
	/// Gives CustomMinimumSize, where Godot's GetMinimumSize gives the control's own content
	/// minimum and leaves the custom one to GetCombinedMinimumSize.
	/// </summary>
	public Vector2 GetMinimumSize() => CustomMinimumSize;
	public void UpdateMinimumSize() { }
	public Rect2 GetRect() => new(Position, Size);
	public Rect2 GetGlobalRect() => new(GlobalPosition, Size * GlobalXform.Scale);
	public void GrabFocus() { }

	public void AddThemeColorOverride(StringName name, Color color) { }
	/// <summary>
	/// Always 16, whatever the name or theme, where Godot looks the size up in the theme.
	/// </summary>
	public int GetThemeFontSize(StringName name, StringName themeType = null) => 16;
}

public partial class Container : Control
{
	public new class MethodName : Control.MethodName { }
	public new class PropertyName : Control.PropertyName { }
	public new class SignalName : Control.SignalName { }
}

public partial class BoxContainer : Container
{
	public new class MethodName : Container.MethodName { }
	public new class PropertyName : Container.PropertyName { }
	public new class SignalName : Container.SignalName { }
}

public partial class HBoxContainer : BoxContainer
{
	public new class MethodName : BoxContainer.MethodName { }
	public new class PropertyName : BoxContainer.PropertyName { }
	public new class SignalName : BoxContainer.SignalName { }
}

public partial class VBoxContainer : BoxContainer
{
	public new class MethodName : BoxContainer.MethodName { }
	public new class PropertyName : BoxContainer.PropertyName { }
	public new class SignalName : BoxContainer.SignalName { }
}

public partial class ScrollContainer : Container
{
	public int ScrollVertical { get; set; }
}

public partial class SubViewportContainer : Container
{
}

public partial class Panel : Control
{
	public new class MethodName : Control.MethodName { }
	public new class PropertyName : Control.PropertyName { }
	public new class SignalName : Control.SignalName { }
}

public partial class ColorRect : Control
{
	public new class MethodName : Control.MethodName { }
	public new class PropertyName : Control.PropertyName { }
	public new class SignalName : Control.SignalName { }
}

public partial class TextureRect : Control
{
	public new class MethodName : Control.MethodName { }
	public new class PropertyName : Control.PropertyName { }
	public new class SignalName : Control.SignalName { }

	public Texture2D Texture { get; set; }
	public bool FlipH { get; set; }
}

public partial class NinePatchRect : Control
{
	public new class MethodName : Control.MethodName { }
	public new class PropertyName : Control.PropertyName { }
	public new class SignalName : Control.SignalName { }
}

public partial class Label : Control
{
	public string Text { get; set; } = "";
	public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public partial class RichTextLabel : Control
{
	public string Text { get; set; } = "";
}

public partial class LineEdit : Control
{
	public new class SignalName : Control.SignalName
	{
		public static readonly StringName TextChanged = "text_changed";
	}

	public delegate void TextChangedEventHandler(string newText);

	private string _text = "";

	public event TextChangedEventHandler TextChanged
	{
		add => Connect(SignalName.TextChanged, Callable.From<string>(value.Invoke));
		remove => Disconnect(SignalName.TextChanged, Callable.From<string>(value.Invoke));
	}

	/// <summary>Setting Text doesn't emit text_changed, as in the engine; typing does.</summary>
	public string Text
	{
		get => _text;
		set => _text = value ?? "";
	}

	public bool Editable { get; set; } = true;
	public int CaretColumn { get; set; }

	public void SetSelectAllOnFocus(bool enabled) { }

	/// <summary>Types text as a user would: the text changes and text_changed is emitted.</summary>
	public void InsertTextAtCaret(string text)
	{
		Text = Text.Insert(Math.Clamp(CaretColumn, 0, Text.Length), text);
		CaretColumn += text.Length;
		EmitSignal(SignalName.TextChanged, Text);
	}
}

public partial class TextEdit : Control
{
	public new class SignalName : Control.SignalName
	{
		public static readonly StringName TextChanged = "text_changed";
	}

	public event Action TextChanged
	{
		add => Connect(SignalName.TextChanged, Callable.From(value));
		remove => Disconnect(SignalName.TextChanged, Callable.From(value));
	}

	public string Text { get; set; } = "";

	/// <summary>Types text as a user would: the text changes and text_changed is emitted.</summary>
	public void InsertTextAtCaret(string text, int caretIndex = -1)
	{
		// Appends to the end and ignores caretIndex, where Godot inserts at the caret.
		Text += text;
		EmitSignal(SignalName.TextChanged);
	}
}

public partial class Range : Control
{
	public new class SignalName : Control.SignalName
	{
		public static readonly StringName ValueChanged = "value_changed";
	}

	private double _value;

	public double MinValue { get; set; }
	public double MaxValue { get; set; } = 100;

	public double Value
	{
		get => _value;
		set
		{
			// Clamps only; there is no Step, so values aren't rounded as Godot's Range rounds them
			// to its step, 1 by default.
			var clamped = Math.Clamp(value, MinValue, Math.Max(MinValue, MaxValue));
			if (clamped == _value)
				return;
			_value = clamped;
			EmitSignal(SignalName.ValueChanged, _value);
		}
	}
}

public partial class TextureProgressBar : Range
{
	public Texture2D TextureProgress { get; set; }
	public Color TintProgress { get; set; } = Colors.White;
}

public partial class BaseButton : Control
{
	public new class MethodName : Control.MethodName { }
	public new class PropertyName : Control.PropertyName { }
	public new class SignalName : Control.SignalName
	{
		public static readonly StringName Pressed = "pressed";
		public static readonly StringName Toggled = "toggled";
		public static readonly StringName ButtonDown = "button_down";
		public static readonly StringName ButtonUp = "button_up";
	}

	public delegate void ToggledEventHandler(bool toggledOn);

	private bool _buttonPressed;

	public event Action Pressed
	{
		add => Connect(SignalName.Pressed, Callable.From(value));
		remove => Disconnect(SignalName.Pressed, Callable.From(value));
	}

	public event Action ButtonDown
	{
		add => Connect(SignalName.ButtonDown, Callable.From(value));
		remove => Disconnect(SignalName.ButtonDown, Callable.From(value));
	}

	public event Action ButtonUp
	{
		add => Connect(SignalName.ButtonUp, Callable.From(value));
		remove => Disconnect(SignalName.ButtonUp, Callable.From(value));
	}

	public event ToggledEventHandler Toggled
	{
		add => Connect(SignalName.Toggled, Callable.From<bool>(value.Invoke));
		remove => Disconnect(SignalName.Toggled, Callable.From<bool>(value.Invoke));
	}

	public bool Disabled { get; set; }
	public bool ToggleMode { get; set; }

	public bool IsPressed() => _buttonPressed;

	public void SetPressed(bool pressed)
	{
		// Unlike Godot, the state changes even outside ToggleMode, and _Toggled isn't called
		// before toggled is emitted, though Godot calls it there.
		if (_buttonPressed == pressed)
			return;
		_buttonPressed = pressed;
		if (ToggleMode)
			EmitSignal(SignalName.Toggled, pressed);
	}

	public void SetPressedNoSignal(bool pressed) => _buttonPressed = pressed;

	public virtual void _Pressed()
	{
	}

	public virtual void _Toggled(bool toggledOn)
	{
	}

	/// <summary>Clicks the button as a user would: button_down, button_up, then toggled and pressed.</summary>
	public void Click()
	{
		if (Disabled)
			return;
		EmitSignal(SignalName.ButtonDown);
		EmitSignal(SignalName.ButtonUp);
		if (ToggleMode)
		{
			_buttonPressed = !_buttonPressed;
			SceneTree.Guard(() => _Toggled(_buttonPressed));
			EmitSignal(SignalName.Toggled, _buttonPressed);
		}
		SceneTree.Guard(_Pressed);
		EmitSignal(SignalName.Pressed);
	}
}

public partial class Button : BaseButton
{
	public new class MethodName : BaseButton.MethodName { }
	public new class PropertyName : BaseButton.PropertyName { }
	public new class SignalName : BaseButton.SignalName { }
}

public partial class TextureButton : BaseButton
{
	public new class MethodName : BaseButton.MethodName { }
	public new class PropertyName : BaseButton.PropertyName { }
	public new class SignalName : BaseButton.SignalName { }

	public Texture2D TextureNormal { get; set; }
	public Texture2D TexturePressed { get; set; }
	public Texture2D TextureHover { get; set; }
}

public static partial class TextServer
{
	public enum AutowrapMode : long
	{
		Off, Arbitrary, Word, WordSmart,
	}
}
