using So.Sim.Skills;

namespace So.Sim.Fitting;

public sealed partial class Fit
{
    /// <summary>The pilot skills this fit was computed with.</summary>
    public SkillEffects Skills => _skills;
}
