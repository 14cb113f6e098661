/*
 * Wraps a ShopItem as a wardrobe entry with its price hidden. Clicks reach the parent as this
 * control's own ItemClicked signal.
 */
using Godot;
using System.Runtime.CompilerServices;
using Godot.Collections;
using SELVILOR.Misc;
using SELVILOR.Core;

namespace SELVILOR.UI {
    public partial class ClothItem : Control {
        [Export] public ShopItem shopItem;

        public override void _Ready() {
            base._Ready();
            shopItem.SetPriceShow(false);
        }

        public void SetData(GameItem item) {
            shopItem.SetData(item);
        }

        /// <summary>
        /// Passes the clicked ShopItem on unchanged, so listeners get the inner item and not this
        /// wrapper.
        /// </summary>
        public void OnItemClicked(ShopItem shopItem) {
            EmitSignal(SignalName.ItemClicked, shopItem);
        }

        [Signal]
        public delegate void ItemClickedEventHandler(ShopItem shopItem);
    }
}
