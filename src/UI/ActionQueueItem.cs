/*
 * Draws one button of the action queue. SetData stores its queue position and action and picks an
 * icon and background by action type, and a press emits ItemClicked with the item itself. Only the
 * item at position 0 shows the progress mask, and only that item's _Process writes the time left
 * into the mask's shader "angle" parameter.
 */
using Godot;
using SELVILOR.Core;
using static SELVILOR.Core.SoundSystem;

namespace SELVILOR.UI
{
	public partial class ActionQueueItem : TextureButton
	{
		[Export] public TextureRect icon;
		[Export] public ColorRect progressMask;

		[Signal]
		public delegate void ItemClickedEventHandler(ActionQueueItem index);

		/// <summary>
		/// Queue position from SetData; 0 marks the head item, the only one with a visible mask and
		/// live progress.
		/// </summary>
		public int index;

		/// <summary>
		/// Kept so _Process can read endTime and duration every frame.
		/// </summary>
		SELVILOR.Core.Player.EggoAction eggoAction;

		public void OnButtonPressed()
		{
			EmitSignal(SignalName.ItemClicked, this);
		}

		public void SetData(int index, Player.EggoAction action)
		{
			this.index = index;
			eggoAction = action;
			progressMask.Visible = index == 0;
			switch (action.type)
			{
				case Player.EggoActionType.Sleep:
					icon.Texture = GD.Load<Texture2D>("res://textures/ui/action_queue/icon_action_sleep.png");
					TextureNormal = GD.Load<Texture2D>("res://textures/ui/action_queue/action_bg1.png");
					break;
				case Player.EggoActionType.Eat:
					ImageUtils.SetItemIcon(action.item, icon);
					TextureNormal = GD.Load<Texture2D>("res://textures/ui/action_queue/action_bg1.png");
					break;
				case Player.EggoActionType.Play:
					ImageUtils.SetItemIcon(action.item, icon);
					TextureNormal = GD.Load<Texture2D>("res://textures/ui/action_queue/action_bg3.png");
					break;
				case Player.EggoActionType.Poo:
					icon.Texture = GD.Load<Texture2D>("res://textures/ui/action_queue/icon_action_poo.png");
					TextureNormal = GD.Load<Texture2D>("res://textures/ui/action_queue/action_bg2.png");
					break;
				case Player.EggoActionType.Heal:
					ImageUtils.SetItemIcon(action.item, icon);
					TextureNormal = GD.Load<Texture2D>("res://textures/ui/action_queue/action_bg1.png");
					break;
				case Player.EggoActionType.Explore:
					// For Explore the icon depends on the item id; any id other than these two
					// leaves the icon's texture as it was.
					if (action.item.id == 701)
					{
						icon.Texture = GD.Load<Texture2D>("res://textures/ui/common/icon_strength.png");
					}
					else if (action.item.id == 702)
					{
						icon.Texture = GD.Load<Texture2D>("res://textures/ui/common/icon_intelligence.png");
					}
					TextureNormal = GD.Load<Texture2D>("res://textures/ui/action_queue/action_bg3.png");
					break;
				case Player.EggoActionType.GoOut:
					icon.Texture = GD.Load<Texture2D>("res://textures/ui/action_queue/icon_go.png");
					TextureNormal = GD.Load<Texture2D>("res://textures/ui/action_queue/action_bg1.png");
					break;
				case Player.EggoActionType.GoHome:
					icon.Texture = GD.Load<Texture2D>("res://textures/ui/action_queue/icon_go.png");
					TextureNormal = GD.Load<Texture2D>("res://textures/ui/action_queue/action_bg1.png");
					break;
			}
		}

		public override void _Process(double delta)
		{
			base._Process(delta);

			// Items after the head skip the progress update entirely.
			if (index != 0)
				return;

			// update progress
			var now = Time.GetUnixTimeFromSystem();
			var remain = eggoAction.endTime - now;
			// The remaining fraction of the action, e.g. duration 60 with 15 seconds left gives
			// 0.25.
			var progress = remain / eggoAction.duration;

			if (progressMask.Material is ShaderMaterial mat)
			{
				mat.SetShaderParameter("angle", progress);
			}
		}

		public void SetProgress(float progress)
		{
			if (progressMask.Material is not ShaderMaterial mat)
				return;

			// The shader receives 1 - progress, so 0.25 becomes 0.75; without a ShaderMaterial on
			// the mask the call does nothing.
			mat.SetShaderParameter("angle", 1f - progress);
		}
	}
}
