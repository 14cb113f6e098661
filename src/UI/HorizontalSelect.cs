/*
 * A number picker between MinValue and MaxValue, changed by left and right arrows. Each assignment
 * to Value either clamps or wraps the number, redraws the label (through ValueFormatter if one is
 * set), and emits ValueChanged. SetValueNoSignal and Refresh update only the label.
 */
using Godot;
using System;
using SELVILOR.Core;
namespace SELVILOR.UI;

public partial class HorizontalSelect : HBoxContainer
{
    [Export] public int MinValue = 0;
    [Export] public int MaxValue = 100;
    [Export] private TextureButton _leftArrow;
    [Export] private TextureButton _rightArrow;
    [Export] public Label Text;
    [Export] public bool AllowHoldButton = true;
    [Export] public bool LoopValue = false;
    public Func<int, string> ValueFormatter = null;
    private int _value;
    [Signal] public delegate void ValueChangedEventHandler(int Value);
    public int Value
    { 
        get => _value;
        set
        {
            // Wrapping jumps to the opposite bound, not by modulo. With 0 to 100, 101 and 250 both
            // give 0, and -1 gives 100.
            if (LoopValue)
            {
                if (value < MinValue)
                {
                    _value = MaxValue;
                }
                else if (value > MaxValue)
                {
                    _value = MinValue;
                }
                else
                {
                    _value = value;
                }
            }
            else
            {
                _value = Math.Clamp(value, MinValue, MaxValue);
            }
            if (ValueFormatter != null)
            {
                Text.Text = ValueFormatter(Value);
            }
            else
            {
                Text.Text = _value.ToString();
            }
            // This fires on every assignment, even if the number did not change, such as holding
            // an arrow at a clamped limit.
            EmitSignalValueChanged(_value);
        }
    }
    public override void _Process(double delta)
	{
        base._Process(delta);
        // Holding an arrow steps once per frame, so the speed depends on frame rate. If both
        // arrows are pressed, the left arrow wins.
        if (!AllowHoldButton)
            return;
        if (_leftArrow.IsPressed())
        {
            Value--;
        }
        else if (_rightArrow.IsPressed())
        {
            Value++;
        }
	}
    public void OnLeftArrowClick()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        Value--;
    }
    public void OnRightArrowClick()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        Value++;
    }
    /// <summary>
    /// This always clamps, even when LoopValue is on. It sends no signal, so code can set the
    /// number without triggering listeners.
    /// </summary>
    public void SetValueNoSignal(int value)
    {
        _value = Math.Clamp(value, MinValue, MaxValue);
        if (ValueFormatter != null)
        {
            Text.Text = ValueFormatter(Value);
        }
        else
        {
            Text.Text = _value.ToString();
        }
    }
    /// <summary>
    /// Redraws the label from the current number, for example after ValueFormatter is replaced. It
    /// sends no signal.
    /// </summary>
    public void Refresh()
    {
        if (ValueFormatter != null)
        {
            Text.Text = ValueFormatter(Value);
        }
        else
        {
            Text.Text = _value.ToString();
        }
    }
}
