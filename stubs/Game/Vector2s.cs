// Stand-in for the game's Vector2s: a pair of whole numbers, used for zone coordinates.
using System;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;

    public Vector2s(int x, int y) { this.x = x; this.y = y; }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}
