using System.Numerics;

namespace So.UI;

/// <summary>Physical pixels. Origin top-left, matching the mouse coordinates.</summary>
public readonly record struct UiRect(float X, float Y, float W, float H)
{
    public float Right => X + W;
    public float Bottom => Y + H;

    /// <summary>
    /// Half-open: the right and bottom edges lie outside, so adjacent rects never both contain a
    /// point.
    /// </summary>
    public bool Contains(Vector2 p) => p.X >= X && p.X < Right && p.Y >= Y && p.Y < Bottom;
}
