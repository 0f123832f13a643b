namespace So.Sim.Skills;

/// <summary>
/// The ten skill trees as groups over the flat skill id table. Purely grouping.
/// </summary>
public static class SkillTrees
{
    public const string Flight = "flight";
    public const string Weapons = "weapons";
    public const string Survey = "survey";
    public const string Mining = "mining";
    public const string Manufacturing = "manufacturing";
    public const string Salvage = "salvage";
    public const string Commerce = "commerce";
    public const string Leadership = "leadership";
    public const string Remote = "remote";
    public const string Science = "science";

    /// <summary>
    /// Ten trees in a fixed order; anything that iterates this list sees them in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Flight, Weapons, Survey, Mining, Manufacturing, Salvage, Commerce, Leadership, Remote, Science];
}
