/*
 * Plays an icon bubble. PlayBubble loads the icon texture and starts the bubble, blink and pill
 * shake animations. When the bubble animation finishes, all three stop and the node hides.
 */
using Godot;

namespace SELVILOR.Effect;

public partial class Bubble : AnimatedSprite2D
{
    [Export]
    private AnimatedSprite2D _blink;
    [Export]
    private Sprite2D _pill;
    [Export]
    private AnimationPlayer _pillAnimPlayer;

    public override void _Ready()
    {
        AnimationFinished += OnBubbleFinished;
    }

    private void OnBubbleFinished()
    {
        Stop();
        _blink.Stop();
        _pillAnimPlayer.Stop();
        Visible = false;
    }

    public void PlayBubble(string iconName, bool isItemIcon = true)
    {
        // When isItemIcon is false, the texture comes from the emoji folder instead of the items
        // folder.
        Texture2D icon = GD.Load<Texture2D>($"res://textures/{(isItemIcon ? "items" : "ui/lobby/emoji")}/{iconName}.png");
        _pill.Texture = icon;
        Play();
        _blink.Play();
        _pillAnimPlayer.Play("pill_shake");
    }
}
