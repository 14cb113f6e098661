/*
 * Extension methods on SpineSprite that wrap its animation state and skeleton for one track, track
 * 0 by default. Most methods act on the track's current entry directly, so they expect an
 * animation already playing there. GetEventTime instead returns -1 when the track is empty.
 */
using Godot;

namespace SELVILOR.Misc;

public static class SpineExt
{
    /// <summary>
    /// Copies the old entry's track time onto the new entry so the replacement continues from the
    /// same point. For example, swapping to a variant 0.4 s in starts the variant at 0.4 s.
    /// </summary>
    public static void SetParallelAnimation(this SpineSprite sprite, string animationName, bool loop = true, int trackId = 0)
    {
        var entry = sprite.GetAnimationState().GetCurrent(trackId);
        var time = entry.GetTrackTime();
        var newEntry = sprite.GetAnimationState().SetAnimation(animationName, loop, trackId);
        newEntry.SetTrackTime(time);
    }
    
    public static SpineTrackEntry SetAnimation(this SpineSprite sprite, string animationName, bool loop = true, int trackId = 0)
    {
        return sprite.GetAnimationState().SetAnimation(animationName, loop, trackId);
    }
    
    public static SpineTrackEntry AddAnimation(this SpineSprite sprite, string animationName, float delay = 0f, bool loop = true, int trackId = 0)
    {
        return sprite.GetAnimationState().AddAnimation(animationName, delay, loop, trackId);
    }
    
    public static void PauseAnimation(this SpineSprite sprite, int trackId = 0)
    {
        // Pausing sets the entry's time scale to 0. ResumeAnimation sets it back to 1, not to any
        // earlier scale.
        sprite.GetAnimationState().GetCurrent(trackId).SetTimeScale(0);
    }
    
    public static void ResumeAnimation(this SpineSprite sprite, int trackId = 0)
    {
        sprite.GetAnimationState().GetCurrent(trackId).SetTimeScale(1);
    }
    
    public static void SetSkinByName(this SpineSprite sprite, string skinName)
    {
        // SetToSetupPose resets bones and slots after the skin change so the new skin's
        // attachments show from the setup pose.
        sprite.GetSkeleton().SetSkinByName(skinName);
        sprite.GetSkeleton().SetToSetupPose();
    }
    
    public static bool IsState(this SpineSprite sprite, string animationName, int trackId = 0)
    {
        return sprite.GetAnimationState().GetCurrent(trackId).GetAnimation().GetName() == animationName;
    }
    
    
    /// <summary>
    /// 动画播放完毕
    /// </summary>
    public static bool IsAnimationEnd(this SpineSprite sprite, int trackId = 0)
    {
        var entry = sprite.GetAnimationState().GetCurrent(trackId);
        // A looping entry is never reported as ended, even after it completes a cycle.
        return !entry.GetLoop() && entry.IsComplete();
    }
    
    /// <summary>
    /// 动画播放地时间轴位置
    /// 等于: AnimationTime - AnimationStart
    /// </summary>
    public static float GetEventTime(this SpineSprite sprite, int trackId = 0)
    {
        var entry = sprite.GetAnimationState().GetCurrent(trackId);
        if (entry == null)
            return -1;
        // Gives the position within the animation's own timeline, measured from its start.
        return entry.GetAnimationTime() - entry.GetAnimationStart();
    }
}
