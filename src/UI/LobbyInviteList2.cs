/*
 * Builds and shows the lobby invite panel for the lobby the local player has joined, using
 * SteamManager queries for owner, members, member count and limit. ShowInviteList fills the count
 * and code labels, clears the container, then creates one LobbyInviteFriendItem per id from
 * IterateFriendsList and tags each as owner, member or normal. The lobby code can be copied to the
 * clipboard. Closing hides the panel and raises InviteListClosed.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using SELVILOR.Core;
using SELVILOR.Misc;
using static SELVILOR.Core.LobbySystem;

namespace SELVILOR.UI
{
    public partial class LobbyInviteList2 : WindowBase
    {
        [Export]
        public Control friendListContainer;
        [Export]
        public PackedScene friendItemPrefab;
        [Export]
        public Label lobbyCodeLabel;
        [Export]
        public Label memberCountLabel;

        [Signal]
        public delegate void InviteListClosedEventHandler();


        /// <summary>
        /// Lazily yields the local player's id first, then immediate friends in a stable three-key
        /// order; the sort runs only when the caller enumerates.
        /// </summary>
        public IEnumerable<long> IterateFriendsList(long lobbyOwnerId, List<long> lobbyMemberList)
        {
            yield return SteamManager.Instance.GetSteamID();

            var friends = SteamManager.Instance.IterateFriends(SteamManager.SteamFriendFlags.Immediate)
            .OrderBy((id) =>
            {
                // Bool keys sort ascending, false before true, so the lobby owner is pushed to the
                // end rather than the front.
                return lobbyOwnerId == id;
            })
            .ThenBy((id) =>
            {
                // Non-members come before members, and this key outranks presence, so an Online
                // member sorts after an Offline non-member.
                return lobbyMemberList.Contains(id);
            })
            .ThenBy((id) =>
            {
                var personaState = SteamManager.Instance.GetFriendPersonaState(id);
                // Lower rank sorts first: LookingToPlay 1, Online 2, LookingToTrade 3, Away 4,
                // Snooze 5, Busy 6, Offline 7, any other state 8.
                switch (personaState)
                {
                    case SteamManager.PersonaState.Offline: return 7;
                    case SteamManager.PersonaState.Online: return 2;
                    case SteamManager.PersonaState.Busy: return 6;
                    case SteamManager.PersonaState.Away: return 4;
                    case SteamManager.PersonaState.Snooze: return 5;
                    case SteamManager.PersonaState.LookingToTrade: return 3;
                    case SteamManager.PersonaState.LookingToPlay: return 1;
                    default: return 8;
                }
            });

            foreach (var friendSteamId in friends)
            {
                yield return friendSteamId;
            }
        }

        public void ShowInviteList()
        {
            Visible = true;

            long lobbyOwnerId = SteamManager.Instance.GetLobbyOwner(SteamManager.Instance.currentJoinedLobbyId);
            // Materialized to a List because Contains is called on it once per friend in both the
            // sort and the loop below.
            var lobbyMemberList = SteamManager.Instance.GetLobbyMembers(SteamManager.Instance.currentJoinedLobbyId).ToList();

            var curLobbyMemberCount = SteamManager.Instance.GetNumLobbyMembers(SteamManager.Instance.currentJoinedLobbyId);
            var lobbyMemberLimit = SteamManager.Instance.GetLobbyMemberLimit(SteamManager.Instance.currentJoinedLobbyId);
            // Shown as current/limit, e.g. 3 members with limit 8 gives "3/8".
            memberCountLabel.Text = $"{curLobbyMemberCount}/{lobbyMemberLimit}";

            var code = SteamUtils.LobbyId2Code(SteamManager.Instance.currentJoinedLobbyId);
            var lobbyCodeTitle = Tr("LobbyCodeTitle");
            // The translated LobbyCodeTitle text is a format string whose {0} receives the lobby
            // code.
            var text = string.Format(lobbyCodeTitle, code);
            lobbyCodeLabel.Text = text;

            // Cleared first so each call rebuilds the list instead of appending duplicates.
            friendListContainer.RemoveAllChildren();

            foreach (var friendSteamId in IterateFriendsList(lobbyOwnerId, lobbyMemberList))
            {
                var friendItem = friendItemPrefab.Instantiate<LobbyInviteFriendItem>();
                friendItem.SetSteamData(friendSteamId);

                // The local player's own id passes through these checks too, so it is tagged as
                // owner or member when it matches.
                if(friendSteamId == lobbyOwnerId)
                {
                    friendItem.SetLobbyState(LobbyInviteFriendItem.LobbyState.LobbyOwner);
                }
                else if(lobbyMemberList.Contains(friendSteamId))
                {
                    friendItem.SetLobbyState(LobbyInviteFriendItem.LobbyState.LobbyMember);
                }
                else
                {
                    friendItem.SetLobbyState(LobbyInviteFriendItem.LobbyState.Normal);
                }
                friendItem.SetBG(LobbyGameplayType.Visit);

                friendListContainer.AddChild(friendItem);
            }
        }

        public void OnCopyCodeClicked()
        {
            var code = SteamUtils.LobbyId2Code(SteamManager.Instance.currentJoinedLobbyId);
            GD.Print("OnCopyCodeClicked copied code: " + code);
            DisplayServer.ClipboardSet(code);
        }

        public void OnCloseClicked()
        {
            Visible = false;
            // Hides the panel before notifying listeners through the InviteListClosed signal.
            EmitSignal(SignalName.InviteListClosed);
        }
    }
}
