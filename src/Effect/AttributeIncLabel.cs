/*
 * Builds a floating "+N" label with an attribute icon that rises into place while fading in, then
 * keeps rising while fading out, and finally frees itself. Init does all of this in one call: it
 * loads the icon by attribute name, formats the number, and queues a sequential tween that runs
 * its steps in pairs.
 */
using Godot;
using System;
using static SELVILOR.Core.Player;

namespace SELVILOR.Effect
{
    public partial class AttributeIncLabel : Control
    {
        /// <summary>
        /// Sets the distance and time for each phase. The label starts 80 px below its resting
        /// point, ends 80 px above it, and is freed after about 1.8 s.
        /// </summary>
        private const float FadeInHeight = 80;
        private const float FadeOutHeight = 80;
        private const float FadeInDuration = 1.5f;
        private const float FadeOutDuration = 0.3f;


        [Export]
        private TextureRect _icon;

        [Export]
        private Label _number;

        public void Init(AttributeType attributeType, float incDelta)
        {
            // Any attribute outside the four listed throws here, before an icon path is built.
            var name = attributeType switch
            {
                AttributeType.Strength => "strength",
                AttributeType.Intelligence => "intelligence",
                AttributeType.Charm => "charm",
                AttributeType.Fortune => "fortune",
                _ => throw new ArgumentOutOfRangeException(nameof(attributeType), attributeType, null)
            };
            var path = $"res://textures/ui/common/icon_{name}.png";
            GD.Print($"AttributeIncLabel.Init, path is {path}");
            _icon.Texture = ResourceLoader.Load<Texture2D>(path);
            // Uses no decimals, so 2.6 shows as +3.
            _number.Text = $"+{incDelta:0}";

            var tween = this.CreateTween();
            tween.SetParallel(false);
            // GlobalPosition is read when Init runs, so the label slides up from 80 px below back
            // to where Init found it.
            tween.TweenProperty(this, "global_position", GlobalPosition, FadeInDuration)
                .From(GlobalPosition + new Vector2(0, FadeInHeight))
                .SetEase(Tween.EaseType.Out)
                .SetTrans(Tween.TransitionType.Expo);
            
            // Parallel joins this fade-in to the rise, so both take 1.5 s.
            tween.Parallel().TweenProperty(this, "modulate:a", 1f, FadeInDuration)
                .From(0f)
                .SetEase(Tween.EaseType.Out)
                .SetTrans(Tween.TransitionType.Expo);
            
            // Runs after the fade-in pair because the tween is sequential.
            tween.TweenProperty(this, "global_position", GlobalPosition + new Vector2(0, -FadeOutHeight),
                FadeOutDuration);

            tween.Parallel().TweenProperty(this, "modulate:a", 0f, FadeOutDuration);

            // Frees the node once both fade-out steps finish.
            tween.TweenCallback(Callable.From(OnTweenCompleted));
        }

        private void OnTweenCompleted()
        {
            QueueFree();
        }
    }
}
