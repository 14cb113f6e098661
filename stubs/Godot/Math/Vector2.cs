// Part of the engine stand-in (plain replacement for GodotSharp): 2D float vector.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0f, 0f);
    public static Vector2 One => new(1f, 1f);
    public static Vector2 Up => new(0f, -1f);
    public static Vector2 Down => new(0f, 1f);

    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);

    public readonly Vector2 Normalized()
    {
        float lsq = LengthSquared();
        if (lsq == 0f) return Zero;
        float len = MathF.Sqrt(lsq);
        return new Vector2(X / len, Y / len);
    }

    public readonly float Dot(Vector2 with) => X * with.X + Y * with.Y;
    public readonly float Cross(Vector2 with) => X * with.Y - Y * with.X;
    public readonly float AngleTo(Vector2 to) => MathF.Atan2(Cross(to), Dot(to));

    public readonly Vector2 Rotated(float angle)
    {
        float s = MathF.Sin(angle), c = MathF.Cos(angle);
        return new Vector2(X * c - Y * s, X * s + Y * c);
    }

    public readonly Vector2 Lerp(Vector2 to, float weight) =>
        new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);

    // Rotates toward `to` by weight of the angle between them, interpolating the length.
    public readonly Vector2 Slerp(Vector2 to, float weight)
    {
        float fromLenSq = LengthSquared();
        float toLenSq = to.LengthSquared();
        if (fromLenSq == 0f || toLenSq == 0f) return Lerp(to, weight);
        float fromLen = MathF.Sqrt(fromLenSq);
        float toLen = MathF.Sqrt(toLenSq);
        float resultLen = fromLen + (toLen - fromLen) * weight;
        return Rotated(AngleTo(to) * weight) * (resultLen / fromLen);
    }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator *(float s, Vector2 v) => new(v.X * s, v.Y * s);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object? obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);

    public override readonly string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "({0}, {1})", X, Y);
}
