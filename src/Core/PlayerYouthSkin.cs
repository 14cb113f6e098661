/*
 * Holds a youth player's appearance as Spine skin names for skin color, eye and mouth, starting
 * from fixed defaults. SetGene can derive all three from a gene string, and ApplyToSpine combines
 * them into one skin on a Spine skeleton. SetGene overwrites all three entries, and ApplyToSpine
 * draws whatever names the map holds at that moment.
 */
using System;
using System.Collections.Generic;
using Godot;
using SELVILOR.Misc;


namespace SELVILOR.Core
{
    public class PlayerYouthSkin
    {
        public enum PlayerYouthSkinPart
        {
            SkinColor,
            Eye,
            Mouth,

        }

        /// <summary>
        /// The map is public and shared with callers. The constructor fills all three parts, so
        /// SetGene and ApplyToSpine start from a complete map.
        /// </summary>
        public Dictionary<PlayerYouthSkinPart, string> _partsActive = new();

        public PlayerYouthSkin()
        {
            _partsActive[PlayerYouthSkinPart.SkinColor] = "yanse/yanse_0000";
            _partsActive[PlayerYouthSkinPart.Eye] = "wuguan/yanjing_1_0000";
            _partsActive[PlayerYouthSkinPart.Mouth] = "wuguan/zui_0000";
        }

        public void SetPartSkin(PlayerYouthSkinPart part, string skinName)
        {
            _partsActive[part] = skinName;
        }

        /// <summary>
        /// Maps (skinColor, skinColorDark) to the suffix of a yanse skin name. Example: (3, 2)
        /// gives yanse/yanse_0002.
        /// </summary>
        public static Dictionary<(int, int), string> SkinColorToSkinPostfix = new()
        {
            {(1,0), "0011" }, {(1,1), "0010"}, {(1,2), "0009"},
            {(2,0), "0029"}, {(2,1), "0028"}, {(2,2), "0027"},
            {(3,0), "0000"}, {(3,1), "0001"}, {(3,2), "0002"},
            {(4,0), "0008"}, {(4,1), "0007"}, {(4,2), "0006"},
            {(5,0), "0020"}, {(5,1), "0019"}, {(5,2), "0018"},
            {(6,0), "0017"}, {(6,1), "0016"}, {(6,2), "0015"},
            {(7,0), "0014"}, {(7,1), "0013"}, {(7,2), "0012"},
            {(8,0), "0023"}, {(8,1), "0022"}, {(8,2), "0021"},
            {(9,0), "0005"}, {(9,1), "0004"}, {(9,2), "0003"},
            {(10,0), "0026"}, {(10,1), "0025"}, {(10,2), "0024"},
            {(11,0), "0032"}, {(11,1), "0031"}, {(11,2), "0030"},
            {(12,0), "0033"}, {(12,1), "0022"}, {(12,2), "0034"},
            {(13,0), "0024"}, {(13,1), "0024"}, {(13,2), "0033"},
        };

        public static Dictionary<int, string> EyeColorToSkinPostfix = new()
        {
            {0, "0000"}, {1, "0001"}, {2, "0002"}, {3, "0003"}, {4, "0004"}, {5, "0005"}
        };

        /// <summary>
        /// Unlike the adult skin, eye and mouth choices here are reduced modulo 3 rather than
        /// looked up in game data. Example: eye 4 gives 4 % 3 = 1 and the yanjing_2_ prefix, and
        /// mouth 5 gives 2 and zui_0002. An unlisted skin color pair or an eye color outside 0 to 5
        /// throws KeyNotFoundException from the table indexers.
        /// </summary>
        public void SetGene(string gene)
        {
            var myGene = GeneUtils.SplitGeneParts(gene);
            string skinColorPostfix = SkinColorToSkinPostfix[(myGene.skinColor, myGene.skinColorDark)];
            _partsActive[PlayerYouthSkinPart.SkinColor] = $"yanse/yanse_{skinColorPostfix}";

            //eye

            int eye = myGene.eye % 3;

            string eyePrefix = eye switch
            {
                0 => "wuguan/yanjing_1_",
                1 => "wuguan/yanjing_2_",
                2 => "wuguan/yanjing_3_"
            };

            string eyeColorPostfix = EyeColorToSkinPostfix[myGene.eyeColor];

            _partsActive[PlayerYouthSkinPart.Eye] = $"{eyePrefix}{eyeColorPostfix}";

            //mouth

            int mouth = myGene.mouth % 3;

            _partsActive[PlayerYouthSkinPart.Mouth] = mouth switch
            {
                0 => "wuguan/zui_0000",
                1 => "wuguan/zui_0001",
                2 => "wuguan/zui_0002"
            };
        }

        /// <summary>
        /// Adds each part's skin to one newly named combined skin, then sets that skin and resets
        /// to the setup pose, in the same order as the adult skin.
        /// </summary>
        public void ApplyToSpine(SpineSprite spine)
        {
            SpineSkin newSkin = spine.NewSkin($"skin_combine_{Random.Shared.Next()}");


            foreach (KeyValuePair<PlayerYouthSkinPart, string> pair in _partsActive)
            {
                string skinName = pair.Value;

                SpineSkin skin = spine.GetSkeletonDataRes().FindSkin(skinName);

                newSkin.AddSkin(skin);
            }

            spine.GetSkeleton().SetSkin(newSkin);
            spine.GetSkeleton().SetToSetupPose();
        }

    }
}
