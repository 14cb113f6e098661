/*
 * A clickable list entry that shows a lobby, an NPC lobby, a friend or an offline visit, and emits
 * LobbyJoinClicked with itself when OnClicked runs. Callers fill it through one of the Set*
 * methods, and each of them ends by calling SetStyle, which shows or hides the IconEarth,
 * AvatarFrame, IconMember and Eggo children, swaps the background and resizes the entry. Hover and
 * press feedback come from shader parameters on the entry's material, and they work only when that
 * material is a ShaderMaterial. A friend avatar is set at once if Steam already has it; otherwise
 * it is filled in later from SteamManager's AvatarImageLoaded event, which this entry subscribes
 * to in _Ready and leaves in _ExitTree.
 */
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;

/// <summary>
/// 大厅条目：显示大厅标题、成员数量和群主头像，支持点击加入大厅。
/// </summary>
public partial class LobbyItem : TextureButton
{
    /// <summary>
    /// 大厅条目的样式。
    /// </summary>
    public enum LobbyItemStyle
    {
        /// <summary>普通大厅样式。</summary>
        NormalLobby,
        /// <summary>NPC 大厅样式。</summary>
        NPCLobby,
        /// <summary>好友大厅样式。</summary>
        Friend,
        /// <summary>离线到访者样式。</summary>
        OfflineVisit
    }

    /// <summary>
    /// Changed only through SetStyle, so it always matches the layout last applied.
    /// </summary>
    public LobbyItemStyle style {get; private set;}
	/// <summary>
	/// Written only by SetNormalLobby and SetFriend; the NPC and offline-visit setups leave
	/// whatever value it already held.
	/// </summary>
	public long lobbyId;
	[Export] public SpineSprite lobbyEggo;
	[Export] public Label titleLabel;
	[Export] public Label membersCountLabel;
    [Export] public TextureRect playerAvatar;
    /// <summary>
    /// Stays 0 until SetFriend runs, and OnSteamAvatarImageLoaded compares every incoming ID
    /// against it.
    /// </summary>
    private long friendSteamId;

	/// <summary>大厅接入按钮被点击时发出。</summary>
	[Signal] public delegate void LobbyJoinClickedEventHandler(LobbyItem item);

    public override void _Ready()
    {
        base._Ready();
        // Pressing darkens the entry and hovering brightens it, through the handlers in the
        // Material Logic region.
        ButtonDown += OnButtonDown;
        ButtonUp += OnButtonUp;
        MouseEntered += OnMouseEnter;
        MouseExited += OnMouseExit;
        // 监听 Steam 头像加载完成的消息
        SteamManager.Instance.AvatarImageLoaded += OnSteamAvatarImageLoaded;
    }

    public override void _ExitTree()
    {
        base._ExitTree();
        // Unsubscribing here stops the SteamManager singleton from calling this handler after the
        // node has left the tree.
        SteamManager.Instance.AvatarImageLoaded -= OnSteamAvatarImageLoaded;
    }

    /// <summary>
    /// 根据玩法类型切换条目背景图。
    /// </summary>
    public async void SetLobbyItemBG(LobbySystem.LobbyGameplayType gameplayType)
    {
        Log.Debug($"[LobbyItem] SetLobbyItemBG: {gameplayType}");
        // The textures are swapped one frame later, so this background replaces any that a
        // SetStyle call in the same frame set. Because the method is async void, callers cannot
        // await it. Gameplay types other than Marriage and Visit leave the textures unchanged.
        await AsyncUtils.AwaitOneFrame(this);
        if (gameplayType == LobbySystem.LobbyGameplayType.Marriage)
        {
            TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_list_item_bg.png");
            // Hover and pressed reuse the normal texture, so the image never changes; the visual
            // feedback comes only from the shader parameters.
            TextureHover = TextureNormal;
            TexturePressed = TextureNormal;
        }
        else if (gameplayType == LobbySystem.LobbyGameplayType.Visit)
        {
            TextureNormal = GD.Load<Texture2D>("res://textures/ui/visit_lobby/lobby_item_bg.png");
            TextureHover = TextureNormal;
            TexturePressed = TextureNormal;
        }
    }

