namespace So.Client;

/// <summary>
/// The craft shop's model for one installed module: the model file, its scale factor, which kit
/// supplied it, its set, and the class, band and paint it was picked by.
/// </summary>
internal sealed record KitPick(
    string Model,
    float Scale,
    KitSource Source,
    string Set,
    ModuleClass Class,
    string Band,
    string Paint);
