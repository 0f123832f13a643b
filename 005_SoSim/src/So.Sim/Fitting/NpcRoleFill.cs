/*
 * Chooses the modules a non-player hull gets on top of its factory layout. Layout is the entry
 * point. It runs Typed (class- and maker-specific swaps plus at most one own-book weapon) and
 * Internal (one bay family across the outfit sockets), then merges both over the factory entries.
 * Extras then adds utility modules and an EMP projector to that merged layout, keeping each one
 * only if Fit.TryCreate still accepts the whole layout. Candidates come from Largest, which
 * converts shared-catalog modules to the hull's standard, or from OwnLargest, which takes only
 * modules native to that standard. Entries are keyed by socket name, and a later stage's entry
 * replaces an earlier one in the same socket.
 */
using So.Sim.Social;

namespace So.Sim.Fitting;

// Which own-faction modules a non-player hull carries, read off its role, class
// and faction: the internal bay family, the typed gaps, the own-book weapon and
// the utility extras. Each fill picks the largest fitting module of a family.
public static class NpcRoleFill
{
    /// <summary>
    /// Per socket standard, the family whose factory-fitted hardpoints may be swapped (Primary),
    /// and per class name the own-book families to try in that order. Standards or classes missing
    /// here get no own-book weapon.
    /// </summary>
    private static readonly Dictionary<SocketStandard, (string Primary, Dictionary<string, string[]> Class)> OwnWeapons =
        new()
        {
            [SocketStandard.Ai] = ("protocol_laser_turret", new(StringComparer.Ordinal)
            {
                ["light_fighter"] = ["arc_projector"],
                ["interceptor"] = ["arc_projector"],
                ["scout"] = ["arc_projector"],
                ["gunship"] = ["sighting_lance"],
                ["frigate"] = ["interval_battery"],
                ["destroyer"] = ["proof_missile", "interval_battery"],
                ["cruiser"] = ["interval_battery"],
                ["battleship"] = ["sighting_lance"],
            }),
            [SocketStandard.Organic] = ("acid_lance", new(StringComparer.Ordinal)
            {
                ["light_fighter"] = ["corroding_lance"],
                ["interceptor"] = ["corroding_lance"],
                ["scout"] = ["corroding_lance"],
                ["gunship"] = ["barbed_tendril"],
                ["frigate"] = ["maw_crusher", "blinding_spore_pod"],
                ["destroyer"] = ["barbed_tendril", "corroding_lance"],
                ["cruiser"] = ["swarm_launcher", "maw_crusher"],
                ["battleship"] = ["maw_crusher", "swarm_launcher"],
            }),
        };

    /// <summary>
    /// Families that count as own-book weapons already present in a factory fit; OwnWeapon adds
    /// nothing when any factory module belongs to one of them.
    /// </summary>
    private static readonly HashSet<string> OwnFamilies = new(StringComparer.Ordinal)
    {
        "arc_projector", "sighting_lance", "interval_battery", "proof_missile",
        "shard_screen", "census_designator", "barbed_tendril", "blinding_spore_pod",
        "swarm_launcher", "corroding_lance", "maw_crusher",
    };

    /// <summary>
    /// The first matching rule wins, so the order of checks decides the result: a hull tagged both
    /// long_range and freight gets fuel_tank, not cargo_pod. Null means the hull gets no internal
    /// bay fill.
    /// </summary>
    public static string? BayFamily(HullDef hull)
    {
        if (hull.Faction == "tithers" || hull.Maker.Contains("Slagpit", StringComparison.Ordinal))
        {
            return "fuel_tank";
        }

        if (hull.Has("long_range"))
        {
            return "fuel_tank";
        }
        if (hull.Has("freight") || hull.Has("salvage"))
        {
            return "cargo_pod";
        }
        if (hull.Has("mining"))
        {
            return "ore_hopper";
        }
        if (hull.Has("colony"))
        {
            return "colonist_berth";
        }
        if (hull.Has("expedition"))
        {
            return "passenger_cabin";
        }
        if (hull.Has("warship"))
        {
            return "reactor";
        }
        return null;
    }

    /// <summary>
    /// Each outfit socket gets the largest module of the bay family that fits its OutfitRoom.
    /// Sockets where no module fits are left out of the result rather than given an empty entry.
    /// </summary>
    public static IReadOnlyList<LayoutEntry> Internal(HullDef hull)
    {
        var family = hull.IsCraft ? null : BayFamily(hull);
        if (family is null)
        {
            return [];
        }

        var filled = new List<LayoutEntry>();
        foreach (var socket in hull.Sockets)
        {
            if (!socket.IsOutfit)
            {
                continue;
            }

            var module = Largest(hull, family, socket.OutfitRoom, socket);
            if (module is not null)
            {
                filled.Add(new LayoutEntry(socket.Name, module.Id));
            }
        }

        return filled;
    }

