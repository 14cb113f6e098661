// Part of the engine stand-in: input events and the input state they leave behind (mouse position
// and buttons). A host or test pushes events into the tree.
using System.Collections.Generic;

namespace Godot;

public enum MouseButton : long
{
	None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7, Xbutton1 = 8, Xbutton2 = 9,
}

public enum Key : long
{
	None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backspace = 4194308, Enter = 4194309,
	Insert = 4194311, Delete = 4194312, Pause = 4194313, Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320,
	Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326, Meta = 4194327,
	Alt = 4194328, Capslock = 4194329, F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337,
	F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342, F12 = 4194343, Space = 32,
	Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57,
	A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78,
	O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
}

public partial class InputEvent : Resource
{
	public virtual bool IsPressed() => false;
}

public partial class InputEventWithModifiers : InputEvent
{
	public bool AltPressed { get; set; }
	public bool ShiftPressed { get; set; }
	public bool CtrlPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
	public bool Pressed { get; set; }
	public bool Echo { get; set; }
	public Key Keycode { get; set; }

	public override bool IsPressed() => Pressed;

	public string AsTextKeycode()
	{
		var name = Keycode switch
		{
			>= Key.Key0 and <= Key.Key9 => ((char)Keycode).ToString(),
			Key.Ctrl => "Ctrl",
			Key.Pageup => "PageUp",
			Key.Pagedown => "PageDown",
			Key.Capslock => "CapsLock",
			_ => Keycode.ToString(),
		};
		var prefix = (CtrlPressed && Keycode != Key.Ctrl ? "Ctrl+" : "") + (AltPressed && Keycode != Key.Alt ? "Alt+" : "") + (ShiftPressed && Keycode != Key.Shift ? "Shift+" : "");
		return prefix + name;
	}
}

public partial class InputEventMouse : InputEventWithModifiers
{
	public Vector2 Position { get; set; }
	public Vector2 GlobalPosition { get; set; }
}

public partial class InputEventMouseButton : InputEventMouse
{
	public MouseButton ButtonIndex { get; set; }
	public bool Pressed { get; set; }

	public override bool IsPressed() => Pressed;
	public MouseButton GetButtonIndex() => ButtonIndex;
}

public partial class InputEventMouseMotion : InputEventMouse
{
	public Vector2 Relative { get; set; }
}

public static class Input
{
	public enum MouseModeEnum : long
	{
		Visible, Hidden, Captured, Confined, ConfinedHidden,
	}

	public enum CursorShape : long
	{
		Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move, Vsplit, Hsplit, Help,
	}

	private static readonly HashSet<MouseButton> Buttons = new();

	/// <summary>
	/// A stored value only; setting it changes no cursor, as Godot's does.
	/// </summary>
	public static MouseModeEnum MouseMode { get; set; }

	/// <summary>The mouse on the screen, moved by the mouse events pushed into the tree.</summary>
	public static Vector2 MouseScreenPosition { get; set; }

	internal static void Record(InputEvent @event)
	{
		switch (@event)
		{
			case InputEventMouseButton button:
				MouseScreenPosition = button.GlobalPosition;
				if (button.Pressed)
					Buttons.Add(button.ButtonIndex);
				else
					Buttons.Remove(button.ButtonIndex);
				break;
			case InputEventMouseMotion motion:
				MouseScreenPosition = motion.GlobalPosition;
				break;
		}
	}

	internal static void Reset()
	{
		Buttons.Clear();
		MouseScreenPosition = Vector2.Zero;
	}

	/// <summary>
	/// Reflects only the button events pushed through Record, never the real mouse state that Godot
	/// reads.
	/// </summary>
	public static bool IsMouseButtonPressed(MouseButton button) => Buttons.Contains(button);

	/// <summary>
	/// Does nothing here.
	/// </summary>
	public static void SetCustomMouseCursor(Resource image, CursorShape shape = CursorShape.Arrow, Vector2? hotspot = null) { }
}
