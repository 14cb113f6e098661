/*
 * A panel that starts hidden, with Open and Close switching its visibility.
 */
using Godot;
using SELVILOR;

namespace SELVILOR.World;

public partial class DecorationPanel : Panel
{
    [Export] private Node2D _homeRoot;


    public override void _Ready()
    {
        Visible = false;
    }

    public void Open()
    {
        Visible = true;
    }

    public void Close()
    {
        Visible = false;
    }
}