    // The typed-gap fill: a tanker's fuel transfer hose, a tender's escort berth,
    // the shard cannon in every mass-driver hardpoint of the Slagpit hulls, and
    // the hull's own-book weapon.
    public static IReadOnlyList<LayoutEntry> Typed(HullDef hull)
    {
        if (hull.IsCraft)
        {
            return [];
        }

        var list = new List<LayoutEntry>();

        // Fills only the first non-outfit socket that matches the predicate and has a fitting
        // module of the family, so each call adds at most one entry. Room is the largest size the
        // socket accepts.
        void Swap(Func<SocketDef, bool> where, string family)
        {
            foreach (var socket in hull.Sockets)
            {
                if (socket.IsOutfit || !where(socket))
                {
                    continue;
                }

                var module = Largest(hull, family, OutfitSeu.Of(socket.Accepts.Max(a => a.Size)), socket);
                if (module is not null)
                {
                    list.Add(new LayoutEntry(socket.Name, module.Id));
                    return;
                }
            }
        }

        if (hull.ClassName == "tanker")
        {
            Swap(s => s.Accepts.Any(a => a.Kind == ModuleKind.Utility), "fuel_transfer_hose");
        }

        if (hull.ClassName == "tender")
        {
            Swap(s => s.Accepts.Any(a => a.Kind == ModuleKind.Bay && a.Size >= ModuleSize.M), "escort_berth");
        }

        if (hull.Faction == "tithers" || hull.Maker.Contains("Slagpit", StringComparison.Ordinal))
        {
            // Mass-driver hardpoints are found by the root family of the factory module in each
            // socket, so any variant of a mass driver counts.
            var drivers = new HashSet<string>(
                hull.Factory.Where(e => Modules.Find(e.Module) is { } m
                        && OriginModules.FamilyOf(m.RootId).Family == "mass_driver")
                    .Select(e => e.Socket),
                StringComparer.Ordinal);
            Swap(s => drivers.Contains(s.Name), "shard_cannon");
        }

        // The typed entries are passed along so the own-book weapon never goes into a socket a
        // swap has already claimed.
        list.AddRange(OwnWeapon(hull, list));

        return list;
    }

    private static IReadOnlyList<LayoutEntry> OwnWeapon(HullDef hull, List<LayoutEntry> taken)
    {
        // Craft, standards without a table and classes without an entry all yield nothing.
        if (hull.IsCraft || !OwnWeapons.TryGetValue(hull.Standard, out var table)
            || !table.Class.TryGetValue(hull.ClassName, out var taxa))
        {
            return [];
        }

        // A hull whose factory fit already carries an own-book weapon gets none added.
        if (hull.Factory.Any(e => Modules.Find(e.Module) is { Id: var iid }
            && OwnFamilies.Contains(OriginModules.FamilyOf(iid).Family)))
        {
            return [];
        }

        // Only sockets whose factory module is of the standard's Primary family are candidates for
        // replacement.
        var hardpoints = new HashSet<string>(
            hull.Factory.Where(e => Modules.Find(e.Module) is { } m
                    && OriginModules.FamilyOf(m.Id).Family == table.Primary)
                .Select(e => e.Socket),
            StringComparer.Ordinal);
        foreach (var socket in hull.Sockets)
        {
            if (socket.IsOutfit || !hardpoints.Contains(socket.Name) || taken.Any(t => t.Socket == socket.Name))
            {
                continue;
            }

            // Families are tried in table order for each socket, and the first module found ends
            // the search. For example, an AI destroyer tries proof_missile before
            // interval_battery, so the result is a single entry.
            foreach (var family in taxa)
            {
                var module = OwnLargest(hull, family, OutfitSeu.Of(socket.Accepts.Max(a => a.Size)), socket);
                if (module is not null)
                {
                    return [new LayoutEntry(socket.Name, module.Id)];
                }
            }
        }

        return [];
    }

    private static ModuleDef? OwnLargest(HullDef hull, string family, double room, SocketDef socket)
    {
        ModuleDef? best = null;
        foreach (var module in Modules.All)
        {
            // Unlike Largest, this keeps only catalog modules already built to the hull's
            // standard, skipping adapted and unique ones. The 1e-9 slack stops floating-point
            // rounding from rejecting a module whose size equals the room exactly.
            if (module.Standard != hull.Standard || module.AdaptedFrom is not null || module.Unique is not null
                || OriginModules.FamilyOf(module.Id).Family != family || OutfitSeu.Of(module.Type.Size) > room + 1e-9
                || !socket.Takes(module) || !Fit.NativeOnlyAllows(hull, module))
            {
                continue;
            }

            // The strict comparison keeps the first module met among those of equal size.
            if (best is null || module.Type.Size > best.Type.Size)
            {
                best = module;
            }
        }
        return best;
    }

