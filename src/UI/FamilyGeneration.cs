/*
 * Shows one generation of a family line: the player's creature as a baby or an adult, an optional
 * marriage partner, their names and gene strings, and the owner's Steam avatar. SetData stores the
 * data and picks one of three layouts. It alternates the background and outline colour by
 * generation parity, builds the skins from the gene strings and applies them to the Spine sprites.
 * The avatar is set at once if Steam already has the image; otherwise the AvatarImageLoaded event
 * fills it in later for a matching Steam id. That event is subscribed in _Ready and removed in
 * _ExitTree.
 */
using System.Collections.Generic;
using Godot;
using SELVILOR.Core;

namespace SELVILOR.UI
{
    public partial class FamilyGeneration : Control
    {
        // Three different states
        public enum GenerationState
        {
            BabyOnly,
            GrowupSingle,
            Marriage,
        }

        [Export]
        public Label genNo;
        [Export]
        public Label myEggoName;
        [Export]
        public Label myEggoGene;
        [Export]
        public Label marriageName;
        [Export]
        public Label marriageGene;
        [Export]
        public SpineSprite eggoAdultSpine;
        [Export]
        public SpineSprite eggoBabySpine;
        [Export]
        public SpineSprite marriageSpine;

        /// <summary>
        /// These properties look up their node by path on every access, so children with exactly
        /// these names must exist under this control.
        /// </summary>
        Control adultContainer => GetNode<Control>("AdultEggo");
        Control babyContainer => GetNode<Control>("BabyEggo");
        Control downArrow => GetNode<Control>("DownArrow");
        Control marriageContainer => GetNode<Control>("MarriageEggo");
        TextureRect _avatar => GetNode<TextureRect>("AvatarFrame/Avatar");

        public class GenerationData
        {
            public int no;
            public long steamId;
            public string myEggoName;
            public string myEggoGene;
            public bool growUp;
            public string marriageName;
            public string marriageGene;

            public Dictionary<
                PlayerAdultSkin.PlayerAdultSkinPart,
                int
            > SkinDict;
            public Dictionary<
                PlayerAdultSkin.PlayerAdultSkinPart,
                int
            > MarriageSkinDict;
        }
        /// <summary>
        /// Holds the last data passed to SetData, so the avatar callback and the click handler know
        /// which Steam id belongs to this row.
        /// </summary>
        GenerationData generationData;

        public override void _Ready()
        {
            SteamManager.Instance.AvatarImageLoaded += OnAvatarImageLoaded;
        }

        public override void _ExitTree()
        {
            base._ExitTree();
            SteamManager.Instance.AvatarImageLoaded -= OnAvatarImageLoaded;
        }

        void OnAvatarImageLoaded(
            long steamId,
            long imageHandle,
            int width,
            int height
        )
        {
            // The event fires for every avatar Steam loads, so only the one matching this row's id
            // is applied. generationData must already be set by SetData, because it is read here
            // without a null check.
            if (steamId == generationData.steamId)
            {
                ImageTexture imageTexture = SteamManager.Instance.CreateImageTexture(
                    imageHandle,
                    width,
                    height
                );

                _avatar.Texture = imageTexture;
            }
        }



        /**
        这个代的Outline颜色 和上一代不同,
        如果第一代采用白色，则第二代采用黄色
        以次类推
        */
        void SetOutlineColor(GenerationData data)
        {
            // (no & 1) > 0 tests for an odd number: no 3 gives 1, so white; no 4 gives 0, so the
            // tan colour. The `as ShaderMaterial` with `?.` skips any container whose material is
            // not a ShaderMaterial.
            var color =
                (data.no & 1) > 0
                    ? Colors.White
                    : Color.FromHtml("#dbbc8e");
            GD.Print(
                $"no: {data.no} outlineColor: {color}"
            );
            (
                GetNode<SubViewportContainer>("AdultEggo").Material
                as ShaderMaterial
            )
                ?.SetShaderParameter("outline_color", color);

            (
                GetNode<SubViewportContainer>("BabyEggo").Material
                as ShaderMaterial
            )
                ?.SetShaderParameter("outline_color", color);

            (
                GetNode<SubViewportContainer>(
                    "MarriageEggo/Marriage"
                ).Material
                as ShaderMaterial
            )
                ?.SetShaderParameter("outline_color", color);
        }

