/*
 * Shows the current quick-food item's icon and eats it when clicked, refreshing whenever the
 * global QuickFoodUpdate signal fires.
 */
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Core;

public partial class QuickFood : Control
{
    [Export]
    private TextureRect imgFood;

    public override void _Ready()
    {
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.QuickFoodUpdate, Callable.From(OnQuickFoodUpdate));
        UpdateView();
    }


    public override void _Process(double delta)
    {
    }

    /// <summary>
    /// Hides the control when the quick-food id matches no game item; otherwise loads the texture
    /// from the items folder by the item's icon name.
    /// </summary>
    void UpdateView()
    {
        int itemId = QuickFoodSystem.Instance.GetQuickFoodId();
        if (GameData.Instance.TryGetGameItem(itemId,out var item))
        {
            Visible = true;
            imgFood.Texture = GD.Load<Texture2D>("res://textures/items/" + item.icon + ".png");
        }
        else
        {
            Visible = false;
        }

    }

    public void OnBtnQuickFoodClick()
    {
        GD.Print("OnBtnQuickFoodClick");
        QuickFoodSystem.Instance.QuickFood();
    }

    private void OnQuickFoodUpdate()
    {
        UpdateView();
    }
}
