/*
 * Fades a sprite's own alpha in a repeating double flash and hides it again on StopBlink. It
 * starts fully transparent.
 */
using Godot;

namespace SELVILOR.UI
{
    public partial class GreenLight : Sprite2D
    {
        public double BlinkLoopStartTime;
        
        private Tween _blinkTween;

        public override void _Ready()
        {
            this.SetAlpha(0);
        }

        public void StartBlink()
        {
            this.BlinkLoop();
        }
        
        private void BlinkLoop()
        {
            // Each cycle runs 0.24 s of waiting plus four 0.12 s fades, and the callback waits
            // another 0.61 s, so a new cycle starts about every 1.33 s.
            this.BlinkLoopStartTime = Time.GetUnixTimeFromSystem();
            
            _blinkTween = CreateTween();
            _blinkTween.TweenInterval(0.24f);
            _blinkTween.TweenProperty(this, "self_modulate:a", 1f, 0.12f).From(0f);
            _blinkTween.TweenProperty(this, "self_modulate:a", 0f, 0.12f);
            _blinkTween.TweenProperty(this, "self_modulate:a", 1f, 0.12f).From(0f);
            _blinkTween.TweenProperty(this, "self_modulate:a", 0f, 0.12f);
            // Each cycle replaces _blinkTween with a new tween, so StopBlink kills only the latest
            // one.
            _blinkTween.TweenCallback(Callable.From(BlinkLoop)).SetDelay(0.61f);
        }

        public void StopBlink()
        {
            _blinkTween?.Kill();
            this.SetAlpha(0);
        }
        
        /// <summary>
        /// Changes only the alpha, keeping the sprite's existing tint.
        /// </summary>
        private void SetAlpha(float alpha)
        {
            var modulate = this.GetSelfModulate();
            modulate.A = alpha;
            this.SetSelfModulate(modulate);
        }
    }
}
