/*
 * Switches the shared cursor through GlobalSignals as the button is hovered and pressed. A press
 * shows ClickDown, entering shows ClickHover, leaving shows Arrow, and a release shows ClickHover
 * or Arrow depending on where the pointer is.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;
[GlobalClass]
public partial class NormalBaseButton:Button
{
	/// <summary>
	/// True while the pointer is over the button, so OnButtonUp can pick between the hover and
	/// arrow cursors.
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
			(int)ECursorType.ClickDown);
	}

	public void OnButtonUp()
	{
		if (isEnter)
		{
			GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
				(int)ECursorType.ClickHover);
		}
		else
		{
			GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
				(int)ECursorType.Arrow);
		}
	}

	private void OnMouseEnter()
	{
		isEnter = true;
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
			(int)ECursorType.ClickHover);
	}
	
	private void OnMouseExit()
	{
		isEnter = false;

		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
			(int)ECursorType.Arrow);
	}

}
