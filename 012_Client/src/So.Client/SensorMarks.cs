/*
 * Draws sensor contacts into a DrawList: a ship becomes a filled arrowhead whose tint, scale,
 * outline and rings come from its ContactMarks, followed by small role glyphs to its right. A rock
 * is drawn by TierShape in a colour from its known ore or its sweep family, or as a grey dot if
 * neither is known. Every size scales by s, and fade multiplies every alpha.
 */
using So.ClientCore;
using So.Sim;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.Survey;
using So.UI;

namespace So.Client;

/// <summary>
/// How sensed things are drawn: ship contacts as arrowheads with rings and role marks,
/// rocks by what scan has revealed about them.
/// </summary>
internal static class SensorMarks
{
    public readonly static uint RockGrey = Theme.Rgba(150, 150, 150, 170);

    public readonly static uint Halo = Theme.Rgba(255, 255, 255, 210);

    /// <summary>One colour per <see cref="OreFamily"/>, with a colour-blind-safe alternative.</summary>
    public static uint FamilyColour(OreFamily family)
    {
        return family switch
        {
            OreFamily.Scrap => Theme.ColourBlind ? Theme.Rgba(204, 121, 167, 255) : Theme.Rgba(186, 176, 160, 255),
            OreFamily.Structure => Theme.ColourBlind ? Theme.Rgba(0, 158, 115, 255) : Theme.Rgba(70, 200, 180, 255),
            OreFamily.Energy => Theme.ColourBlind ? Theme.Rgba(240, 228, 66, 255) : Theme.Rgba(236, 196, 70, 255),
            OreFamily.Volatile => Theme.ColourBlind ? Theme.Rgba(86, 180, 233, 255) : Theme.Rgba(150, 200, 240, 255),
            OreFamily.Circuit => Theme.ColourBlind ? Theme.Rgba(0, 114, 178, 255) : Theme.Rgba(120, 196, 110, 255),
            _ => Theme.Rgba(150, 150, 150, 255),
        };
    }

    /// <summary>
    /// Indexed by SizeClass 0 to 3; any other value scales by 1. For example, SizeClass 2 with size
    /// 8 gives a radius of 10.
    /// </summary>
    private static readonly float[] ClassScale = new float[4] { 0.8f, 1f, 1.25f, 1.5f };

