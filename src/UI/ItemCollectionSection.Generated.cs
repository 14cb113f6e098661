/*
 * Builds one category page of the item collection screen. _Ready sets the title and icon from
 * collectionCategory. Init, or InitItems called directly, fills itemContainer with one
 * CollectionItem per item from that category's query, then shows the unlocked share in the label
 * and progress bar. The category queries read GameData and the current save profile and list
 * unlocked items first. Hover signals from each item view are re-emitted through this section's
 * own signals, so a parent can react to any item.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI
{
	public partial class ItemCollectionSection : Control
	{
		[Signal]
		public delegate void ItemHoverEnteredEventHandler(CollectionItem item);

		[Signal]
		public delegate void ItemHoverExitedEventHandler(CollectionItem item);

		[Export]
		public string collectionCategory;
		[Export]
		public Label collectionLabel;
		[Export]
		public TextureRect collectionIcon;
		[Export]
		public TextureProgressBar collectionProgress;
		[Export]
		public Label progressLabel;
		[Export]
		public Control itemContainer;
		[Export]
		public PackedScene itemPrefab;

		public override void _Ready()
		{
			base._Ready();
			// The title is the translation of a key built from the category; an unmatched category
			// leaves the icon's texture as it already is.
			collectionLabel.Text = Tr("Collection_" + collectionCategory);

			if (collectionCategory == "furniture")
			{
				collectionIcon.Texture = ResourceLoader.Load<Texture2D>("res://textures/ui/family/icon_furniture.png");
			}
			else if (collectionCategory == "cloth")
			{
				collectionIcon.Texture = ResourceLoader.Load<Texture2D>("res://textures/ui/family/icon_cloth.png");
			}
			else if (collectionCategory == "trash")
			{
				collectionIcon.Texture = ResourceLoader.Load<Texture2D>("res://textures/ui/family/icon_trash.png");
			}
			else if (collectionCategory == "note_strange")
			{
				collectionIcon.Texture = ResourceLoader.Load<Texture2D>("res://textures/ui/family/icon_note_strange.png");
			}
			else if (collectionCategory == "note_mysterious")
			{
				collectionIcon.Texture = ResourceLoader.Load<Texture2D>("res://textures/ui/family/icon_note_mysterious.png");
			}
		}

		public void Init()
		{
			InitItems();
		}

		private bool IsNotDlcOrUnlocked(GameItem item)
		{
			// Items with this unlock description are kept only if their id is in Unlocked;
			// presence of the id is enough here, while the sorting and counting below also need
			// the stored value to be true.
			return item.unlockDescription != "支持者包"
				|| SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id);
		}

		public IEnumerable<GameItem> GetTrashItems()
		{
			return GameData.Instance
				.FilterGameItems(item => item.subCategory == "trash" && IsNotDlcOrUnlocked(item))
				.OrderByDescending(item => SaveSystem.Instance.CurProfile.Unlocked.TryGetValue(item.id, out var unlocked) && unlocked)
				.ThenByDescending(item => item.rare);
		}

		public IEnumerable<GameItem> GetClothItems()
		{
			return GameData.Instance
				.FilterGameItems(item => item.enable && item.IsCloth() && IsNotDlcOrUnlocked(item))
				.OrderByDescending(item => SaveSystem.Instance.CurProfile.Unlocked.TryGetValue(item.id, out var unlocked) && unlocked)
				.ThenByDescending(item => item.rare);
		}

		public IEnumerable<GameItem> GetFurnitureItems()
		{
			return GameData.Instance
				.FilterGameItems(item => item.enable && item.IsFurniture() && IsNotDlcOrUnlocked(item))
				.OrderByDescending(item => SaveSystem.Instance.CurProfile.Unlocked.TryGetValue(item.id, out var unlocked) && unlocked)
				.ThenByDescending(item => item.rare);
		}

		public IEnumerable<GameItem> GetNoteItemsMysterious()
		{
			// Notes skip the unlock-description filter and are not ordered by rare.
			return GameData.Instance
				.FilterGameItems(item => item.enable && item.category == "note" && item.subCategory == "mysterious")
				.OrderByDescending(item => SaveSystem.Instance.CurProfile.Unlocked.TryGetValue(item.id, out var unlocked) && unlocked);
		}

		public IEnumerable<GameItem> GetNoteItemsStrange()
		{
			return GameData.Instance
				.FilterGameItems(item => item.enable && item.category == "note" && item.subCategory == "strange")
				.OrderByDescending(item => SaveSystem.Instance.CurProfile.Unlocked.TryGetValue(item.id, out var unlocked) && unlocked);
		}

		public async void InitItems()
		{
			GD.Print("ItemCollectionSection.Init collectionCategory: " + collectionCategory);
			// Clears the previous views so that calling InitItems again rebuilds the list instead
			// of appending to it.
			NodeExt.RemoveAllChildren(itemContainer);

			// Any category outside these five throws, since the switch has no default arm.
			IEnumerable<GameItem> items = collectionCategory switch
			{
				"furniture" => GetFurnitureItems(),
				"cloth" => GetClothItems(),
				"trash" => GetTrashItems(),
				"note_mysterious" => GetNoteItemsMysterious(),
				"note_strange" => GetNoteItemsStrange(),
			};

			int totalCount = 0;
			int unlockCount = 0;
			// The query is lazy, so filtering and sorting run here, against the profile as it is
			// now.
			foreach (var item in items)
			{
				// Yields a frame before items 0, 8, 16 and so on, which spreads instantiation over
				// several frames; since the method is async void, control returns to the caller at
				// the first await, and the caller cannot await completion.
				if (totalCount % 8 == 0)
				{
					await AsyncUtils.AwaitOneFrame(this);
				}

				var view = itemPrefab.Instantiate<CollectionItem>();
				view.SetData(item);
				view.SetRedPointBasePath("root/collection/item");
				if (SaveSystem.Instance.CurProfile.Unlocked.TryGetValue(item.id, out var unlocked) && unlocked)
				{
					unlockCount++;
					view.SetLocked(false);
				}
				else
				{
					view.SetLocked(true);
				}
				view.ShowQuestion(false);
				view.Connect(CollectionItem.SignalName.HoverEntered, Callable.From<CollectionItem>(OnItemHoverEntered));
				view.Connect(CollectionItem.SignalName.HoverExited, Callable.From<CollectionItem>(OnItemHoverExited));
				itemContainer.AddChild(view);
				totalCount++;
			}

			// Example: 2 unlocked of 8 gives 0.25, shown as 25%, and sets the bar to a quarter of
			// MaxValue; an empty list shows 0% instead of dividing by zero.
			float unlockPercentage = totalCount > 0 ? (float)unlockCount / totalCount : 0f;
			GD.Print($"ItemCollectionSection.Init unlockPercentage:{unlockPercentage} unlockCount:{unlockCount} totalCount:{totalCount}");
			progressLabel.Text = $"{unlockPercentage * 100f:N0}%";
			collectionProgress.Value = unlockPercentage * collectionProgress.MaxValue;
		}

		private void OnItemHoverEntered(CollectionItem view)
		{
			EmitSignalItemHoverEntered(view);
		}

		private void OnItemHoverExited(CollectionItem view)
		{
			EmitSignalItemHoverExited(view);
		}
	}
}
