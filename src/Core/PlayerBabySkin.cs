/*
 * Turns a gene string into Spine skin names for the player baby and applies them as one combined
 * skin. SetGene splits the gene, picks a body skin and a sleep skin from the skin colour pair and
 * an eye skin from eye parity and eye colour, and stores each under its part. ApplyToSpine then
 * merges the stored skins onto a SpineSprite, so SetGene has to run first or the combined skin has
 * no parts.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;
using SELVILOR.Misc;

namespace SELVILOR.Core;

public class PlayerBabySkin
{
    /// <summary>
    /// Maps a (SkinColor, SkinColorDark) pair to the four-digit suffix shared by the normal and
    /// sleep skins; pairs not listed fall back to suffix 0000 in SetGene.
    /// </summary>
    public static System.Collections.Generic.Dictionary<(int SkinColor, int SkinColorDark), string> SkinColorToSkinPostfix = new()
    {
        { (1, 0), "0032" },
        { (1, 1), "0033" },
        { (1, 2), "0013" },
        { (2, 0), "0018" },
        { (2, 1), "0017" },
        { (2, 2), "0008" },
        { (3, 0), "0028" },
        { (3, 1), "0029" },
        { (3, 2), "0000" },
        { (4, 0), "0014" },
        { (4, 1), "0034" },
        { (4, 2), "0001" },
        { (5, 0), "0021" },
        { (5, 1), "0016" },
        { (5, 2), "0005" },
        { (6, 0), "0020" },
        { (6, 1), "0015" },
        { (6, 2), "0004" },
        { (7, 0), "0030" },
        { (7, 1), "0031" },
        { (7, 2), "0003" },
        { (8, 0), "0022" },
        { (8, 1), "0023" },
        { (8, 2), "0006" },
        { (9, 0), "0012" },
        { (9, 1), "0011" },
        { (9, 2), "0002" },
        { (10, 0), "0025" },
        { (10, 1), "0024" },
        { (10, 2), "0007" },
        { (11, 0), "0026" },
        { (11, 1), "0027" },
        { (11, 2), "0009" },
        { (12, 0), "0010" },
        { (12, 1), "0023" },
        { (12, 2), "0019" },
        { (13, 0), "0024" },
        { (13, 1), "0024" },
        { (13, 2), "0010" }
    };

    /// <summary>
    /// Maps eye colour to the suffix of the eye skin path; a colour outside 0 to 5 makes the
    /// indexer lookup in SetGene throw KeyNotFoundException.
    /// </summary>
    public static System.Collections.Generic.Dictionary<int, string> EyeColorToSkinPostfix = new()
    {
        { 0, "0003" },
        { 1, "0004" },
        { 2, "0005" },
        { 3, "0002" },
        { 4, "0000" },
        { 5, "0001" }
    };

    enum PlayerBabySkinPart
    {
        SkinColor,
        SleepSkinColor,
        Eye
    }

    /// <summary>
    /// Current skin path per part; every SetGene call that finishes rewrites all three entries.
    /// </summary>
    Godot.Collections.Dictionary<PlayerBabySkinPart, string> _partsActive = new();

    public void SetGene(string gene)
    {
        var parts = GeneUtils.SplitGeneParts(gene);

        // Example: skinColor 2 with skinColorDark 1 gives suffix 0017, so the parts become
        // zhengchangpifu/zhengchang_0017 and shuijao_0000/shuijiao_0017.
        if (SkinColorToSkinPostfix.TryGetValue((parts.skinColor, parts.skinColorDark), out var postfix))
        {
            _partsActive[PlayerBabySkinPart.SkinColor] = "zhengchangpifu/zhengchang_" + postfix;
            _partsActive[PlayerBabySkinPart.SleepSkinColor] = "shuijao_0000/shuijiao_" + postfix;
        }
        else
        {
            _partsActive[PlayerBabySkinPart.SkinColor] = "zhengchangpifu/zhengchang_0000";
            _partsActive[PlayerBabySkinPart.SleepSkinColor] = "shuijao_0000/shuijiao_0000";
        }

        // Only the parity of the eye value matters: 4 selects the _1_ path, 7 the _2_ one.
        var eyeType = (parts.eye % 2) switch
        {
            0 => "yanjing/yanjiing_1_",
            1 => "yanjing/yanjiing_2_",
        };
        string eyeSkinPostfix = EyeColorToSkinPostfix[parts.eyeColor];
        _partsActive[PlayerBabySkinPart.Eye] = eyeType + eyeSkinPostfix;

    }

    public void ApplyToSpine(SpineSprite spine)
    {
        // The random number gives each call's combined skin a fresh name.
        SpineSkin combinedSkin = spine.NewSkin("skin_combine_" + Random.Shared.Next().ToString());
        foreach (var (part, skinpath) in _partsActive)
        {
            Log.Debug($"[PlayerBabySkin] ApplyToSpine {part} {skinpath}");
            var sk = spine.GetSkeletonDataRes().FindSkin(skinpath);
            // Each part skin is added into the combined skin, so all stored parts show together.
            combinedSkin.AddSkin(sk);
        }
        spine.GetSkeleton().SetSkin(combinedSkin);
        // Resetting to the setup pose makes the attachments of the newly set skin take effect.
        spine.GetSkeleton().SetToSetupPose();
    }
}
