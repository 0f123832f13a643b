using System.Numerics;
using So.Client.Gfx;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>
/// The painter behind the workshop, the loadout and the chassis card: it draws a hull posed as
/// each asks and hands back the picture as a texture id.
/// </summary>
internal interface IStageArt
{
    /// <summary>True where a simplified silhouette is preferred over a full scene.</summary>
    bool Low { get; }
    /// <summary>The model being flown here, or null where there is none.</summary>
    ShipModel? Flown { get; }
    /// <summary>Renders <paramref name="model"/> placed by <paramref name="world"/> into a <paramref name="w"/> by <paramref name="h"/> target and returns the texture id, or zero where it cannot be shown.</summary>
    int Picture(string key, ShipModel model, in Matrix4x4 world, SpaceCamera camera, int w, int h);
    /// <summary>A silhouette for <paramref name="model"/>, or null where none exists.</summary>
    (int Image, ImpostorCell Cell)? Silhouette(ShipModel model);
    /// <summary>The chassis card for <paramref name="hullId"/>, or zero where there is none.</summary>
    int Card(string hullId, int w, int h);

    /// <summary>The flown ship with <paramref name="fit"/> mounted on it, for the fit planner; null where it is not available.</summary>
    public ShipModel? PlanModel(Fit fit) => null;
}

/// <summary>A fitted module as the workshop draws it: where it sits, what it is and whether it fits.</summary>
internal readonly record struct StageMark(string Socket, string Label, string Detail, string Module, bool Chosen, bool Compatible);