        public void SetData(GenerationData data)
        {
            generationData = data;
            // A marriage takes priority over growUp: a non-blank marriage gene selects the
            // Marriage layout whatever growUp says.
            if (!string.IsNullOrWhiteSpace(data.marriageGene))
            {
                SetState(GenerationState.Marriage);
            }
            else if (data.growUp)
            {
                SetState(GenerationState.GrowupSingle);
            }
            else
            {
                SetState(GenerationState.BabyOnly);
            }

            // The background shows only on odd generations, the same parity test that picks the
            // outline colour.
            GetNode<TextureRect>("BG").Visible =
                (data.no & 1) > 0;

            SetOutlineColor(data);

            genNo.Text = $"Gen {data.no}";
            myEggoName.Text = data.myEggoName;
            myEggoGene.Text = data.myEggoGene;

            marriageName.Text = data.marriageName;
            marriageGene.Text = data.marriageGene;

            // The baby and adult skins are both built from myEggoGene, even though the chosen
            // state shows only one of those containers.
            var babySkin = new PlayerBabySkin();
            babySkin.SetGene(data.myEggoGene);
            babySkin.ApplyToSpine(eggoBabySpine);

            var adultSkin = new PlayerAdultSkin();
            // Part ids are applied before the gene. An empty SkinDict falls back to the default
            // parts in ApplySkinDict.
            ApplySkinDict(adultSkin, data.SkinDict);

            adultSkin.SetGene(data.myEggoGene);
            adultSkin.ApplyToSpine(eggoAdultSpine);

            //设置婚配蛛的皮肤
            if (!string.IsNullOrWhiteSpace(data.marriageGene))
            {
                // Built only when a marriage gene exists; otherwise marriageSpine keeps whatever
                // skin it had before.
                var marriageSkin = new PlayerAdultSkin();
                ApplySkinDict(marriageSkin, data.MarriageSkinDict);
                marriageSkin.SetGene(data.marriageGene);
                marriageSkin.ApplyToSpine(marriageSpine);
            }

            // A Steam id of zero means the row has no owner: the frame is hidden and the avatar
            // lookup is skipped.
            GetNode<Control>("AvatarFrame").Visible = data.steamId != 0;

            if (data.steamId != 0)
            {
                long imageHandle = SteamManager.Instance.GetMediumFriendAvatar(
                    data.steamId
                );

                // Steam returns 0 or -1 when no avatar image is ready yet; in that case
                // OnAvatarImageLoaded sets the texture once the image arrives.
                if (imageHandle > 0)
                {
                    var imageTexture =
                        SteamManager.Instance.CreateImageTexture(
                            imageHandle
                        );

                    _avatar.Texture = imageTexture;
                }
             
            }
        }

        public void OnSteamAvatarClicked()
        {
            string url =
                $"steam://url/SteamIDPage/{generationData.steamId}";
            GD.Print("OnSteamAvatarClicked url:" + url);
            OS.ShellOpen(url);
        }

        void ApplySkinDict(
            PlayerAdultSkin skin,
            Dictionary<
                PlayerAdultSkin.PlayerAdultSkinPart,
                int
            > skinDict
        )
        {
            // A non-empty dictionary sets only the parts it lists; an empty one applies fixed ids
            // to all five parts. skinDict must not be null, since Count is read directly.
            if (skinDict.Count > 0)
            {
                foreach (var kv in skinDict)
                {
                    skin.SetAdultPartId(kv.Key, kv.Value);
                }
            }
            else
            {
                //设置默认皮肤
                skin.SetAdultPartId(
                    PlayerAdultSkin.PlayerAdultSkinPart.Upper,
                    501
                );
                skin.SetAdultPartId(
                    PlayerAdultSkin.PlayerAdultSkinPart.Under,
                    502
                );
                skin.SetAdultPartId(
                    PlayerAdultSkin.PlayerAdultSkinPart.SkinColor,
                    1001
                );
                skin.SetAdultPartId(
                    PlayerAdultSkin.PlayerAdultSkinPart.Face,
                    2001
                );
                skin.SetAdultPartId(
                    PlayerAdultSkin.PlayerAdultSkinPart.Mask,
                    3001
                );
            }
        }

        /// <summary>
        /// Each case sets all four containers, so switching states leaves no stale visibility. The
        /// down arrow appears only in the Marriage state, the only one with two creatures.
        /// </summary>
        void SetState(GenerationState state)
        {
            GD.Print($"SetState {state}");
            switch (state)
            {
                case GenerationState.BabyOnly:
                    downArrow.Visible = false;
                    adultContainer.Visible = false;
                    marriageContainer.Visible = false;
                    babyContainer.Visible = true;
                    break;

                case GenerationState.GrowupSingle:
                    downArrow.Visible = false;
                    adultContainer.Visible = true;
                    marriageContainer.Visible = false;
                    babyContainer.Visible = false;
                    break;

                case GenerationState.Marriage:
                    downArrow.Visible = true;
                    adultContainer.Visible = true;
                    marriageContainer.Visible = true;
                    babyContainer.Visible = false;
                    break;
            }
        }
    }
}
