/*
 * Runs the visit lobby window, where players' pets stand in a row along the bottom of the screen.
 * Pets come either from Steam lobby member data (online) or from offline saves, and then
 * `OnPlayerJoined` and `OnPlayerLeft` add or remove them by Steam id. Clicks on pet colliders
 * start a pet drag, a move button drags the menu, and money changes animate the label. Entering
 * hides the HUD windows and the world through `ShowOthers(false)`, and exiting restores them.
 * `ResetScene` must run before any spawn, because it empties the container and caches the safe
 * area that `SpawnEggo` uses for positions.
 */
using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Core;

public partial class VisitLobby : UI.WindowBase
{
    /// <summary>
    /// Set to true by `LoadOnlineLobby` and to false by `LoadOffLineVisitLobby`. `HandleEggoClap`
    /// reads it to choose between a networked clap and a local clap.
    /// </summary>
    private bool onlineLobby = false;

    [Export]
    public Node2D root;
    [Export]
    public Node2D eggoContainer;
    [Export]
    public PackedScene visitEggoPrefab;
    [Export]
    public Control menu;

    [Export]
    public Control moneyFlyPivot;

    [Export]
    public Label moneyLabel;

    [Export]
    public UI.LobbyInviteList2 inviteList;

    [Export]
    public UI.LobbyEmojiPanel emojiPanel;

    [Export]
    public UI.LobbyChangeCloth changeCloth;

    [Export]
    public UI.VisitEggoInfo eggoInfo;

    /// <summary>
    /// Cached by `ResetScene` and read by `SpawnEggo` to place pets, so spawning before a reset
    /// uses whatever area was cached last.
    /// </summary>
    SELVILOR.Misc.ScreenUtils.RECT screenSafeArea;

    public override void _Ready()
    {
        base._Ready();
        // The window size and its content scale size are both set to the screen size, so the
        // safe-area coordinates used later line up with the window's own coordinates.
        var ss = DisplayServer.ScreenGetSize();
        Log.Debug($"[VisitLobby] screenSize: {ss}");
        Size = ss;
        ContentScaleSize = ss;

        ResetScene();
        moneyLabel.Text = SaveSystem.Instance.Money.ToString();
        // These subscriptions are removed again in `_ExitTree`, so the global signals stop calling
        // this window once it leaves the tree.
        GlobalSignals.Instance.MoneyChanged += OnMoneyChanged;
        GlobalSignals.Instance.SpeedUp += OnSpeedUp;
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        GlobalSignals.Instance.MoneyChanged -= OnMoneyChanged;
        GlobalSignals.Instance.SpeedUp -= OnSpeedUp;
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        // This runs every frame, but it has an effect only while the menu move button is held.
        ProcessDraggingMenu();
    }

    /// <summary>
    /// Online, only the pet whose id matches the local Steam id claps, and the input is then sent
    /// through `LobbySystem`; if that pet is not found, nothing happens. Offline, every pet in the
    /// container claps.
    /// </summary>
    private void HandleEggoClap()
    {
        if (onlineLobby)
        {
            var steamId = SteamManager.Instance.GetSteamID();
            if (TryFindEggo(steamId, out VisitEggo eggo))
            {
                eggo.Clap();
                LobbySystem.Instance.SendPlayerInput();
            }
        }
        else
        {
            foreach (var eggo in eggoContainer.IterateChildren<VisitEggo>())
                eggo.Clap();
        }
    }

    private void OnSpeedUp()
    {
        HandleEggoClap();
    }

    public override void _Input(InputEvent @event)
    {
        base._Input(@event);
        // Only a left-button press starts a query. The point query includes areas, and a hit
        // counts only when the collider's grandparent is a `VisitEggo`. The first such hit enters
        // drag and the loop stops, so at most one pet is picked per click.
        if (@event is InputEventMouseButton btnEvent && btnEvent.ButtonIndex == MouseButton.Left && btnEvent.Pressed)
        {
            PhysicsDirectSpaceState2D ss2d = GetWorld2D().DirectSpaceState;
            var pointQuery = new PhysicsPointQueryParameters2D();
            pointQuery.Position = root.GetGlobalMousePosition();
            pointQuery.CollideWithAreas = true;
            var results = ss2d.IntersectPoint(pointQuery);
            for (int i = 0; i < results.Count; i++)
            {
                var go = (Godot.Node2D)(GodotObject)results[i]["collider"];
                var eggo = go.GetParent().GetParent() as VisitEggo;
                if (eggo != null)
                {
                    eggo.EnterDrag();
                    break;
                }
            }
        }
    }

