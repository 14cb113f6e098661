/*
 * Shows the Steam lobbies a player can join for one gameplay type, along with offline placeholder
 * entries, in a Godot window. The public tab asks SteamManager for a filtered lobby list, and the
 * results arrive later through the LobbyMatchList event. OnLobbyMatchList then rebuilds the
 * Steam-backed items: friend lobbies first, then the public results. The friend tab rebuilds the
 * whole list from what immediate friends are currently playing. isCurrentTabPublic lets the
 * refresh handler repeat whichever tab was last shown. Joining, creating and code entry are passed
 * to LobbySystem, and join failures come back as short-lived text tips.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Core;
using static SELVILOR.Core.LobbySystem;
using SELVILOR.Misc;

namespace SELVILOR.UI;
[ScriptPath("res://scripts/UI/Lobby/LobbyListWindow.cs")]
public partial class LobbyListWindow : WindowBase
{
    [Export] public Control lobbyListContainer;
    [Export] public PackedScene lobbyItemPrefab;
    [Export] public LobbyCreate lobbyCreate;
    [Export] public Timer lobbyRefreshTimer;
    [Export] public Control tipsContainer;
    [Export] public Label tipsLabel;

    /// <summary>
    /// Selects which lobbies this window deals with. It is sent as the Steam "gameplayType" filter,
    /// compared by its ToString() text with each friend lobby's data, decides which offline
    /// placeholder is added, and is passed on to every join and create call.
    /// </summary>
    [Export] public LobbyGameplayType lobbyGameplayType;
    
    private string creatingLobbyTitle = "";
    /// <summary>
    /// Set to true by RefreshPublicList and to false by RequestFriendList, so OnRefreshTimeout
    /// reloads the tab the player last opened.
    /// </summary>
    private bool isCurrentTabPublic = true;

    public override void _Ready()
    {
        base._Ready();
        // Both subscriptions are removed again in _ExitTree, so the singletons keep no handlers of
        // this window after it leaves the tree.
        SteamManager.Instance.LobbyMatchList += OnLobbyMatchList;
        GlobalSignals.Instance.LobbyJoinError += OnLobbyJoinError;
        RefreshPublicList();
        lobbyRefreshTimer.Start();
    }

    /// <summary>
    /// Scans the existing items so that repeated refreshes add at most one NPC placeholder.
    /// </summary>
    private bool ListHaveNPCLobby()
    {
        return lobbyListContainer.IterateChildren<LobbyItem>().Any(item => item.style == LobbyItem.LobbyItemStyle.NPCLobby);
    }
    
    private bool ListHaveOfflineVisitLobby()
    {
        return lobbyListContainer.IterateChildren<LobbyItem>().Any(item => item.style == LobbyItem.LobbyItemStyle.OfflineVisit);
    }
    
    /// <summary>
    /// Without an initialised Steam, no request is made and only the offline placeholder can
    /// appear. With Steam, the Steam results arrive later in OnLobbyMatchList.
    /// </summary>
    public void RefreshPublicList()
    {
        isCurrentTabPublic = true;
        if (SteamManager.Instance.inited)
        {
            // Both filters are added before RequestLobbyList so that they shape the request that
            // follows.
            SteamManager.Instance.AddRequestLobbyListDistanceFilter(SteamManager.LobbyDistanceFilter.Far);
            SteamManager.Instance.AddRequestLobbyListStringFilter("gameplayType",
                lobbyGameplayType.ToString(), SteamManager.ELobbyComparison.Equal);
            SteamManager.Instance.RequestLobbyList();
        }
        // Only Marriage gets the NPC lobby and only Visit gets the offline visit lobby; other
        // gameplay types get neither placeholder.
        if (!ListHaveNPCLobby() && lobbyGameplayType == LobbyGameplayType.Marriage)
        {
            LobbyItem item = lobbyItemPrefab.Instantiate<LobbyItem>();
            item.SetNPCLobby();
            // This placeholder joins through the offline path in OnJoinNPCLobby rather than
            // through a Steam lobby id.
            item.Connect(LobbyItem.SignalName.LobbyJoinClicked, Callable.From<LobbyItem>(OnJoinNPCLobby));
            lobbyListContainer.AddChild(item);
        }

        if (!ListHaveOfflineVisitLobby() && lobbyGameplayType == LobbyGameplayType.Visit)
        {
            LobbyItem item = lobbyItemPrefab.Instantiate<LobbyItem>();
            item.SetOfflineVisit();
            item.Connect(LobbyItem.SignalName.LobbyJoinClicked, Callable.From<LobbyItem>(OnJoinOfflineVisitLobby));
            lobbyListContainer.AddChild(item);
        }
    }
    
    /// <summary>
    /// Re-runs the request for the active tab; _Ready starts lobbyRefreshTimer.
    /// </summary>
    private void OnRefreshTimeout()
    {
        if (isCurrentTabPublic)
        {
            RefreshPublicList();
        }
        else
        {
            RequestFriendList();
        }
    }

    private void RequestFriendList()
    {
        isCurrentTabPublic = false;
        // This also removes the placeholders, so the next RefreshPublicList finds none and adds
        // them back.
        lobbyListContainer.RemoveAllChildren();
        // IterateFriendLobby runs lazily, so every refresh queries Steam again for each friend.
        foreach (var (friendSteamId, lobbyId) in IterateFriendLobby())
        {
            LobbyItem item = lobbyItemPrefab.Instantiate<LobbyItem>();
            item.SetFriend(friendSteamId, lobbyId);
            item.Connect(LobbyItem.SignalName.LobbyJoinClicked, Callable.From<LobbyItem>(OnJoinLobbyClicked));
            item.SetLobbyItemBG(lobbyGameplayType);
            lobbyListContainer.AddChild(item);
        }
    }
    
    public override void _ExitTree()
    {
        base._ExitTree();
        SteamManager.Instance.LobbyMatchList -= OnLobbyMatchList;
        GlobalSignals.Instance.LobbyJoinError -= OnLobbyJoinError;
        lobbyRefreshTimer.Stop();
    }

    public void OnPublicTabClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0f, false, 0f);
        RefreshPublicList();
    }

    public void OnFriendTabClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0f, false, 0f);
        RequestFriendList();
    }

    public void OnCloseClicked()
    {
        CloseSelf();
    }

    /// <summary>
    /// The item carries the lobby id that was set by SetFriend or SetNormalLobby.
    /// </summary>
    public void OnJoinLobbyClicked(LobbyItem lobby)
    {
        LobbySystem.Instance.DoJoinLobby(lobby.lobbyId, lobbyGameplayType);
    }

    public void OnJoinNPCLobby(LobbyItem lobby)
    {
        // Announces entry through GlobalSignals, loads the local offline lobby, then closes the
        // window without any Steam call.
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyEntered);
        Lobby.Instance.LoadOfflineLobby();
        CloseSelf();
    }

    private void OnJoinOfflineVisitLobby(LobbyItem lobby)
    {
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.VisitLobbyEntered);
        LobbySystem.Instance.visitLobby.LoadOffLineVisitLobby();
        CloseSelf();
    }

    public void OnOpenCodeClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0f, false, 0f);
        if (!SteamManager.Instance.inited)
        {
            // The translated "SteamFailedTips" text is a format string that receives
            // SteamManager's initResult as {0}.
            string format = Tr("SteamFailedTips");
            string text = string.Format(format, SteamManager.Instance.initResult);
            ShowTextTips(text);
        }
        else
        {
            // The code-entry panel is found by its node path under this window, and the same path
            // is used by the hide and join handlers.
            GetNode<Control>("Control/EnterLobbyCode").Visible = true;
        }
    }

    public void OnOpenCreateClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0f, false, 0f);
        if (!SteamManager.Instance.inited)
        {
            string format = Tr("SteamFailedTips");
            string text = string.Format(format, SteamManager.Instance.initResult);
            ShowTextTips(text);
        }
        else
        {
            lobbyCreate.ShowLobbyCreate();
        }
    }

    public void OnHideEnterCodeClicked()
    {
        GetNode<Control>("Control/EnterLobbyCode").Visible = false;
    }

    public void OnCreateClicked(string lobbyName, SteamManager.LobbyType lobbyType, int maxMembers)
    {
        LobbySystem.Instance.DoCreateLobby(lobbyName, lobbyType, maxMembers, lobbyGameplayType);
    }

    public void OnJoinCodeClicked()
    {
        // The trimmed text is turned into a lobby id by SteamUtils.Code2LobbyId, and the join is
        // attempted with whatever id comes back before the panel is hidden.
        string code = GetNode<LineEdit>("Control/EnterLobbyCode/LobbyCodeEdit").Text.Trim();
        long lobbyId = SteamUtils.Code2LobbyId(code);
        GD.Print($"LobbyListWindow.OnJoinCodeClicked code: {code}, lobbyId: {lobbyId}");
        LobbySystem.Instance.DoJoinLobby(lobbyId, lobbyGameplayType);
        OnHideEnterCodeClicked();
    }

    /// <summary>
    /// Yields (friend Steam id, lobby id) for each immediate friend who is in this app, sits in a
    /// nonzero lobby, and has lobby "gameplayType" data equal to lobbyGameplayType's name.
    /// </summary>
    private IEnumerable<(long, long)> IterateFriendLobby()
    {
        foreach (long friendSteamId in SteamManager.Instance.IterateFriends(SteamManager.SteamFriendFlags.Immediate))
        {
            if (!SteamManager.Instance.TryGetFriendGamePlayed(friendSteamId,
                    out SteamManager.SteamFriendGamePlayed game))
            {
                continue;
            }
            // A friend playing another app, or one with lobby id 0, is skipped.
            if (game.gameId != SteamManager.Instance.currentAppId || game.lobbyId == 0)
            {
                continue;
            }
            // The result of RequestLobbyData is only logged; the filter uses whatever GetLobbyData
            // returns right away.
            bool requestSuccess = SteamManager.Instance.RequestLobbyData(game.lobbyId);
            string gameplayType = SteamManager.Instance.GetLobbyData(game.lobbyId, "gameplayType");
            Log.Debug($"[LobbyListWindow] IterateFriendLobby lobbyId: {game.lobbyId} requestSuccess: {requestSuccess} gameplayType: {gameplayType}");
            if (gameplayType != lobbyGameplayType.ToString())
            {
                continue;
            }
            yield return (friendSteamId, game.lobbyId);
        }
    }
    
    private void OnLobbyMatchList(Godot.Collections.Array list)
    {
        // Removes only the Steam-backed items and keeps the NPC and offline-visit placeholders, so
        // a periodic refresh does not make them flicker or duplicate.
        lobbyListContainer.RemoveChildren(item => item is LobbyItem cb && cb.style != LobbyItem.LobbyItemStyle.NPCLobby && cb.style != LobbyItem.LobbyItemStyle.OfflineVisit);
        foreach (var (friendSteamId, lobbyId) in IterateFriendLobby())
        {
            LobbyItem item = lobbyItemPrefab.Instantiate<LobbyItem>();
            item.SetFriend(friendSteamId, lobbyId);
            item.Connect(LobbyItem.SignalName.LobbyJoinClicked, Callable.From<LobbyItem>(OnJoinLobbyClicked));
            item.SetLobbyItemBG(lobbyGameplayType);
            lobbyListContainer.AddChild(item);
        }
        
        foreach (Variant variant in list)
        {
            long lobbyId = variant.AsInt64();
            LobbyItem item = lobbyItemPrefab.Instantiate<LobbyItem>();
            // The item is added to the container before it is filled in and connected.
            lobbyListContainer.AddChild(item);
            
            string title = SteamManager.Instance.GetLobbyData(lobbyId, "title");
            string eggoSkin = SteamManager.Instance.GetLobbyData(lobbyId, "eggoSkin");
            int membersLimit = SteamManager.Instance.GetLobbyMemberLimit(lobbyId);
            int membersCount = SteamManager.Instance.GetNumLobbyMembers(lobbyId);
            GD.Print($"LobbyListWindow title: {title} eggoSkin: {eggoSkin} membersLimit: {membersLimit} membersCount: {membersCount}");
            item.SetLobbyItemBG(lobbyGameplayType);
            // The member text is count over limit; for example, 3 members in a lobby limited to 4
            // shows "3/4".
            item.SetNormalLobby(lobbyId, eggoSkin, title, $"{membersCount}/{membersLimit}");
            item.Connect(LobbyItem.SignalName.LobbyJoinClicked, Callable.From<LobbyItem>(OnJoinLobbyClicked));
        }
    }

    private void OnLobbyJoinError(int errorCode)
    {
        // The raw code is cast to the enum. Codes not listed in the switch keep the default
        // "LobbyJoinError_Full" message.
        SteamManager.LobbyJoinError lobbyJoinError = (SteamManager.LobbyJoinError)errorCode;
        string errorMessage = Tr("LobbyJoinError_Full");
        switch (lobbyJoinError)
        {
            // Success raises no tip.
            case SteamManager.LobbyJoinError.Success:
                return;
            case SteamManager.LobbyJoinError.DoesntExist:
                errorMessage = Tr("LobbyJoinError_DoesntExist");
                break;
            case SteamManager.LobbyJoinError.NotAllowed:
            case SteamManager.LobbyJoinError.Full:
            case SteamManager.LobbyJoinError.Error:
            case SteamManager.LobbyJoinError.Banned:
            case SteamManager.LobbyJoinError.Limited:
            case SteamManager.LobbyJoinError.ClanDisabled:
            case SteamManager.LobbyJoinError.CommunityBan:
            case SteamManager.LobbyJoinError.MemberBlockedYou:
            case SteamManager.LobbyJoinError.YouBlockedMember:
                errorMessage = Tr("LobbyJoinError_Full");
                break;
            case SteamManager.LobbyJoinError.RateLimitExceeded:
                errorMessage = Tr("LobbyJoinError_RateLimitExceeded");
                break;
        }
        // The numeric code is appended in parentheses, for example "(5)", so that the grouped
        // cases sharing one message can still be told apart.
        ShowTextTips($"{errorMessage} ({errorCode})");
    }
    
    /// <summary>
    /// Shows the tip and hides it after a 2-second SceneTree timer. async void lets button and
    /// signal handlers call it without waiting.
    /// </summary>
    public async void ShowTextTips(string text)
    {
        tipsContainer.Visible = true;
        tipsLabel.Text = text;

        await ToSignal(GetTree().CreateTimer(2), SceneTreeTimer.SignalName.Timeout);

        tipsContainer.Visible = false;
    }
}