    /// <summary>
    /// A ship, at screen point <paramref name="p"/>, sized to <paramref name="size"/> px, oriented along
    /// <paramref name="forward"/> (world-relative so the screen flip is handled here).
    /// </summary>
    public static void Contact(DrawList d, System.Numerics.Vector2 p, Vec2 forward, float size, ContactMarks m, float s, double time, float fade = 1f)
    {
        uint tint = (m.Hostile ? Theme.Hostile : (m.Friendly ? Theme.Friendly : Theme.Neutral));
        float classScale = ((m.SizeClass >= 0 && m.SizeClass <= 3) ? ClassScale[m.SizeClass] : 1f);
        // A negative Brightness dims the mark to 55%, so fade 0.5 gives alpha 0.275.
        float alpha = fade * ((m.Brightness < 0) ? 0.55f : 1f);
        float radius = size * classScale;
        // Y is negated to turn the world direction into a screen direction.
        System.Numerics.Vector2 ahead = new System.Numerics.Vector2((float)forward.X, (float)(0.0 - forward.Y));
        // A near-zero forward vector points the mark up the screen, because normalizing a zero
        // vector would give NaN coordinates.
        if (ahead.LengthSquared() < 1E-06f)
        {
            ahead = -System.Numerics.Vector2.UnitY;
        }
        ahead = System.Numerics.Vector2.Normalize(ahead);
        // The forward vector rotated by 90 degrees, used to spread the wings sideways.
        System.Numerics.Vector2 side = new System.Numerics.Vector2(0f - ahead.Y, ahead.X);
        System.Numerics.Vector2 nose = p + ahead * radius;
        System.Numerics.Vector2 wing = p - ahead * radius * 0.7f + side * radius * 0.75f;
        System.Numerics.Vector2 otherWing = p - ahead * radius * 0.7f - side * radius * 0.75f;
        // The wings sit 0.7 radius behind p, so the notch cuts 0.35 radius deep for non-hostile
        // marks and 0.6 deep for hostile ones. With radius 10 that puts the notch 3.5 or 1 px
        // behind p.
        System.Numerics.Vector2 notch = p - ahead * radius * ((!m.Hostile) ? 0.35f : 0.1f);
        uint fill = DrawList.WithAlpha(tint, alpha);
        d.ConvexFill([nose, wing, notch, otherWing], fill);
        // Line width is rounded to whole pixels and is never below 1.
        float lineWidth = MathF.Max(1f, MathF.Round(s));
        if (m.Brightness > 0)
        {
            uint outline = DrawList.WithAlpha(Theme.Rgba(255, 255, 255, 255), alpha);
            d.Polyline([nose, wing, notch, otherWing], lineWidth, outline, true);
        }
        if (m.SizeClass == 3)
        {
            // The largest class gets an outer triangle, pushed 2 to 3 s beyond the arrowhead's
            // nose and wings.
            d.Polyline([
                p + ahead * (radius + 3f * s),
                p - ahead * (radius * 0.7f + 2f * s) + side * (radius * 0.75f + 3f * s),
                p - ahead * (radius * 0.7f + 2f * s) - side * (radius * 0.75f + 3f * s)
            ], lineWidth, fill, true);
        }
        if (m.Friendly)
        {
            d.Ring(p, radius + 3f * s, lineWidth, fill);
        }
        if (m.Hostile)
        {
            // pulse swings between 0 and 1 about every 1.26 time units. The ring grows by up to 2s
            // and its alpha ranges from 0.4 to 0.9 of the mark's alpha.
            float pulse = 0.5f + 0.5f * MathF.Sin((float)(time * 5.0));
            d.Ring(p, radius + 3f * s + pulse * 2f * s, lineWidth, DrawList.WithAlpha(tint, alpha * (0.4f + 0.5f * pulse)));
        }
        if (m.Threat)
        {
            // Drawn at radius + 6s, outside the friendly and hostile rings.
            d.Ring(p, radius + 6f * s, lineWidth, DrawList.WithAlpha(Theme.Warning, alpha * 0.85f));
        }
        // Role glyphs run left to right from just past the ring, each advancing markX by 3.5s.
        // Bays is last, so it needs no advance.
        float markX = p.X + radius + 2.5f * s;
        uint markColour = DrawList.WithAlpha(tint, alpha * 0.9f);
        if ((m.Roles & ContactRoles.Armed) != 0)
        {
            d.Line(new System.Numerics.Vector2(markX, p.Y - 2.5f * s), new System.Numerics.Vector2(markX + 2f * s, p.Y - 4.5f * s), lineWidth, markColour);
            markX += 3.5f * s;
        }
        if ((m.Roles & ContactRoles.Miner) != 0)
        {
            d.Circle(new System.Numerics.Vector2(markX + 1f * s, p.Y - 3.5f * s), 1.1f * s, markColour);
            markX += 3.5f * s;
        }
        if ((m.Roles & ContactRoles.Bays) != 0)
        {
            d.Line(new System.Numerics.Vector2(markX, p.Y - 3.5f * s), new System.Numerics.Vector2(markX + 3f * s, p.Y - 3.5f * s), lineWidth, markColour);
        }
    }

    /// <summary>A rock by what scan has told you about it. Unknown rock stays the background tone.</summary>
    public static void Rock(DrawList d, System.Numerics.Vector2 at, AsteroidView rock, float s, float fade = 1f)
    {
        // A known ore takes precedence over sweep results.
        if (rock.OreKnown)
        {
            uint colour = DrawList.WithAlpha(ScanText.OreColour(rock), fade);
            TierShape(d, at, Ores.Tier(rock.Ore), colour, s);
            return;
        }
        if (rock.Swept)
        {
            // A negative SweepFamily means the family is still unknown, so the rock is drawn light
            // grey at the swept tier.
            uint colour = DrawList.WithAlpha((rock.SweepFamily >= 0) ? FamilyColour((OreFamily)(byte)rock.SweepFamily) : Theme.Rgba(190, 190, 190, 210), fade);
            TierShape(d, at, (int)rock.SweepTier, colour, s);
            return;
        }
        d.Circle(at, 1.3f * s, DrawList.WithAlpha(RockGrey, fade));
    }

    /// <summary>
    /// Tier 2+ rock is a diamond, T1 is a dot with a short stem, anything lower a small dot.
    /// Shape carries the tier, never colour alone.
    /// </summary>
    public static void TierShape(DrawList d, System.Numerics.Vector2 at, int tier, uint colour, float s)
    {
        if (tier >= 2)
        {
            Icons.Diamond(d, at, 2.4f * s, colour, filled: true);
            return;
        }
        if (tier == 1)
        {
            d.Circle(at, 1.5f * s, colour);
            // The stem runs from 2.2s to 4.2s above the centre, clear of the 1.5s dot.
            d.Line(at + new System.Numerics.Vector2(0f, -2.2f * s), at + new System.Numerics.Vector2(0f, -4.2f * s), MathF.Max(1f, MathF.Round(s)), colour);
            return;
        }
        d.Circle(at, 1.5f * s, colour);
    }
}