    private void OnMoneyChanged(long oldMoney, long newMoney)
    {
        var t = CreateTween();
        // The label counts from the old amount to the new one over 0.5 seconds, with each step
        // writing the interpolated value as text.
        t.TweenMethod(Callable.From((int v) => { moneyLabel.Text = v.ToString(); }), oldMoney, newMoney, 0.5d);
    }

    /// <summary>
    /// The start positions are recorded at press time, so the menu moves by the mouse's offset
    /// instead of jumping to the cursor. For example, menu at (500,300), press at (520,310), mouse
    /// now at (540,330): the offset is (20,20), so the menu goes to (520,320).
    /// </summary>
    private bool draggingMenu = false;
    private Vector2 dragStartMousePos = Vector2.Zero;
    private Vector2 dragStartMenuPos = Vector2.Zero;
    private void ProcessDraggingMenu()
    {
        if (!draggingMenu)
            return;
        var currMousePos = GetMousePosition();
        var mouseDiff = currMousePos - dragStartMousePos;
        menu.Position = dragStartMenuPos + mouseDiff;
    }

    /// <summary>
    /// The mouse and menu positions are captured together here; `ProcessDraggingMenu` applies the
    /// offset each frame until `OnMenuMoveButtonUp` clears the flag.
    /// </summary>
    public void OnMenuMoveButtonDown()
    {
        draggingMenu = true;
        var currMousePos = GetMousePosition();
        dragStartMenuPos = menu.Position;
        dragStartMousePos = currMousePos;
    }

    public void OnMenuMoveButtonUp()
    {
        draggingMenu = false;
    }

    public void OnEmojiClicked()
    {
        if (emojiPanel.Visible)
            emojiPanel.Visible = false;
        else
            emojiPanel.Visible = true;
    }

    /// <summary>
    /// Opening the panel also calls `ShowClothView` so its view is set up; closing only hides it.
    /// </summary>
    public void OnClothClicked()
    {
        if (changeCloth.Visible)
        {
            changeCloth.Visible = false;
        }
        else
        {
            changeCloth.Visible = true;
            changeCloth.ShowClothView();
        }
    }

    /// <summary>
    /// Closing goes through the invite list's own close handler rather than just clearing
    /// `Visible`.
    /// </summary>
    public void OnFriendsClicked()
    {
        if (inviteList.Visible)
            inviteList.OnCloseClicked();
        else
            inviteList.ShowInviteList();
    }

    public void OnSettingsClicked()
    {
        UI.HUD.Instance.Open("settings_window");
    }

