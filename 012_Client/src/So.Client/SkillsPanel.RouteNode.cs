using System.Numerics;
using So.Client.Gfx;
using So.Contracts;
using So.Sim.Skills;
using So.Assets;
using So.Sim;
using So.UI;

namespace So.Client;

internal sealed partial class SkillsPanel : IFullPanel
{
    /// <summary>
    /// One route step: the skill's node, the column and row it sits in, and the directed route
    /// edge leaving it (null at the route's end).
    /// </summary>
    internal sealed class RouteNode(SkillDef skill, SkillSet skills)
    {
        public SkillDef Skill { get; } = skill;
        public int Column { get; set; }
        public int Row { get; set; }
        /// <summary>The plan's step training this skill; null for a held prerequisite.</summary>
        public PathStep? Out { get; set; }
        /// <summary>Where the step falls in the plan, from 1; 0 off the plan.</summary>
        public int Step { get; set; }
        /// <summary>On the costliest chain of predecessors back from the goal.</summary>
        public bool Gold { get; set; }
        /// <summary>The pilot already has the rank the plan asks of it.</summary>
        public bool Held => Out is null || skills.Rank(Skill.Id) >= Out.ToRank;
        /// <summary>Not held yet, but practised some way toward it.</summary>
        public bool Started => !Held && (skills.Rank(Skill.Id) > 0 || skills.Progress(Skill.Id) > 0);
        /// <summary>
        /// With no step, both ranks read the current rank, so a held prerequisite shows the rank it
        /// already has.
        /// </summary>
        public int FromRank => Out?.FromRank ?? skills.Rank(Skill.Id);
        public int ToRank => Out?.ToRank ?? skills.Rank(Skill.Id);
        /// <summary>
        /// A held prerequisite adds no XP.
        /// </summary>
        public long Xp => Out?.Xp ?? 0;
    }

    /// <summary>A link from a to b: a cubic leaving and entering level (upright when
    /// <paramref name="upright"/>), bowed out to the right by <paramref name="bow"/> where
    /// both ends sit on right edges, dashed when <paramref name="dash"/> is above zero.</summary>
    private static void Curve(DrawList d, Vector2 a, Vector2 b, float thickness, uint color,
                              float dash, float bow, bool upright)
    {
        Vector2 c1, c2;
        // Upright splits the vertical gap between the control points, a bow pushes both points
        // right, and otherwise each point takes half the horizontal gap.
        if (upright) { float v = (b.Y - a.Y) / 2; (c1, c2) = (a + new Vector2(0, v), b - new Vector2(0, v)); }
        else if (bow > 0) (c1, c2) = (a + new Vector2(bow, 0), b + new Vector2(bow, 0));
        else { float h = (b.X - a.X) / 2; (c1, c2) = (a + new Vector2(h, 0), b - new Vector2(h, 0)); }
        // There are 25 samples, and t runs from 0 to 1 inclusive, so the first and last points
        // land exactly on a and b.
        Span<Vector2> pts = stackalloc Vector2[25];
        for (int i = 0; i < pts.Length; i++)
        {
            float t = i / (float)(pts.Length - 1), u = 1 - t;
            pts[i] = u * u * u * a + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * b;
        }
        if (dash > 0) Dashed(d, pts, thickness, color, dash);
        else d.Polyline(pts, false, thickness, color);
    }
}
