/*
 * Turns an exported array of texture buttons into tabs. In _Ready, each button's Pressed signal is
 * wired to OnTabClicked with that button's index, and tab 0 is then selected. Selecting a tab
 * plays a press sound, swaps every button's normal texture between the selected and normal icon
 * sets, and emits TabChanged with the index. When the mouse leaves the bar, the exported selection
 * control is hidden.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI;

public partial class TabBar : Control
{
    [Signal]
    public delegate void TabChangedEventHandler(int index);

    [Export] public TextureButton[] buttons;
    [Export] public Texture2D[] tabIconNormal;
    [Export] public Texture2D[] tabIconSelected;
    [Export] public Selection selection;

    public override void _Ready()
    {
        base._Ready();
        for (int i = 0; i < buttons.Length; i++)
        {
            // The C# for-loop variable is shared across iterations, so each lambda needs its own
            // copy; capturing i directly would give every tab the final value, buttons.Length.
            int tabIndex = i;
            TextureButton button = buttons[i];
            button.Connect(TextureButton.SignalName.Pressed, Callable.From(() => OnTabClicked(tabIndex)));
        }

        MouseExited += OnMouseExited;

        // 默认选中第一个
        OnTabClicked(0);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Removes the handler that _Ready added.
        MouseExited -= OnMouseExited;
    }
    
    private void OnMouseExited()
    {
        selection.Visible = false;
    }
    
    private void OnTabClicked(int index)
    {
        // 切换页面逻辑
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");
        // tabIconNormal and tabIconSelected are indexed in step with buttons, so both must be at
        // least as long as buttons.
        for (int i = 0; i < buttons.Length; i++)
        {
            TextureButton button = buttons[i];

            if (i == index)
                button.TextureNormal = tabIconSelected[i];
            else
                button.TextureNormal = tabIconNormal[i];
        }

        EmitSignal(SignalName.TabChanged, index);
    }
}
