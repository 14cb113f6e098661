/*
 * Shows a quest's translated description and its reward, then plays the reward collection as a
 * stream of dropped coin or item nodes. SetQuest stores the quest id and reward, builds the text
 * from a translation key with placeholders filled from the save name, guide progress, total and
 * cooldown text, and sets up the ShopItem as a display only. The translation and quest-progress
 * signals rebuild the text from the stored id, so SetQuest should run before they fire.
 * FinishQuestCollectReward hides the reward and spawns drop nodes at its center, 50 ms apart.
 */
using Godot;
using System;
using System.Threading.Tasks;
using SELVILOR.Core;

namespace SELVILOR.UI
{
    public partial class QuestBubble : Control
    {
        [Export] public RichTextLabel questTarget;
        [Export] public ShopItem questAward;
        [Export] public PackedScene dropCoinPrefab;

        /// <summary>
        /// SetQuest sets these and FinishQuestCollectReward reads them; they stay unset until
        /// SetQuest has run.
        /// </summary>
        private GameItem rewardItem;
        private int rewardCount;
        private string questId;

        public override void _Ready()
        {
            // Each subscription is removed in _ExitTree, so the singleton stops calling this node
            // once it leaves the tree.
            GlobalSignals.Instance.TranslationChanged += OnTranslationChanged;
            GlobalSignals.Instance.QuestProgressUpdated += OnQuestProgressUpdated;
        }

        public override void _ExitTree()
        {
            GlobalSignals.Instance.TranslationChanged -= OnTranslationChanged;
            GlobalSignals.Instance.QuestProgressUpdated -= OnQuestProgressUpdated;
        }

        private void OnQuestProgressUpdated()
        {
            SetupQuestDescription();
        }

        private void OnTranslationChanged()
        {
            SetupQuestDescription();
        }

        private void SetupQuestDescription()
        {
            // Each placeholder is replaced in turn on the translated string; a text without a
            // given placeholder passes through that Replace unchanged.
            string questDescriptionKey = $"Quest_description_{questId}";
            string questDescription = Tr(questDescriptionKey);
            questDescription = questDescription.Replace("{EggoName}", SaveSystem.Instance.CurSave.Name);
            questDescription = questDescription.Replace("{Progress}", GuideSystem.Instance.GetQuestProgress().ToString());
            questDescription = questDescription.Replace("{Total}", GuideSystem.Instance.GetQuestTotal().ToString());
            string questDescriptionTimeRemain = questDescription.Replace("{TimeRemain}", GuideSystem.Instance.GetGuideCDText());
            questTarget.Text = questDescriptionTimeRemain;
        }

        public void SetQuest(string questId, GameItem item, int count)
        {
            this.questId = questId; // 存储当前任务ID

            string questDescriptionKey = $"Quest_description_{questId}";
            string questDescription = Tr(questDescriptionKey);
            questDescription = questDescription.Replace("{EggoName}", SaveSystem.Instance.CurSave.Name);
            questDescription = questDescription.Replace("{Progress}", GuideSystem.Instance.GetQuestProgress().ToString());
            questDescription = questDescription.Replace("{Total}", GuideSystem.Instance.GetQuestTotal().ToString());
            string questDescriptionTimeRemain = questDescription.Replace("{TimeRemain}", GuideSystem.Instance.GetGuideCDText());
            SetRewardVisible(true);

            questTarget.Text = questDescriptionTimeRemain;
            // Hiding the price and disabling clicks makes the ShopItem a reward preview only.
            questAward.SetPriceShow(false);
            questAward.SetData(item);
            questAward.SetCount(count);
            questAward.SetClickable(false);

            this.rewardItem = item;
            this.rewardCount = count;
        }

        public void SetRewardVisible(bool visible)
        {
            this.questAward.Visible = visible;
        }

        public async void FinishQuestCollectReward(Action cb)
        {
            SetRewardVisible(false);
            // Coin rewards of 200 or more are split into denominations so a large amount does not
            // spawn one node per coin; smaller coin counts and all other items spawn one node per
            // unit, each after a 50 ms wait.
            if (this.rewardItem.id == GameItem.CoinId)
            {
                if (this.rewardCount >= 200)
                {
                    // This call is not awaited, so the callback below runs while these drops are
                    // still spawning.
                    GenerateMoneyAward(this.rewardCount);
                }
                else
                {
                    for (int i = 0; i < this.rewardCount; i++)
                    {
                        await Task.Delay(50);
                        GenerateDropCoin(1);
                    }
                }
            }
            else
            {
                if (this.rewardCount > 0)
                {
                    for (int i = 0; i < this.rewardCount; i++)
                    {
                        await Task.Delay(50);
                        GenerateDropItem(this.rewardItem);
                    }
                }
            }
            // On the per-unit paths this runs only after the last drop has spawned.
            cb?.Invoke();
        }

        private async void GenerateMoneyAward(int money)
        {
            // The first loop emits ten single coins for any amount of at least nine, then the rest
            // is split into 100s, 10s and 1s; for 250 that is ten 1-coin drops leaving 240, two
            // 100s leaving 40, then four 10s, sixteen drops totaling 250.
            int count = 0;
            while (money >= 0 && count < 10)
            {
                GenerateDropCoin(1);
                await Task.Delay(50);
                count++;
                money -= 1;
            }
            while (money >= 100)
            {
                GenerateDropCoin(100);
                await Task.Delay(50);
                money -= 100;
            }
            while (money >= 10)
            {
                GenerateDropCoin(10);
                await Task.Delay(50);
                money -= 10;
            }
            while (money >= 1)
            {
                GenerateDropCoin(1);
                await Task.Delay(50);
                money -= 1;
            }
        }

        private void GenerateDropCoin(int money)
        {
            // The coin item definition is looked up each time; the money argument is the amount
            // this one drop carries.
            GameData.Instance.TryGetGameItem(GameItem.CoinId, out GameItem item);
            DropCoin dropCoin = dropCoinPrefab.Instantiate<DropCoin>();
            // The drop is placed at the reward's visual center: its top-left global position plus
            // half its scaled size.
            dropCoin.GlobalPosition = questAward.GlobalPosition + questAward.Size * questAward.Scale * 0.5f;
            dropCoin.SetData(item, money);
            // The drop is added to the scene root rather than to this control, so it is not part
            // of the bubble's layout and freeing the bubble does not free it.
            GetTree().Root.AddChild(dropCoin);
        }

        private void GenerateDropItem(GameItem item)
        {
            DropCoin dropCoin = dropCoinPrefab.Instantiate<DropCoin>();
            dropCoin.GlobalPosition = questAward.GlobalPosition + questAward.Size * questAward.Scale * 0.5f;
            // Each item drop carries a single unit, so a count of three yields three separate
            // nodes.
            dropCoin.SetData(item, 1);
            GetTree().Root.AddChild(dropCoin);
        }
    }
}
