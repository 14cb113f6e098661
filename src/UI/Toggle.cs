/*
 * A texture button that holds a boolean, shown by a check-mark image. Setting Toggled updates the
 * mark and emits ValueChanged. SetToggledNoSignal changes the value quietly. OnTogglePressed flips
 * the value through the property, so listeners are notified.
 */
using Godot;

namespace SELVILOR.UI;

public partial class Toggle : TextureButton
{
    [Signal]
    public delegate void ValueChangedEventHandler(bool value);

    private bool _toggled = false;
    
    [Export]
    public TextureRect CheckMark;
    
    public bool Toggled
    {
        get => _toggled;
        set
        {
            _toggled = value;
            CheckMark.Visible = _toggled;
            // This emits even when the new value equals the old one.
            EmitSignal(SignalName.ValueChanged, _toggled);
        }
    }

    public override void _Ready()
    {
        base._Ready();
        CheckMark.Visible = _toggled;
    }

    /// <summary>
    /// Updates the state and the mark without emitting ValueChanged, so listeners are not told.
    /// </summary>
    public void SetToggledNoSignal(bool value)
    {
        _toggled = value;
        CheckMark.Visible = _toggled;
    }
    
    // 绑定按钮点击事件
    public void OnTogglePressed()
    {
        Toggled = !Toggled;
    }
}
