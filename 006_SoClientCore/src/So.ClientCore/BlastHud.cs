using So.Contracts;
using So.Sim;
using So.Sim.Combat;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Net;
using So.Sim.World;

namespace So.ClientCore;

/// <summary>
/// The Blast mode HUD reads straight from what the client already has: OTHER
/// ships around, the bodies' protected space, the guns and the charges in the
/// magazines. Pure, so a frame reading of it is a test.
/// </summary>
public static class BlastHud
{
    /// <summary>The line-of-fire half width, metres, mirrored from the sim</summary>
    public const double LineReach = 60;

    /// <summary>The sim's rocket overshoot, metres</summary>
    public const double RocketOvershoot = 150;

    /// <summary>Near-ship reach, metres</summary>
    public const double NearReach = 150;

    /// <summary>Inside the ring: weapons off everywhere, so nothing on this screen
    /// may ever shout red there</summary>
    public static bool Protected(Vec2 at, IReadOnlyList<Body> bodies)
    {
        foreach (var b in bodies)
            if (b.Protects(at)) return true;
        return false;
    }

    /// <summary>Every OTHER ship around, ourselves excluded, rocks excluded</summary>
    public static List<BlastContact> Contacts(GameClient c, double alpha = 1)
    {
        var list = new List<BlastContact>();
        // With no Welcome yet the own id is 0, and every remote is kept.
        var own = c.Welcome?.YourShipId ?? 0;
        foreach (var v in c.Remotes)
        {
            if (v.Id == own) continue;
            if ((v.Combat.Flags & ShipFlags.IsRock) != 0) continue;
            var npc = c.NpcOf(v.Id);
            // && binds tighter, so this reads (npc is a pirate) || locked.
            var fair = npc != null && SensorView.IsPirate(npc) || TargetLocks.Locks(c, v);
            list.Add(new BlastContact(v.Id, c.NameOf(v.Id) ?? ClientText.T("a ship"),
                v.Present.Position, SensorView.Friendly(c, v), fair));
        }
        return list;
    }

    /// <summary>The warnings for a shot from <paramref name="ship"/> at the rock at <paramref name="rock"/>: the
    /// nearest ship not fair to hit within <see cref="LineReach"/> of the line of fire (to the rock and the
    /// rocket's overshoot past it), the nearest friendly within <see cref="NearReach"/> of the rock, and the
    /// nearest ship there with its distance</summary>
    public static BlastWarnings Warnings(Vec2 ship, Vec2 rock, IReadOnlyList<BlastContact> contacts)
    {
        var line = rock - ship;
        var length = line.Length;
        string? inLine = null, friendly = null, near = null;
        double inLineAt = double.MaxValue, friendlyAt = double.MaxValue, nearAt = double.MaxValue;
        foreach (var c in contacts)
        {
            var to = c.Position - ship;
            // along is the contact's distance projected onto the line of fire. A zero-length line
            // gives 0, which the along > 0 test then rejects.
            var along = length > 0 ? (to.X * line.X + to.Y * line.Y) / length : 0;
            // Max(0, ...) keeps rounding from taking the square root of a negative number.
            var off = Math.Sqrt(Math.Max(0, to.LengthSquared - along * along));
            // Ships behind the shooter are skipped, and fair targets never make the line warning.
            // With a rock 400 m away, a ship counts up to 550 m along the line and within 60 m of
            // it. A fair ship still counts as near or friendly below.
            if (!c.Fair && along > 0 && along <= length + RocketOvershoot && off <= LineReach && along < inLineAt)
                (inLine, inLineAt) = (c.Name, along);
            var gap = (c.Position - rock).Length;
            if (gap > NearReach) continue;
            if (c.Friendly && gap < friendlyAt) (friendly, friendlyAt) = (c.Name, gap);
            if (gap < nearAt) (near, nearAt) = (c.Name, gap);
        }
        // NearMetres is 0 when no ship is near.
        return new BlastWarnings(inLine, friendly, near, near is null ? 0 : nearAt);
    }

    /// <summary>The widest blast radius among the rocket drivers, 20 m where an
    /// ore-buster charge is loaded; 0 without rockets</summary>
    public static double BlastRadius(Fit fit, IReadOnlyList<MagazineInfo> magazines, out bool rockets)
    {
        rockets = false;
        var largest = 0.0;
        for (var drv = 0; drv < fit.Drivers.Count; drv++)
        {
            var d = fit.Drivers[drv].Module.Driver;
            if (d is not { Kind: ShotKind.Rocket or ShotKind.MicroMissile }) continue;
            rockets = true;
            // Magazines pair with drivers by index. A driver without a magazine entry reads as an
            // empty charge.
            var loaded = drv < magazines.Count ? magazines[drv].Item : "";
            // A loaded ore buster replaces the driver's own blast radius with 20 m.
            largest = Math.Max(largest, OreBuster(loaded) ? 20 : d.Blast);
        }
        return largest;
    }

