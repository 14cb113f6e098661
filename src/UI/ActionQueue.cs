/*
 * Rebuilds a row of clickable items each time the player's action queue changes, and cancels an
 * action when its item is clicked. _Ready subscribes to the global update signal and _ExitTree
 * unsubscribes, so the handler runs only while the node is in the tree.
 */
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI
{
	public partial class ActionQueue : Control
	{
		[Export] public PackedScene actionPrefab;
		[Export] public Control actionLayout;

		public override void _Ready()
		{
			base._Ready();
			GlobalSignals.Instance.PlayerActionQueueUpdated += OnPlayerActionQueueUpdated;
		}

		public override void _ExitTree()
		{
			base._ExitTree();
			GlobalSignals.Instance.PlayerActionQueueUpdated -= OnPlayerActionQueueUpdated;
		}

		void OnPlayerActionQueueUpdated()
		{
			// The layout is cleared and fully rebuilt, so each item's index equals its position in
			// the current queue.
			actionLayout.RemoveAllChildren();

			int index = 0;
			foreach (var action in SELVILOR.Core.Player.Instance.IterateActionQueue())
			{
				var item = actionPrefab.Instantiate<ActionQueueItem>();
				item.SetData(index, action);
				item.Connect(ActionQueueItem.SignalName.ItemClicked, Callable.From((ActionQueueItem item) => OnActionItemClicked(item)));
				actionLayout.AddChild(item);
				index++;
			}
		}

		void OnActionItemClicked(ActionQueueItem item)
		{
			SoundSystem.Instance.PlaySound("ui/UI_Drone_Press.wav");
			// Cancels by the position stored on the item when the row was last built.
			Player.Instance.CancelAction(item.index);
		}
	}
}
