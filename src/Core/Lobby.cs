/*
 * Runs the lobby scene where eggo characters wander, take gifts and marry, either offline from the
 * save's NPC list or online from Steam lobby member data. The load methods empty SceneRoot and
 * spawn LobbyNPC children. Mouse input and the per-frame _Process then pick the frontmost hovered
 * NPC, which is the one that receives a held gift and the only one that shows a marriage button.
 * Choosing marriage may first ask the player to buy a save slot, then opens a gacha window, then
 * takes the offline or online branch; each branch builds next-generation save data and hands it to
 * MarriageAnimation. When that animation exits, it rebuilds the world, writes the new save and
 * updates the player's skins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Effect;
using SELVILOR.Misc;
using SELVILOR.Multiplayer;
using SELVILOR.UI;
using Log = SELVILOR.Misc.Log;
using NodeExt = SELVILOR.Misc.NodeExt;
using SpineExt = SELVILOR.Misc.SpineExt;

namespace SELVILOR.Core;

public partial class Lobby : Node2D
{
    /// <summary>
    /// Set in _Ready, so it points at whichever lobby was readied last; IsLobbyOpen and outside
    /// callers reach the lobby through it.
    /// </summary>
    public static Lobby Instance;

    /// <summary>
    /// Seconds between offline NPC refreshes: 7200 s is two hours. LoadOfflineLobby uses it to
    /// decide whether to refresh, and ProcessRefreshCountdown uses it to count down.
    /// </summary>
    public const int LobbyRefreshTime = 7200;    // 刷新时间（秒）

    [Export] public int NPCCount = 5;           // 生成的蛋数量

    /// <summary>
    /// Parent of every LobbyNPC. TryFindNPC, DestroyOnlinePlayer, LineUpNPC and ProcessNPCButton
    /// all scan its children, and ResetScene empties it.
    /// </summary>
    [Export] public Node SceneRoot;           // 主场景
    [Export] public PackedScene NPCPrefab;     // NPC的预制体

    /// <summary>
    /// Info panel that ProcessNPCButton moves onto the frontmost hovered NPC; it is hidden by
    /// parking it at (9999, 9999).
    /// </summary>
    [Export] private LobbyNpcInfo _npcInfo;
    [Export] public AnimatedSprite2D LoveWaveEffect;
    [Export] public AnimatedSprite2D LoveHeartEffect;
    [Export] public SpineSprite backgroundSpace;
    [Export] public SpineSprite loveStatus;
    /// <summary>
    /// NPCs currently under the mouse, in the order they were entered. Entries are removed on mouse
    /// exit or when the player leaves, and MarriageAnimation clears the whole list.
    /// </summary>
    List<LobbyNPC> _hoverNPCs = new();

    /// <summary>
    /// Result of the last ProcessNPCButton pass; when set, OnNPCMouseClicked gives the gift to this
    /// NPC rather than the one clicked.
    /// </summary>
    LobbyNPC _currentHoveringNPC;

    [Export] public LobbyInviteList inviteList;
    [Export] public LobbyChangeCloth changeCloth;
    [Export] public LobbyChooseEgg chooseEgg;

    [Export] public LobbyEmojiPanel emojiPanel;
    [Export] public TextureButton emojiButton;
    [Export] public TextureButton inviteButton;
    [Export] public TextureButton clothButton;
    [Export] public TextureButton chooseEggButton;
    [Export] public Control guideArrow;
    /// <summary>
    /// Looked up by path on every access, so the Egg/SpineSprite node must exist whenever the egg
    /// skin or animation is touched.
    /// </summary>
    SpineSprite eggSpine => GetNode<SpineSprite>("Egg/SpineSprite");

    [Export] public Sprite2D lobbyGift;

    [Export] public Label lobbyRefreshCountdown;
    /// <summary>
    /// Filled with exactly four markers in _Ready; LineUpNPC places at most this many NPCs.
    /// </summary>
    public Marker2D[] clapMarkers;
    /// <summary>
    /// Set by LoadOnlineLobby and cleared by LoadOfflineLobby. It selects the marriage branch,
    /// whether gifts go over the network, and whether the refresh countdown runs.
    /// </summary>
    public bool onlineLobby = false;

    // 送礼状态
    private string currentHoldGift = "";
    /// <summary>
    /// Paired with currentHoldGift: a click on an NPC delivers a gift only while this is true. A
    /// right click or a finished delivery resets it to false.
    /// </summary>
    private bool isGivingGift = false;

    // 主面板
    private bool _dragging = false;
    /// <summary>
    /// Screen positions of the mouse and of the window, captured on right press so that later mouse
    /// motion can move the window by the offset.
    /// </summary>
    private Vector2I _startMousePosition;
    private Vector2I _startWindowPosition;

    // 购买存档空间界面
    [Export] private Control buySaveView;
    [Export] private RichTextLabel txtBuySave;

    /// <summary>
    /// NPC chosen for marriage. It is kept across the buy-save prompt and the gacha window because
    /// the MarriageHatch callback carries no argument.
    /// </summary>
    LobbyNPC marriageNpc;

    [Export] private SlotMachine _slotMachine;

    [Export] private Marker2D dropCandyMarker;
    [Export] private Marker2D dropCandyMarker2;
    [Export] private PackedScene dropItem;
    /// <summary>
    /// Every candy spawned by DropCandy is enqueued here.
    /// </summary>
    private Queue<DropCoin> queueDropItems = new Queue<DropCoin>();

    /// <summary>
    /// True only when Instance has been set and that lobby node is visible.
    /// </summary>
    public static bool IsLobbyOpen()
    {
        return Instance != null && Instance.Visible;
    }

    public override void _Ready()
    {
        base._Ready();
        // Assigned before the panel events are hooked up and before ResetScene runs, so handlers
        // fired during setup already find Instance.
        Instance = this;

        inviteList.InviteListClosed += OnInviteClosed;
        changeCloth.ClothClosed += OnClothClosed;
        chooseEgg.LobbyChooseEggClosed += OnChooseEggClosed;
        chooseEgg.ConfirmChoose += OnChooseEgg;
        // Puts a red point on the egg button when a new marriage-history entry arrives;
        // OnLobbyMarriageHistoryNew filters these entries by the player's own id.
        GlobalSignals.Instance.Connect(GlobalSignals.SignalName.LobbyMarriageHistoryNew, Callable.From<long>(OnLobbyMarriageHistoryNew));

        // The four marker paths are fixed. _Ready throws if any marker node is missing, and
        // LineUpNPC relies on all four being present.
        clapMarkers = new Marker2D[4];
        clapMarkers[0] = GetNode<Marker2D>("Mask/LobbyFrame/SceneRoot/Marker2D");
        clapMarkers[1] = GetNode<Marker2D>("Mask/LobbyFrame/SceneRoot/Marker2D2");
        clapMarkers[2] = GetNode<Marker2D>("Mask/LobbyFrame/SceneRoot/Marker2D3");
        clapMarkers[3] = GetNode<Marker2D>("Mask/LobbyFrame/SceneRoot/Marker2D4");

        // Closes every panel, stops the effects and removes leftover NPCs, so the lobby starts
        // empty until LoadOnlineLobby or LoadOfflineLobby fills it.
        ResetScene();

        // The guide arrow shows only at the marriage-quest start step or the step right after it.
        if (GuideSystem.Instance.currentStep == GuideSystem.Instance.MarriageQuestStartStep ||
            GuideSystem.Instance.currentStep == GuideSystem.Instance.MarriageQuestStartStep + 1)
        {
            guideArrow.Visible = true;
            // Bobs the arrow to y 498 over 1 s and then to y 530 over 1 s; SetLoops with no
            // argument repeats this without end.
            var tween = CreateTween();
            tween.TweenProperty(guideArrow, "position:y", 498f, 1f);
            tween.TweenProperty(guideArrow, "position:y", 530f, 1);
            tween.SetLoops();
        }
        else
        {
            guideArrow.Visible = false;
        }
    }

    private void OnLobbyMarriageHistoryNew(long marriageId)
    {
        long selfId = SteamManager.Instance.GetSteamID();
        // Only a history entry whose id equals the local Steam id lights the red point; entries
        // for other players are ignored.
        if (marriageId == selfId)
        {
            Control redpoint = GetNode<Control>("HBoxContainer/EggButton/RedPoint");
            redpoint.Visible = true;
        }
    }

    /// <summary>
    /// Detaches the C# event handlers added in _Ready, so the panels stop calling into this node
    /// once it leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        base._ExitTree();

        inviteList.InviteListClosed -= OnInviteClosed;
        changeCloth.ClothClosed -= OnClothClosed;
        chooseEgg.LobbyChooseEggClosed -= OnChooseEggClosed;
        chooseEgg.ConfirmChoose -= OnChooseEgg;
    }

    private void OnInviteClosed()
    {
        // Runs whenever the invite list closes, whether through the lobby button or the panel's
        // own close, so the button always returns to its unselected texture.
        inviteButton.TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_invite_btn.png");
        inviteButton.TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_invite_btn.png");
        inviteButton.TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_invite_btn.png");
    }

    private void OnClothClosed()
    {
        clothButton.TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_cloth_btn.png");
        clothButton.TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_cloth_btn.png");
        clothButton.TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_cloth_btn.png");
    }

    private void OnChooseEggClosed()
    {
        chooseEggButton.TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_egg_btn.png");
        chooseEggButton.TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_egg_btn.png");
        chooseEggButton.TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_egg_btn.png");
    }

    /// <summary>
    /// Fired by chooseEgg with the data of a chosen history entry. A temporary NPC is built from
    /// that data and married through the online branch.
    /// </summary>
    private void OnChooseEgg(long selfId, string selfName, string selfGene, string selfSkin)
    {
        DoOnlineMarriage(BuildTempNPC(selfId, selfName, selfGene, selfSkin));
    }

    // A temporary NPC built from a member's info and skin.
    public LobbyNPC BuildTempNPC(long selfId, string selfName, string selfGene, string selfSkin)
    {
        LobbyNPC npcNode = NPCPrefab.Instantiate<LobbyNPC>();
        SceneRoot.AddChild(npcNode);
        npcNode.NpcInfo = new SaveSystem.LobbyNPCInfo
        {
            name = selfName,
            gene = selfGene,
            introduction = "",
        };
        npcNode.playerSteamId = selfId;
        PlayerAdultSkin skin = new PlayerAdultSkin(selfSkin);

        npcNode.ApplySkin(skin);
        return npcNode;
    }

    public void OnGiftCandyClicked()
    {
        ChangeToGiftMode("candy");
    }

    public void OnGiftFlowerClicked()
    {
        ChangeToGiftMode("flower");
    }

    public void OnGiftRingClicked()
    {
        ChangeToGiftMode("ring");
    }

    /// <summary>
    /// The gift sprite's texture path is built from the gift name; for example, "flower" loads
    /// lobby_flower.png. ProcessGift then keeps the sprite under the mouse.
    /// </summary>
    private void ChangeToGiftMode(string gift)
    {
        currentHoldGift = gift;
        lobbyGift.Visible = true;
        lobbyGift.Texture = GD.Load<Texture2D>($"res://textures/ui/lobby/lobby_{gift}.png");
        isGivingGift = true;
        SoundSystem.Instance.PlaySound("player/Act_Eggo_Gift.wav", 6);
    }

    public void ResetScene()
    {
        // Hides the egg and rewinds both love effects so the next MarriageAnimation starts them
        // from frame zero.
        GetNode<Node2D>("Egg").Visible = false;

        LoveHeartEffect.FrameProgress = 0;
        LoveHeartEffect.Visible = false;
        LoveWaveEffect.FrameProgress = 0;
        LoveWaveEffect.Visible = false;
        // Closing each panel also raises its closed event, which resets that panel's button
        // texture through the handlers above.
        inviteList.OnCloseClicked();
        changeCloth.OnCloseClicked();
        chooseEgg.OnCloseClicked();

        // Restarts the looping background and love-status animations from the start.
        backgroundSpace.GetAnimationState().SetAnimation("animation", true);
        loveStatus.GetAnimationState().SetAnimation("animation", true);

        // Removes every child, NPCs included, so TryFindNPC finds nothing until a load method
        // spawns NPCs again.
        SceneRoot.RemoveAllChildren();
    }

    public void OnEmojiClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0);
        // Toggles the emoji panel and swaps the button texture to match. While the panel is open,
        // OnNPCMouseEnter ignores hovers.
        if (emojiPanel.Visible)
        {
            emojiPanel.Visible = false;
            emojiButton.TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_emoji_btn.png");
            emojiButton.TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_emoji_btn.png");
            emojiButton.TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_emoji_btn.png");
        }
        else
        {
            emojiPanel.Visible = true;
            emojiButton.TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_emoji_btn_select.png");
            emojiButton.TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_emoji_btn_select.png");
            emojiButton.TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_emoji_btn_select.png");
        }
    }

    public void OnOpenInviteListOpen()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0);
        // Only the opening branch sets the selected texture; the closing branch leaves the reset
        // to InviteListClosed and OnInviteClosed.
        if (inviteList.Visible)
        {
            inviteList.OnCloseClicked();
        }
        else
        {
            inviteList.ShowInviteList();
            inviteButton.TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_invite_btn_select.png");
            inviteButton.TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_invite_btn_select.png");
            inviteButton.TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_invite_btn_select.png");
        }
    }

    public void OnChangeClothClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0);
        if (changeCloth.Visible)
        {
            changeCloth.OnCloseClicked();
        }
        else
        {
            changeCloth.ShowClothView();
            clothButton.TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_cloth_btn_select.png");
            clothButton.TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_cloth_btn_select.png");
            clothButton.TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_cloth_btn_select.png");
        }
    }

    public void OnChooseEggClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0);
        if (chooseEgg.Visible)
        {
            chooseEgg.OnCloseClicked();
        }
        else
        {
            chooseEgg.ShowMarriageHistory();
            chooseEggButton.TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_egg_btn_select.png");
            chooseEggButton.TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_egg_btn_select.png");
            chooseEggButton.TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_egg_btn_select.png");
            
            Control redpoint = GetNode<Control>("HBoxContainer/EggButton/RedPoint");
            // Opening the marriage history clears the red point that OnLobbyMarriageHistoryNew
            // turned on.
            redpoint.Visible = false;
        }
    }

    /// <summary>
    /// Spawns one NPC for every member currently in the joined lobby, the local player included,
    /// from the keys each member has published.
    /// </summary>
    public void LoadOnlineLobby()
    {
        ResetScene();
        onlineLobby = true;
        GetNode<Control>("HBoxContainer").Visible = true;
        GetNode<Label>("RefreshTime").Visible = false;

        // Members are read by index from 0 to count-1 of currentJoinedLobbyId; with no members,
        // the lobby stays empty.
        int count = SteamManager.Instance.GetNumLobbyMembers(SteamManager.Instance.currentJoinedLobbyId);
        for (int i = 0; i < count; i++)
        {
            long memberId = SteamManager.Instance.GetLobbyMemberByIndex(SteamManager.Instance.currentJoinedLobbyId, i);

            string eggoSkin = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoSkin", false);
            string eggoName = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoName", true);
            string introduction = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "introduction", true);

            string gene = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoGene", false);

            // Stats are published as strings. float.TryParse here follows the current culture's
            // number format, so a missing value or an unreadable one becomes 0.
            string strengthStr = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoStrength", false);
            string intelligenceStr = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoIntelligence", false);
            string charmStr = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoCharm", false);
            string fortuneStr = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, memberId, "eggoFortune", false);

            // 解析字符串为 float（若解析失败，默认为 0）
            if (!float.TryParse(strengthStr, out float strength))
                strength = 0f;
            if (!float.TryParse(intelligenceStr, out float intelligence))
                intelligence = 0f;
            if (!float.TryParse(charmStr, out float charm))
                charm = 0f;
            if (!float.TryParse(fortuneStr, out float fortune))
                fortune = 0f;

            Log.Debug($"Lobby.LoadOnlineLobby memberId: {memberId}, eggoSkin: {eggoSkin}, eggoName: {eggoName}, eggoGene: {gene}");
            Log.Debug($"Lobby.LoadOnlineLobby memberId: {memberId} strength: {strengthStr} intelligence: {intelligenceStr} charm: {charmStr} fortune: {fortuneStr}");

            SpawnPlayerEggo(memberId, eggoSkin, eggoName, introduction, gene, strength, intelligence, charm, fortune);
        }
    }

    /// <summary>
    /// Called when someone joins. A member already spawned by LoadOnlineLobby is found by id and
    /// skipped, so nobody appears twice.
    /// </summary>
    public void OnlinePlayerJoined(long playerId)
    {
        if (TryFindNPC(playerId, out _))
        {
            GD.Print("Lobby.OnlinePlayerJoined player alreay in lobby. avoid duplicate");
            return;
        }

        string eggoSkin = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoSkin", false);
        string eggoName = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoName", true);
        string introduction = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "introduction", true);
        string gene = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoGene", false);
        string strengthStr = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoStrength", false);
        string intelligenceStr = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoIntelligence", false);
        string charmStr = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoCharm", false);
        string fortuneStr = SteamManager.Instance.GetLobbyMemberData(SteamManager.Instance.currentJoinedLobbyId, playerId, "eggoFortune", false);
        // 解析字符串为 float（若解析失败，默认为 0）
        if (!float.TryParse(strengthStr, out float strength))
            strength = 0f;
        if (!float.TryParse(intelligenceStr, out float intelligence))
            intelligence = 0f;
        if (!float.TryParse(charmStr, out float charm))
            charm = 0f;
        if (!float.TryParse(fortuneStr, out float fortune))
            fortune = 0f;

        Log.Debug($"Lobby.OnlinePlayerJoined playerId: {playerId}, eggoSkin: {eggoSkin}, eggoName: {eggoName}, eggoGene: {gene}");
        Log.Debug($"Lobby.OnlinePlayerJoined playerId: {playerId} strength: {strengthStr} intelligence: {intelligenceStr} charm: {charmStr} fortune: {fortuneStr}");

        SpawnPlayerEggo(playerId, eggoSkin, eggoName, introduction, gene, strength, intelligence, charm, fortune);
    }

    /// <summary>
    /// A skin change for an id with no NPC in the lobby is dropped. Unlike SpawnPlayerEggo, the
    /// full skin is applied without removing Backpack or MachineArm.
    /// </summary>
    public void PlayerChangeSkin(long playerId, string eggoSkin)
    {
        if (!TryFindNPC(playerId, out LobbyNPC npcNode))
        {
            return;
        }
        PlayerAdultSkin skin = new PlayerAdultSkin(eggoSkin);
        npcNode.ApplySkin(skin);
    }

    public void PlayerChangeIntroduction(long playerId, string introduction)
    {
        if (!TryFindNPC(playerId, out LobbyNPC npcNode))
        {
            return;
        }
        // Changes the introduction on the NPC's existing info object; no other field is touched.
        npcNode.NpcInfo.introduction = introduction;
    }

    /// <summary>
    /// Linear scan of SceneRoot's children that returns the first LobbyNPC whose playerSteamId
    /// matches. On a miss it sets outNPC to null and returns false.
    /// </summary>
    public bool TryFindNPC(long steamId, out LobbyNPC outNPC)
    {
        foreach (Node node in SceneRoot.GetChildren())
        {
            if (node is LobbyNPC npc)
            {
                if (npc.playerSteamId == steamId)
                {
                    outNPC = npc;
                    return true;
                }
            }
        }
        outNPC = null;
        return false;
    }

    public void OnlinePlayerLeaved(long playerId)
    {
        DestroyOnlinePlayer(playerId);
    }

    private void SpawnPlayerEggo(long playerId, string eggoSkin, string eggoName, string introduction, string gene,
        float strength, float intelligence, float charm, float fortune)
    {
        LobbyNPC npcNode = NPCPrefab.Instantiate<LobbyNPC>();
        // Stats come from the parsed member data; offline NPCs instead take theirs straight from
        // the save's LobbyNPCInfo.
        npcNode.NpcInfo = new SaveSystem.LobbyNPCInfo
        {
            name = eggoName,
            introduction = introduction,
            gene = gene,
            strength = strength,
            intelligence = intelligence,
            charm = charm,
            fortune = fortune
        };
        npcNode.playerSteamId = playerId;
        // The delegate is set before AddChild, so it already exists when the node enters the tree;
        // Position is set after the node is added.
        npcNode.RandomTargetDelegate = GenerateRandomPosition;
        SceneRoot.AddChild(npcNode);
        npcNode.Position = GenerateRandomPosition();

        PlayerAdultSkin skin = new PlayerAdultSkin(eggoSkin);
        // Backpack and MachineArm are removed from online players' skins before the skin is
        // applied, so these two parts never show in the lobby.
        skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
        skin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
        npcNode.ApplySkin(skin);

        // Connects the same four handlers as GenerateEggo, so online and offline NPCs respond to
        // hover, click and marriage alike.
        npcNode.Connect(LobbyNPC.SignalName.MousePressed, Callable.From<LobbyNPC>(OnNPCMouseClicked));
        npcNode.Connect(LobbyNPC.SignalName.MouseEnter, Callable.From<LobbyNPC>(OnNPCMouseEnter));
        npcNode.Connect(LobbyNPC.SignalName.MouseExit, Callable.From<LobbyNPC>(OnNPCMouseExit));
        npcNode.Connect(LobbyNPC.SignalName.MarriagePressed, Callable.From<LobbyNPC>(OnMarriageSelected));
    }

    /// <summary>
    /// Frees every NPC with this id and also removes each one from _hoverNPCs, so ProcessNPCButton
    /// cannot pick a node that is queued for freeing.
    /// </summary>
    private void DestroyOnlinePlayer(long playerId)
    {
        foreach (Node node in SceneRoot.GetChildren())
        {
            if (node is LobbyNPC npc)
            {
                if (npc.playerSteamId == playerId)
                {
                    _hoverNPCs.Remove(npc);
                    npc.QueueFree();
                }
            }
        }
    }

    public void LoadOfflineLobby()
    {
        ResetScene();
        onlineLobby = false;
        // Example: if the last refresh was at 1000 and it is now 8300, 7300 s have passed, which
        // is at least 7200, so the NPC list is regenerated before the NPCs are spawned.
        long currentTime = (long)Time.GetUnixTimeFromSystem();
        long lastTime = SaveSystem.Instance.CurSave.lastLobbyRefreshTime;
        if (currentTime - lastTime >= LobbyRefreshTime)
        {
            SaveSystem.Instance.RefreshLobbyNPC();
        }

        // Offline mode hides the online button bar and shows the refresh countdown;
        // LoadOnlineLobby does the opposite.
        GetNode<Control>("HBoxContainer").Visible = false;
        GetNode<Label>("RefreshTime").Visible = true;

        FillOfflineLobbyNPC();
    }

    /// <summary>
    /// Runs every frame. It picks the lowest hovered NPC on screen, moves the info panel onto it
    /// and shows the marriage button on that NPC alone.
    /// </summary>
    private void ProcessNPCButton()
    {
        float maxY = float.MinValue;
        LobbyNPC targetNpc = null;

        // 找出最底下（Y坐标最大）的 NPC
        foreach (var npc in _hoverNPCs)
        {
            if (npc == null) continue;
            // Starting from float.MinValue means any hovered NPC qualifies. With >=, when two NPCs
            // have the same Y, the one entered later wins.
            if (npc.Position.Y >= maxY)
            {
                maxY = npc.Position.Y;
                targetNpc = npc;
            }
        }

        // 更新“位置显示器”
        if (targetNpc == null)
        {
            _npcInfo.GlobalPosition = new Vector2(9999, 9999); // 隐藏
        }
        else
        {
            _npcInfo.MoveTo(targetNpc);
        }

        // 只让最底下的 NPC 显示民政局按钮，其他 NPC 隐藏
        foreach (Node node in SceneRoot.GetChildren())
        {
            LobbyNPC npc = node as LobbyNPC;
            if (npc == null) continue;
            // An NPC in the Marriage brain state never shows the button, even when it is the
            // target.
            npc.SetMarriageButtonVisible(npc.brainState != LobbyNPC.BrainState.Marriage && npc == targetNpc);
        }

        // Saved for OnNPCMouseClicked, which sends a held gift to this NPC.
        _currentHoveringNPC = targetNpc;
    }

    private void ProcessGift()
    {
        // The gift sprite follows the mouse every frame, even while it is hidden.
        lobbyGift.GlobalPosition = GetViewport().GetMousePosition();
    }

    public override void _Input(InputEvent @event)
    {
        base._Input(@event);

        // Input is ignored while the lobby is hidden, so clicks elsewhere cannot start a drag or
        // move the window.
        if (!Visible) return;

        if (@event is InputEventMouseButton mouseButton)
        {
            if (mouseButton.ButtonIndex == MouseButton.Left && mouseButton.Pressed)
            {
                // 获取当前鼠标下的物体
                PhysicsDirectSpaceState2D space = GetWorld2D().DirectSpaceState;
                // Point query at the global mouse position that includes Area2D shapes, which is
                // where the NPCs' hit areas are expected.
                PhysicsPointQueryParameters2D query = new PhysicsPointQueryParameters2D();
                query.Position = GetGlobalMousePosition();
                query.CollideWithAreas = true;
                var results = space.IntersectPoint(query);

                for (int i = 0; i < results.Count; i++)
                {
                    Node2D node = (Node2D)results[i]["collider"];
                    // A hit counts only if the collider's parent is a LobbyNPC. The first such hit
                    // starts a drag and the loop stops, so at most one NPC is dragged per click.
                    if (node.GetParent() is LobbyNPC npc)
                    {
                        npc.EnterDrag();
                        break;
                    }
                }
            }

            // A right press drops a held gift without delivering it.
            if (mouseButton.Pressed && mouseButton.ButtonIndex == MouseButton.Right)
            {
                if (isGivingGift)
                {
                    lobbyGift.Visible = false;
                    isGivingGift = false;
                }
            }

            // The same right press also starts a window drag. Example: mouse at (100,100) and
            // window at (500,300); when the mouse moves to (130,90), the window goes to (530,290).
            if (mouseButton.ButtonIndex == MouseButton.Right && mouseButton.Pressed)
            {
                _startMousePosition = DisplayServer.MouseGetPosition();
                _startWindowPosition = GetTree().Root.Position;
                _dragging = true;
            }
            else if (!mouseButton.Pressed && _dragging)
            {
                _dragging = false;
            }
        }

        if (_dragging && @event is InputEventMouseMotion)
        {
            // While dragging, each motion event moves the whole game window by the mouse's offset
            // from where the drag started; releasing any button ends the drag.
            GetTree().Root.Position = DisplayServer.MouseGetPosition() - _startMousePosition + _startWindowPosition;
        }
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        // Runs once per frame in this order: pick the hover target, move the gift sprite, then
        // update the countdown text.
        ProcessNPCButton();
        ProcessGift();
        ProcessRefreshCountdown();
    }

    private void ProcessRefreshCountdown()
    {
        // The countdown runs only offline. Example: 7200 - 3000 elapsed = 4200 s remaining. When
        // the elapsed time passes 7200, the value is clamped to 0 until the next offline load
        // refreshes the NPCs.
        if (onlineLobby) return;
        long currentTime = (long)Time.GetUnixTimeFromSystem();
        long remaining = LobbyRefreshTime - (currentTime - SaveSystem.Instance.CurSave.lastLobbyRefreshTime);
        if (remaining <= 0)
        {
            remaining = 0;
        }

        string countDown = Tr("LobbyNPCCountDown");
        lobbyRefreshCountdown.Text = string.Format(countDown, FormatRemainTime(remaining));
    }

    /// <summary>
    /// Splits seconds into zero-padded hours, minutes and seconds; for example, 3725 gives
    /// "01:02:05" and 7200 gives "02:00:00".
    /// </summary>
    private string FormatRemainTime(long cd)
    {
        long hours = cd / 3600;
        long minutes = (cd % 3600) / 60;
        long seconds = cd % 60;
        return $"{hours:D2}:{minutes:D2}:{seconds:D2}";
    }

    /// <summary>
    /// 本地版刷新蛋
    /// </summary>
    public void FillOfflineLobbyNPC()
    {
        // Spawns exactly five NPCs from the save, so CurSave.LobbyNPCs must hold at least five
        // entries or the indexing throws.
        SceneRoot.RemoveAllChildren();
        SaveSystem.LobbyNPCInfo[] infos = SaveSystem.Instance.CurSave.LobbyNPCs;
        int count = 5;
        for (int i = 0; i < count; i++)
        {
            GenerateEggo(infos[i]);
        }
    }

    private void GenerateEggo(SaveSystem.LobbyNPCInfo info)
    {
        LobbyNPC npcNode = NPCPrefab.Instantiate<LobbyNPC>();
        npcNode.NpcInfo = info;
        npcNode.RandomTargetDelegate = GenerateRandomPosition;
        SceneRoot.AddChild(npcNode);
        npcNode.Position = GenerateRandomPosition();

        // The outfit is rolled again by GenerateSkin each time the lobby loads, while the gene
        // comes from the saved info, so appearance can change while genetics stay the same.
        PlayerAdultSkin skin = GenerateSkin(info.gene);
        npcNode.ApplySkin(skin);

        npcNode.Connect(LobbyNPC.SignalName.MousePressed, Callable.From<LobbyNPC>(OnNPCMouseClicked));
        npcNode.Connect(LobbyNPC.SignalName.MouseEnter, Callable.From<LobbyNPC>(OnNPCMouseEnter));
        npcNode.Connect(LobbyNPC.SignalName.MouseExit, Callable.From<LobbyNPC>(OnNPCMouseExit));
        npcNode.Connect(LobbyNPC.SignalName.MarriagePressed, Callable.From<LobbyNPC>(OnMarriageSelected));
    }

    /// <summary>
    /// Each gift raises like by its own amount: candy 25, flower 50, ring 80. Any other value in
    /// currentHoldGift adds nothing but still ends gift mode.
    /// </summary>
    private void SendGiftToNPC(LobbyNPC npc)
    {
        switch (currentHoldGift)
        {
            case "candy":
                npc.like += 25;
                break;
            case "flower":
                npc.like += 50;

                SpineEffect flowerEffect = GD.Load<PackedScene>("res://effects/flower_gift/flower_gift.tscn").Instantiate<SpineEffect>();
                npc.AddChild(flowerEffect);
                flowerEffect.GlobalPosition = npc.GlobalPosition;
                SpineExt.SetAnimation(flowerEffect, "animation", false);
                break;
            case "ring":
                npc.like += 80;

                SpineEffect ringEffect = GD.Load<PackedScene>("res://effects/ring_gift/ring_gift.tscn").Instantiate<SpineEffect>();
                npc.AddChild(ringEffect);
                // Vector2.Up is (0, -1), so the ring effect sits 50 pixels above the NPC; the
                // flower effect sits on the NPC.
                ringEffect.GlobalPosition = npc.GlobalPosition + Vector2.Up * 50;
                SpineExt.SetAnimation(ringEffect, "animation", false);
                break;
        }

        lobbyGift.Visible = false;
        isGivingGift = false;
        npc.SetAnimation("tiao", false);
        SoundSystem.Instance.PlaySound("player/Act_Eggo_Like.wav", 6);

        // Online, the gift is also sent from the local id to the target's id; the receiving side
        // plays the reaction through NetworkSendGift.
        if (onlineLobby)
        {
            if (LobbySystem.Instance.gameplay is MultiPlayerGameplayMarriageLobby marriageLobby)
            {
                marriageLobby.SendGift(SteamManager.Instance.GetSteamID(), npc.playerSteamId);
            }
            else
            {
                Log.Error($"[Lobby] Wrong multiplayer gameplay {LobbySystem.Instance.gameplay}");
            }
        }

        // LobbyGiftSent is emitted in both modes, after the like increase and the sound.
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyGiftSent);
    }

    /// <summary>
    /// Remote gift notice: only the reaction animation plays for the target; like is not changed
    /// here.
    /// </summary>
    public void NetworkSendGift(long targetPlayerId)
    {
        if (TryFindNPC(targetPlayerId, out LobbyNPC npc))
        {
            npc.SetAnimation("tiao", false);
        }
    }

    private void OnNPCMouseClicked(LobbyNPC npc)
    {
        GD.Print("Give gift to npc");
        // Clicks count only while a gift is held, so a normal click on an NPC does nothing here.
        if (!isGivingGift) return;

        LobbyNPC targetNPC;
        // 默认赠送上方的NPC，但是如果是在线版则不能给自己送礼
        if (_currentHoveringNPC == null)
        {
            targetNPC = npc;
        }
        else
        {
            targetNPC = _currentHoveringNPC;
        }
        // An NPC whose playerSteamId is 0 skips the self check. Only an NPC carrying the local
        // player's own id is refused.
        if (targetNPC.playerSteamId != 0 && targetNPC.playerSteamId == SteamManager.Instance.GetSteamID())
        {
            GD.Print("Cannot give gift to myself");
            return;
        }

        SendGiftToNPC(targetNPC);
    }

    private void OnNPCMouseEnter(LobbyNPC npc)
    {
        // While the emoji panel is open, hovers are not recorded, so no NPC becomes a gift or
        // marriage target.
        if (emojiPanel.Visible) return;
        // Emits ClickAreaChanged with LobbyToggle and 1; OnCloseClicked emits the same signal with
        // 0.
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.LobbyToggle, 1);
        _hoverNPCs.Add(npc);
    }

    private void OnNPCMouseExit(LobbyNPC npc)
    {
        // Hides this NPC's button right away; the next ProcessNPCButton works out the new target
        // from the remaining hovered NPCs.
        npc.SetMarriageButtonVisible(false);
        _hoverNPCs.Remove(npc);
    }

    /// <summary>
    /// Hides every NPC child not in npcList; the hidden NPCs stay in SceneRoot.
    /// </summary>
    private void ClearOtherNPCExcept(List<LobbyNPC> npcList)
    {
        foreach (Node node in SceneRoot.GetChildren())
        {
            LobbyNPC npc = node as LobbyNPC;
            if (npc == null) continue;
            if (npcList.Contains(npc)) continue;
            npc.Visible = false;
        }
    }

    /// <summary>
    /// Turns every NPC except the couple into a guest at a random clap marker, playing its clapping
    /// loop in the Marriage brain state.
    /// </summary>
    private void LineUpNPC(List<LobbyNPC> except)
    {
        GD.Print("LineUpNPC");

        List<LobbyNPC> npcs = new List<LobbyNPC>();

        foreach (Node node in SceneRoot.GetChildren())
        {
            LobbyNPC npc = node as LobbyNPC;
            if (npc == null) continue;
            if (except.Contains(npc)) continue;
            npcs.Add(npc);
        }

        GD.Print($"LineUpNPC npcs.Count: {npcs.Count}");

        int[] r = { 0, 1, 2, 3 };
        // A shuffled permutation of marker indices, so guests take distinct markers in random
        // order on each wedding.
        Random.Shared.Shuffle(r);

        GD.Print($"LineUpNPC r: {r.ToDetailString()}");
        GD.Print($"LineUpNPC clapMarkers: {clapMarkers.ToDetailString()}");

        for (int i = 0; i < npcs.Count; i++)
        {
            // At most four guests are placed; any further NPCs are left where they were.
            if (i >= r.Length) return;
            GD.Print($"LineUpNPC i: {i} r[i]: {r[i]}");
            var npc = npcs[i];
            Marker2D marker = clapMarkers[r[i]];
            npc.GlobalPosition = marker.GlobalPosition;
            npc.SetAnimation("guzhang", true);
            npc.SetBrainState(LobbyNPC.BrainState.Marriage);
            npc.SetNPCState(LobbyNPC.NPCState.Idle);
            // Guests on markers 0 and 1 are mirrored horizontally by a negative X scale; the
            // others keep normal orientation.
            npc.Scale = new Vector2(r[i] <= 1 ? -1 : 1, 1);
        }
    }

    /// <summary>
    /// Undoes LineUpNPC for every NPC: shows it, resets its brain state, animation and scale, and
    /// places it at a new random spot.
    /// </summary>
    private void ReshowAllNPC()
    {
        foreach (Node node in SceneRoot.GetChildren())
        {
            LobbyNPC npc = node as LobbyNPC;
            if (npc == null) continue;
            npc.Visible = true;
            npc.SetBrainState(LobbyNPC.BrainState.Idle);
            npc.SetAnimation("idel", true);
            npc.Position = GenerateRandomPosition();
            npc.Scale = Vector2.One;
        }
    }

    /// <summary>
    /// A timed ceremony of about 7.3 s (2.2 + 1.5 + 0.001 + 2.6 + 1 s of timers). As async void,
    /// callers get control back at the first await, and exceptions after that are not returned to
    /// them.
    /// </summary>
    public async void MarriageAnimation(LobbyNPC self, LobbyNPC npc, string newGene, string eggSkinName, bool shouldExit = true, SaveSystem.SaveJsonFile saveJson = null)
    {
        GD.Print("NPC.MarriageAnimation");
        // Hides the info panel and clears the hover list, so ProcessNPCButton finds no target and
        // no marriage button shows during the ceremony.
        _npcInfo.GlobalPosition = new Vector2(9999, 9999);
        _hoverNPCs.Clear();
        LineUpNPC(new List<LobbyNPC>
        {
            self,
            npc
        });

        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.MarriageSelected);

        LoveWaveEffect.Play();
        LoveWaveEffect.Visible = true;
        SoundSystem.Instance.PlaySound("player/Act_Eggo_Marriage_01.wav", 12);

        // The partner walks from x 217 to 402 and self from 727 to 542, both at y 400, so the two
        // meet near the middle of the stage.
        npc.Position = new Vector2(217, 400);
        npc.MoveTo(new Vector2(402, 400));
        npc.SetBrainState(LobbyNPC.BrainState.Marriage);
        npc.SetMarriageButtonVisible(false);
        string gene1 = npc.NpcInfo.gene;
        string gene2 = SaveSystem.Instance.CurSave.Gene;
        self.SetMarriageButtonVisible(false);
        self.Position = new Vector2(727, 400);
        self.MoveTo(new Vector2(542, 400));
        self.SetBrainState(LobbyNPC.BrainState.Marriage);

        // DropCandy is started without awaiting, so the candy falls while the first timer runs.
        DropCandy();

        await ToSignal(GetTree().CreateTimer(2.2), SceneTreeTimer.SignalName.Timeout);

        self.SetNPCState(LobbyNPC.NPCState.TieTie);
        npc.SetNPCState(LobbyNPC.NPCState.TieTie);
        SpineEffect effect = GetNode<SpineEffect>("Effects/LoveEffect");
        effect.Visible = true;
        SpineExt.SetAnimation(effect, "animation", true);
        SoundSystem.Instance.PlaySound("player/Act_Eggo_Marriage_02.wav", 6);


        await ToSignal(GetTree().CreateTimer(1.5), SceneTreeTimer.SignalName.Timeout);

        LoveHeartEffect.Frame = 0;
        LoveHeartEffect.Play();
        LoveHeartEffect.Visible = true;
        // The very short wait lets the heart effect start before PeakCandy emits its signal.
        await ToSignal(GetTree().CreateTimer(0.001), SceneTreeTimer.SignalName.Timeout);
        PeakCandy();
        await ToSignal(GetTree().CreateTimer(2.6), SceneTreeTimer.SignalName.Timeout);

        effect.Visible = false;
        LoveHeartEffect.Visible = false;
        GetNode<Node2D>("Egg").Visible = true;
        eggSpine.GetAnimationState().SetAnimation("born", false);
        SoundSystem.Instance.PlaySound("player/Act_Eggo_Marriage_03.wav", 6);
        await ToSignal(GetTree().CreateTimer(1), SceneTreeTimer.SignalName.Timeout);
        GetNode<Node2D>("Egg").Visible = false;

        // Both marriage branches in this class pass true. The false path only frees self and
        // restores the guests, and it counts attending a wedding instead of laying an egg.
        if (shouldExit)
        {
            OnCloseClicked();
            if (onlineLobby)
            {
                SteamManager.Instance.LeaveLobby(SteamManager.Instance.currentJoinedLobbyId);
            }

            GD.Print("销毁world");
            Main main = GetTree().Root.GetNode<Main>("Main");
            // The current world is queued for freeing and a fresh world scene is placed at (464,
            // 680) and stored in Main.World.
            main.World.QueueFree();
            PackedScene prefab = ResourceLoader.Load<PackedScene>("res://scenes/world.tscn", null, ResourceLoader.CacheMode.Reuse);
            World newWorld = prefab.Instantiate<World>();
            main.AddChild(newWorld);
            newWorld.Position = new Vector2(464, 680);
            main.World = newWorld;
            // The main menu is moved to the last child position so it draws above the new world.
            main.MoveChild(HUD.Instance.Open("main_menu"), -1);

            // 写入存档
            if (saveJson != null)
            {
                // The new save is written only after the world has been rebuilt; with saveJson
                // null, the current save stays active.
                SaveSystem.Instance.CreateNewSaveForLobby(saveJson);
            }

            GD.Print("newGene: " + newGene);

            // The new gene is applied to the adult, baby and youth skins, and the egg skin picked
            // by the marriage branch is applied as well.
            Player.Instance.AdultSkin.SetGene(newGene);
            Player.Instance.SetNewSkin(Player.Instance.AdultSkin);
            Player.Instance.SetEggSkin(eggSkinName);

            PlayerBabySkin babySkin = new PlayerBabySkin();
            babySkin.SetGene(newGene);
            Player.Instance.SetBabySkin(babySkin);

            PlayerYouthSkin youthSkin = new PlayerYouthSkin();
            youthSkin.SetGene(newGene);
            Player.Instance.SetYouthSkin(youthSkin);

            // Rewards follow: a clothes unlock, the four toys from DistributeToy and the lay-egg
            // achievement stat.
            SaveSystem.Instance.AddClothesUnlockNum(8, 1);

            DistributeToy();

            AchievementSystem.Instance.StatLayEgg();
        }
        else
        {
            // self was created only for the ceremony, so it is freed before the guests are
            // restored.
            self.QueueFree();
            ReshowAllNPC();

            AchievementSystem.Instance.StatAttendWedding();
        }
    }

    private void DoOfflineMarriage(LobbyNPC npc)
    {
        LobbyNPC selfNPC = NPCPrefab.Instantiate<LobbyNPC>();
        SceneRoot.AddChild(selfNPC);
        string gene1 = SaveSystem.Instance.CurSave.Gene;
        PlayerAdultSkin selfSkin = new PlayerAdultSkin();
        selfSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, 501);
        selfSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, 502);
        selfSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.SkinColor, 505);
        selfSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Face, 507);
        selfSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Mask, 508);
        selfSkin.SetGene(gene1);
        selfNPC.ApplySkin(selfSkin);
        string gene2 = npc.NpcInfo.gene;
        // The child gene comes from GeneUtils and is checked for unlocks before the save data is
        // built.
        string newGene = GetNewGenerationGene(gene1, gene2);
        SaveSystem.Instance.CheckNewGeneUnlock(newGene);

        SaveSystem.SaveJsonFile saveJson = new SaveSystem.SaveJsonFile();
        // The history list is deep-copied, so appending the new entry changes only saveJson and
        // not CurSave.
        saveJson.Marriages = SaveSystem.DeepCopy(SaveSystem.Instance.CurSave.Marriages);
        saveJson.Marriages.Add(new SaveSystem.MarriageGeneration
        {
            MarriageGene = gene2,
            MarriageName = npc.NpcInfo.name,
            MarriageTime = (long)Time.GetUnixTimeFromSystem(),
            MyEggoName = SaveSystem.Instance.CurSave.Name,
            MyEggoGene = gene1,
            SkinDict = SaveSystem.Instance.CurSave.SkinDict,
            MarriageSkinDict = npc.npcSkin.GetPartsActive()
        });
        saveJson.Generation = SaveSystem.Instance.CurSave.Generation + 1;
        saveJson.CurrentPhase = 0;
        saveJson.Gene = newGene;
        // Each stat keeps the player's value if it is below the partner's, otherwise adds one; for
        // example, 3 vs 5 gives 3, 5 vs 3 gives 6 and 4 vs 4 gives 5.
        saveJson.Strength = (Player.Instance.Strength < npc.NpcInfo.strength) ? Player.Instance.Strength : (Player.Instance.Strength + 1);
        saveJson.Intelligence = (Player.Instance.Intelligence < npc.NpcInfo.intelligence) ? Player.Instance.Intelligence : (Player.Instance.Intelligence + 1);
        saveJson.Charm = (Player.Instance.Charm < npc.NpcInfo.charm) ? Player.Instance.Charm : (Player.Instance.Charm + 1);
        saveJson.Fortune = (Player.Instance.Fortune < npc.NpcInfo.fortune) ? Player.Instance.Fortune : (Player.Instance.Fortune + 1);

        // Writes the current save to disk before the ceremony; saveJson replaces it later in
        // MarriageAnimation.
        SaveSystem.Instance.SaveCurSave();

        // Cycles the egg skin by generation; for example, a current Generation of 4 gives
        // saveJson.Generation 5, so (5-1) % 3 = 1 selects the second skin. The switch assumes a
        // non-negative remainder.
        int generationSpine = (saveJson.Generation - 1) % 3;
        string skinName = generationSpine switch
        {
            0 => "hong",
            1 => "lan",
            2 => "lv",
            _ => throw new ArgumentOutOfRangeException()
        };
        // The egg skin is set now, because MarriageAnimation reveals the egg near its end.
        SpineSkin skin = eggSpine.GetSkeletonDataRes().FindSkin(skinName);
        eggSpine.GetSkeleton().SetSkin(skin);
        eggSpine.GetSkeleton().SetToSetupPose();

        RedPointSystem.Instance.AddRedPointNumber("root/collection/family", 1);
        MarriageAnimation(selfNPC, npc, newGene, skinName, true, saveJson);
    }

    private void DoOnlineMarriage(LobbyNPC npc)
    {
        // Online marriage needs the player's own NPC in the lobby; without it, the method returns
        // before any save or network step.
        if (!TryFindNPC(SteamManager.Instance.GetSteamID(), out LobbyNPC selfNPC))
        {
            return;
        }
        string gene1 = selfNPC.NpcInfo.gene;

        string gene2 = npc.NpcInfo.gene;
        string newGene = GetNewGenerationGene(gene1, gene2);

        // 缓存联机存档
        SaveSystem.SaveJsonFile saveJson = new SaveSystem.SaveJsonFile();
        saveJson.Marriages = SaveSystem.DeepCopy(SaveSystem.Instance.CurSave.Marriages);
        saveJson.Marriages.Add(new SaveSystem.MarriageGeneration
        {
            SteamId = npc.playerSteamId,
            MarriageGene = gene2,
            MarriageName = npc.NpcInfo.name,
            MarriageTime = (long)Time.GetUnixTimeFromSystem(),
            MyEggoName = SaveSystem.Instance.CurSave.Name,
            MyEggoGene = gene1,
            SkinDict = SaveSystem.Instance.CurSave.SkinDict,
            MarriageSkinDict = npc.npcSkin.GetPartsActive()
        });   // 历史婚姻表
        saveJson.Generation = SaveSystem.Instance.CurSave.Generation + 1;     // 自己世代++
        saveJson.CurrentPhase = 0;  // 把阶段设置为婴儿期
        saveJson.Gene = newGene;
        // Same keep-or-increment stat rule as offline, but both sides are read from the NPCs'
        // published lobby stats instead of Player.
        saveJson.Strength = (selfNPC.NpcInfo.strength < npc.NpcInfo.strength) ? selfNPC.NpcInfo.strength : (selfNPC.NpcInfo.strength + 1);
        saveJson.Intelligence = (selfNPC.NpcInfo.intelligence < npc.NpcInfo.intelligence) ? selfNPC.NpcInfo.intelligence : (selfNPC.NpcInfo.intelligence + 1);
        saveJson.Charm = (selfNPC.NpcInfo.charm < npc.NpcInfo.charm) ? selfNPC.NpcInfo.charm : (selfNPC.NpcInfo.charm + 1);
        saveJson.Fortune = (selfNPC.NpcInfo.fortune < npc.NpcInfo.fortune) ? selfNPC.NpcInfo.fortune : (selfNPC.NpcInfo.fortune + 1);

        SaveSystem.Instance.CheckNewGeneUnlock(newGene);
        SaveSystem.Instance.SaveCurSave();

        // 切换蛋皮肤
        int generationSpine = (SaveSystem.Instance.CurSave.Generation - 1) % 3;
        // Here the index is taken from the current save's generation; for example, Generation 4
        // gives (4-1) % 3 = 0, the first skin.
        string skinName = generationSpine switch
        {
            0 => "hong",
            1 => "lan",
            2 => "lv",
            _ => throw new ArgumentOutOfRangeException()
        };
        SpineSkin skin = eggSpine.GetSkeletonDataRes().FindSkin(skinName);
        eggSpine.GetSkeleton().SetSkin(skin);
        eggSpine.GetSkeleton().SetToSetupPose();

        // Broadcasts the marriage: the local NPC's id, name, gene and skin string, the partner's
        // id, the child gene and the egg skin name.
        if (LobbySystem.Instance.gameplay is MultiPlayerGameplayMarriageLobby marriageLobby)
        {
            marriageLobby.DoMarriage(selfNPC.playerSteamId, selfNPC.NpcInfo.name, gene1, selfNPC.npcSkin.ToString(), npc.playerSteamId, newGene, skinName);
        }
        else
        {
            Log.Error($"[Lobby] Wrong multiplayer gameplay {LobbySystem.Instance.gameplay}");
        }

        RedPointSystem.Instance.AddRedPointNumber("root/collection/family", 1);
        MarriageAnimation(selfNPC, npc, newGene, skinName, true, saveJson);
    }

    private async void OnMarriageSelected(LobbyNPC npc)
    {
        // The NPC is stored first, so both the buy-save path and OnMarriageConfirmed can reach it.
        marriageNpc = npc;
        // When no save slot is free, the buy-save view opens instead; OnBtnBuySaveOkClick resumes
        // at DoMarriageGacha.
        if (SaveSystem.Instance.CheckNeedBuySavePos())
        {
            OpenBuySaveView();
            return;
        }
        DoMarriageGacha(npc);
    }

    private void DoMarriageGacha(LobbyNPC npc)
    {
        // The gacha window receives the partner's skin and gene; its MarriageHatch signal leads on
        // to DoMarriage through OnMarriageConfirmed.
        MarriageGachaWindow gacha = HUD.Instance.Open("marriage_gacha_window", new MarriageGachaWindow.MarriageGachaOpenArgument
        {
            skin = npc.npcSkin,
            gene = npc.NpcInfo.gene
        }) as MarriageGachaWindow;
        // A handler is connected to each window this call opens.
        gacha.Connect(MarriageGachaWindow.SignalName.MarriageHatch, Callable.From(OnMarriageConfirmed));
    }

    private void OnMarriageConfirmed()
    {
        DoMarriage(marriageNpc);
    }

    private void DoMarriage(LobbyNPC npc)
    {
        // onlineLobby, set by the last load method, decides which branch builds the save and the
        // egg skin.
        if (onlineLobby)
        {
            DoOnlineMarriage(npc);
        }
        else
        {
            DoOfflineMarriage(npc);
        }

    }

    private string GetNewGenerationGene(string selfGene, string otherGene) => GeneUtils.MarriageNextGene(selfGene, otherGene);

    public void OnLobbyInfoAvatarClicked()
    {
        // An id of 0 means no player is linked, so the click does nothing. Otherwise the Steam
        // profile page for the shown NPC is opened through the OS shell.
        if (_npcInfo.npcPlayerId != 0)
        {
            string url = $"steam://url/SteamIDPage/{_npcInfo.npcPlayerId}";
            GD.Print("OnLobbyInfoAvatarClicked url:" + url);
            OS.ShellOpen(url);   //调用浏览器打开URL
        }
    }

    public IEnumerable<GameItem> FilterDecorationPart(string part)
    {
        // Matches items whose category is "decoration" and whose part equals the given string.
        return GameData.Instance.FilterGameItems(item => item.category == "decoration" && item.part == part);
    }

    public int RandomDecorationPart(string part)
    {
        IEnumerable<GameItem> options = FilterDecorationPart(part);
        // Next's upper bound is exclusive, so r falls in 0..Count-1. At least one matching item
        // must exist; with none, ElementAt throws.
        int r = Random.Shared.Next(0, options.Count());
        return options.ElementAt(r).id;
    }

    /// <summary>
    /// 生成NPC的外观：西装、上衣、帽子、围脖之一；最后应用基因
    /// </summary>
    public PlayerAdultSkin GenerateSkin(string gene)
    {
        PlayerAdultSkin skin = new PlayerAdultSkin();

        // Next(4) returns 0 to 3. Case 0 is a suit alone; the other cases pair a random "under"
        // with one upper, headwear or neckwear part.
        int r = Random.Shared.Next(4);

        switch (r)
        {
            case 0:
                skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Suit, RandomDecorationPart("suit"));
                break;
            case 1:
                skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, RandomDecorationPart("under"));
                skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, RandomDecorationPart("upper"));
                break;
            case 2:
                skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, RandomDecorationPart("under"));
                skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Headwear, RandomDecorationPart("headwear"));
                break;
            case 3:
                skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, RandomDecorationPart("under"));
                skin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Neckwear, RandomDecorationPart("neckwear"));
                break;
        }

        // The gene is applied after the outfit parts.
        skin.SetGene(gene);

        return skin;
    }

    private Vector2 GenerateRandomPosition()
    {
        // Random spot inside the walkable area, x between 100 and 870 and y between 304 and 447;
        // it is used both to place NPCs and as their random-move target.
        float x = MathUtils.RandomRange(100f, 870f);
        float y = MathUtils.RandomRange(304f, 447f);
        return new Vector2(x, y);
    }

    public void OnCloseClicked()
    {
        // Clears the scene, tells listeners the click area is off (0), then emits LobbyExited.
        ResetScene();
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.ClickAreaChanged, (int)Main.ClickAreaChangeType.LobbyToggle, 0);
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.LobbyExited);
    }


    private void OpenBuySaveView()
    {
        buySaveView.Visible = true;
        // The purchase prompt with its cost shows only when the slot limit is not at its maximum
        // and money covers the cost; otherwise the tip to clear a save shows.
        bool isMax = SaveSystem.Instance.CheckSavePosIsMax();
        int cost = SaveSystem.Instance.GetUnlockSaveCost();
        bool isMoneyEnough = SaveSystem.Instance.Money >= cost;
        if (!isMax && isMoneyEnough)
        {
            txtBuySave.Text = string.Format(Tr("BuySaveTipsBeforeMarry"), cost);
        }
        else
        {
            txtBuySave.Text = string.Format(Tr("ClearSaveTips"));
        }
    }

    private void OnBtnBuySaveOkClick()
    {
        // The checks are repeated at click time, so the outcome follows the current money and slot
        // state, not the state when the view opened.
        bool isMax = SaveSystem.Instance.CheckSavePosIsMax();
        int cost = SaveSystem.Instance.GetUnlockSaveCost();
        bool isMoneyEnough = SaveSystem.Instance.Money >= cost;
        if (!isMax && isMoneyEnough)
        {
            // The marriage continues only if the unlock succeeds and a partner is still stored;
            // otherwise nothing more happens after the view closes.
            if (SaveSystem.Instance.UnlockSaveLimit(cost) && marriageNpc != null)
            {
                DoMarriageGacha(marriageNpc);
            }
        }
        else
        {
            HUD.Instance.Open("save_window");
        }
        // The view is hidden in every branch, including after opening the save window.
        buySaveView.Visible = false;
    }

    private void OnBtnBuySaveCancelClick()
    {
        buySaveView.Visible = false;
    }

    private void OnSlotMachineButtonToggled(bool onToggled)
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0);
        if (onToggled)
        {
            _slotMachine.Visible = true;
        }
        else
        {
            _slotMachine.Visible = false;
        }
    }

    /// <summary>
    /// Twenty candies in total, ten rounds at the two markers. Each waits 50 ms first, so the drop
    /// takes about one second. If the item id is not in GameData, nothing drops.
    /// </summary>
    private async void DropCandy()
    {
        // 掉落 10 次: 每次在两个位置各掉落一个糖果
        int itemId = 3001;
        int count = 10;

        if (GameData.Instance.TryGetGameItem(itemId, out var coinItem))
        {
            for (int i = 0; i < count; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    await System.Threading.Tasks.Task.Delay(50);
                    DropCoin drop = dropItem.Instantiate<DropCoin>();
                    drop.GlobalPosition = j == 0? dropCandyMarker.GlobalPosition : dropCandyMarker2.GlobalPosition;
                    drop.SetData(coinItem, 1);
                    drop.Scale = new Vector2(1.5f, 1.5f);
                    queueDropItems.Enqueue(drop);
                    // Each candy is added to the tree root rather than SceneRoot, so ResetScene
                    // does not remove it.
                    GetTree().Root.AddChild(drop);
                }
            }
        }
    }

    private async void PeakCandy()
    {
        // Only emits PeakWeddingCandy; listeners handle the rest.
        GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.PeakWeddingCandy);
    }

    /// <summary>
    /// 每次结婚获得玩具
    /// </summary>
    private void DistributeToy()
    {
        List<int> toyIds = [
            8002,   // 竹蜻蜓
            8044,   // 包包
            8024,   // 泡泡机
            8033,   // 回旋镖
        ];

        // Ids missing from GameData are skipped without notice; each toy that is found is
        // collected once per marriage.
        foreach (var toyId in toyIds)
        {
            if (GameData.Instance.TryGetGameItem(toyId, out var toyItem))
            {
                SaveSystem.Instance.CollectItem(toyItem);
            }
        }
    }
}
