using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;
[GlobalClass]
public partial class NormalBaseButton:Button
{
	/// <summary>
	/// Tracks whether the pointer is over the button, so release can choose the cursor.
	/// </summary>
	private bool isEnter;

	public override void _Ready()
	{
		base._Ready();
		this.ButtonDown += OnButtonDown;
		this.ButtonUp += OnButtonUp;
		
		this.MouseEntered += OnMouseEnter;
		this.MouseExited += OnMouseExit;
	}

	public void OnButtonDown()
	{
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
			(int)WinAPI.CursorType.NomalClick);
	}

	/// <summary>
	/// On release the cursor returns to the hover cursor only if the pointer is still over the
	/// button, otherwise to idle.
	/// </summary>
	public void OnButtonUp()
	{
		if (isEnter)
		{
			GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
				(int)WinAPI.CursorType.CanClick);
		}
		else
		{
			GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
				(int)WinAPI.CursorType.Idle);
		}
	}

	private void OnMouseEnter()
	{
		isEnter = true;
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
			(int)WinAPI.CursorType.CanClick);
	}
	
	private void OnMouseExit()
	{
		isEnter = false;

		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
			(int)WinAPI.CursorType.Idle);
	}

}
