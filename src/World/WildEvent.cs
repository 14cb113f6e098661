/*
 * Runs one encounter with a wild NPC or object on the map, from its appearance to its removal.
 * InitPlayer and InitEventConfig must both run first: the second loads the NPC scene named by the
 * event's pic, and the first hooks Start to the player's in-event signal. Start picks a reward
 * tier from how many times this event was met before, then launches StartInteraction.
 * StartInteraction is an async chain of engine timers that plays dust, sounds and bubbles, grants
 * an item or gene, counts the encounter in the save, ends the player's event state and frees the
 * node. A time machine event leaves that chain early and reports its map index through
 * TimeMachineTripStarted instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Effect;
using SELVILOR.UI;

namespace SELVILOR.World {
    public partial class WildEvent : Node2D {
        [Export] PackedScene _bubbleScene;
        [Export] PackedScene _itemScene;
        [Export] PackedScene _attributeDialogueScene;
        [Export] DustCloud _dustCloud;
        [Export] Sprite2D _exclamationMark;

        /// <summary>
        /// Created on the first PlayBubbleAnim call and reused on later calls.
        /// </summary>
        Bubble _bubbleAnimCtrl;
        AttributeCheckDialogue _attributeCheckDialogueCtrl;

        Event _eventConfig;
        /// <summary>
        /// Reward tier for "人物" events; Start leaves it null for any other type.
        /// </summary>
        EventTierData _eventData;
        Map _mapConfig;

        Sprite2D _curSprite;
        WildNpc _curNpc;

        /// <summary>
        /// Read from the NPC in InitEventConfig; PlayBubbleAnim places the NPC's bubble at this
        /// marker.
        /// </summary>
        Marker2D _curBubblePivot;

        Player _player;

        /// <summary>
        /// Raised with the value from the NPC's time machine teleport, after this node has been
        /// queued for freeing.
        /// </summary>
        public Action<int> TimeMachineTripStarted;
        
        /// <summary>
        /// Set by Start; the reward and encounter-count blocks in StartInteraction run only while
        /// it is true.
        /// </summary>
        bool _isRewarded;

        public override void _Ready() {
            // Hidden until Start runs, so an event that is configured but not yet started shows
            // nothing.
            Visible = false;
        }

        public void InitPlayer(Player player) {
            _player = player;
            // Start runs each time the player enters the event state. Both exits of the
            // interaction unsubscribe it before the node is freed.
            player.InEventStateStarted += Start;
        }

        public void InitEventConfig(Event eventConfig, Map mapConfig) {
            _eventConfig = eventConfig;
            _mapConfig = mapConfig;
            // The scene path is built from pic. If the instance's root is not a WildNpc, the error
            // is logged and _curNpc stays unset.
            if (ResourceLoader.Load<PackedScene>("res://scenes/npc/wild_npc_" + eventConfig.pic + ".tscn").Instantiate() is not WildNpc npc) {
                GD.PushError("cannot load npc scene named wild_npc_" + eventConfig.pic + ".tscn");
                return;
            }
            _curNpc = npc;

            AddChild(_curNpc);
            // Index 0 makes the NPC draw first, so it sits beneath the dust cloud, the exclamation
            // mark and the other children.
            MoveChild(_curNpc, 0);
            _curNpc.Visible = false;
            _curNpc.Position = Vector2.Zero;
            _curNpc.Init(eventConfig);
            _curBubblePivot = _curNpc.GetBubblePivot();
        }

        void Start() {
            // The previous encounter count indexes the tier list, clamped to its last entry. With
            // three tiers, count 0 gives the first tier and count 5 gives the third.
            int count = SaveSystem.Instance.CurProfile.WildEventEncounterNums.GetValueOrDefault(_eventConfig.id, 0);
            _eventData = _eventConfig.type == "人物" ?
                (count < _eventConfig.rewardTierDataList.Count ? _eventConfig.rewardTierDataList[count] : _eventConfig.rewardTierDataList[^1]) :
                null;
            _isRewarded = true;
            _curNpc.Visible = true;
            Visible = true;
            GlobalSignals.Instance.EmitSignal(GlobalSignals.SignalName.FindNPCInWild);
            StartInteraction();
        }

        async void StartInteraction() {
            // The second CreateTimer argument keeps every wait in this chain running while the
            // scene tree is paused. The last argument leaves the wait scaled by the engine's time
            // scale.
            await ToSignal(GetTree().CreateTimer(0.2f, true, false, false), Timer.SignalName.Timeout);
            _dustCloud.Play();
            // Not awaited, so the mark's 0.9 s display overlaps the waits that follow.
            PlayExclamationMark();

            await ToSignal(GetTree().CreateTimer(0.4f, true, false, false), Timer.SignalName.Timeout);
            _curNpc.SetNpcState(WildNpc.NpcStateEnum.Idle);
            PlayEventEnterSound(_eventConfig);

            await ToSignal(GetTree().CreateTimer(0.5f, true, false, false), Timer.SignalName.Timeout);
            if (_eventConfig.type == "人物") {
                // Adults wave first, which adds 2 s before the egg's bubble.
                if (_player.CurPhase == Player.PlayerPhase.Adult) {
                    _player.PlayHelloAnim();
                    await ToSignal(GetTree().CreateTimer(2f, true, false, false), Timer.SignalName.Timeout);
                }
                await ToSignal(GetTree().CreateTimer(0.3f, true, false, false), Timer.SignalName.Timeout);
                _player.PlayBubbleAnim(_eventConfig.eggoEmojiIcon);
                await ToSignal(GetTree().CreateTimer(1.2f, true, false, false), Timer.SignalName.Timeout);
                PlayBubbleAnim();
                PlayEventSound(_eventConfig);
            } else {
                await ToSignal(GetTree().CreateTimer(0.3f, true, false, false), Timer.SignalName.Timeout);
                _player.PlayBubbleAnim(_eventConfig.eggoEmojiIcon);
            }

            await ToSignal(GetTree().CreateTimer(1.2f, true, false, false), Timer.SignalName.Timeout);
            // Checked by pic rather than type. This path skips the reward and the encounter count
            // and leaves cleanup to OnTimeMachineTeleported.
            if (_eventConfig.pic == "time_machine") {
                // Passes the map config id minus one; for example, id 3 passes 2.
                _curNpc.TimeMachineTeleport(OnTimeMachineTeleported, _mapConfig.id - 1);
                // Removing a handler that is no longer attached does nothing, so the second
                // removal in the callback is harmless.
                _player.InEventStateStarted -= Start;
                return;
            }

            if (_isRewarded) {
                if (_eventConfig.type == "人物") {
                    // The award pose plays 0.7 s before the item from this encounter's tier
                    // appears.
                    _curNpc.SetNpcState(WildNpc.NpcStateEnum.Award);
                    await ToSignal(GetTree().CreateTimer(0.7f, true, false, false), Timer.SignalName.Timeout);
                    RewardItem(_eventData.ItemId, _eventData.ItemCount);
                } else {
                    // Object events draw a random reward from the event's id list while the player
                    // plays the search animation.
                    _player.PlaySearchAnim();
                    await ToSignal(GetTree().CreateTimer(1.73f, true, false, false), Timer.SignalName.Timeout);
                    // First pass collects distinct categories, skipping ids missing from GameData
                    // and note or decoration items the profile has already unlocked.
                    List<string> rewardTypeList = [];
                    foreach (var rewardId in _eventConfig.ObjectRewardTierItemIdList) {
                        if (!GameData.Instance.TryGetGameItem(rewardId, out GameItem rewardItem)) continue;
                        if ((rewardItem.category == "note" || rewardItem.category == "decoration") && SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(rewardId)) continue;
                        if (!rewardTypeList.Contains(rewardItem.category)) rewardTypeList.Add(rewardItem.category);
                    }
                    // Picks a category first, then an item within it, so each category has equal
                    // odds however many items it holds. If every id is skipped the list is empty
                    // and no item is given.
                    int rewardTypeRandId = Random.Shared.Next(rewardTypeList.Count);
                    // Second pass applies the same skip rules, so only ids in the drawn category
                    // remain.
                    List<int> rewardList = [];
                    foreach (var rewardId in _eventConfig.ObjectRewardTierItemIdList) {
                        if (!GameData.Instance.TryGetGameItem(rewardId, out GameItem rewardItem)) continue;
                        if ((rewardItem.category == "note" || rewardItem.category == "decoration") && SaveSystem.Instance.CurProfile.Unlocked.ContainsKey(rewardId)) continue;
                        if (rewardItem.category == rewardTypeList[rewardTypeRandId]) rewardList.Add(rewardId);
                    }
                    // If the drawn category kept three ids, each has a one-in-three chance. The
                    // count comes from the event, not from a tier.
                    if (rewardList.Count > 0) RewardItem(rewardList[Random.Shared.Next(rewardList.Count)], _eventConfig.ObjectRewardTierItemCount);
                }
            }

            if (_isRewarded) {
                RedPointSystem.Instance.AddRedPointNumber($"root/collection/npc/wild/{_eventConfig.id}", 1);
                // TryAdd stores 1 on the first encounter; after that it fails and the stored count
                // goes up, so 1 becomes 2.
                if (!SaveSystem.Instance.CurProfile.WildEventEncounterNums.TryAdd(_eventConfig.id, 1))
                    SaveSystem.Instance.CurProfile.WildEventEncounterNums[_eventConfig.id] += 1;
                // Saving here keeps the new count and red point even if the rest of the exit is
                // cut short.
                SaveSystem.Instance.SaveCurSave();
            }

            PlayEventExitSound(_eventConfig);
            await ToSignal(GetTree().CreateTimer(1f, true, false, false), Timer.SignalName.Timeout);
            _dustCloud.Play();
            await ToSignal(GetTree().CreateTimer(0.4f, true, false, false), Timer.SignalName.Timeout);
            _player.EndEventState();
            _player.InEventStateStarted -= Start;
            // Freed only after EndEventState, so the player leaves the event before this node goes
            // away.
            QueueFree();
        }

        async void OnTimeMachineTeleported(int mapIdx) {
            _dustCloud.Play();
            await ToSignal(GetTree().CreateTimer(0.4f, true, false, false), Timer.SignalName.Timeout);
            _player.InEventStateStarted -= Start;
            QueueFree();
            // QueueFree deletes the node only at the end of the frame, so the event can still be
            // raised here.
            TimeMachineTripStarted?.Invoke(mapIdx);
        }

        void RewardItem(int itemId, int itemCount) {
            // Ids above 1000000 unlock a gene instead of giving an item. Integer division drops
            // the last three digits, so 1002003 becomes gene 1002. No item node or sound follows.
            if (itemId > 1000000) {
                var geneId = itemId / 1000;
                if (!GameData.Instance.TryFindGene(geneId, out _)) {
                    GD.PushError($"gene id {geneId} not found");
                } else SaveSystem.Instance.CurProfile.GeneUnlocked.TryAdd(geneId, true);
                return;
            }
            // An id missing from GameData gives nothing and logs nothing.
            if (!GameData.Instance.TryGetGameItem(itemId, out GameItem config)) return;
            if (_itemScene.Instantiate() is not ChestItem item) {
                GD.PrintErr("WildEvent: Chest item scene is null");
                return;
            }
            
            AddChild(item);
            item.GlobalScale = new Vector2(0.5f, 0.5f);
            item.SetData(config, itemCount, true);
            // Spawns at the NPC's bubble for "人物" events and at the player's bubble for objects.
            item.GlobalPosition = _eventConfig.type == "人物" ? _curNpc.GetBubblePivot().GlobalPosition : _player.AdultEventBubblePivot.GlobalPosition;

            // Opens the main menu so its drone horn point can serve as the item's destination.
            if (HUD.Instance.Open("main_menu") is not MainMenu menu) {
                GD.PrintErr("WildEvent: main menu is not found.");
                return;
            }
            // The menu point is converted from canvas coordinates into this node's local space
            // before it is assigned.
            item.TargetPosition = MakeCanvasPositionLocal(menu.DroneHornPoint.GlobalPosition);
            SoundSystem.Instance.PlaySound("wildEvent/Act_NPC_GiveGift.wav", 12);
        }

        async void PlayExclamationMark() {
            // Drawn over the player's bubble pivot, not the NPC's.
            _exclamationMark.GlobalPosition = _player.AdultEventBubblePivot.GlobalPosition;
            _exclamationMark.Visible = true;
            await ToSignal(GetTree().CreateTimer(0.9f, true, false, false), Timer.SignalName.Timeout);
            _exclamationMark.Visible = false;
        }

        void PlayBubbleAnim() {
            if (_bubbleAnimCtrl == null) {
                _bubbleAnimCtrl = _bubbleScene.Instantiate<Bubble>();
                AddChild(_bubbleAnimCtrl);
                _bubbleAnimCtrl.GlobalPosition = _curBubblePivot.GlobalPosition;
            } else {
                _bubbleAnimCtrl.GlobalPosition = _curBubblePivot.GlobalPosition;
                _bubbleAnimCtrl.Visible = true;
            }
            // Shows the NPC's emoji in reply to the player's bubble, which was shown 1.2 s
            // earlier.
            _bubbleAnimCtrl.PlayBubble(_eventConfig.npcEmojiIcon);
        }

        /// <summary>
        /// Only the enter sound covers "物件" events; the mid-interaction and exit sounds play for
        /// "人物" events alone.
        /// </summary>
        void PlayEventEnterSound(Event eventConfig) {
            if (eventConfig.type == "人物") {
                PlayNpcSound(eventConfig.pic);
            } else if  (eventConfig.type == "物件") {
                PlayObjSound(eventConfig.pic);
            }
        }

        void PlayEventSound(Event eventConfig) {
            if (eventConfig.type == "人物") {
                PlayNpcSound(eventConfig.pic);
            }
        }

        void PlayEventExitSound(Event eventConfig) {
            if (eventConfig.type == "人物") {
                PlayNpcSound(eventConfig.pic);
            }
        }

        void PlayNpcSound(string pic) {
            string path = string.Empty;
            // One offset serves both the single clip and the random robot clips.
            float dbOffset = 18;
            switch (pic) {
                case "tree": //树人
                    path = "wildEvent/Event_NPC_Tree.wav";
                    break;
                case "polar_bear": //北极熊
                case "grizzly_bear": //大灰熊
                    path = "wildEvent/Event_NPC_Bear.wav";
                    break;
                case "mech_bear": //机熊
                    path = "wildEvent/Event_NPC_RobotBear.wav";
                    break;
                case "toy_bear": //玩具熊
                    path = "wildEvent/Event_NPC_ToyBear.wav";
                    break;
                case "eggo": //雪人
                    path = "wildEvent/Event_NPC_Eggo.wav";
                    break;
                case "little_robo": //小机器人
                    // Plays one of the numbered robot clips directly and leaves path empty, so the
                    // check below does not play a second sound.
                    SoundSystem.Instance.PlayRadomSound("wildEvent/Event_NPC_Robot_{0}.wav", 1, 2, dbOffset);
                    break;
                case "cloudling": //云宝
                    path = "wildEvent/Event_NPC_Cloud.wav";
                    break;
                case "crane": //丹顶鹤
                    path = "wildEvent/Event_NPC_He.wav";
                    break;
                case "penguin": //企鹅

                    break;
                case "panda": //熊猫
                    path = "wildEvent/Event_NPC_Panda.wav";
                    break;
            }

            // Any pic whose case sets no path, or that matches no case, plays nothing.
            if (!string.IsNullOrEmpty(path)) {
                SoundSystem.Instance.PlaySound(path, dbOffset);
            }
        }

        /// <summary>
        /// Same pattern as PlayNpcSound, covering the object pic names.
        /// </summary>
        void PlayObjSound(string pic) {
            string path = string.Empty;
            float dbOffset = 18;
            switch (pic) {
                case "fruit_pile": //水果堆
                    path = "wildEvent/Event_NPC_Fruit.wav";
                    break;
                case "junk_pile": //杂物堆
                    path = "wildEvent/Event_NPC_Trash(loop).wav";
                    break;
                case "star_pile": //星星堆
                    path = "wildEvent/Event_NPC_Star.wav";
                    break;
                case "kite_pile": //风筝堆
                    path = "wildEvent/Event_NPC_Kite.wav";
                    break;
                case "ice_pile": //冰块堆

                    break;
                case "time_machine": //时空机
                    path = "wildEvent/Event_NPC_TimeMachine.wav";
                    break;
                case "lucky_wheel": //幸运转盘

                    break;
            }

            if (!string.IsNullOrEmpty(path)) {
                SoundSystem.Instance.PlaySound(path, dbOffset);
            }
        }
    }
}
