// Part of the engine stand-in (plain replacement for GodotSharp): RGBA float color.
using System;
using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a) { R = c.R; G = c.G; B = c.B; A = a; }

    // Accepts "rgb", "rgba", "rrggbb", "rrggbbaa", each optionally prefixed with '#'.
    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        ReadOnlySpan<char> s = rgba.Trim();
        if (s.Length > 0 && s[0] == '#') s = s[1..];
        switch (s.Length)
        {
            case 3:
            case 4:
            {
                float r = Hex(s[0]) * 17 / 255f, g = Hex(s[1]) * 17 / 255f, b = Hex(s[2]) * 17 / 255f;
                float a = s.Length == 4 ? Hex(s[3]) * 17 / 255f : 1f;
                return new Color(r, g, b, a);
            }
            case 6:
            case 8:
            {
                float r = Byte(s, 0), g = Byte(s, 2), b = Byte(s, 4);
                float a = s.Length == 8 ? Byte(s, 6) : 1f;
                return new Color(r, g, b, a);
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(rgba), $"Invalid color code: {rgba.ToString()}");
        }
    }

    private static float Byte(ReadOnlySpan<char> s, int i) => (Hex(s[i]) * 16 + Hex(s[i + 1])) / 255f;

    private static int Hex(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => throw new ArgumentOutOfRangeException(nameof(c), $"Invalid hex digit: {c}"),
    };

    /// <summary>
    /// This stub has no == operator, unlike Godot's Color, so compare with Equals.
    /// </summary>
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object? obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);

    public override readonly string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2}, {3})", R, G, B, A);
}
