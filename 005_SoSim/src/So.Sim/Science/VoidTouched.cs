using System.Text.Json.Serialization;
using So.Sim.Encounters;
using So.Sim.Fitting;

namespace So.Sim.Science;

/// <summary>What a case remembers of the void: when and where it was touched, its boon, how often
/// it survived, which guns carry the boost, and its crew.</summary>
public sealed class VoidMark
{
    public string Id { get; set; } = "";
    public long At { get; set; }
    public uint System { get; set; }
    public string Boon { get; set; } = "";
    /// <summary>
    /// Touch creates a mark at 0 and then increments it, so a fresh mark reads 1 either way.
    /// </summary>
    public int Survivals { get; set; } = 1;
    public List<string> Guns { get; set; } = new();
    public List<VoidCrewCard> Cards { get; set; } = new();

    /// <summary>The boosts this mark grants, derived.</summary>
    public VoidMods Mods => new()
    {
        Guns = string.Join('|', Guns.Order(StringComparer.Ordinal)),
        Shield = Boon == VoidTouched.Shield ? VoidTouched.Boost : 1,
        Armour = Boon == VoidTouched.Armour ? VoidTouched.Boost : 1,
    };

    /// <summary>
    /// Guns gets a new list and each card a new record, so editing the copy leaves the original's
    /// lists alone.
    /// </summary>
    public VoidMark Copy() => new()
    {
        Id = Id, At = At, System = System, Boon = Boon, Survivals = Survivals,
        Guns = Guns.ToList(),
        Cards = Cards.Select(c => c with { }).ToList(),
    };
}

/// <summary>One crew member's card.</summary>
public sealed record VoidCrewCard(string Key, string Name, string Role, string Second,
    string People, string Portrait, string Quirk, int Level, double Xp, long Joined);

/// <summary>What a Void-touched case reads back as: the guns that share one boost, and the shield
/// and armour factors. Never saved — derived.</summary>
public sealed record VoidMods
{
    public static readonly VoidMods None = new();
    /// <summary>
    /// Sorted ordinally when built, so two marks with the same guns give equal strings and equal
    /// records.
    /// </summary>
    public string Guns { get; init; } = ""; // '|' list
    public double Shield { get; init; } = 1;
    public double Armour { get; init; } = 1;

    /// <summary>
    /// This is record value equality: any mods with no guns and both factors at 1 count as None.
    /// </summary>
    public bool IsNone => this == None;
    /// <summary>
    /// Splitting an empty string yields one empty entry, so without the length guard an empty
    /// socket name would match.
    /// </summary>
    public bool IsGun(string socket) => Guns.Length > 0 && Array.IndexOf(Guns.Split('|'), socket) >= 0;
}

/// <summary>The Void Touched wreck case: survive an in-void fight, and the case's own guns remember -
/// a boost that sticks per gun per case.</summary>
public static class VoidTouched
{
    public const double Chance = 0.01;
    public const double Boost = 1.10;
    public const string Shield = "shield";
    public const string Armour = "armour";
    public const int MorphCap = 6;
    public const string Morph = "void";
    public const string OverlayAsset = "enc.overlay.void";
    public const string BeamAsset = "enc.beam.void";
    public const string GlowAsset = "enc.glow.void";
    public const string TrailAsset = "enc.trail.void";

    public static bool CanTouch(HullDef hull) => !hull.IsCraft; // craft can't host one

    public static bool IsGun(ModuleDef m) => m.Beam != null || m.Driver != null;

    /// <summary>Survived: grow what the case remembers, and report the guns that DIDN'T remember -
    /// those are the ones this survival added.</summary>
    public static IReadOnlyList<string> Touch(ref VoidMark? mark, Fit fit, string id, uint system, long now, double boonRoll)
    {
        // A roll below 0.5 gives the shield boon, otherwise armour. The boon is fixed at first
        // touch and never rerolled.
        mark ??= new() { Id = id, At = now, System = system, Boon = boonRoll < .5 ? Shield : Armour, Survivals = 0 };
        mark.Survivals++;
        var grown = new List<string>();
        foreach (var gun in fit.Modules)
        {
            // Sockets are keyed by name, so a gun already remembered is neither re-added nor
            // reported as grown.
            if (!IsGun(gun.Module) || mark.Guns.Contains(gun.Name)) continue;
            mark.Guns.Add(gun.Name);
            grown.Add(gun.Name);
        }
        return grown;
    }

    /// <summary>A refit changes what the case remembers: a gun swapped out sheds its boost, and a
    /// socket that left with the hull is forgotten. Returns the sockets that shed the boost.</summary>
    public static IReadOnlyList<(string Socket, string FromModule)> Refitted(
        VoidMark mark, Fit before, Fit next)
    {
        var shed = new List<(string, string)>();
        foreach (var socket in mark.Guns.ToArray()) // a copy: `Guns` mutates mid-walk
        {
            var was = before.In(socket);
            // A socket missing from the old fit is dropped without being reported as shed.
            if (was == null) { mark.Guns.Remove(socket); continue; }   // the socket left with the hull
            var now = next.In(socket);
            // An emptied socket has a null module here, so it counts as a swap and sheds the
            // boost.
            if (now?.Id == was.Id) continue;                            // untouched
            shed.Add((socket, was.Id));
            mark.Guns.Remove(socket);
        }
        return shed;
    }

    /// <summary>The boon a mark carries, or empty without one.</summary>
    public static string BoonCode(VoidMark? mark) => mark?.Boon ?? "";
}