    /// <summary>
    /// 配置为普通大厅样式（带群主形象预览）。
    /// </summary>
    /// <param name="lobbyId">大厅 ID。</param>
    /// <param name="eggoSkin">群主 Egg 皮肤 ID。</param>
    /// <param name="title">大厅标题。</param>
    /// <param name="membersCount">成员数量文本。</param>
    public void SetNormalLobby(long lobbyId, string eggoSkin, string title, string membersCount)
    {
        this.lobbyId = lobbyId;
		titleLabel.Text = title;
		membersCountLabel.Text = membersCount;
        GD.Print("LobbyItem.SetNormalLobby eggoSkin: " + eggoSkin);
        // The skin is built from the string, then the backpack and machine arm are removed before
        // it is applied to the preview sprite.
        var adultSkin = new PlayerAdultSkin(eggoSkin);
        adultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.Backpack);
        adultSkin.ClearAdultSkinPart(PlayerAdultSkin.PlayerAdultSkinPart.MachineArm);
        adultSkin.ApplyToSpine(lobbyEggo);
        this.SetStyle(LobbyItemStyle.NormalLobby);
    }
    
    /// <summary>
    /// 配置为 NPC 大厅样式。
    /// </summary>
    public void SetNPCLobby()
    {
        titleLabel.Text = Tr("LobbyNPCLobbyTitle");
        SetStyle(LobbyItemStyle.NPCLobby);
    }

    /// <summary>
    /// 配置为离线到访者样式（显示地球图标）。
    /// </summary>
    public void SetOfflineVisit()
    {
        // Offline visits reuse the NPC lobby's title key; only the style differs.
        titleLabel.Text = Tr("LobbyNPCLobbyTitle");
        SetStyle(LobbyItemStyle.OfflineVisit);
    }

    /// <summary>
    /// 配置为好友样式。
    /// </summary>
    /// <param name="friendSteamId">好友 Steam ID。</param>
    /// <param name="lobbyId">好友所在大厅 ID。</param>
    public void SetFriend(long friendSteamId, long lobbyId)
    {
        this.friendSteamId = friendSteamId;
        this.lobbyId = lobbyId;
        titleLabel.Text = SteamManager.Instance.GetFriendPersonaName(friendSteamId);
        var avatarHandle = SteamManager.Instance.GetMediumFriendAvatar(friendSteamId);
        // A handle of 0 or less means the image is not ready yet. The old texture stays until
        // OnSteamAvatarImageLoaded delivers the new one.
        if (avatarHandle > 0)
        {
            var texture = SteamManager.Instance.CreateImageTexture(avatarHandle);
            playerAvatar.Texture = texture;
        }
        SetStyle(LobbyItemStyle.Friend);
    }

    /// <summary>
    /// 设置条目的显示样式。
    /// </summary>
    public void SetStyle(LobbyItemStyle style)
    {
        this.style = style;
        // NPCLobby is the only compact layout, at 565×106; the other three styles use 565×144. A
        // value outside the four cases is still stored in style, but the layout does not change.
        switch (style)
        {
            case LobbyItemStyle.NormalLobby:
                // The children are looked up by name on every call, so the scene must contain
                // nodes with these names and types.
                GetNode<TextureRect>("IconEarth").Visible = false;
                GetNode<TextureRect>("AvatarFrame").Visible = false;
                GetNode<TextureRect>("IconMember").Visible = true;
                GetNode<Control>("Eggo").Visible = true;
                TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_list_item_bg.png");
                TextureHover = TextureNormal;
                TexturePressed = TextureNormal;
                this.Size = new Vector2(565, 144);
                break;
            case LobbyItemStyle.NPCLobby:
                GetNode<TextureRect>("IconEarth").Visible = true;
                GetNode<TextureRect>("AvatarFrame").Visible = false;
                GetNode<TextureRect>("IconMember").Visible = false;
                GetNode<Control>("Eggo").Visible = false;
                TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_list_item_npc_bg.png");
                TextureHover = TextureNormal;
                TexturePressed = TextureNormal;
                this.Size = new Vector2(565, 106);
                break;
            case LobbyItemStyle.Friend:
                GetNode<TextureRect>("IconEarth").Visible = false;
                GetNode<TextureRect>("AvatarFrame").Visible = true;
                GetNode<TextureRect>("IconMember").Visible = false;
                GetNode<Control>("Eggo").Visible = false;
                TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_list_item_bg.png");
                TextureHover = TextureNormal;
                TexturePressed = TextureNormal;
                this.Size = new Vector2(565, 144);
                break;
            case LobbyItemStyle.OfflineVisit:
                GetNode<TextureRect>("IconEarth").Visible = true;
                GetNode<TextureRect>("AvatarFrame").Visible = false;
                GetNode<TextureRect>("IconMember").Visible = false;
                GetNode<Control>("Eggo").Visible = false;
                TextureNormal = GD.Load<Texture2D>("res://textures/ui/visit_lobby/lobby_item_bg.png");
                TextureHover = TextureNormal;
                TexturePressed = TextureNormal;
                this.Size = new Vector2(565, 144);
                break;
        }
    }

    /// <summary>
    /// Plays the press sound, then passes this entry to listeners, which can read lobbyId and style
    /// from it.
    /// </summary>
    public void OnClicked()
    {
        SoundSystem.Instance.PlaySound("ui/UI_Drone_Button_Press.wav", 0f);
        // 发送大厅加入点击信号
        EmitSignal(SignalName.LobbyJoinClicked, this);
    }

    #region Material Logic

    /// <summary>
    /// When the material is not a ShaderMaterial, the ?. makes these calls do nothing. Values below
    /// 1 darken and desaturate the entry.
    /// </summary>
    public void OnButtonDown() {
        (Material as ShaderMaterial)?.SetShaderParameter("value_power", 0.8f);
        (Material as ShaderMaterial)?.SetShaderParameter("saturate_power", 0.95f);
    }

    /// <summary>
    /// This resets to 1 even while the pointer is still over the entry, so the hover brightening
    /// only returns on the next mouse enter.
    /// </summary>
    public void OnButtonUp() {
        (Material as ShaderMaterial)?.SetShaderParameter("value_power", 1f);
        (Material as ShaderMaterial)?.SetShaderParameter("saturate_power", 1f);
    }
    
    private void OnMouseEnter()
    {
        (Material as ShaderMaterial)?.SetShaderParameter("value_power", 1.2f);
        (Material as ShaderMaterial)?.SetShaderParameter("saturate_power", 1.05f);
    }
    
    private void OnMouseExit()
    {
        (Material as ShaderMaterial)?.SetShaderParameter("value_power", 1f);
        (Material as ShaderMaterial)?.SetShaderParameter("saturate_power", 1f);
    }
    
    private void OnSteamAvatarImageLoaded(long steamId, long imageHandle, int width, int height)
    {
        // The event fires for every avatar load, so only loads for this entry's friend are
        // applied.
        if (steamId == friendSteamId)
        {
            // This overload takes the width and height from the event, unlike the single-argument
            // call in SetFriend.
            var texture = SteamManager.Instance.CreateImageTexture(imageHandle, width, height);
            playerAvatar.Texture = texture;
        }
    }

    #endregion
}
