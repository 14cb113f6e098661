/*
 * Plays the Spine animation that matches an attribute on the exported sprite, which must be
 * assigned in the editor.
 */
using Godot;
using static SELVILOR.Core.Player;
using SELVILOR.Misc;

namespace SELVILOR.Effect
{
    public partial class AttributeIncEfx : Node2D
    {
        [Export]
        private SpineSprite _spine;

        public void Play(AttributeType attributeType)
        {
            // Each of the four attributes maps to its own animation name.
            _spine.SetAnimation(attributeType switch
            {
                AttributeType.Strength => "buff_liliang",
                AttributeType.Intelligence => "buff_zhihui",
                AttributeType.Charm => "buff_meili",
                AttributeType.Fortune => "buff_xingyun",
            });
        }
    }
}
