/*
 * Drives a Spine-animated NPC through a small state machine. Init reads an event config to store
 * the NPC key, animation name and split time, and picks a skin. SetNpcState then reveals the
 * sprite and starts the animation, and _Process advances the state each frame. Award-capable NPCs
 * play the part of the animation after the split and then return to Idle, which stays before the
 * split. TimeMachineTeleport plays "open" and, about 1.03 seconds later, shows a background for
 * the target map and invokes the stored callbacks.
 */
using System;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.World;

public partial class WildNpc : Node2D
{
    public enum NpcStateEnum
    {
        None,
        Idle,
        Award,
        Teleport
    }

    [Export] private SpineSprite _spine;
    [Export] private Marker2D _bubblePivot;

    /// <summary>
    /// Starts as None. For award-capable NPCs, None makes _Process clear track 0 every frame.
    /// </summary>
    private NpcStateEnum _curState;
    /// <summary>
    /// Event-time split point: 4 for NPCs listed in HasAwardState and 0 otherwise. Idle keeps
    /// playback below it, and Award skips ahead to it.
    /// </summary>
    private float _animSplitTime;
    private string _animName;
    private string _npcName;

    /// <summary>
    /// TimeMachineTeleport adds callbacks with +=, and _Process invokes them all together with the
    /// target map index.
    /// </summary>
    private Action<int> _timeMachineTeleported;
    private double _teleportStartTime;
    private bool _isTeleportSpriteShowed;
    private int _targetMapIdx;

    public override void _Ready()
    {
        // Stays hidden until SetNpcState, so nothing is drawn before a state is chosen.
        _spine.Visible = false;
    }

    public override void _Process(double delta)
    {
        // Award-capable NPCs run the None/Idle/Award cases. Other NPCs only react to Teleport. An
        // award-capable NPC in Teleport matches no case, so the teleport branch never runs for it.
        if (HasAwardState())
        {
            switch (_curState)
            {
                case NpcStateEnum.None:
                    _spine.GetAnimationState().SetEmptyAnimation(0, 0f);
                    break;
                case NpcStateEnum.Idle:
                    var eventDuration = _spine.GetEventTime();
                    // Example: with a split of 4, once event time passes 4 the animation is set
                    // again, so Idle only shows the part before the split.
                    if (eventDuration > _animSplitTime)
                    {
                        _spine.SetAnimation(_animName);
                    }

                    break;
                case NpcStateEnum.Award:
                    var curDuration = _spine.GetEventTime();
                    // Example: entering Award at time 0 moves track 0 to 4, so only the part after
                    // the split plays.
                    if (curDuration < _animSplitTime)
                    {
                        var trackEntry = _spine.GetAnimationState().GetCurrent(0);
                        trackEntry.SetTrackTime(_animSplitTime);
                    }

                    // After the award part ends, state returns to Idle. The next frame sees time
                    // above 4 and sets the animation again.
                    if (_spine.IsAnimationEnd())
                    {
                        _curState = NpcStateEnum.Idle;
                    }

                    break;
            }
        }
        else if (_curState == NpcStateEnum.Teleport)
        {
            // Wall-clock delay is measured from TimeMachineTeleport. The flag makes the reveal and
            // callback run once per teleport.
            if (!_isTeleportSpriteShowed 
                && Time.GetUnixTimeFromSystem() - _teleportStartTime >= 1.03f)
            {
                _isTeleportSpriteShowed = true;
                var bgSprite = GetNode<Sprite2D>("SpineSprite/Mask/WildSceneSprite");
                bgSprite.Visible = true;
                // Map indices are zero-based and the files are numbered from 1, so index 0 loads
                // time_machine_scene_bg_1.png. Reuse returns an already cached texture.
                bgSprite.Texture = ResourceLoader.Load<Texture2D>(
                    $"res://textures/events/time_machine/time_machine_scene_bg_{_targetMapIdx + 1}.png",cacheMode: ResourceLoader.CacheMode.Reuse);
                _timeMachineTeleported?.Invoke(_targetMapIdx);
            }
        }
    }

