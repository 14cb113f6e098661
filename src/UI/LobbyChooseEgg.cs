/*
 * Lists the local player's marriage-history entries as egg items the player can choose or delete.
 * On ready it fills the container from the marriage-lobby gameplay and connects each item's choose
 * and delete signals back to this window. A click stores the item in currentSelectItem, which the
 * dialog handlers read later, so a click must come before each confirmation. Choosing hides the
 * window and emits the entry's self data. Deleting removes the entry from the gameplay's history
 * and frees the item.
 */
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;
using SELVILOR.Multiplayer;

namespace SELVILOR.UI
{
    public partial class LobbyChooseEgg : WindowBase
    {
        #region Signals
        [Signal]
        public delegate void LobbyChooseEggClosedEventHandler();
        [Signal]
        public delegate void ConfirmChooseEventHandler(long selfId, string selfName, string selfGene, string selfSkin);
        #endregion
        #region Exports
        [Export]
        public Control itemContainer;
        [Export]
        public PackedScene chooseItemPrefab;
        [Export]
        public ConfirmDialog deleteConfirm;
        [Export]
        public ConfirmDialog chooseConfirm;
        #endregion
        #region State
        /// <summary>
        /// Set by both click handlers before any dialog shows; the confirm handlers read it, and
        /// deletion resets it to null.
        /// </summary>
        LobbyChooseEggItem currentSelectItem;
        #endregion
        #region Lifecycle
        public override void _Ready()
        {
            base._Ready();
            ShowMarriageHistory();
            // Both dialogs pass a bool with Confirmed, so the handlers take one bool argument.
            chooseConfirm.Connect(ConfirmDialog.SignalName.Confirmed, Callable.From<bool>(OnChooseConfirmed));
            deleteConfirm.Connect(ConfirmDialog.SignalName.Confirmed, Callable.From<bool>(OnDeleteConfirmed));
        }
        #endregion
        #region Signal Handlers
        public void OnCloseClicked()
        {
            this.Visible = false;
            EmitSignal(SignalName.LobbyChooseEggClosed);
        }
        #endregion
        #region Methods
        public void ShowMarriageHistory()
        {
            this.Visible = true;
            // Clearing first keeps repeated calls from stacking duplicate items.
            itemContainer.RemoveAllChildren();
            if (LobbySystem.Instance.gameplay is MultiPlayerGameplayMarriageLobby gameplay)
            {
                foreach (LobbyMarriageHistory history in gameplay.marriageHistory)
                {
                    // Only entries whose marriageId equals the local Steam ID are listed; all
                    // others are skipped.
                    if (history.marriageId != SteamManager.Instance.GetSteamID())
                        continue;
                    var item = chooseItemPrefab.Instantiate<LobbyChooseEggItem>();
                    item.SetData(history);
                    item.Connect(LobbyChooseEggItem.SignalName.ChooseClicked, Callable.From<LobbyChooseEggItem>(OnChooseClicked));
                    item.Connect(LobbyChooseEggItem.SignalName.DeleteClicked, Callable.From<LobbyChooseEggItem>(OnDeleteClicked));
                    itemContainer.AddChild(item);
                }
            }
            else
            {
                Log.Error($"[LobbyChooseEgg] Wrong multiplayer gameplay {LobbySystem.Instance.gameplay}");
            }
        }
        private void OnChooseClicked(LobbyChooseEggItem item)
        {
            chooseConfirm.Visible = true;
            currentSelectItem = item;
        }
        private void OnDeleteClicked(LobbyChooseEggItem item)
        {
            currentSelectItem = item;
            // With the alert flag off, deletion runs at once with toggle false, so the profile is
            // neither changed nor saved.
            if (SaveSystem.Instance.CurProfile.ShouldAlertChooseDelete)
                deleteConfirm.Visible = true;
            else
            {
                OnDeleteConfirmed(false);
            }
        }
        private void OnChooseConfirmed(bool toggle)
        {
            // Closing first means listeners get LobbyChooseEggClosed before ConfirmChoose.
            OnCloseClicked();
            LobbyMarriageHistory history = currentSelectItem.history;
            EmitSignal(SignalName.ConfirmChoose, history.selfId, history.selfName, history.selfGene, history.selfSkin);
        }
        private void OnDeleteConfirmed(bool toggle)
        {
            // A true toggle turns off future delete alerts for this profile and writes the save at
            // once.
            if (toggle)
            {
                SaveSystem.Instance.CurProfile.ShouldAlertChooseDelete = false;
                SaveSystem.Instance.SaveCurSave();
            }
            // The list is built from the marriage history, so the entry leaves it too.
            if (LobbySystem.Instance.gameplay is MultiPlayerGameplayMarriageLobby gameplay)
                gameplay.marriageHistory.Remove(currentSelectItem.history);
            // QueueFree removes the node at the end of the frame; clearing the field afterwards
            // means a later confirm without a new click finds null.
            currentSelectItem.QueueFree();
            currentSelectItem = null;
        }
        #endregion
    }
}
