/*
 * Shows an info panel above a lobby NPC. MoveTo places the panel above the NPC, fills the labels
 * and, for an NPC linked to a Steam id, shows that player's medium avatar. If the avatar is not
 * ready yet, SteamManager's AvatarImageLoaded event, which is subscribed in _Ready and
 * unsubscribed in _ExitTree, fills it in later.
 */
using Godot;
using SELVILOR.Core;
using SELVILOR.UI;

namespace SELVILOR.UI;

public partial class LobbyNpcInfo: Control
{
	[Export]
	private Label _nameLabel;
	
	[Export]
	private Label _introductionLabel;
	
	[Export]
	private Label _geneLabel;
	
	[Export]
	private Label _generationLabel;
	
	private TextureRect _avatar;

	/// <summary>
	/// Steam id of the player behind the NPC now shown, or 0 for none; avatar events for any other
	/// id are ignored.
	/// </summary>
	public long npcPlayerId;
	
	public override void _Ready()
	{
		base._Ready();
		_avatar = GetNode<TextureRect>("Panel/AvatarFrame/Avatar");
		SteamManager.Instance.AvatarImageLoaded += OnAvatarImageLoaded;
	}
	
	public override void _ExitTree()
	{
		base._ExitTree();
		SteamManager.Instance.AvatarImageLoaded -= OnAvatarImageLoaded;
	}
	
	private void OnAvatarImageLoaded(long steamId, long imageHandle, int width, int height)
	{
		if (steamId == npcPlayerId)
		{
			var texture = SteamManager.Instance.CreateImageTexture(imageHandle, width, height);
			_avatar.Texture = texture;
		}
	}
	
	public void MoveTo(LobbyNPC npc)
	{
		// Godot's Vector2.Up is (0, -1), so this puts the panel 160 pixels above the NPC.
		GlobalPosition = npc.GlobalPosition + Vector2.Up * 160;
		
		SetInfo(npc.NpcInfo.name, npc.NpcInfo.introduction, npc.NpcInfo.gene, "");
		if (npc.playerSteamId == 0)
		{
			GetNode<TextureButton>("Panel/AvatarFrame").Visible = false;
			npcPlayerId = 0;
			return;
		}

		npcPlayerId = npc.playerSteamId;
		var playerImageHandle = SteamManager.Instance.GetMediumFriendAvatar(npcPlayerId);

		// A handle of zero or less means no avatar yet; the texture is cleared until
		// OnAvatarImageLoaded delivers one.
		if (playerImageHandle > 0)
		{
			var texture = SteamManager.Instance.CreateImageTexture(playerImageHandle);
			_avatar.Texture = texture;
		}
		else
		{
			_avatar.Texture = null;
		}
		GetNode<TextureButton>("Panel/AvatarFrame").Visible = true;
	}

	public void SetInfo(string name, string introduction, string gene, string generation)
	{
		// Name and introduction are passed through Tr as translation keys, while gene and
		// generation are shown as given.
		_nameLabel.Text = Tr(name);
		_introductionLabel.Text = Tr(introduction);
		_geneLabel.Text = gene;
		_generationLabel.Text = generation;
	}
}