    /// <summary>
    /// This tears down in order: hide the lobby root, leave the lobby, restore the HUD and world,
    /// announce the exit, then return focus to the root viewport. Spawned pets stay in the
    /// container until the next `ResetScene`.
    /// </summary>
    public void OnExitClicked()
    {
        Log.Debug($"[VisitLobby] OnExitClicked");
        root.Visible = false;
        LobbySystem.Instance.DoLeaveLobby();
        ShowOthers(true);
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.VisitLobbyExited);
        GetTree().Root.GrabFocus();
    }

    public void PlayerChangeSkin(long playerId, string eggoSkin)
    {
        if (TryFindEggo(playerId, out VisitEggo eggo))
        {
            eggo.SetSkin(eggoSkin);
        }
    }

    /// <summary>
    /// The menu is anchored to the bottom-right corner of the safe area. For example, with right
    /// 1920, bottom 1080 and a 400x120 menu, its position becomes (1520,960).
    /// </summary>
    public void ResetScene()
    {
        var screenSafeArea = ScreenUtils.GetSafeArea();
        Log.Debug($"[VisitLobby] left: {screenSafeArea.Left} right: {screenSafeArea.Right} bottom: {screenSafeArea.Bottom} top: {screenSafeArea.Top}");
        this.screenSafeArea = screenSafeArea;
        eggoContainer.RemoveAllChildren();
        this.menu.Position = new Vector2(screenSafeArea.Right - this.menu.Size.X, screenSafeArea.Bottom - this.menu.Size.Y);
    }

    /// <summary>
    /// Joins are deduplicated by Steam id, so a repeated join for a player already shown only logs
    /// an error.
    /// </summary>
    public void OnPlayerJoined(long playerId)
    {
        if (TryFindEggo(playerId, out VisitEggo eggo))
        {
            Log.Error($"[VisitLobby] player alreay in lobby. avoid duplicate");
            return;
        }
        var eggoSkin = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoSkin");
        var eggoStrength = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoStrength");
        var eggoIntelligence = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoIntelligence");
        var eggoCharm = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoCharm");
        var eggoFortune = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoFortune");
        // Any stat whose lobby data is missing or not a number becomes 0.
        if (!float.TryParse(eggoStrength, out float strength))
            strength = 0f;
        if (!float.TryParse(eggoIntelligence, out float intelligence))
            intelligence = 0f;
        if (!float.TryParse(eggoCharm, out float charm))
            charm = 0f;
        if (!float.TryParse(eggoFortune, out float fortune))
            fortune = 0f;
        Log.Debug($"Lobby.OnlinePlayerJoined playerId: {playerId}, eggoSkin: {eggoSkin}, strength: {strength}, intelligence: {intelligence}, charm: {charm}, fortune: {fortune}");
        // A new joiner goes one slot past the current count, so with three pets it gets index 4.
        var eggoIndex = CountEggo();
        eggoIndex++;
        SpawnEggo(eggoIndex, playerId, eggoSkin, strength, intelligence, charm, fortune);
    }

    public void OnPlayerLeft(long playerId)
    {
        if (TryFindEggo(playerId, out VisitEggo eggo))
        {
            // `QueueFree` frees the pet at the end of the frame, so it is still a child until
            // then.
            eggo.QueueFree();
        }
    }

    /// <summary>
    /// This is a linear search of the container's `VisitEggo` children, returning the first pet
    /// whose `playerSteamId` matches. Offline pets are all spawned with id 0, so a lookup for 0
    /// returns the first of them.
    /// </summary>
    public bool TryFindEggo(long playerId, out VisitEggo outEggo)
    {
        Log.Debug($"[VisitLobby] Trying to find eggo for playerId: {playerId}");
        foreach (var eggo in eggoContainer.IterateChildren<VisitEggo>())
        {
            Log.Debug($"[VisitLobby] eggo: {eggo.playerSteamId}");
            if (eggo.playerSteamId == playerId)
            {
                outEggo = eggo;
                return true;
            }
        }
        outEggo = null;
        return false;
    }

    private int CountEggo()
    {
        return eggoContainer.CountChildren<VisitEggo>();
    }

    private Vector2 MoneyFlyPositionQuery()
    {
        return moneyFlyPivot.GlobalPosition;
    }

    public void SpawnEggo(int index, long playerId, string eggoSkin, float strength, float intelligence, float charm, float fortune)
    {
        var eggo = visitEggoPrefab.Instantiate<VisitEggo>();
        eggo.playerSteamId = playerId;
        eggo.SetSkin(eggoSkin);
        eggo.SetProperty(strength, intelligence, charm, fortune);
        // Each index moves the pet 100 units further left, and the y position sits 10 units above
        // the menu's height from the bottom of the safe area. For example, with right 1920 and
        // index 2, x = 1920 − 100 − 200 = 1620.
        eggo.Position = new Vector2(screenSafeArea.Right - 100 - (100 * index), screenSafeArea.Bottom - 10 - menu.Size.Y);
        // The pet gets a delegate rather than a fixed point, so it reads the pivot's global
        // position at the moment it asks.
        eggo.moneyFlyPositionQuery = MoneyFlyPositionQuery;
        // The hover signals fill the info panel with the hovered pet, and leaving passes null to
        // clear it.
        eggo.Connect(VisitEggo.SignalName.MouseHoverEnter, Callable.From<VisitEggo>(OnEggoHoverEnter));
        eggo.Connect(VisitEggo.SignalName.MouseHoverExit, Callable.From<VisitEggo>(OnEggoHoverExit));
        eggoContainer.AddChild(eggo);
    }

    private void OnEggoHoverEnter(VisitEggo eggo)
    {
        Log.Debug($"[VisitLobby] OnEggoHoverEnter");
        eggoInfo.SetEggoInfo(eggo);
    }

    private void OnEggoHoverExit(VisitEggo eggo)
    {
        Log.Debug($"[VisitLobby] OnEggoHoverExit");
        eggoInfo.SetEggoInfo(null);
    }

    /// <summary>
    /// The entered signal is emitted before the scene is reset. After the reset, one pet is spawned
    /// per lobby member, using member order as the index (0 upward). Each pet's stats are read from
    /// the member's lobby data keys, with the same zero fallback as on join.
    /// </summary>
    public void LoadOnlineLobby()
    {
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.VisitLobbyEntered);
        root.Visible = true;
        ShowOthers(false);
        ResetScene();
        onlineLobby = true;
        // load visit lobby
        var memberCount = SteamManager.Instance.GetNumLobbyMembers(SteamManager.Instance.currentJoinedLobbyId);
        Log.Debug($"[VisitLobby] LoadOnlineLobby memberCount: {memberCount}");
        for (int i = 0; i < memberCount; ++i)
        {
            var memberId = SteamManager.Instance.GetLobbyMemberByIndex(SteamManager.Instance.currentJoinedLobbyId, i);
            var eggoSkin = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoSkin");
            var eggoStrength = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoStrength");
            var eggoIntelligence = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoIntelligence");
            var eggoCharm = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoCharm");
            var eggoFortune = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoFortune");
            if (!float.TryParse(eggoStrength, out float strength))
                strength = 0f;
            if (!float.TryParse(eggoIntelligence, out float intelligence))
                intelligence = 0f;
            if (!float.TryParse(eggoCharm, out float charm))
                charm = 0f;
            if (!float.TryParse(eggoFortune, out float fortune))
                fortune = 0f;
            Log.Debug($"[VisitLobby] LoadOnlineLobby memberId: {memberId}, eggoSkin: {eggoSkin}, strength: {strength}, intelligence: {intelligence}, charm: {charm}, fortune: {fortune}");
            SpawnEggo(i, memberId, eggoSkin, strength, intelligence, charm, fortune);
        }
    }

    /// <summary>
    /// The HUD windows are toggled directly, while the world is toggled only through the global
    /// signal.
    /// </summary>
    public void ShowOthers(bool visible)
    {
        UI.HUD.Instance.ShowOrHideAllWindow(visible);
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ShowOrHideWorld, visible);
    }

    /// <summary>
    /// Unlike the online path, this emits no entered signal. Each save's skin dictionary and gene
    /// are combined into a skin string, and every pet gets player id 0, because offline pets are
    /// not tied to a Steam member.
    /// </summary>
    public void LoadOffLineVisitLobby()
    {
        root.Visible = true;
        ShowOthers(false);
        ResetScene();
        onlineLobby = false;
        var toShow = LobbySystem.Instance.GetOfflineVisitEggoList(10);
        for (int i = 0; i < toShow.Count; i++)
        {
            var save = toShow[i];
            PlayerAdultSkin skin = new();
            PlayerAdultSkin.ApplySkinDict(skin, save.SkinDict);
            skin.SetGene(save.Gene);
            var skinString = skin.ToString();
            var str = save.Strength;
            var intel = save.Intelligence;
            var charm = save.Charm;
            var fortune = save.Fortune;
            SpawnEggo(i, 0, skinString, str, intel, charm, fortune);
        }
    }

    public void ReceivePlayerInput(long steamId)
    {

    }
}
