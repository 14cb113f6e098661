/*
 * Holds an adult player's appearance as a map from body or outfit part to a numeric id, builds
 * that map from game data, a saved JSON string or a gene string, and renders it onto a Spine
 * skeleton. Gene decoding in SetGene looks up gene records through GameData.Instance and stores
 * their ids, while the cloth setters store item ids directly. ApplyToSpine later reads the same
 * map: clothing parts resolve through game items and body parts through gene records, and both
 * feed skin names into one combined Spine skin that replaces the skeleton's current skin. ToString
 * and the string constructor form a JSON round trip of the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using SELVILOR.Core;
using SELVILOR.Misc;

namespace SELVILOR.Core
{
    public class PlayerAdultSkin
    {
        /// <summary>
        /// Keys of the appearance map. Backpack, Upper, Under, MachineArm, Headwear, Neckwear and
        /// Suit hold game item ids, while SkinColor, Face, Mask, Ear, Eye, Cheek, Mouth and
        /// FaceTrait hold gene ids; ApplyToSpine uses this split to sort the parts into its two
        /// passes.
        /// </summary>
        public enum PlayerAdultSkinPart
        {
            Backpack,
            Upper,
            Under,
            SkinColor,
            MachineArm,
            Face,
            Mask,
            Ear,
            Eye,
            Cheek,
            Mouth,
            FaceTrait,
            Headwear,
            Neckwear,
            Suit
        }

        /// <summary>
        /// Current part-to-id map; a part with no key is simply not drawn. GetPartsActive hands out
        /// this same instance, so changes made through it act on this skin.
        /// </summary>
        private Dictionary<PlayerAdultSkinPart, int> _partsActive = new();

        public PlayerAdultSkin() { }

        /// <summary>
        /// Rebuilds the map from JSON of the form ToString produces, replacing the empty default
        /// dictionary outright.
        /// </summary>
        public PlayerAdultSkin(string eggoSkin)
        {
            _partsActive = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<PlayerAdultSkinPart, int>>(eggoSkin);
        }

        /// <summary>
        /// Copies the map into a new dictionary so the two skins can be changed independently; the
        /// values are plain ints.
        /// </summary>
        public PlayerAdultSkin(PlayerAdultSkin other)
        {
            _partsActive = other._partsActive.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// Decoded fields of a gene string as returned by GeneUtils.SplitGeneParts. SetGene and the
        /// youth skin use skinColor with skinColorDark as a table key and read the other fields as
        /// gene or color indexes; ToString prints it as indented JSON for the debug log.
        /// </summary>
        public class GeneParts
        {
            public int mode;
            public int skinColor;
            public int skinColorDark;
            public int face;
            public int faceTrait;
            public int ear;
            public int eye;
            public int eyeColor;
            public int cheek;
            public int cheekColor;
            public int mouth;

            public override string ToString()
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
            }
        }

        /// <summary>
        /// Stores an item id for a clothing part. The GameData check only decides whether an error
        /// is logged, and the id is stored in both branches. An id that GameData does not know
        /// therefore reaches ApplyToSpine, where TryGetGameItem fails and the part draws nothing.
        /// </summary>
        public void SetAdultClothPart(PlayerAdultSkinPart part, int itemId)
        {
            if(GameData.Instance.TryGetGameItem(itemId, out var _))
            {
                _partsActive[part] = itemId;
            }
            else
            {
                GD.PrintErr("No such part itemId:" + itemId);
                _partsActive[part] = itemId;
            }
        }

        /// <summary>
        /// Maps a gene record's part text to a key. Any text not listed, including null, falls to
        /// SkinColor, so a gene with an unexpected part overwrites the skin color entry in
        /// SetAdultGenePart(Gene).
        /// </summary>
        public static PlayerAdultSkinPart StringToPart(string part)
        {
            return part switch
            {
                "skin_color" => PlayerAdultSkinPart.SkinColor,
                "face" => PlayerAdultSkinPart.Face,
                "mask" => PlayerAdultSkinPart.Mask,
                "ear" => PlayerAdultSkinPart.Ear,
                "eye" => PlayerAdultSkinPart.Eye,
                "cheek" => PlayerAdultSkinPart.Cheek,
                "mouth" => PlayerAdultSkinPart.Mouth,
                "face_trait" => PlayerAdultSkinPart.FaceTrait,
                _ => PlayerAdultSkinPart.SkinColor
            };
        }

        /// <summary>
        /// Converts the key to the part text that gene records use and looks up the gene with that
        /// index; when no gene is found nothing changes. A found gene goes through
        /// SetAdultGenePart(Gene), so the stored key comes from the gene's own part field.
        /// </summary>
        public void SetAdultGenePart(PlayerAdultSkinPart part, int geneIndex)
        {
            string partStr = part switch
            {
                PlayerAdultSkinPart.SkinColor => "skin_color",
                PlayerAdultSkinPart.Face => "face",
                PlayerAdultSkinPart.Mask => "mask",
                PlayerAdultSkinPart.Ear => "ear",
                PlayerAdultSkinPart.Eye => "eye",
                PlayerAdultSkinPart.Cheek => "cheek",
                PlayerAdultSkinPart.Mouth => "mouth",
                PlayerAdultSkinPart.FaceTrait => "face_trait",
                _ => ""
            };


            if (GameData.Instance.TryFindGene(partStr, geneIndex, out var gene))
            {
                SetAdultGenePart(gene);
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Stores a gene id under the key derived from gene.part. A gene whose skinCustom sets
        /// noCheek also removes any cheek entry first; nothing here restores a cheek when a later
        /// gene lacks the flag.
        /// </summary>
        public void SetAdultGenePart(Gene gene)
        {
            PlayerAdultSkinPart part = StringToPart(gene.part);

            if (gene.skinCustom != null && gene.skinCustom.noCheek)
            {
                ClearAdultSkinPart(PlayerAdultSkinPart.Cheek);
            }

            _partsActive[part] = gene.id;
        }

        public void SetAdultPartId(PlayerAdultSkinPart part, int id)
        {
            _partsActive[part] = id;
        }

        public Dictionary<PlayerAdultSkinPart, int> GetPartsActive()
        {
            return _partsActive;
        }

        /// <summary>
        /// Lookup used by every skin color method here. It returns the release table, keyed by
        /// (skinColor, skinColorDark) from a decoded gene and yielding the gene id stored under
        /// SkinColor.
        /// </summary>
        public static Dictionary<(int, int), int> SkinColorsToId
        {
            get
            {
                return SkinColorsToIdRelease;
            }
        }

        /// <summary>
        /// Smaller alternative table for color indexes 3, 4, 8, 10, 11 and 12. SkinColorsToId does
        /// not return this table.
        /// </summary>
        public static Dictionary<(int, int), int> SkinColorsToIdDemo = new()
        {
            {(3,0), 1018},
            {(3,1), 1017},
            {(3,2), 1001},
            {(4,0), 1013},
            {(4,1), 1012},
            {(4,2), 1003},
            {(8,0), 1022},
            {(8,1), 1021},
            {(8,2), 1008},
            {(10,0), 1015},
            {(10,1), 1014},
            {(10,2), 1009},
            {(11,0), 1026},
            {(11,1), 1025},
            {(11,2), 1011},
            {(12,0), 1028},
            {(12,1), 1028},
            {(12,2), 1002},
        };

        /// <summary>
        /// Covers color indexes 1 to 13, each with dark levels 0 to 2, for 39 entries. The ids
        /// under index 13, 1037, 1038 and 1039, are the ones TryApplySpecialSkin handles with their
        /// own skin sets.
        /// </summary>
        public static Dictionary<(int, int), int> SkinColorsToIdRelease = new()
        {
            {(1,0), 1015},
            {(1,1), 1014},
            {(1,2), 1032},
            {(2,0), 1024},
            {(2,1), 1029},
            {(2,2), 1010},
            {(3,0), 1018},
            {(3,1), 1017},
            {(3,2), 1001},
            {(4,0), 1013},
            {(4,1), 1012},
            {(4,2), 1003},
            {(5,0), 1020},
            {(5,1), 1035},
            {(5,2), 1007},
            {(6,0), 1019},
            {(6,1), 1034},
            {(6,2), 1006},
            {(7,0), 1033},
            {(7,1), 1016},
            {(7,2), 1005},
            {(8,0), 1022},
            {(8,1), 1021},
            {(8,2), 1008},
            {(9,0), 1031},
            {(9,1), 1030},
            {(9,2), 1004},
            {(10,0), 1036},
            {(10,1), 1023},
            {(10,2), 1009},
            {(11,0), 1026},
            {(11,1), 1025},
            {(11,2), 1011},
            {(12,0), 1028},
            {(12,1), 1027},
            {(12,2), 1002},
            {(13,0), 1037},
            {(13,1), 1038},
            {(13,2), 1039},
        };

        /// <summary>
        /// Reverse lookup by linear scan of SkinColorsToId. It returns the first key whose value
        /// equals id, or (-1, -1) when none does. Example: 1001 returns (3, 2).
        /// </summary>
        public static (int, int) FindSkinColorById(int id)
        {            
            foreach (var pair in SkinColorsToId)
            {
                if (pair.Value == id)
                {
                    return pair.Key;
                }
            }
            return (-1, -1);
        }

        /// <summary>
        /// Dictionary lookup of the (skinColor, dark) pair. On a miss geneId is 0 and false is
        /// returned, whereas SetGene's indexer throws KeyNotFoundException for an unknown pair.
        /// </summary>
        public static bool TryFindSkinColorGene(int skinColor, int dark, out int geneId)
        {
            if (SkinColorsToId.TryGetValue((skinColor, dark), out int id))
            {
                geneId = id;
                return true;
            }

            geneId = 0;
            return false;
        }

        /// <summary>
        /// Returns the first gene whose part is ear, whose index matches, and whose
        /// skinCustom.skin_color equals the skin color gene id, so ear genes are chosen per skin
        /// color. Unlike the eye, cheek and mouth finders, this method does not log a miss.
        /// </summary>
        public static bool TryFindEarGene(int ear, int skinColorId, out int earGeneId)
        {
            var ears = GameData.Instance.FilterGene(g => g.part == "ear" && g.geneIndex == ear && g.skinCustom.skin_color == skinColorId);

            if (ears.FirstOrDefault() is Gene earGene)
            {
                earGeneId = earGene.id;
                return true;
            }
            else
            {
                earGeneId = 0;
                return false;
            }
        }

        /// <summary>
        /// Index 4 bypasses the lookup and yields 5025 whatever eyeColor is. Other indexes need a
        /// gene matching both the index and the color index, and a miss is logged and yields 0.
        /// </summary>
        public static bool TryFindEyeGene(int eye, int eyeColor, out int eyeGeneId)
        {
            if(eye == 4)
            {
                eyeGeneId = 5025;
                return true;
            }

            var eyes = GameData.Instance.FilterGene(g => g.part == "eye" && g.geneIndex == eye && g.colorIndex == eyeColor);

            if (eyes.FirstOrDefault() is Gene eyeGene)
            {
                eyeGeneId = eyeGene.id;
                return true;
            }
            else
            {
                GD.PrintErr($"PlayerAdultSkin.SetGene eyeGene not found eye: {eye}, eyeColor: {eyeColor}");
                eyeGeneId = 0;
                return false;
            }
        }

        /// <summary>
        /// Cheek index 3 is matched on index alone, ignoring cheekColor, while other indexes must
        /// match both index and color. Both branches fall through to the shared error log and zero
        /// result when no gene is found.
        /// </summary>
        public static bool TryFindCheekGene(int cheek, int cheekColor, out int cheekGeneId)
        {
            if(cheek != 3)
            {
                var cheeks = GameData.Instance.FilterGene(g => g.part == "cheek" && g.geneIndex == cheek && g.colorIndex == cheekColor);

                if (cheeks.FirstOrDefault() is Gene cheekGene)
                {
                    cheekGeneId = cheekGene.id;
                    return true;
                }
            }
            else
            {
                var cheeks = GameData.Instance.FilterGene(g => g.part == "cheek" && g.geneIndex == cheek);

                if (cheeks.FirstOrDefault() is Gene cheekGene)
                {
                    cheekGeneId = cheekGene.id;
                    return true;
                }
            }

            GD.PrintErr($"PlayerAdultSkin.SetGene cheekGene not found cheek: {cheek}, cheekColor: {cheekColor}");
            cheekGeneId = 0;
            return false;
        }

        /// <summary>
        /// Takes the first gene with part mouth and a matching index; mouth genes are not filtered
        /// by color.
        /// </summary>
        public static bool TryFindMouthGene(int mouth, out int mouthGeneId)
        {
            var mouths = GameData.Instance.FilterGene(g => g.part == "mouth" && g.geneIndex == mouth);

            if(mouths.FirstOrDefault() is Gene mouthGene)
            {
                mouthGeneId = mouthGene.id;
                return true;
            }
            else
            {
                GD.PrintErr($"PlayerAdultSkin.SetGene Failed to find mouth gene: {mouth}");
                mouthGeneId = 0;
                return false;
            }
        }

        /// <summary>
        /// For the skin color ids 1037, 1038 and 1039, adds a fixed set of four named skins from
        /// the skeleton data to newSkin, skipping any name the skeleton lacks, and returns true
        /// even if none were found. Any other id returns false. A true result makes ApplyToSpine
        /// skip the whole gene pass, so face, ear, eye, cheek, mouth and face trait genes are not
        /// drawn for these colors.
        /// </summary>
        private bool TryApplySpecialSkin(int skinColorId, SpineSprite spine, SpineSkin newSkin)
        {
            if(skinColorId == 1037)
            {
                SpineSkin skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/pifuyanse_meiduan");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/erduo_meiduan");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/eye_meiduan");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/zuiba_meiduan");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                return true;
            }
            else if(skinColorId == 1038)
            {
                SpineSkin skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/pifuyanse_mianying");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/erduo_mianying");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/eye_mianying");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/zuiba_mianying");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                return true;
            }
            else if(skinColorId == 1039)
            {
                SpineSkin skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/pifuyanse_xiongmao");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/erduo_xiongmao");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/eye_xiongmao");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                skin = spine.GetSkeletonDataRes().FindSkin("bianyimao/zuiba_xiongmao");

                if (skin != null)
                {
                    newSkin.AddSkin(skin);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Decodes a gene string and fills the body parts from it. Skin color is set first because
        /// the ear lookup is filtered by the resulting skin color id. Each other part is replaced
        /// only when a matching gene is found, so on a miss the part keeps the id it held before.
        /// </summary>
        public void SetGene(string gene)
        {
            GeneParts myGene = GeneUtils.SplitGeneParts(gene);
            Log.Debug($"[PlayerSkin.SetGene] gene: {gene} parts: {myGene}");
            // This is an indexer lookup, so an unlisted (skinColor, skinColorDark) pair throws
            // KeyNotFoundException before any part is changed. Example: skinColor 3 with dark 2
            // gives 1001.
            int skinColorId = SkinColorsToId[(myGene.skinColor, myGene.skinColorDark)];
            SetAdultPartId(PlayerAdultSkinPart.SkinColor, skinColorId);
            Log.Debug($"[PlayerSkin.SetGene] skinColorId: {skinColorId}");

            bool noCheek = false;

            // Runs the same query as TryFindEarGene, but inline, so the ear gene's noCheek flag
            // can also be read.
            var ears = GameData.Instance.FilterGene(g => g.part == "ear" && g.geneIndex == myGene.ear && g.skinCustom.skin_color == skinColorId);

            if (ears.FirstOrDefault() is Gene earGene)
            {
                SetAdultPartId(PlayerAdultSkinPart.Ear, earGene.id);
                noCheek = earGene.skinCustom.noCheek;
            }
            else
            {
                GD.PrintErr($"PlayerAdultSkin.SetGene earGene not found ear: {myGene.ear}, skinColor: {skinColorId}");
            }

            if (TryFindEyeGene(myGene.eye, myGene.eyeColor, out int eyeGeneId))
            {
                SetAdultPartId(PlayerAdultSkinPart.Eye, eyeGeneId);
            }

            // An ear that excludes cheeks removes the cheek entry instead of looking one up, which
            // is why the ear must be resolved before this step.
            if (noCheek)
            {
                ClearAdultSkinPart(PlayerAdultSkinPart.Cheek);
            }
            else
            {
                if (TryFindCheekGene(myGene.cheek, myGene.cheekColor, out int cheekGeneId))
                {
                    SetAdultPartId(PlayerAdultSkinPart.Cheek, cheekGeneId);
                }
            }

            if (TryFindMouthGene(myGene.mouth, out int mouthGeneId))
            {
                SetAdultPartId(PlayerAdultSkinPart.Mouth, mouthGeneId);
            }

            // Trait 0 clears the trait. Trait 1 is also cleared when skinColorDark is 0 or 1, so
            // it only shows at dark level 2. Other values go through SetAdultGenePart(Gene), which
            // can also clear the cheek if that gene sets noCheek, and a missing gene leaves the
            // earlier trait entry unchanged.
            if(myGene.faceTrait == 0)
            {
                ClearAdultSkinPart(PlayerAdultSkinPart.FaceTrait);
            }
            else if (myGene.faceTrait == 1 && myGene.skinColorDark <= 1)
            {
                ClearAdultSkinPart(PlayerAdultSkinPart.FaceTrait);
            }
            else
            {
                if (GameData.Instance.FilterGene(g => g.part == "face_trait" && g.geneIndex == myGene.faceTrait).FirstOrDefault() is Gene faceTraitGene)
                {
                    SetAdultGenePart(faceTraitGene);
                }
            }

            GD.Print($"PlayerAdultSkin.SetGene dict: " + _partsActive.ToDetailString());
        }

        /// <summary>
        /// Returns the first game item in the gene category with this part text and index. First
        /// throws InvalidOperationException when nothing matches.
        /// </summary>
        private GameItem FindGameItemByGene(string skinPart, int geneIndex)
        {
            IEnumerable<GameItem> items = GameData.Instance.FilterGameItems(item => item.category == "gene" && item.part == skinPart && item.geneIndex == geneIndex);
            return items.First();
        }

        /// <summary>
        /// Reads bits[startIndex..endIndex] inclusive as a binary number, most significant bit
        /// first. Example: bits 1,0,1 from index 0 to 2 give 1, then 2, then 5.
        /// </summary>
        private int BinaryToInt(List<int> bits, int startIndex, int endIndex)
        {
            int result = 0;
            for (int i = startIndex; i <= endIndex; i++)
            {
                result = (result << 1) | bits[i];
            }
            return result;
        }


        /// <summary>
        /// Reports whether the part has an entry; a missing part yields false with itemId 0.
        /// </summary>
        public bool TryGetSkinPartId(PlayerAdultSkinPart part, out int itemId)
        {
            if(_partsActive.TryGetValue(part, out int id))
            {
                itemId = id;
                return true;
            }

            itemId = default;
            return false;
        }

        /// <summary>
        /// Removing the key, rather than storing a placeholder id, is what makes ApplyToSpine skip
        /// the part.
        /// </summary>
        public void ClearAdultSkinPart(PlayerAdultSkinPart part)
        {
            _partsActive.Remove(part);
        }

        /// <summary>
        /// Builds one combined Spine skin from the map and makes it the skeleton's skin; the random
        /// suffix gives each call its own skin name. Clothing items are added first, then body
        /// genes unless TryApplySpecialSkin has handled the skin color. Within each pass, skins are
        /// added in the dictionary's enumeration order.
        /// </summary>
        public void ApplyToSpine(SpineSprite spine)
        {
            SpineSkin newSkin = spine.NewSkin($"skin_combine_{Random.Shared.Next()}");

            foreach (var pair in _partsActive)
            {
                int itemId = pair.Value;

                switch (pair.Key)
                {
                    case PlayerAdultSkinPart.Backpack:
                    case PlayerAdultSkinPart.Upper:
                    case PlayerAdultSkinPart.Under:
                    case PlayerAdultSkinPart.MachineArm:
                    case PlayerAdultSkinPart.Headwear:
                    case PlayerAdultSkinPart.Neckwear:
                    case PlayerAdultSkinPart.Suit:
                        {
                            // Items that GameData does not know are skipped without logging, while
                            // missing skin names are logged and skipped.
                            if (GameData.Instance.TryGetGameItem(itemId, out GameItem item))
                            {
                                foreach (string skinName in item.skins)
                                {
                                    SpineSkin skin = spine.GetSkeletonDataRes().FindSkin(skinName);

                                    if (skin != null)
                                    {
                                        newSkin.AddSkin(skin);
                                    }
                                    else
                                    {
                                        GD.PrintErr($"No such skin {skinName} itemId: {itemId}");
                                    }
                                }
                            }
                        }
                        // This continue moves on to the next dictionary entry. Body parts match no
                        // case and are left for the gene pass.
                        continue;
                }
            }

            // The gene pass runs when no skin color is set or when the color is not one of the
            // special ids. TryApplySpecialSkin is only called when a SkinColor entry exists.
            if (!_partsActive.TryGetValue(PlayerAdultSkinPart.SkinColor, out int skinColorId) || !TryApplySpecialSkin(skinColorId, spine, newSkin))
            {
                foreach (var pair in _partsActive)
                {
                    int geneId = pair.Value;

                    switch (pair.Key)
                    {
                        case PlayerAdultSkinPart.SkinColor:
                        case PlayerAdultSkinPart.Face:
                        case PlayerAdultSkinPart.Mask:
                        case PlayerAdultSkinPart.Ear:
                        case PlayerAdultSkinPart.Eye:
                        case PlayerAdultSkinPart.Cheek:
                        case PlayerAdultSkinPart.Mouth:
                        case PlayerAdultSkinPart.FaceTrait:
                            {
                                if (GameData.Instance.TryFindGene(geneId, out var gene))
                                {
                                    // A gene with no skin list contributes nothing and is skipped.
                                    if (gene.skins == null)
                                    {
                                        continue;
                                    }

                                    foreach (string skinName in gene.skins)
                                    {
                                        GD.Print($"skin: " + skinName);
                                        SpineSkin skin = spine.GetSkeletonDataRes().FindSkin(skinName);

                                        if (skin != null)
                                        {
                                            newSkin.AddSkin(skin);
                                        }
                                        else
                                        {
                                            GD.PrintErr($"No such skin {skinName} geneId: {geneId}");
                                        }
                                    }
                                }

                            }
                            continue;
                    }
                }
            }

            // Resetting to the setup pose after swapping the skin makes the slots take the
            // attachments of the new combined skin.
            spine.GetSkeleton().SetSkin(newSkin);
            spine.GetSkeleton().SetToSetupPose();

        }

        /// <summary>
        /// JSON form of the map, readable by the string constructor.
        /// </summary>
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject( _partsActive );
        }

        /// <summary>
        /// Merges a non-empty dictionary into the skin, overwriting matching parts and keeping the
        /// others. An empty dictionary instead sets five default ids for Upper, Under, SkinColor,
        /// Face and Mask, leaving the other parts as they were.
        /// </summary>
        public static void ApplySkinDict(PlayerAdultSkin skin, Dictionary<PlayerAdultSkinPart, int> skinDict)
        {
            if (skinDict.Count > 0)
            {
                
                foreach (var pair in skinDict)
                {
                    skin.SetAdultPartId(pair.Key, pair.Value);
                }
            }
            else
            {
                skin.SetAdultPartId(PlayerAdultSkinPart.Upper, 501);
                skin.SetAdultPartId(PlayerAdultSkinPart.Under, 502);
                skin.SetAdultPartId(PlayerAdultSkinPart.SkinColor, 1001);
                skin.SetAdultPartId(PlayerAdultSkinPart.Face, 2001);
                skin.SetAdultPartId(PlayerAdultSkinPart.Mask, 3001);
            }
        }
    }
}
