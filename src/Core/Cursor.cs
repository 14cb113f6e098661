/*
 * A Node2D that follows the mouse every frame and, when the GlobalSignals singleton emits
 * SetCursorType with an integer cursor kind, swaps the texture and offset of its "view" child
 * sprite. _Ready fetches the sprite and subscribes to the signal, _ExitTree unsubscribes, and
 * SetType does the swap only when the kind actually changes.
 */
using Godot;

namespace SELVILOR.Core;

public partial class Cursor : Node2D
{
    /// <summary>
    /// Starts at the enum's zero value, so a first request for that value returns early and the
    /// sprite keeps its scene texture.
    /// </summary>
    private ECursorType curtype;
    private Sprite2D spr;


    public override void _Ready()
    {
        // Must be assigned before any SetCursorType signal arrives, because SetType writes to spr.
        spr = GetNode<Sprite2D>("view");


        // The signal carries a plain int, which OnSetCursorType casts to ECursorType.
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.SetCursorType, Callable.From<int>(OnSetCursorType));
    }

    public override void _ExitTree()
    {
        // Unsubscribing when leaving the tree stops the singleton from calling into this node
        // afterwards.
        GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.SetCursorType, Callable.From<int>(OnSetCursorType));

        base._ExitTree();
    }


    public override void _Process(double delta)
    {
        // The node sits exactly on the mouse point, so each sprite Position set in SetType acts as
        // an offset from that point.
        GlobalPosition = GetGlobalMousePosition();
    }



    /// <summary>
    /// Visibility also applies to the view sprite, which is a child of this node.
    /// </summary>
    public void Show()
    {
        Visible = true;
    }
    public void Hide()
    {
        Visible = false;
    }










    /// <summary>
    /// An int with no matching case still updates curtype but changes nothing in the switch.
    /// </summary>
    private void OnSetCursorType(int type) => SetType((ECursorType)type);

    private void SetType(ECursorType type)
    {
        // Repeated signals for the current kind skip reloading the texture.
        if (type == curtype) return;
        curtype = type;

        // Example: Arrow moves the sprite 11 right and 18 down from the mouse point.
        switch (type)
        {
            case ECursorType.Arrow:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/default_cursor.png");
                    spr.Position = new Vector2(11, 18);
                    break;
                }

            case ECursorType.Move:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/move_cursor.png");
                    spr.Position = new Vector2(0, 0);
                    break;
                }

            case ECursorType.ClickHover:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/click_hover_cursor.png");
                    spr.Position = new Vector2(12, 15);
                    break;
                }

            case ECursorType.ClickDown:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/click_down_cursor.png");
                    spr.Position = new Vector2(12, 15);
                    break;
                }

            case ECursorType.PooScoop:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/poo_scoop_cursor.png");
                    // A negative y places this image above the mouse point.
                    spr.Position = new Vector2(13, -15);
                    break;
                }

            case ECursorType.EggHammer:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/egg_hammer_cursor.png");
                    spr.Position = new Vector2(11, 2);
                    break;
                }

            case ECursorType.FondleHover:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/fondle_hover_cursor.png");
                    spr.Position = new Vector2(2, 14);
                    break;
                }

            case ECursorType.FondleDown:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/fondle_down_cursor.png");
                    spr.Position = new Vector2(2, 14);
                    break;
                }

            case ECursorType.Drag:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/drag_cursor.png");
                    spr.Position = new Vector2(14, -10);
                    break;
                }

            case ECursorType.Brush:
                {
                    spr.Texture = ResourceLoader.Load<Texture2D>("res://textures/cursor/brush_cursor.png");
                    spr.Position = new Vector2(5, -4);
                    break;
                }
        }
    }



}
