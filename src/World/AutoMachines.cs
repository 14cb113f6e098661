/*
 * Shows or hides the food, toy and cleaning automation machines by the automation id currently
 * held for each, and fills a progress bar through the food machine's cycle. Refresh runs on ready,
 * on save reload and after each automation purchase signal, and _Process then advances the food
 * timer every frame.
 */
using System.Runtime.CompilerServices;
using Godot;
using Godot.Bridge;
using SELVILOR.Core;
using SELVILOR.UI;

namespace SELVILOR.World
{
	public partial class AutoMachines : Node2D
	{
		[Export]
		private Node2D autoFoodMachine;
		[Export]
		private Node2D autoToyMachine;
		[Export]
		private Node2D autoCleanMachine;

		[Export]
		private TextureProgressBar foodBar;
		[Export]
		private TextureRect imgFood;
		[Export]
		private TextureRect imgToy;

		/// <summary>
		/// Food cycle state, set by RefreshAutoFood and advanced by _Process only while isAutoFood
		/// is true.
		/// </summary>
		private bool isAutoFood;
		private float foodDeltaTime;
		private int foodIntervalTime;

		public override void _Ready()
		{
			autoFoodMachine.Visible = false;
			autoToyMachine.Visible = false;
			autoCleanMachine.Visible = false;

			SaveSystem.Instance.Reload += OnReload;
			GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerBuyAutomation, Callable.From<int>(OnPlayerBuyAutomation));

			Refresh();
		}

		public override void _ExitTree()
		{
			SaveSystem.Instance.Reload -= OnReload;
			// Undoes both subscriptions made in _Ready.
			GlobalSignals.Instance.Disconnect(GlobalSignals.SignalName.PlayerBuyAutomation, Callable.From<int>(OnPlayerBuyAutomation));
			base._ExitTree();
		}

		public override void _Process(double delta)
		{
			if (isAutoFood)
			{
				foodDeltaTime += (float)delta;
				// The timer wraps to zero once it reaches the interval: with interval 5, a timer
				// of 5.02 resets to 0 and the bar drops from full to empty.
				if (foodDeltaTime >= foodIntervalTime)
				{
					foodDeltaTime = 0;
				}
				// Percentage of the interval elapsed, e.g. 2.5 of 5 gives 50.
				foodBar.Value = foodDeltaTime / foodIntervalTime * 100;
			}
		}

		private void Refresh()
		{
			RefreshAutoFood();
			RefreshAutoToy();
			RefreshAutoClean();
		}

		private void OnReload(SaveSystem.ProfileJsonFile curProfile, SaveSystem.SaveJsonFile curSave)
		{
			Refresh();
		}

		private void RefreshAutoFood()
		{
			var autoId = AutoSystem.Instance.GetCurAutomationId("food");
			// An id of zero or less, or one without a config, means no machine, so it is hidden
			// and the timer stops.
			if (autoId > 0 && GameData.Instance.TryGetAutomationConfig(autoId, out var config))
			{
				autoFoodMachine.Visible = true;

				isAutoFood = true;
				// Resumes from the time AutoSystem reports instead of restarting the cycle at
				// zero.
				foodDeltaTime = AutoSystem.Instance.GetAutoFoodDeltaTime();
				foodIntervalTime = config.intervalTime;

				if (GameData.Instance.TryGetGameItem(config.foodId, out var item))
				{
					imgFood.Texture = GD.Load<Texture2D>($"res://textures/items/{item.icon}.png");
				}
			}
			else
			{
				isAutoFood = false;
				autoFoodMachine.Visible = false;
			}
		}

		private void RefreshAutoToy()
		{
			var autoId = AutoSystem.Instance.GetCurAutomationId("toy");
			if (autoId > 0 && GameData.Instance.TryGetAutomationConfig(autoId, out var config))
			{
				autoToyMachine.Visible = true;
			}
			else
			{
				autoToyMachine.Visible = false;
			}
		}

		private void RefreshAutoClean()
		{
			// The cleaning machine is looked up under the key "poo".
			var autoId = AutoSystem.Instance.GetCurAutomationId("poo");
			if (autoId > 0 && GameData.Instance.TryGetAutomationConfig(autoId, out var config))
			{
				autoCleanMachine.Visible = true;
			}
			else
			{
				autoCleanMachine.Visible = false;
			}
		}

		private void OnAutoFoodMachineClick()
		{
			HUD.Instance.Open("shop_window", null);
		}

		private void OnAutoToyMachineClick()
		{
			HUD.Instance.Open("toy_window", null);
		}

		/// <summary>
		/// The bought item id is ignored; any purchase refreshes all three machines.
		/// </summary>
		private void OnPlayerBuyAutomation(int itemId)
		{
			Refresh();
		}
	}
}
