using System.Numerics;
using So.ClientCore;
using So.Contracts;
using So.UI;

namespace So.Client;

/// <summary>A draw list with an offset: everything drawn through it is shifted by X and Y.</summary>
internal readonly record struct Plate(DrawList Draw, float X, float Y)
{
    public void Text(UiFont font, float x, float y, string text, uint colour) => Draw.Text(font, X + x, Y + y, text, colour);
    /// <summary>
    /// Only the corner is shifted; width and height pass through unchanged, so a rect at (5,5) on a
    /// plate at (10,20) draws at (15,25).
    /// </summary>
    public void Rect(UiRect r, uint colour) => Draw.Rect(new UiRect(X + r.X, Y + r.Y, r.W, r.H), colour);
}

/// <summary>The look of one weapon: its colours, width and strength.</summary>
internal readonly record struct WeaponLook(Vector3 Haze, Vector3 Glow, Vector3 Core,
    float Width, float Gain, float Impact, int Tier, WeaponPeople People, float Hue);
