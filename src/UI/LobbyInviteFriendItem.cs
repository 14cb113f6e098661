/*
 * A single row in the lobby invite list for one Steam friend, showing the friend's avatar and name
 * and then either an invite button or an owner/member marker. SetSteamData binds the row to a
 * friend id and fills in what Steam already has. An avatar that arrives later comes through
 * SteamManager's AvatarImageLoaded event, which the row listens to from _Ready until _ExitTree.
 * Clicking invite sends the bound friend an invite to the lobby SteamManager currently holds.
 */
using Godot;
using SELVILOR.Core;
using static SELVILOR.Core.LobbySystem;

namespace SELVILOR.UI
{
    public partial class LobbyInviteFriendItem : TextureRect
    {
        public enum LobbyState
        {
            Normal,
            LobbyOwner,
            LobbyMember
        }

        [Export] public TextureRect avatar;
        [Export] public Label nicknameLabel;
        [Export] public NormalButton inviteButton;

        [Export] public Control lobbyOwner;
        [Export] public Control lobbyMember;

        /// <summary>
        /// Friend bound by SetSteamData; it is 0 until then, and it is used both as the invite
        /// target and as the filter for avatar events.
        /// </summary>
        private long steamId;

        public override void _Ready( )
        {
            base._Ready();
            SteamManager.Instance.AvatarImageLoaded += OnAvatarImageLoaded;
        }

        public override void _ExitTree( )
        {
            base._ExitTree();
            // Unsubscribing here keeps the long-lived SteamManager from calling into a row that
            // has left the tree.
            SteamManager.Instance.AvatarImageLoaded -= OnAvatarImageLoaded;
        }

        public void SetBG( LobbyGameplayType gameplayType )
        {
            // Only Marriage and Visit change the background; any other type keeps the current
            // texture.
            switch (gameplayType)
            {
                case LobbyGameplayType.Marriage:
                    Texture = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_invite_list_item_bg.png");
                    break;
                case LobbyGameplayType.Visit:
                    Texture = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_lobby_invite_bg.png");
                    break;
            }
        }

        public void SetSteamData( long steamId )
        {
            this.steamId = steamId;
            nicknameLabel.Text = SteamManager.Instance.GetFriendPersonaName(steamId);
            long imageHandle = SteamManager.Instance.GetMediumFriendAvatar(steamId);
            // A handle above 0 means the avatar is ready now; otherwise the texture is left as is
            // and only OnAvatarImageLoaded can fill it.
            if (imageHandle > 0)
            {
                var tex = SteamManager.Instance.CreateImageTexture(imageHandle);
                avatar.Texture = tex;
            }
        }

        public void SetLobbyState( LobbyState lobbyState )
        {
            // In every case exactly one of the three controls is visible, and unknown values fall
            // back to the Normal layout.
            switch (lobbyState)
            {
                case LobbyState.Normal:
                default:
                    inviteButton.Visible = true;
                    lobbyOwner.Visible = false;
                    lobbyMember.Visible = false;
                    break;
                case LobbyState.LobbyOwner:
                    inviteButton.Visible = false;
                    lobbyOwner.Visible = true;
                    lobbyMember.Visible = false;
                    break;
                case LobbyState.LobbyMember:
                    inviteButton.Visible = false;
                    lobbyOwner.Visible = false;
                    lobbyMember.Visible = true;
                    break;
            }
        }

        public void OnInviteClicked( )
        {
            // Reads the lobby id at click time, so the invite targets whatever lobby is current
            // then, not when the row was built.
            SteamManager.Instance.InviteUserToLobby(SteamManager.Instance.currentJoinedLobbyId, steamId);
        }

        private void OnAvatarImageLoaded( long steamId, long imageHandle, int width, int height )
        {
            // The event fires for every loaded avatar, so each row keeps only the one for its own
            // friend.
            if (steamId == this.steamId)
            {
                var tex = SteamManager.Instance.CreateImageTexture(imageHandle, width, height);
                avatar.Texture = tex;
            }
        }
    }
}
