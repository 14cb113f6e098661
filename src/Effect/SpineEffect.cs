/*
 * Optionally hides a Spine sprite whenever one of its animations completes, controlled by the
 * exported autoHideWhenComplete flag.
 */
using Godot;

namespace SELVILOR.Effect;

public partial class SpineEffect : SpineSprite
{
	[Export]
	public bool autoHideWhenComplete = false;

	public override void _Ready()
	{
		base._Ready();
		AnimationCompleted += OnAnimationCompleted;
	}

	public override void _ExitTree()
	{
		base._ExitTree();
		AnimationCompleted -= OnAnimationCompleted;
	}

	public void OnAnimationCompleted(GodotObject spineSprite, GodotObject animationState, GodotObject trackEntry)
	{
		// When the flag is false, completion leaves visibility unchanged.
		if (autoHideWhenComplete)
		{
			Visible = false;
		}
	}
}
