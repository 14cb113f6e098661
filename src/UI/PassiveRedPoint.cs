/*
 * Shows or hides this control from the count of the red point at path, following NumberChanged
 * while the control is in the tree.
 */
using Godot;

namespace SELVILOR.UI;

//被动红点表现组件，用于显示一个红点
public partial class PassiveRedPoint : Control
{
    [Export]
    public string path;

    public override void _Ready()
    {
        base._Ready();
        var obj = RedPointSystem.Instance.GetRedPoint(path);
        obj.NumberChanged += OnRedPointChanged;
        OnRedPointChanged(obj.number);
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        var obj = RedPointSystem.Instance.GetRedPoint(path);
        obj.NumberChanged -= OnRedPointChanged;
        // RequestReady makes _Ready run again on the next entry, which subscribes again and
        // refreshes visibility.
        RequestReady();

    }


    private void OnRedPointChanged(int number)
    {
        Visible = number > 0;
    }

}
