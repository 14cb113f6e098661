// Part of the engine stand-in (plain replacement for GodotSharp): axis-aligned integer rectangle.
using System;

namespace Godot;

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position;
    public Vector2I Size;

    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }

    public Vector2I End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    // Touching edges do not count as intersecting.
    public readonly bool Intersects(Rect2I b)
    {
        Vector2I end = End, bEnd = b.End;
        return Position.X < bEnd.X && end.X > b.Position.X &&
               Position.Y < bEnd.Y && end.Y > b.Position.Y;
    }

    public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object? obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);

    public override readonly string ToString() => $"{Position}, {Size}";
}