    /// <summary>True when an ordinary rocket is loaded: the red ring and the
    /// AMBER "load an ore buster" alert read this, never the damage radius</summary>
    public static bool OrdinaryRocketsLoaded(Fit fit, IReadOnlyList<MagazineInfo> magazines)
    {
        for (var drv = 0; drv < fit.Drivers.Count; drv++)
        {
            var d = fit.Drivers[drv].Module.Driver;
            if (d is not { Kind: ShotKind.Rocket or ShotKind.MicroMissile }) continue;
            if (!OreBuster(drv < magazines.Count ? magazines[drv].Item : "")) return true;
        }
        return false;
    }

    /// <summary>The mode line: the loaded charge, an ore buster anywhere on the
    /// ship first; without one, the first gun, a beam or no weapon</summary>
    public static string ModeLine(Fit fit, IReadOnlyList<MagazineInfo> magazines)
    {
        string? charge = null;
        for (var drv = 0; drv < fit.Drivers.Count && drv < magazines.Count; drv++)
        {
            var loaded = magazines[drv].Item;
            if (loaded.Length == 0) continue;
            // The first loaded charge is kept unless an ore buster turns up later. The ore buster
            // wins and ends the search.
            if (OreBuster(loaded) || charge == null) charge = GameClient.ItemName(loaded);
            if (OreBuster(loaded)) break;
        }
        charge ??= fit.Drivers.Count > 0 ? ClientText.Name(fit.Drivers[0].Module.Name)
            : fit.Lasers.Count > 0 ? ClientText.T("beam, weak") : ClientText.T("no weapon");
        return ClientText.F("BLAST MODE  ·  {0}", charge);
    }

    /// <summary>The largest size among the fitted guns and lasers, or null
    /// when none is fitted</summary>
    public static ModuleSize? HeaviestWeapon(Fit fit)
    {
        ModuleSize? heaviest = null;
        foreach (var m in fit.Drivers)
            if (heaviest == null || m.Module.Type.Size > heaviest) heaviest = m.Module.Type.Size;
        foreach (var m in fit.Lasers)
            if (heaviest == null || m.Module.Type.Size > heaviest) heaviest = m.Module.Type.Size;
        return heaviest;
    }

    /// <summary>A rock's card lines, worst last: the fracture's own COUNTDOWN,
    /// then the blast loss against YOUR precision rank and the gun class at
    /// hand. Pure, so the panel and its test read one source.</summary>
    public static List<(string Text, BlastTone Tone)> CardLines(AsteroidView rock, int rank, ModuleSize? heaviest,
        double fractureSecondsLeft)
    {
        var lines = new List<(string, BlastTone)>();
        if (rock.Fractured && fractureSecondsLeft > 0)
        {
            // Rounding is upward, so 0.2 s shows 0:01 and 125 s shows 2:05.
            var secs = (int)Math.Ceiling(fractureSecondsLeft);
            lines.Add((ClientText.F("Fractured: lasers cut 75% faster for {0}.", $"{secs / 60}:{secs % 60:00}"), BlastTone.Good));
        }
        // Below rank 1 only the fracture countdown shows.
        if (rank < 1) return lines;
        if (!rock.OreKnown) { lines.Add((ClientText.T("Loss: unknown (scan the rock first)"), BlastTone.Muted)); return lines; }
        if (heaviest is not { } g) { lines.Add((ClientText.T("No gun fitted to blast with"), BlastTone.Bad)); return lines; }
        var gap = Blasting.ClassGap(g, rock.Ore);
        // Two or more classes light gives no loss figure, only the class needed.
        if (gap <= -2) { lines.Add((ClientText.F("Guns too light to break this ore (needs class {0})", ClassName(Blasting.ClassNeeded(rock.Ore))), BlastTone.Danger)); return lines; }
        var loss = Blasting.Loss(rock.Ore, Blasting.PrecisionFor(rank), gap);
        lines.Add((ClientText.F("A blast here destroys about {0:P0} of the extra ore.", loss),
            loss >= 0.4 ? BlastTone.Warning : BlastTone.Info));
        if (gap == -1) lines.Add((ClientText.F("Guns one class light (needs {0}): half the break, more loss", ClassName(Blasting.ClassNeeded(rock.Ore))), BlastTone.Bad));
        return lines;
    }

    /// <summary>True for the catalog ore-buster charge: the mode line's word, the
    /// UI's 20 m ring, the compact ammo summaries all read this one predicate</summary>
    public static bool OreBuster(string item)
    {
        var i = Ammo.IndexOf(item);
        return i >= 0 && Ammo.Items[i].OreBuster;
    }

    /// <summary>
    /// Every size above 3 reads xxl.
    /// </summary>
    private static string ClassName(int size) => size switch { 0 => "s", 1 => "m", 2 => "l", 3 => "xl", _ => "xxl" };

    /// <summary>The tone of a server combat line about a shot: "You hit ..."
    /// and "Stray shot from ..." get one; every other line is not attributed</summary>
    public static BlastTone? HitLine(string serverLine)
    {
        // This is an ordinal prefix match, so a line worded any other way returns null.
        if (serverLine.StartsWith("You hit ", StringComparison.Ordinal)) return BlastTone.Danger;
        if (serverLine.StartsWith("Stray shot from ", StringComparison.Ordinal)) return BlastTone.Bad;
        return null;
    }

}
