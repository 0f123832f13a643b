/*
 * Builds the tooltip text for one skill-level column, giving the approximate XP cost of rank 1.
 */
using So.Sim.Skills;

namespace So.Client;

internal sealed partial class SkillsPanel : IFullPanel
{
    private string LevelTip(SkillCatalog c, int col)
    {
        if (col == 5) return T.Invoke("Capital: capital-ship gear and hulls, a separate goal. Rank 1 costs about 216,000 to 1,296,000 XP.");
        // Cost compounds once per column: column 0 stays at Base, while column 2 gives Base times
        // DepthGrowth squared.
        double b = c.Curve.Base; for (int i = 1; i <= col; i++) b *= c.Curve.DepthGrowth;
        return string.Format(T.Invoke("{0}: rank 1 costs about {1:N0} XP."), T.Invoke(LevelNames[col]), b);
    }
}
