/*
 * Runs the game's automation machines: at startup it groups every automation config id by its
 * type, and it keeps one repeating timer each for food and toilet cleaning. On ready, on every
 * save reload and after each automation purchase, it reads which level of each type the current
 * profile owns and turns each timer on with that level's interval or turns it off. _Process
 * advances the timers, and each trigger feeds the player or asks the toilet to clean. Toys have no
 * timer and are only given once, right after a toy machine is bought.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Godot;
using SELVILOR.Misc;

namespace SELVILOR.Core
{
    public partial class AutoSystem : Node
    {
        /// <summary>
        /// Maps an automation type ("food", "toy", "poo") to its config ids in config order; the
        /// lookups below treat that order as upgrade order, with the last entry as the top level.
        /// </summary>
        private Dictionary<string, List<int>> dictAutoItemIdByType = new ();//AutomationConfig
        public static AutoSystem Instance { get; private set; }

        /// <summary>
        /// A repeating timer that calls its registered action each time IntervalTime seconds have
        /// gone by while IsAuto is true.
        /// </summary>
        public class AutoActor
        {
            public void Process(float deltaTime)
            {
                if (IsAuto)
                {
                    _deltaTime += deltaTime;
                    // Any overshoot is dropped rather than carried over: with a 5 s interval and
                    // 0.1 s frames, the count reaches 5.0 on the 50th frame, the action runs and
                    // the count goes back to 0. An interval of 0 fires on every frame.
                    if (_deltaTime >= IntervalTime)
                    {
                        _act?.Invoke();
                        _deltaTime = 0;
                    }
                }
            }

            public float GetDeltaTime()
            {
                return _deltaTime;
            }

            public void ResetTime()
            {
                _deltaTime = 0;
            }

            public void RegisterAction(Action act)
            {
                _act = act;
            }

            public bool IsAuto = false;
            private float _deltaTime = 0f;
            public float IntervalTime = 0f;
            private Action _act = null;
        }

        private AutoActor foodAutoActor;
        private AutoActor cleanPooAutoActor;

        public override void _Ready()
        {
            var watch = new System.Diagnostics.Stopwatch();
            watch.Start();

            // Instance is set before anything else so other nodes can reach this one as soon as it
            // is ready.
            Instance = this;
            SaveSystem.Instance.Reload += OnReload;

            GlobalSignals.Instance.Connect(GlobalSignals.SignalName.PlayerBuyAutomation, Callable.From<int>(OnPlayerBuyAutomation));

            // Init must come before Refresh, since Refresh needs the id lists and the two timers
            // it creates.
            Init();
            // The save was loaded before this node was ready, so its first Reload went unheard.
            Refresh();

            watch.Stop();
            SELVILOR.Misc.Log.Debug($"[AutoSystem] ready time: {watch.ElapsedMilliseconds} ms");
        }

        public override void _ExitTree()
        {
            // Unsubscribes so a later Reload is no longer delivered to this node once it has left
            // the tree.
            SaveSystem.Instance.Reload -= OnReload;
            base._ExitTree();
        }

        public override void _Process(double delta)
        {
            float fdelta = (float)delta;

            foodAutoActor.Process(fdelta);
            cleanPooAutoActor.Process(fdelta);
        }

        private void Init()
        {
            foodAutoActor = new AutoActor();
            foodAutoActor.RegisterAction(DoAutoFood);

            cleanPooAutoActor = new AutoActor();
            cleanPooAutoActor.RegisterAction(DoAutoCleanPoo);

            // The predicate accepts every config, so all automation configs are grouped.
            var autoItems = GameData.Instance.FilterAutomationConfigs(item => true);
            var list = autoItems.ToList();
            for (int i = 0; i < list.Count; i++)
            {
                var autoItem = list[i];
                if (dictAutoItemIdByType.TryGetValue(autoItem.autoType, out var idList))
                {
                    idList.Add(autoItem.id);
                }
                else
                {
                    idList = new List<int>() { autoItem.id };
                    dictAutoItemIdByType.Add(autoItem.autoType, idList);
                }
            }
        }

        private void Refresh()
        {
            RefreshAutoFood();
            RefreshCleanPoo();
        }

        private void OnReload(SaveSystem.ProfileJsonFile curProfile, SaveSystem.SaveJsonFile curSave)
        {
            Refresh();
        }

        //列出所有的自动化机器
        public List<GameItem> GetAutoItemShowList()
        {
            var list = new List<GameItem>();

            var autoId = GetCurShowAutomationId("food");
            if(GameData.Instance.TryGetGameItem(autoId, out var item1))
            {
                list.Add(item1);
            }

            var autoId2 = GetCurShowAutomationId("toy");
            if (GameData.Instance.TryGetGameItem(autoId2, out var item2))
            {
                list.Add(item2);
            }

            var autoId3 = GetCurShowAutomationId("poo");
            if (GameData.Instance.TryGetGameItem(autoId3, out var item3))
            {
                list.Add(item3);
            }

            return list;
        }

        //获取商店中当前显示的自动化ID
        private int GetCurShowAutomationId(string type)
        {
            var unlocks = SaveSystem.Instance.CurProfile.Unlocked;

            int firstId = 0;

            if (dictAutoItemIdByType.TryGetValue(type, out var idList))
            {
                bool isHaveUnlock = false;

                for (int i = idList.Count - 1; i >= 0; i--)
                {
                    var id = idList[i];
                    if (GameData.Instance.TryGetAutomationConfig(id, out var item))
                    {
                        if (item.unlockId == 0)
                        {
                            // The walk runs backward, so the last value kept here is the
                            // lowest-index id with no prerequisite.
                            firstId = id;
                        }

                        if (unlocks.ContainsKey(id))
                        {
                            isHaveUnlock = true;
                            continue;
                        }

                        if (item.unlockId == 0 || unlocks.ContainsKey(item.unlockId))
                        {
                            return id;
                        }
                    }
                }

                if (isHaveUnlock)
                {
                    return idList[^1];
                }
            }

            return firstId;
        }

        //获取当前生效的自动化ID
        public int GetCurAutomationId(string type)
        {
            var unlocks = SaveSystem.Instance.CurProfile.Unlocked;

            if (dictAutoItemIdByType.TryGetValue(type, out var idList))
            {
                bool isHaveUnlock = false;
                for (int i = idList.Count - 1; i >= 0; i--)
                {
                    var id = idList[i];
                    if (GameData.Instance.TryGetAutomationConfig(id, out var item))
                    {
                        if (unlocks.ContainsKey(id))
                        {
                            isHaveUnlock = true;
                            continue;
                        }

                        if (unlocks.ContainsKey(item.unlockId))
                        {
                            return item.unlockId;
                        }
                    }
                }

                if (isHaveUnlock)
                {
                    return idList[^1];
                }

            }

            return 0;
        }

        //检查当前自动化机器是否已解锁
        public bool CheckCurAutomationIdUnlock(GameItem item)
        {
            if (item.category == "auto")
            {
                return SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(item.id);
            }

            return false;
        }

        //检查当前自动化机器是否可购买
        public bool CheckAutoMachineCanBuy(int id)
        {
            // A missing config gives false; otherwise only a machine with no prerequisite
            // (unlockId of 0 or less) counts as buyable.
            if (GameData.Instance.TryGetAutomationConfig(id, out var item))
            {
                return item.unlockId <= 0;
            }
            return false;
        }

        private void OnPlayerBuyAutomation(int itemId)
        {
            // Refresh runs first so each timer picks up the owned level's interval and restarts
            // from zero. The switch then triggers the bought type's action at once, which is the
            // only place toys are given.
            Refresh();

            if (GameData.Instance.TryGetAutomationConfig(itemId, out var aItem))
            {
                switch (aItem.autoType)
                {
                    case "food":
                        DoAutoFood();
                        break;
                    case "toy":
                        DoAutoToy();
                        break;
                    case "poo":
                        DoAutoCleanPoo();
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true only when every level of the item's type is owned. An unknown item or type
        /// gives false.
        /// </summary>
        public bool CheckIsMaxLevel(int itemId)
        {
            if (GameData.Instance.TryGetAutomationConfig(itemId, out var item))
            {
                if (dictAutoItemIdByType.TryGetValue(item.autoType, out var idList))
                {
                    var unlocks = SaveSystem.Instance.CurProfile.Unlocked;
                    for (int i = idList.Count - 1; i >= 0; i--)
                    {
                        var id = idList[i];
                        if (!unlocks.ContainsKey(id))
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            return false;
        }

        private void RefreshAutoFood()
        {
            var id = GetCurAutomationId("food");
            // When no level is owned, only IsAuto is cleared, and the old interval and elapsed
            // time stay as they were.
            if (id > 0 && GameData.Instance.TryGetAutomationConfig(id, out var item))
            {
                foodAutoActor.IsAuto = true;
                foodAutoActor.IntervalTime = item.intervalTime;
                foodAutoActor.ResetTime();
            }
            else
            {
                foodAutoActor.IsAuto = false;
            }
        }

        private void DoAutoFood()
        {
            // Feeding is skipped in the wild or during the egg phase, and the timer still restarts
            // as usual.
            if(Player.Instance.IsInWild || Player.Instance.CurPhase == Player.PlayerPhase.Egg)
            {
                return;
            }

            SoundSystem.Instance.PlaySound("Auto/Act_AutoFood.wav");

            GD.Print("DoAutoFood");

            // The owned level is looked up again on each trigger, so the feed always matches the
            // current level. The food item is queued foodNum times, and a count of 0 or less
            // queues nothing.
            var id = GetCurAutomationId("food");
            if (id > 0 && GameData.Instance.TryGetAutomationConfig(id, out var item))
            {
                var foodId = item.foodId;
                if(GameData.Instance.TryGetGameItem(foodId, out var food))
                {
                    var foodNum = item.foodNum;
                    for(int i = 0; i < foodNum; i++)
                    {
                        Player.Instance.PushFoodQueue(food);
                    }
                }
            }
        }

        /// <summary>
        /// Seconds counted toward the next automatic feed; it goes back to 0 after each feed and on
        /// each refresh.
        /// </summary>
        public float GetAutoFoodDeltaTime()
        {
            return foodAutoActor.GetDeltaTime();
        }

        public void DoAutoToy()
        {
            // Toys are handed out only in the Youth phase, so a purchase in any other phase gives
            // none until the next purchase.
            if (Player.Instance.CurPhase != Player.PlayerPhase.Youth)
            {
                return;
            }

            GD.Print("DoAutoToy");

            SoundSystem.Instance.PlaySound("Auto/Act_AutoPlay.wav");

            var id = GetCurAutomationId("toy");
            if (id > 0 && GameData.Instance.TryGetAutomationConfig(id, out var item))
            {
                var listToyIds = item.listToyIds;
                // Each listed toy is queued once, and ids with no game item are skipped.
                for(int i = 0; i < listToyIds.Length; i++)
                {
                    var toyId = listToyIds[i];
                    if (GameData.Instance.TryGetGameItem(toyId, out var toyItem))
                    {
                        Player.Instance.PushToyQueue(toyItem);
                    }
                }

            }
        }

        //清理厕所的方法：通过轮询，在AutoSystem做清理厕所
        private void RefreshCleanPoo()
        {
            var id = GetCurAutomationId("poo");
            if (id > 0 && GameData.Instance.TryGetAutomationConfig(id, out var item))
            {
                cleanPooAutoActor.IsAuto = true;
                cleanPooAutoActor.IntervalTime = item.intervalTime;
                cleanPooAutoActor.ResetTime();
            }
            else
            {
                cleanPooAutoActor.IsAuto = false;
            }
        }

        //向toilet发送清理指令
        private void DoAutoCleanPoo()
        {
            // Cleaning is skipped while the player is in the wild.
            if (Player.Instance.IsInWild)
            {
                return;
            }

            GD.Print("DoAutoCleanPoo");

            SoundSystem.Instance.PlaySound("Auto/Act_AutoFlush.wav");

            // The signal carries no arguments; the toilet reacts to it and does the actual
            // cleaning.
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.DoAutoCleanToilet);
        }
    }

}