    // The factory layout with the typed gaps, the internal bays and the utility
    // extras applied; the factory layout itself when nothing was added.
    public static IReadOnlyList<LayoutEntry> Layout(HullDef hull)
    {
        var typed = Typed(hull);
        var bays = Internal(hull);
        var layout = FactoryLayout(hull, typed, bays);
        var extras = Extras(hull, layout);
        // When nothing was added, the hull's own Factory list object is returned rather than a
        // rebuilt copy.
        if (typed.Count == 0 && bays.Count == 0 && extras.Count == 0)
        {
            return hull.Factory;
        }

        return Apply(layout, extras);
    }

    /// <summary>
    /// Typed entries replace factory entries in the same socket. Bay entries are added only to
    /// sockets the factory layout leaves empty, so factory-fitted internals stay as they are.
    /// </summary>
    private static List<LayoutEntry> FactoryLayout(HullDef hull, IReadOnlyList<LayoutEntry> typed, IReadOnlyList<LayoutEntry> bays)
    {
        var typedSockets = typed.ToDictionary(e => e.Socket, e => e.Module, StringComparer.Ordinal);
        var layout = new List<LayoutEntry>();
        foreach (var entry in hull.Factory)
        {
            if (!typedSockets.ContainsKey(entry.Socket))
            {
                layout.Add(entry);
            }
        }

        layout.AddRange(typed);
        layout.AddRange(bays.Where(b => hull.Factory.All(e => e.Socket != b.Socket)));
        return layout;
    }

    /// <summary>
    /// Extras take over any socket they share with the list and are appended at the end. The list
    /// is returned unchanged when there are no extras.
    /// </summary>
    private static List<LayoutEntry> Apply(List<LayoutEntry> list, IReadOnlyList<LayoutEntry> extras)
    {
        if (extras.Count == 0)
        {
            return list;
        }

        var by = extras.ToDictionary(e => e.Socket, StringComparer.Ordinal);
        var final = list.Where(e => !by.ContainsKey(e.Socket)).ToList();
        final.AddRange(extras);
        return final;
    }

    // The utility families a hull carries of its own faction, past the typed gaps.
    public static IReadOnlyList<string> UtilityFamilies(HullDef hull)
    {
        // The order of checks below sets the order in which Extras tries families, and earlier
        // families claim free utility sockets first. Example: a Sol Defence Yards light_fighter
        // tagged warship and fighter yields cargo_scanner, outfit_scanner, vernier_ring,
        // tactical_scanner and capacitor_bank, plus decoy_launcher if its factory fit has a
        // missile launcher.
        var cls = hull.ClassName;
        bool sol = hull.Maker.Contains("Sol Defence Yards", StringComparison.Ordinal);
        bool ai = hull.Standard == SocketStandard.Ai;
        bool pirate = Factions.IsPirateBook(hull.Faction);
        bool warship = hull.Has("warship");
        bool capital = hull.Has("capital");
        bool long_ = hull.Has("long_range");
        // A long-range freighter does not count as freight for the sol-only and non-sol checks,
        // but the retro_jets check still reads the raw tag.
        bool freight = hull.Has("freight") && !long_;

        var list = new List<string>();
        if (pirate && hull.Faction is "hush" or "glints" && !capital)
        {
            list.Add("cloak_generator");
        }

        if (sol && cls is "light_fighter" or "gunship")
        {
            list.Add("cargo_scanner");
        }

        if (sol && warship)
        {
            list.Add("outfit_scanner");
        }

        if (hull.Has("fighter"))
        {
            list.Add("vernier_ring");
        }

        if (cls == "courier")
        {
            list.Add("surge_drive");
        }

        if (cls is "tender" or "salvager" or "salvage_ship" or "expedition_ship")
        {
            list.Add("mender_cradle");
        }

        if (hull.Has("freight") || cls == "tender")
        {
            list.Add("retro_jets");
        }

        if ((freight || cls == "tender") && hull.Faction == "sol")
        {
            list.Add("hatch_guard_post");
        }

        if (freight && hull.Faction != "sol")
        {
            list.Add("sun_vane");
        }

        if (warship && (sol || ai))
        {
            list.Add("tactical_scanner");
        }

        // This check must come after the cloak check because it reads what that check added.
        if (capital || (warship && sol) || list.Contains("cloak_generator"))
        {
            list.Add("capacitor_bank");
        }

        if (warship && hull.Factory.Any(e => Modules.Find(e.Module) is { } m
            && OriginModules.FamilyOf(m.RootId).Family is "guided_missile_launcher" or "guided_missile_launcher_compact" or "proof_missile"))
        {
            list.Add("decoy_launcher");
        }

        return list;
    }

