using So.Sim;
using So.Sim.Territory;
using So.UI;
using System.Numerics;

namespace So.Client;

/// <summary>A held structure's readout: its name, its holder, the role naming what it does, whether its mounts are
/// armed, and an optional detail line.</summary>
internal sealed record StructureNote(string Name, string Holder, string Role, bool Armed = false, string Detail = "");

/// <summary>One structure as the scene settled it for the current frame: the id the click names, its readout
/// and where it stands, cut from the same placement so the readout sits on the thing it names.</summary>
internal sealed record StructurePick(uint Id, StructureNote Note, Vec2 Centre, float Height, double Radius)
{
    /// <summary>The focus a click on the structure opens: its name, centre and radius, as a structure.</summary>
    public FocusTarget Target => new(Note.Name, Centre, Radius, FocusKind.Structure, Id);
}

/// <summary>The pure half of structure picking: the footprint a structure's settled world transform puts on the chart
/// and the lines its readout reads. Split out so the geometry can be checked without a renderer or a window.</summary>
internal static class StructurePicks
{
    /// <summary>A click needs something to hit: a one-axis flat stack rounds down to a footprint the cursor cannot
    /// land on, so no footprint is smaller than this.</summary>
    public const double MinRadius = 25;

    /// <summary>The settled placement's chart footprint: the centre of the written hull box's eight corners in world
    /// space, and half its larger chart extent (x or z) as the radius, never below MinRadius.</summary>
    public static (Vector3 Bounds, double Radius) Bounds(in Matrix4x4 world, Vector3 lo, Vector3 hi)
    {
        // Seeded at the float extremes so the first transformed corner sets both bounds.
        var mn = new Vector3(float.MaxValue);
        var mx = new Vector3(float.MinValue);
        for (int k = 0; k < 8; k++)
        {
            // Bits 0, 1 and 2 of k pick lo or hi for x, y and z, so k=5 is (hi.X, lo.Y, hi.Z). All
            // eight corners are transformed because a rotated box's extremes need not be the
            // transformed lo and hi.
            var p = Vector3.Transform(new Vector3((k & 1) == 0 ? lo.X : hi.X, (k & 2) == 0 ? lo.Y : hi.Y, (k & 4) == 0 ? lo.Z : hi.Z), world);
            mn = Vector3.Min(mn, p);
            mx = Vector3.Max(mx, p);   // world space, whose x/z is the chart
        }
        // Height (y) is left out of the radius. A box spanning 30 in x and 80 in z gives radius
        // 40; one spanning 10 by 0 gives 5, raised to 25.
        return ((mn + mx) * 0.5f, Math.Max(MinRadius, Math.Max(mx.X - mn.X, mx.Z - mn.Z) * 0.5));               // the chart footprint
    }

    /// <summary>A world point's place on the chart (Z is the chart's -Y): the centre a structure's box is read from,
    /// so the readout sits where the mark does.</summary>
    public static Vec2 OnPlane(Vector3 world) => new(world.X, -(double)world.Z);

    /// <summary>The readout a structure's click opens. The holder line leads and is always there, then the role,
    /// then the armed line and the detail when they apply.</summary>
    public static List<string> Lines(StructureNote n)
    {
        var lines = new List<string>
        {
            // With no holder named the line reads 'Held by nobody'.
            n.Holder.Length > 0 ? Loc.F("Held by {0}", n.Holder) : Loc.T("Held by nobody"), n.Role,
        };
        if (n.Armed) lines.Add(Loc.T("Armed: its guns fire on hostiles"));
        // The default empty Detail adds no line, so the readout runs two to four lines.
        if (n.Detail.Length > 0) lines.Add(n.Detail);
        return lines;
    }
}
