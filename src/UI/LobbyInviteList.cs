/*
 * A window that lists the player's immediate Steam friends as invite rows, ordered by presence,
 * and shows the current lobby's code. Each call to ShowInviteList rebuilds the list from scratch.
 * The code can be copied to the clipboard, and closing hides the window and emits
 * InviteListClosed.
 */
using Godot;
using System.Linq;
using SELVILOR.Core;
using static SELVILOR.Core.LobbySystem;
using SELVILOR.Misc;

namespace SELVILOR.UI
{
    public partial class LobbyInviteList : WindowBase
    {
        [Signal]
        public delegate void InviteListClosedEventHandler( );

        [Export] public Control friendListContainer;
        [Export] public PackedScene friendItemPrefab;
        [Export] public Label lobbyCodeLabel;

        public void ShowInviteList( )
        {
            Visible = true;
            string code = SteamUtils.LobbyId2Code(SteamManager.Instance.currentJoinedLobbyId);
            string lobbyCodeTitle = Tr("LobbyCodeTitle");
            // The translated LobbyCodeTitle text is a format string, with the lobby code as its
            // only argument.
            string lobbyCode = string.Format(lobbyCodeTitle, code);
            lobbyCodeLabel.Text = lobbyCode;
            // Clearing first stops repeated opens from stacking duplicate rows.
            friendListContainer.RemoveAllChildren();
            // Friends are ranked LookingToPlay 1, Online 2, LookingToTrade 3, Away 4, Snooze 5,
            // Busy 6, Offline 7, and any other state 8. OrderBy is stable, so friends with equal
            // rank keep Steam's iteration order.
            var friends = SteamManager.Instance.IterateFriends(SteamManager.SteamFriendFlags.Immediate);
            // 比较
            var sortedFriends = friends.OrderBy(id =>
                SteamManager.Instance.GetFriendPersonaState(id) switch
                {
                    SteamManager.PersonaState.Offline => 7,
                    SteamManager.PersonaState.Online => 2,
                    SteamManager.PersonaState.Busy => 6,
                    SteamManager.PersonaState.Away => 4,
                    SteamManager.PersonaState.Snooze => 5,
                    SteamManager.PersonaState.LookingToTrade => 3,
                    SteamManager.PersonaState.LookingToPlay => 1,
                    _ => 8
                });
            foreach (var fid in sortedFriends)
            {
                // The rows are added without SetBG or SetLobbyState, so they keep the scene's
                // default background and visibility.
                var friendItem = friendItemPrefab.Instantiate<LobbyInviteFriendItem>();
                friendItem.SetSteamData(fid);
                friendListContainer.AddChild(friendItem);
            }
        }

        public void OnCopyCodeClicked( )
        {
            // Recomputed from the current lobby id rather than read from the label.
            string code = SteamUtils.LobbyId2Code(SteamManager.Instance.currentJoinedLobbyId);
            GD.Print($"OnCopyCodeClicked copied code: {code}");
            DisplayServer.ClipboardSet(code);
        }

        public void OnCloseClicked( )
        {
            // The window is hidden before the signal goes out, so listeners already see it closed.
            Visible = false;
            EmitSignal(SignalName.InviteListClosed);
        }
    }
}