    public static bool CarriesEmp(HullDef hull)
    {
        // Pirate-book hulls never carry one. Other hulls need a fighter or flight_escort tag and
        // must either come from the Sol yards or use the AI standard.
        if (Factions.IsPirateBook(hull.Faction) || (!hull.Has("fighter") && !hull.Has("flight_escort")))
        {
            return false;
        }

        return hull.Maker.Contains("Sol Defence Yards", StringComparison.Ordinal) || hull.Standard == SocketStandard.Ai;
    }

    public static IReadOnlyList<LayoutEntry> Extras(HullDef hull, IReadOnlyList<LayoutEntry> layout)
    {
        // Craft and the starter hull get no extras.
        if (hull.IsCraft || hull == HullDef.Starter)
        {
            return [];
        }

        // Sockets already filled in the layout are never offered to utility families. A socket is
        // marked used once an extra is accepted there.
        var used = new HashSet<string>(layout.Select(e => e.Socket), StringComparer.Ordinal);
        var extras = new List<LayoutEntry>();
        // Tries the layout with every accepted extra plus the candidate. The candidate is kept
        // only if the fit builds with no error, so an extra that would make the layout invalid is
        // dropped and the next socket is tried.
        bool Bounded(LayoutEntry e)
        {
            var trial = layout.ToList();
            var merged = Apply(trial, [.. extras, e]);
            if (Fit.TryCreate(hull, merged, out var fit, out _) != FitError.None || fit is null)
            {
                return false;
            }

            extras.Add(e);
            used.Add(e.Socket);
            return true;
        }

        // Each family takes at most one socket: the first free utility socket whose candidate
        // passes Bounded ends the inner loop.
        foreach (var family in UtilityFamilies(hull))
        {
            foreach (var socket in hull.Sockets)
            {
                if (socket.IsOutfit || used.Contains(socket.Name)
                    || !socket.Accepts.Any(a => a.Kind == ModuleKind.Utility))
                {
                    continue;
                }

                // Only the utility entries of a socket's accepted types set the room, because a
                // socket may also take larger modules of other kinds.
                var scale = socket.Accepts.Where(a => a.Kind == ModuleKind.Utility).Max(a => a.Size);
                var module = Largest(hull, family, OutfitSeu.Of(scale), socket);
                if (module is not null && Bounded(new LayoutEntry(socket.Name, module.Id)))
                {
                    break;
                }
            }
        }

        if (CarriesEmp(hull))
        {
            // An EMP projector in a filled weapon socket that is not a nose and
            // was not taken by a typed gap, tried from the last socket back.
            var weapons = hull.Sockets.Where(s => !s.IsOutfit
                && s.Accepts.Any(a => a.Kind == ModuleKind.Weapon)
                && !s.Name.Contains("nose", StringComparison.Ordinal)
                && layout.Any(e => e.Socket == s.Name)
                && Typed(hull).All(t => t.Socket != s.Name)).ToList();
            // Unlike utilities, the EMP projector replaces a weapon already in the layout, because
            // Apply lets the extra take over that socket. The full-size family is preferred and
            // the compact one is the fallback, and the first accepted socket stops the search.
            for (int i = weapons.Count - 1; i >= 0; i--)
            {
                var socket = weapons[i];
                var room = OutfitSeu.Of(socket.Accepts.Max(a => a.Size));
                var module = Largest(hull, "emp_projector", room, socket)
                    ?? Largest(hull, "emp_projector_compact", room, socket);
                if (module is not null)
                {
                    if (Bounded(new LayoutEntry(socket.Name, module.Id)))
                    {
                        break;
                    }
                }
            }
        }

        return extras;
    }

    /// <summary>
    /// Matches are filtered by family and size on the shared definition, then converted to the
    /// hull's standard with OriginModules.VersionOf. A null version, a socket that will not take
    /// it, or a native-only rule rejects it. The largest surviving version wins, with ties going to
    /// the first found.
    /// </summary>
    private static ModuleDef? Largest(HullDef hull, string family, double room, SocketDef socket)
    {
        ModuleDef? best = null;
        foreach (var shared in Modules.Shared)
        {
            // A named unique is in the shared catalog but is not a per-player part.
            if (shared.Unique is not null || OriginModules.FamilyOf(shared.Id).Family != family)
            {
                continue;
            }

            // The 1e-9 tolerance lets a module whose size equals the room pass despite
            // floating-point rounding.
            if (OutfitSeu.Of(shared.Type.Size) > room + 1e-9)
            {
                continue;
            }

            var module = OriginModules.VersionOf(shared, hull.Standard);
            if (module is null || !socket.Takes(module) || !Fit.NativeOnlyAllows(hull, module))
            {
                continue;
            }

            if (best is null || module.Type.Size > best.Type.Size)
            {
                best = module;
            }
        }

        return best;
    }
}
