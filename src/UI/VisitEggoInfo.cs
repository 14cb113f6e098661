/*
 * Shows a floating info panel for one VisitEggo, filling name, stats and avatar once in
 * SetEggoInfo. Each frame it refreshes the saved-money label and moves itself to the eggo's head
 * pivot. If no avatar handle is available yet, the avatar is set later when SteamManager raises
 * AvatarImageLoaded for the followed player.
 */
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;
using SELVILOR.UI;
using static SELVILOR.Core.LobbySystem;

namespace SELVILOR.UI
{
    public partial class VisitEggoInfo : Control
    {
        [Export]
        public Label nameLabel;
        [Export]
        public Label saveMoneyLabel;
        [Export]
        public Label strengthLabel;
        [Export]
        public Label intelligenceLabel;
        [Export]
        public Label charmLabel;
        [Export]
        public Label fortuneLabel;
        [Export]
        public TextureRect avatar;

        private VisitEggo followEggo;

        public override void _Ready()
        {
            base._Ready();
            // Paired with the unsubscribe in _ExitTree so the shared SteamManager does not keep
            // calling a control that has left the tree.
            SteamManager.Instance.AvatarImageLoaded += OnAvatarImageLoaded;
        }

        public override void _ExitTree()
        {
            base._ExitTree();
            SteamManager.Instance.AvatarImageLoaded -= OnAvatarImageLoaded;
        }

        void OnAvatarImageLoaded(long steamId, long imageHandle, int width, int height)
        {
            // Avatar events arrive for any player, so only the one matching the followed eggo's
            // SteamID updates this panel.
            if (followEggo != null && steamId == followEggo.playerSteamId)
            {
                var texture = SteamManager.Instance.CreateImageTexture(imageHandle, width, height);
                avatar.Texture = texture;
            }
        }

        public override void _Process(double delta)
        {
            base._Process(delta);

            if (followEggo == null)
                return;
            
            // Only saved money and position change per frame; strength, intelligence, charm and
            // fortune stay as set in SetEggoInfo.
            saveMoneyLabel.Text = $"{followEggo.savedMoney:N0}/{followEggo.saveMoneyMax:N0}";
            GlobalPosition = followEggo.headPivot.GlobalPosition;
        }

        public void SetEggoInfo(VisitEggo eggo)
        {
            followEggo = eggo;

            // A null eggo hides the panel, and the null check in _Process stops further updates.
            if (eggo == null)
            {
                Visible = false;
            }
            else
            {
                // The name comes from this player's lobby member data under the eggoName key, not
                // from a field on the eggo.
                nameLabel.Text = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, eggo.playerSteamId, "eggoName", true);
                saveMoneyLabel.Text = $"{eggo.savedMoney:N0}/{eggo.saveMoneyMax:N0}";
                strengthLabel.Text = $"{eggo.strength:N0}";
                intelligenceLabel.Text = $"{eggo.intelligence:N0}";
                charmLabel.Text = $"{eggo.charm:N0}";
                fortuneLabel.Text = $"{eggo.fortune:N0}";
                
                var avatarHandle = SteamManager.Instance.GetMediumFriendAvatar(followEggo.playerSteamId);
                // A handle of zero or less leaves the current texture in place until
                // OnAvatarImageLoaded supplies one.
                if (avatarHandle > 0)
                {
                    var texture = SteamManager.Instance.CreateImageTexture(avatarHandle);
                    avatar.Texture = texture;
                }

                Visible = true;
            }
        }
    }
}
