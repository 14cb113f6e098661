/*
 * Drives a lobby creation form. ShowLobbyCreate prefills the name from the current save and shows
 * the control, the plus and minus buttons step the member count label within 2 to 6, and confirm
 * turns the option menu index into a LobbyType, emits CreateClicked with name, type and count,
 * then hides the form.
 */
using Godot;
using System;
using static SELVILOR.Core.SteamManager;

namespace SELVILOR.UI
{
	public partial class LobbyCreate : Control
	{
		[Export] public LineEdit lobbyNameEdit;
        [Export] public OptionMenu lobbyTypeMenu;
        [Export] public Label lobbyMaxMembers;

        [Signal]
        public delegate void CreateClickedEventHandler(string lobbyName, LobbyType type, int maxMembers);

        public override void _Ready()
        {
            base._Ready();
        }

        public void ShowLobbyCreate()
        {
            // Appends a fixed suffix to the current save's name as the default lobby name.
            lobbyNameEdit.Text = Core.SaveSystem.Instance.CurSave.Name + "的星球";
            Visible = true;
        }

        public void OnPlusClicked()
        {
            // A label that does not hold an integer resets to the maximum 6 instead of stepping;
            // "5" becomes 6 and "6" stays 6.
            if(! int.TryParse(lobbyMaxMembers.Text, out int value))
                lobbyMaxMembers.Text = "6";
            else
            {
                value += 1;
                if(value > 6)
                    value = 6;
                lobbyMaxMembers.Text = value.ToString("N0");
            }
        }
        public void OnMinusClicked()
        {
            if (!int.TryParse(lobbyMaxMembers.Text, out int value))
                lobbyMaxMembers.Text = "6";
            else
            {
                value -= 1;
                // The lower bound is 2: "3" becomes 2 and "2" stays 2.
                if (value < 2)
                    value = 2;
                lobbyMaxMembers.Text = value.ToString("N0");
            }
        }

        public void OnConfirmClicked()
        {
            string lobbyName = lobbyNameEdit.Text.Trim();
            LobbyType type;
            // Only indexes 0 and 1 map to a type; any other index throws before the signal, so the
            // form stays open.
            switch (lobbyTypeMenu.selectIndex)
            {
                case 0: type = LobbyType.Public; break;
                case 1: type = LobbyType.FriendsOnly; break;
                default: throw new System.Runtime.CompilerServices.SwitchExpressionException(lobbyTypeMenu.selectIndex);
            }
            // The label only ever holds 2 to 6 written with "N0", which adds no group separators,
            // so it parses back.
            int maxMembers = int.Parse(lobbyMaxMembers.Text);
            EmitSignalCreateClicked(lobbyName, type, maxMembers);
            OnLobbyCreateCloseClicked();
        }

        public void OnLobbyCreateCloseClicked()
        {
            Visible = false;
        }

    }
}
