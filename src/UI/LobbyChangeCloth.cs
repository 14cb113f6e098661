/*
 * Shows a lobby wardrobe for the local player. Opening it builds a skin from the player's
 * "eggoSkin" lobby member data, strips two parts and draws it on the spine, then lists the "suit"
 * tab. Tab changes and the list share one path: unlocked items are filtered by category and
 * subcategory into fresh ClothItem nodes. A click previews that item on a rebuilt skin and then
 * hands the item to LobbySystem. Closing hides the window and emits ClothClosed.
 */
using Godot;
using System;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using Godot.Collections;
using SELVILOR.Misc;
using SELVILOR.Core;
using SELVILOR.Multiplayer;

namespace SELVILOR.UI {
    public partial class LobbyChangeCloth : WindowBase {
        [Export] public SpineSprite spine;
        [Export] public Label geneLabel;
        [Export] public Label nameLabel;
        [Export] public TextEdit introductionEdit;
        [Export] public Control clothContainer;
        [Export] public PackedScene clothPrefab;
        [Export] public TabBar tabBar;

        public override void _Ready() {
            base._Ready();
            // Subscribed here and removed in _ExitTree, so the handler is detached once the node
            // leaves the tree.
            tabBar.TabChanged += OnTabChanged;
        }

        public override void _ExitTree() {
            base._ExitTree();
            tabBar.TabChanged -= OnTabChanged;
        }

        private void OnTabChanged(int index) {
            // The arm order must match the tab order in tabBar. An index with no arm, such as 5,
            // throws SwitchExpressionException.
            var subCategory = index switch {
                0 => "suit",
                1 => "inner",
                2 => "outer",
                3 => "tie",
                4 => "head",
            };
            ShowTab(subCategory);
        }

        public void ShowClothView() {
            Visible = true;
            nameLabel.Text = SaveSystem.Instance.CurSave.Name;
            // The preview starts from what the lobby holds for this player, not from the save.
            var skinData = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, SteamManager.Instance.GetSteamID(), "eggoSkin");
            var skin = new PlayerAdultSkin(skinData);
            // Backpack and machine arm are cleared only on this preview skin. OnClothClicked does
            // the same.
            skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
            skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
            skin.ApplyToSpine(spine);
            ShowTab("suit");
        }

        public void OnIntroductionChanged() {
            var newIntroduction = SensitiveWordSystem.Instance.FilterWord(introductionEdit.Text.Trim());
            // Only the marriage lobby gameplay takes introductions. Any other gameplay logs an
            // error and drops the text.
            if (LobbySystem.Instance.gameplay is MultiPlayerGameplayMarriageLobby gameplay) {
                gameplay.ChangePlayerIntroduction(newIntroduction);
            } else {
                Log.Error($"[LobbyChangeCloth] Wrong multiplayer gameplay {LobbySystem.Instance.gameplay}");
            }
        }

        private void ShowTab(string subCategory) {
            // Clearing first keeps tab switches from stacking old entries.
            clothContainer.RemoveAllChildren();
            foreach (var id in SaveSystem.Instance.CurProfile.IterateUnlocked()) {
                // Ids that don't resolve to a game item are skipped without a log.
                if (!GameData.Instance.TryGetGameItem(id, out var item)) {
                    continue;
                }

                if (item.category != "decoration") {
                    continue;
                }

                if (item.subCategory != subCategory) {
                    continue;
                }

                var node = clothPrefab.Instantiate<ClothItem>();
                node.SetData(item);
                clothContainer.AddChild(node);
                node.Connect(ClothItem.SignalName.ItemClicked, Callable.From<ShopItem>(OnClothClicked));
            }
        }

        private void OnClothClicked(ShopItem item) {
            Log.Debug($"[LobbyChangeCloth] OnClothClicked item: {item.item.id} part: {item.item.part}");
            // Each click rebuilds the skin from lobby data, not from the last preview. The shown
            // skin therefore differs from that data only in the clicked part.
            var skinData = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, SteamManager.Instance.GetSteamID(), "eggoSkin");
            var skin = new PlayerAdultSkin(skinData);
            // For example, part "headwear" selects Headwear. A part string not listed here throws
            // SwitchExpressionException before anything is applied.
            var autoApplyTargetPart = item.item.part switch {
                "upper" => PlayerAdultSkin.PlayerAdultSkinPart.Upper,
                "under" => PlayerAdultSkin.PlayerAdultSkinPart.Under,
                "headwear" => PlayerAdultSkin.PlayerAdultSkinPart.Headwear,
                "neckwear" => PlayerAdultSkin.PlayerAdultSkinPart.Neckwear,
                "suit" => PlayerAdultSkin.PlayerAdultSkinPart.Suit,
            };
            skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
            skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
            skin.SetAdultPartId(autoApplyTargetPart, item.item.id);
            skin.ApplyToSpine(spine);
            // The local preview is drawn before LobbySystem receives the item.
            LobbySystem.Instance.ChangeCloth(item.item);
        }

        public void OnCloseClicked() {
            Visible = false;
            EmitSignal(SignalName.ClothClosed);
        }

        [Signal]
        public delegate void ClothClosedEventHandler();
    }
}
