/*
 * Runs a two-choice dropdown for picking a lobby's visibility. Clicking the opener shows or hides
 * the Menu and Frame children. Each option handler stores an index, writes a translated name into
 * the label, marks the chosen button by swapping textures on both buttons, and closes the menu.
 * The gameplayType export picks which of two texture sets is used, so it must be set before _Ready
 * calls SetSelectIndex(0).
 */
using Godot;
using static SELVILOR.Core.LobbySystem;

namespace SELVILOR.UI;

public partial class OptionMenu : Control
{
	[Export] public Label currentSelectLabel;
	/// <summary>
	/// Index 0 means a public lobby and 1 means friends only, matching the labels below. Any other
	/// index is still stored here but changes nothing on screen.
	/// </summary>
	public int selectIndex;
	[Export] public LobbyGameplayType gameplayType;

	/// <summary>
	/// Tracks whether Menu and Frame are shown. It stays accurate only while their visibility is
	/// changed through ShowMenu.
	/// </summary>
	private bool toggle = false;

	public override void _Ready()
	{
		base._Ready();
		// Starts closed with option 0 chosen, so the label and textures match selectIndex from the
		// start.
		ShowMenu(false);
		SetSelectIndex(0);
	}

	public void OnOpenMenuClicked()
	{
		// Flips the open state from toggle rather than reading the nodes' Visible flags.
		ShowMenu(!toggle);
	}

	public void ShowMenu(bool visible)
	{
		GetNode<Control>("Menu").Visible = visible;
		GetNode<Control>("Frame").Visible = visible;
		toggle = visible;
	}

	public void OnOption1Clicked() => SetSelectIndex(0);
	public void OnOption2Clicked() => SetSelectIndex(1);
	public void SetSelectIndex(int index)
	{
		selectIndex = index;
		// For any other gameplay type, the label and textures stay as they are; only selectIndex
		// changes and the menu closes.
		if (gameplayType == LobbyGameplayType.Marriage)
		{
			switch (index)
			{
				case 0:
					currentSelectLabel.Text = Tr("LobbyTypePublic");
					// Normal, pressed and hover all get the same texture, so the selected look
					// holds while the pointer hovers over or presses the button.
					GetNode<TextureButton>("Menu/Option").TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option").TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option").TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option2").TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_normal_bg.png");
					GetNode<TextureButton>("Menu/Option2").TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_normal_bg.png");
					GetNode<TextureButton>("Menu/Option2").TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_normal_bg.png");
					break;
				case 1:
					// For index 1, Option gets the plain background and Option2 the selected one,
					// the reverse of case 0.
					currentSelectLabel.Text = Tr("LobbyTypeFriendsOnly");
					GetNode<TextureButton>("Menu/Option").TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_normal_bg.png");
					GetNode<TextureButton>("Menu/Option").TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_normal_bg.png");
					GetNode<TextureButton>("Menu/Option").TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_normal_bg.png");
					GetNode<TextureButton>("Menu/Option2").TextureNormal = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option2").TexturePressed = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option2").TextureHover = GD.Load<Texture2D>("res://textures/ui/lobby/lobby_option_select_bg.png");
					break;
			}
			
		}
		else if (gameplayType == LobbyGameplayType.Visit)
		{
			// Mirrors the Marriage branch but uses the visit lobby textures, whose plain texture's
			// file name has no _bg suffix.
			switch (index)
			{
				case 0:
					currentSelectLabel.Text = Tr("LobbyTypePublic");
					GetNode<TextureButton>("Menu/Option").TextureNormal = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option").TexturePressed = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option").TextureHover = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option2").TextureNormal = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_normal.png");
					GetNode<TextureButton>("Menu/Option2").TexturePressed = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_normal.png");
					GetNode<TextureButton>("Menu/Option2").TextureHover = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_normal.png");
					break;
				case 1:
					currentSelectLabel.Text = Tr("LobbyTypeFriendsOnly");
					GetNode<TextureButton>("Menu/Option").TextureNormal = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_normal.png");
					GetNode<TextureButton>("Menu/Option").TexturePressed = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_normal.png");
					GetNode<TextureButton>("Menu/Option").TextureHover = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_normal.png");
					GetNode<TextureButton>("Menu/Option2").TextureNormal = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option2").TexturePressed = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_select_bg.png");
					GetNode<TextureButton>("Menu/Option2").TextureHover = GD.Load<Texture2D>("res://textures/ui/visit_lobby/visit_create_option_select_bg.png");
					break;
			}
		}

		// Every selection closes the dropdown, including the one made from _Ready.
		ShowMenu(false);
	}
}
