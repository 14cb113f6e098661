/*
 * A toggle button that opens the decoration window when pressed in and closes it when released.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class DecorationButton : TextureButton
{
    public override void _Ready()
    {
        Toggled += OnToggled;
    }

    #region Signal Handlers - 信号处理

    private void OnPressed()
    {
        HUD.Instance.Open("decoration_window");
    }
    
    private void OnToggled(bool isToggledOn)
    {
        if (isToggledOn)
        {
            var window = HUD.Instance.Open("decoration_window");
            // Resets the button without firing Toggled again when the window leaves the tree by
            // another route, so no second Close call follows.
            window.TreeExited += () =>  { SetPressedNoSignal(false); };
        }
        else
        {
            HUD.Instance.Close("decoration_window");
        }
    }

    #endregion
}
