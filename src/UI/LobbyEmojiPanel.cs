/*
 * Fills a container with 20 emoji buttons at startup, each showing a numbered texture, and sends
 * the pressed emoji's name to the lobby system.
 */
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI
{
    public partial class LobbyEmojiPanel : Control
    {
        [Export] public Control emojiContainer;
        [Export] public PackedScene emojiPrefab;
        [Export] public Selection selection;

        public override void _Ready()
        {
            base._Ready();

            string path = "res://textures/ui/lobby/emoji/";
            string ext = ".png";
            int cnt = 20;
            for (int i = 0; i < cnt; i++)
            {
                // Pads the index to four digits, so i = 7 gives "emoji_0007", loaded as path +
                // name + ".png".
                string emojiName = "emoji_" + i.ToString("0000");
                var emojiTexture = GD.Load<Texture2D>(path + emojiName + ext);
                var btn = emojiPrefab.Instantiate<TextureButton>();
                emojiContainer.AddChild(btn);
                // Using one texture for normal, pressed and hover keeps the button's look
                // unchanged across states.
                btn.TextureNormal = emojiTexture;
                btn.TexturePressed = emojiTexture;
                btn.TextureHover = emojiTexture;

                // The lambda captures emojiName, declared fresh in each iteration, so every button
                // sends its own name.
                btn.Connect(TextureButton.SignalName.Pressed, Callable.From(()=>
                {
                    OnEmojiClicked(emojiName);
                }));
            }
        }

        public void OnEmojiClicked(string emojiName)
        {
            GD.Print("OnEmojiClicked " + emojiName);
            LobbySystem.Instance.SayEmoji(emojiName);
        }
    }
}
