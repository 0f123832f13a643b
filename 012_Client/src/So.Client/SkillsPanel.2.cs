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
    private sealed record RouteNode(SkillDef Skill, int Column, int Row, PathStep? Out);
}
