/*
 * Gives hover and press feedback through an HSV shader and the shared cursor. _Ready assigns a
 * ShaderMaterial when none is set and records the starting scale. The handlers then set
 * value_power and saturate_power (1.2/1.05 on hover, 0.8/0.95 on press, 1.0 otherwise), scale by
 * 1.1 on hover when _scaleBigger is set, and emit SetCursorType.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;
[GlobalClass]
public partial class NormalButton : TextureButton
{
	private Vector2 _originScale;
	/// <summary>
	/// When set, hover and press leave both the shader parameters and the scale untouched, and only
	/// the cursor changes.
	/// </summary>
	[Export]
	private bool UnShowMaterial;
	
	[Export]
	private bool _scaleBigger = false;
	private bool isEnter;

	public override void _Ready()
	{
		base._Ready();
		CheckMaterial();
		this.ButtonDown += OnButtonDown;
		this.ButtonUp += OnButtonUp;
		
		this.MouseEntered += OnMouseEnter;
		this.MouseExited += OnMouseExit;

		// OnMouseExit restores this value, so repeated hovers don't compound the 1.1 factor.
		_originScale = Scale;
	}

	private void CheckMaterial()
	{
		// An assigned material is kept; if it isn't a ShaderMaterial, the as-casts in the handlers
		// make the parameter calls do nothing.
		if (Material is not null)
		{
			return;
		}

		var material = new ShaderMaterial();
		material.Shader = GD.Load<Shader>("res://shaders/hsv.gdshader");
		Material = material;
	}

	public void OnButtonDown()
	{
		if (!UnShowMaterial)
		{
			(Material as ShaderMaterial)?.SetShaderParameter("value_power", 0.8f);
			(Material as ShaderMaterial)?.SetShaderParameter("saturate_power", 0.95f);
		}
		
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
			(int)ECursorType.ClickDown);
	}

	public void OnButtonUp()
	{
		if (!UnShowMaterial)
		{
			(Material as ShaderMaterial)?.SetShaderParameter("value_power", 1.0f);
			(Material as ShaderMaterial)?.SetShaderParameter("saturate_power", 1.0f);
		}
		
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
		if (!UnShowMaterial)
		{
			if (_scaleBigger)
			{
				Scale = _originScale * 1.1f;
			}

			(Material as ShaderMaterial)?.SetShaderParameter("value_power", 1.2f);
			(Material as ShaderMaterial)?.SetShaderParameter("saturate_power", 1.05f);
		}
		
		isEnter = true;
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
			(int)ECursorType.ClickHover);
	}
	
	private void OnMouseExit()
	{
		if (!UnShowMaterial)
		{
			if (_scaleBigger)
			{
				Scale = _originScale;
			}
			
			(Material as ShaderMaterial)?.SetShaderParameter("value_power", 1.0f);
			(Material as ShaderMaterial)?.SetShaderParameter("saturate_power", 1.0f);
		}
		
		isEnter = false;
		GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.SetCursorType,
			(int)ECursorType.Arrow);
	}
}
