/*
 * A loading window that adds nothing beyond WindowBase's own ready behavior.
 */
using Godot;

namespace SELVILOR.UI
{
    [ScriptPath("res://scripts/UI/LoadingWindow.cs")]
    public partial class LoadingWindow : WindowBase
    {
        public override void _Ready()
        {
            base._Ready();
        }
    }
}
