using So.Sim.Combat;

namespace So.Sim.Fitting;

public sealed record SocketDef(string Name, Mount Mount, IReadOnlyList<ModuleType> Accepts)
{
    // An outfit socket takes any internal-ok module whose outfit size
    // fits its room. Any other socket takes the module's own type, or
    // failing that its alternative kind at the same size.
    public bool Takes(ModuleDef module) =>
        IsOutfit
            ? module.InternalOk && OutfitSeu.Of(module.Type.Size) <= OutfitRoom
            : Takes(module.Type)
                || (module.AltKind is { } alt
                    && Takes(module.Type with { Kind = alt }));

    /// An outfit socket.
    public bool IsOutfit =>
        Accepts.Count > 0 && Accepts[0].Kind == ModuleKind.Outfit;

    /// A light socket.
    public bool IsLight =>
        Accepts.Count > 0 && Accepts[0].Kind == ModuleKind.Light;

    /// The outfit room an outfit socket offers, SEU — the size of
    /// the outfit it accepts; smaller outfits nest.
    public double OutfitRoom => IsOutfit ? OutfitSeu.Of(Accepts[0].Size) : 0;

    // Direct containment first; otherwise a type one size below an
    // accepted one also fits. Outfits never range.
    public bool Takes(ModuleType type) =>
        Accepts.Contains(type) || ThroughCollar(type);

    /// True where a module one size smaller than a type this socket
    /// accepts would fit — the collar rule behind Takes.
    public bool ThroughCollar(ModuleType type)
    {
        // A type the socket already accepts directly is not a collar fit. XXL has no larger size,
        // and outfits never range.
        if (Accepts.Contains(type)
            || type.Size is ModuleSize.XXL || type.Kind == ModuleKind.Outfit)
        {
            return false;
        }
        // Looks one size up: a socket accepting Weapon L takes Weapon M. This relies on ModuleSize
        // values being consecutive.
        return Accepts.Contains(type with { Size = (ModuleSize)((byte)type.Size + 1) });
    }
}
