/*
 * Shows one marriage-history entry and passes its button clicks on. SetData keeps the entry,
 * builds an adult skin from its selfSkin with the backpack and machine-arm parts cleared, applies
 * that skin to the spine, and fills the name and gene labels. Both click methods emit a signal
 * that carries this item, so the owning list can read its history.
 */
using Godot;

namespace SELVILOR.UI
{
    public partial class LobbyChooseEggItem : Control
    {
        #region Signals
        [Signal]
        public delegate void DeleteClickedEventHandler(LobbyChooseEggItem view);
        [Signal]
        public delegate void ChooseClickedEventHandler(LobbyChooseEggItem view);
        #endregion
        #region Exports
        [Export]
        public SpineSprite spine;
        [Export]
        public Label nameLabel;
        [Export]
        public Label geneLabel;
        #endregion
        #region State
        /// <summary>
        /// The owning list reads this to emit the chosen data or to remove the entry from the
        /// history.
        /// </summary>
        public Multiplayer.LobbyMarriageHistory history;
        #endregion
        #region Methods
        public void SetData(Multiplayer.LobbyMarriageHistory history)
        {
            this.history = history;
            var skin = new Core.PlayerAdultSkin(history.selfSkin);
            skin.ClearAdultSkinPart(Core.PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
            skin.ClearAdultSkinPart(Core.PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
            skin.ApplyToSpine(spine);
            nameLabel.Text = history.selfName;
            geneLabel.Text = history.selfGene;
        }
        public void OnDeleteClicked()
        {
            EmitSignal(SignalName.DeleteClicked, this);
        }
        public void OnConfirmClicked()
        {
            EmitSignal(SignalName.ChooseClicked, this);
        }
        #endregion
    }
}
