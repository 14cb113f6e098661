/*
 * Shows one item stat as an icon plus a number: SetData picks a texture for the stat kind and
 * writes the value into the label, so both exported nodes must be assigned before it is called.
 */
using Godot;
using System.Globalization;

namespace SELVILOR.UI;

public partial class ItemTipsProp : Control
{
    /// <summary>
    /// Stats a tip row can show; each value has its own icon in SetData.
    /// </summary>
    public enum PropType
    {
        Strength, Intelligence, Charm, Fortune, Food, Heal, FoodMax, HealthMax
    }

    [Export] public TextureRect icon;
    [Export] public Label label;

    /// <summary>
    /// Loads the icon on every call rather than caching it.
    /// </summary>
    public void SetData(PropType type, int prop)
    {
        // There is no default branch, so a PropType outside the listed values leaves the previous
        // texture in place.
        switch (type)
        {
            case PropType.Strength:
                icon.Texture = GD.Load<Texture2D>("res://textures/ui/common/icon_strength.png");
                break;
            case PropType.Intelligence:
                icon.Texture = GD.Load<Texture2D>("res://textures/ui/common/icon_intelligence.png");
                break;
            case PropType.Charm:
                icon.Texture = GD.Load<Texture2D>("res://textures/ui/common/icon_charm.png");
                break;
            case PropType.Fortune:
                icon.Texture = GD.Load<Texture2D>("res://textures/ui/common/icon_fortune.png");
                break;
            case PropType.Food:
                icon.Texture = GD.Load<Texture2D>("res://textures/ui/shop/item_tip_hunger_icon.png");
                break;
            case PropType.Heal:
                icon.Texture = GD.Load<Texture2D>("res://textures/ui/shop/item_tip_heal_icon.png");
                break;
            case PropType.FoodMax:
                icon.Texture = GD.Load<Texture2D>("res://textures/ui/shop/item_tip_hunger_max_icon.png");
                break;
            case PropType.HealthMax:
                icon.Texture = GD.Load<Texture2D>("res://textures/ui/shop/item_tip_health_max_icon.png");
                break;
        }

        // Invariant culture keeps the number's format independent of locale, so -3 shows as "-3".
        label.Text = prop.ToString(CultureInfo.InvariantCulture);
    }
}
