// Part of the engine stand-in (plain replacement for GodotSharp): named color constants.
namespace Godot;

public static class Colors
{
    public static Color White => new(1f, 1f, 1f, 1f);
    public static Color Black => new(0f, 0f, 0f, 1f);
    public static Color Red => new(1f, 0f, 0f, 1f);
    public static Color Green => new(0f, 1f, 0f, 1f);
}
