/*
 * Bobs the child Sprite node endlessly between two exported heights, one second per leg.
 */
using Godot;

namespace SELVILOR.UI;

public partial class GuideArrow : Control
{
	[Export]
	public float startPositionY = -38f; 
	[Export]
	public float endPositionY =  -58f;
	
	
	public override void _Ready()
	{
		var tween = CreateTween();
        tween.TweenProperty(GetNode("Sprite"), "position:y", startPositionY, 1);
		tween.TweenProperty(GetNode("Sprite"), "position:y", endPositionY, 1);
		// Zero loops makes the tween repeat forever.
		tween.SetLoops(0);
    }
}
