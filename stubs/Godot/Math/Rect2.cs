// Part of the engine stand-in (plain replacement for GodotSharp): axis-aligned float rectangle.
using System;

namespace Godot;

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position;
    public Vector2 Size;

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }

    public Vector2 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    // Inclusive of Position, exclusive of End.
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y &&
        point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        Vector2 end = End, bEnd = b.End;
        if (includeBorders)
            return Position.X <= bEnd.X && end.X >= b.Position.X &&
                   Position.Y <= bEnd.Y && end.Y >= b.Position.Y;
        return Position.X < bEnd.X && end.X > b.Position.X &&
               Position.Y < bEnd.Y && end.Y > b.Position.Y;
    }

    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);

    public override readonly string ToString() => $"{Position}, {Size}";
}
