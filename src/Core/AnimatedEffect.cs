/*
 * Plays an optional start animation on ready and, when destroyDelay is positive, fades out and
 * frees itself after that delay.
 */
using Godot;

namespace SELVILOR.Core;

public partial class AnimatedEffect : Node2D
{
	[Export]
	public bool playWhenReady = false;

	[Export]
	public string startAnimation;

	[Export]
	public AnimatedSprite2D sprite2D;

	[Export]
	public float destroyDelay = 0f;

	public override void _Ready()
	{
		base._Ready();

		if (playWhenReady)
			sprite2D.Play(startAnimation);

		if (destroyDelay > 0f)
			DelayQueueFree();
	}

	private async void DelayQueueFree()
	{
		await this.ToSignal(GetTree().CreateTimer(destroyDelay), "timeout");
		var tween = CreateTween();
		tween.TweenProperty(sprite2D, "modulate:a", 0f, 0.5f);
		// Tween steps run one after another, so the node is freed only once the half-second alpha
		// fade has finished.
		tween.TweenCallback(Callable.From(() =>
		{
			QueueFree();
		}));
	}
}
