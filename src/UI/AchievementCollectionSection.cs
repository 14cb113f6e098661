/*
 * Shows one achievement category as a panel with a title, an icon, a grid of achievement items and
 * an unlock percentage. On ready it sets the translated title and picks the icon by category. Init
 * rebuilds the grid: it looks up the configured achievements for the category, adds one item per
 * achievement marked locked or unlocked, and relays each item's hover signals through the
 * section's own signals. Items are added one per frame, and the percentage label and progress bar
 * are set only after the last item.
 */
using Godot;
using System;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.UI;
public partial class AchievementCollectionSection : Control
{

    [Export]
    public EAchievementType collectionCategory;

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

        // The translation key is built from the enum name, e.g. Yangcheng gives
        // "Collection_Yangcheng".
        collectionLabel.Text = Tr("Collection_" + collectionCategory.ToString());

        // A category with no case here leaves the icon's texture as it was.
        switch (collectionCategory)
        {
            case EAchievementType.Yangcheng:
                collectionIcon.Texture = ResourceLoader.Load<Texture2D>("res://textures/ui/family/icon_yangcheng.png", cacheMode: ResourceLoader.CacheMode.Reuse);
                break;
            case EAchievementType.Waichu:
                collectionIcon.Texture = ResourceLoader.Load<Texture2D>("res://textures/ui/family/icon_waichu.png", cacheMode: ResourceLoader.CacheMode.Reuse);
                break;
            case EAchievementType.Shouji:
                collectionIcon.Texture = ResourceLoader.Load<Texture2D>("res://textures/ui/family/icon_shouji.png", cacheMode: ResourceLoader.CacheMode.Reuse);
                break;
            case EAchievementType.Jiehun:
                collectionIcon.Texture = ResourceLoader.Load<Texture2D>("res://textures/ui/family/icon_jiehun.png", cacheMode: ResourceLoader.CacheMode.Reuse);
                break;
        }
    }
    public void Init()
    {
        InitAchievements();
    }
    [Signal]
    public delegate void ItemHoverEnteredEventHandler(CollectionAchievement item);

    [Signal]
    public delegate void ItemHoverExitedEventHandler(CollectionAchievement item);

    public async void InitAchievements()
    {
        GD.Print($"AchievementsCollectionSection.Init collectionCategory: {collectionCategory}");
        itemContainer.RemoveAllChildren();
        var listIds = AchievementSystem.Instance.GetAchievementIdListByType(collectionCategory);
        int totalCount = 0;
        int unlockCount = 0;
        for (int i = 0; i < listIds.Count; i++)
        {
            var curId = listIds[i];
            // Ids with no config entry are skipped and not counted in totalCount, so they don't
            // lower the percentage.
            if (GameData.Instance.TryGetAchievementConfig(curId, out var data))
            {

                var view = itemPrefab.Instantiate<CollectionAchievement>();
                view.SetData(data);
                view.SetRedPointBasePath("root/collection/achievement");
                var isFinish = AchievementSystem.Instance.CheckAchievementIsFinish(data.id);
                view.SetLocked(!isFinish);
                if (isFinish)
                {
                    unlockCount++;
                }
                view.Connect(CollectionAchievement.SignalName.HoverEntered, Callable.From<CollectionAchievement>(OnItemHoverEntered));
                view.Connect(CollectionAchievement.SignalName.HoverExited, Callable.From<CollectionAchievement>(OnItemHoverExited));
                itemContainer.AddChild(view);
                totalCount++;

                // Waiting one frame after each added item spreads the instantiation cost over
                // several frames, so callers of this async void method see the grid fill
                // gradually.
                await AsyncUtils.AwaitOneFrame(this);
            }
        }

        // The zero check avoids dividing by zero when no item was added; e.g. 3 unlocked of 4
        // gives 0.75.
        var unlockPercentage = totalCount > 0 ? (float)unlockCount / (float)totalCount : 0f;


        GD.Print($"AchievementCollectionSection.Init unlockPercentage:{unlockPercentage} unlockCount:{unlockCount} totalCount:{totalCount}");
        // N0 rounds to a whole number: 0.75 gives "75%", and 2 of 3 gives "67%".
        progressLabel.Text = $"{unlockPercentage * 100:N0}%";
        // Scaling by MaxValue fits any bar range; e.g. 0.75 with MaxValue 200 sets 150.
        collectionProgress.Value = unlockPercentage * collectionProgress.MaxValue;
    }

    /// <summary>
    /// Re-emitting the item's hover as a section signal lets a parent connect once per section
    /// instead of once per item.
    /// </summary>
    private void OnItemHoverEntered(CollectionAchievement view)
    {
        EmitSignalItemHoverEntered(view);
    }

    private void OnItemHoverExited(CollectionAchievement view)
    {
        EmitSignalItemHoverExited(view);
    }
}