    public void Init(Event eventConfig)
    {
        _npcName = eventConfig.pic;
        _animName = eventConfig.animName;
        // Depends on _npcName being assigned just above.
        _animSplitTime = HasAwardState() ? 4f : 0;

        // A null or empty skinName keeps the sprite's current skin.
        if (!string.IsNullOrEmpty(eventConfig.skinName))
        {
            // Four names build a PlayerAdultSkin from fixed part IDs and apply it. Any other name
            // is looked up as a skin in the skeleton data.
            switch (eventConfig.skinName)
            {
               case "forest":
                    var forestSkin = new PlayerAdultSkin();
                    forestSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.SkinColor,1028);
                    forestSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Ear,4554);
                    forestSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Eye,5113);
                    forestSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Cheek,6158);
                    forestSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Mouth,7005);
                    forestSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper,5169);
                    forestSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under,5210);
                    forestSkin.ApplyToSpine(_spine);
                    break;

                case "mech":
                    var mechSkin = new PlayerAdultSkin();
                    mechSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.SkinColor, 1029);
                    mechSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Ear, 4339);
                    mechSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Eye, 5084);
                    mechSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Cheek, 6164);
                    mechSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.FaceTrait, 8005);
                    mechSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Mouth, 7008);
                    mechSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Headwear, 5282);
                    mechSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Suit, 5158);
                    mechSkin.ApplyToSpine(_spine);
                    break;
                
                case "fantasy":
                    var fantasySkin = new PlayerAdultSkin();
                    fantasySkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.SkinColor, 1014);
                    fantasySkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Ear, 4139);
                    fantasySkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Eye, 5060);
                    fantasySkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Cheek, 6308);
                    fantasySkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Mouth, 7001);
                    fantasySkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Headwear, 5278);
                    fantasySkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Upper, 5176);
                    fantasySkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Under, 5222);
                    fantasySkin.ApplyToSpine(_spine);
                    break;
                
                case "chinese":
                    var chineseSkin = new PlayerAdultSkin();
                    chineseSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.SkinColor, 1022);
                    chineseSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Ear, 4253);
                    chineseSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Eye, 5037);
                    chineseSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Cheek, 6107);
                    chineseSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.FaceTrait, 8006);
                    chineseSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Mouth, 7003);
                    chineseSkin.SetAdultPartId(PlayerAdultSkin.PlayerAdultSkinPart.Suit, 5159);
                    chineseSkin.ApplyToSpine(_spine);
                    break;
                
                default:
                    var appliedSkin = _spine.GetSkeletonDataRes().FindSkin(eventConfig.skinName);
                    _spine.GetSkeleton().SetSkin(appliedSkin);
                    // Resets bones and slots to the setup pose so the slots pick up the newly set
                    // skin's attachments.
                    _spine.GetSkeleton().SetToSetupPose();
                    break;
            }
        }
    }

    public void SetNpcState(NpcStateEnum newState)
    {
        // Made visible even when neither branch below matches, for example Award on a non-award
        // NPC other than "eggo".
        _spine.Visible = true;
        if (newState == NpcStateEnum.Idle
            || (newState == NpcStateEnum.Award && HasAwardState()))
        {
            _curState = newState;
            _spine.SetAnimation(_animName);
        }
        else if (newState == NpcStateEnum.Award && _npcName == "eggo")
        {
            _spine.SetAnimation("guzhang", false);
            _spine.AddAnimation(_animName, 0, true);
        }
    }

    public void TimeMachineTeleport(Action<int> teleportCallback, int mapIdx)
    {
        // Switching to Teleport hands the rest to _Process, which compares against the start time
        // recorded here.
        _spine.SetAnimation("open");
        _curState = NpcStateEnum.Teleport;
        _targetMapIdx = mapIdx;
        _teleportStartTime = Time.GetUnixTimeFromSystem();
        _isTeleportSpriteShowed = false;
        // Each call adds another callback to the ones already stored.
        _timeMachineTeleported += teleportCallback;
    }

    public Marker2D GetBubblePivot()
    {
        return _bubblePivot;
    }

    /// <summary>
    /// Only these five names return true. A null name falls to the discard and returns false.
    /// </summary>
    private bool HasAwardState()
    {
        return _npcName switch
        {
            "grizzly_bear" => true,
            "mech_bear" => true,
            "black_bear" => true,
            "little_robo" => true,
            "toy_bear" => true,
            _ => false,
        };
    }
}
