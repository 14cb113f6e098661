/*
 * Shows a small pop-up bubble offering a quick food, quick heal or money-collect action and runs
 * that action when pressed. Show and Hide animate the root's scale with tweens and move through
 * the cycle Hided, Showing, Idle, Hiding; each starts from only one state, so calls made while an
 * animation runs are ignored. A save reload forces the bubble hidden.
 */
using Godot;

namespace SELVILOR.Core;

public partial class PlayerStatusBubble : Control
{
    [Export]
    public TextureRect icon;

    [Export]
    public Control root;

    public enum BubbleState
    {
        Hided,
        Showing,
        Idle,
        Hiding,
    }

    public enum BubbleInfo
    {
        QuickFood,
        QuickHeal,
        MoneyFull,
    }

    /// <summary>
    /// Only Hided lets Show run and only Idle lets Hide run; the tween callbacks advance the other
    /// two states.
    /// </summary>
    public BubbleState state = BubbleState.Hided;

    public BubbleInfo info = BubbleInfo.QuickFood;

    public override void _Ready()
    {
        base._Ready();
        // Subscribed here and removed in _ExitTree so the save system stops calling this node once
        // it leaves the tree.
        SaveSystem.Instance.Reload += OnReload;
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        SaveSystem.Instance.Reload -= OnReload;
    }

    public void Show(BubbleInfo info)
    {
        if (state != BubbleState.Hided)
        {
            return;
        }
        // Kept so OnBubblePressed later runs the action matching the shown icon.
        this.info = info;

        switch (info)
        {
            case BubbleInfo.QuickFood:
                {
                    int itemId = QuickFoodSystem.Instance.GetQuickFoodId();
                    // If the item id is not found, the icon keeps its previous texture.
                    if (GameData.Instance.TryGetGameItem(itemId, out var item))
                    {
                        UI.ImageUtils.SetItemIcon(item, icon);
                    }
                    break;
                }
            case BubbleInfo.QuickHeal:
                {
                    int itemId = QuickFoodSystem.Instance.GetQuickHealId();
                    if (GameData.Instance.TryGetGameItem(itemId, out var item))
                    {
                        UI.ImageUtils.SetItemIcon(item, icon);
                    }
                    break;
                }
            case BubbleInfo.MoneyFull:
                icon.Texture = GD.Load<Texture2D>("res://textures/player/hint_save_money_full.png");
                break;
        }



        Visible = true;
        state = BubbleState.Showing;
        var tween = CreateTween();
        // Grows from zero to half size over 0.2 seconds; the bubble becomes Idle, and so hideable,
        // only after that.
        tween.TweenProperty(root, "scale", Vector2.One * 0.5f, 0.2f).From(Vector2.Zero);
        tween.TweenCallback(Callable.From(() =>
        {
            state = BubbleState.Idle;
        }));
    }

    public void Hide()
    {
        if (state != BubbleState.Idle)
        {
            return;
        }
        state = BubbleState.Hiding;
        var tween = CreateTween();
        tween.TweenProperty(root, "scale", Vector2.Zero, 0.2f).From(Vector2.One * 0.5f);
        tween.TweenCallback(Callable.From(() =>
        {
            // Visibility is dropped only once the shrink finishes, so the animation stays visible.
            Visible = false;
            state = BubbleState.Hided;
        }));
    }


    public void OnBubblePressed()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav");

        switch (info)
        {
            case BubbleInfo.QuickFood:
                QuickFoodSystem.Instance.QuickFood();
                break;
            case BubbleInfo.QuickHeal:
                QuickFoodSystem.Instance.QuickHeal();
                break;
            case BubbleInfo.MoneyFull:
                // Collecting money also closes the bubble, while food and heal leave it open.
                Player.Instance.CollectSaveMoney();
                Hide();
                break;
        }
    }


    private void OnReload(SaveSystem.ProfileJsonFile curProfile, SaveSystem.SaveJsonFile curSave)
    {

        // Sets state and visibility directly, skipping the hide animation.
        state = BubbleState.Hided;
        Visible = false;
    }
}
