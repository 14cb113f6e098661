/*
 * Shows a demand bubble as a small state machine: Appear moves it from Hide to Appearing, the end
 * of the appear animation moves it to Idling, Disappear moves it to Disappearing, and the end of
 * that animation hides it. SetData picks the icon, and a save reload forces Hide.
 */
using System.Dynamic;
using Godot;
using SELVILOR.UI;

namespace SELVILOR.Core;

public partial class PlayerDemandBubble : AnimatedSprite2D
{
	public enum BubbleState
	{
		Hide,
		Appearing,
		Idling,
		Disappearing
	}

	[Export] public Sprite2D icon;

	private BubbleState state = BubbleState.Hide;

	public override void _Ready()
	{
		base._Ready();

		// Both handlers are removed in _ExitTree, so the singleton's Reload event stops calling
		// this node once it leaves the tree.
		AnimationFinished += OnAnimationFinished;
		SaveSystem.Instance.Reload += OnReload;
	}

	public override void _ExitTree()
	{
		base._ExitTree();

		AnimationFinished -= OnAnimationFinished;
		SaveSystem.Instance.Reload -= OnReload;
	}

	private void OnAnimationFinished()
	{
		if (state == BubbleState.Appearing)
		{
			state = BubbleState.Idling;
			Play("idle");
		}
		else if (state == BubbleState.Disappearing)
		{
			state = BubbleState.Hide;
			Visible = false;
		}
	}

	public void SetData(Player.EggoDemand demand)
	{
		switch (demand.type)
		{
			case Player.EggoDemondType.Touch:
				icon.Texture = GD.Load<Texture2D>("res://textures/cursor/fondle_down_cursor.png");
				return;
			default:
				ImageUtils.SetItemIcon(demand.demondItem, icon);
				return;
		}
	}

	public void Appear()
	{
		// A call made while the bubble is showing or animating is ignored, so the appear sequence
		// and its sound cannot restart midway.
		if (state != BubbleState.Hide) return;

		state = BubbleState.Appearing;
		Visible = true;
		Play("appear");
		SoundSystem.Instance.PlaySound("player/Act_Eggo_PostDemand.wav",12);
	}

	public async void Disappear(bool satisfied)
	{
		// Only an idling bubble can leave, so a call made while it is still appearing is dropped.
		if (state != BubbleState.Idling) return;

		state = BubbleState.Disappearing;
		Play("disappear");

		if (satisfied)
		{
			SoundSystem.Instance.PlaySound("player/Act_Eggo_SatisfyDemand.wav",6);
		}
	}

	private void OnReload(SaveSystem.ProfileJsonFile curProfile, SaveSystem.SaveJsonFile curSave)
	{
		state = BubbleState.Hide;
		Visible = false;
	}
}
