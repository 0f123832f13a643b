using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using So.Sim.Languages;

namespace So.Sim.History;

/// The elder civilizations: which of them existed, and where their works,
/// megasites and bridge beacons stand in the galaxy.
public static class Elders
{
    // Its own literal seed.
    const ulong Salt = 0x454C_4445_5230_3141UL;

    /// Full, published scale: the upper end of the default per-100k range.
    public const int MegasitesPer100k = 120;

    /// How many elder beacons each bridge region keeps at least.
    public const int BridgeBeacons = 2;

    /// The Locked Archive form's door. Its breached and warning variants
    /// are the models DoorOf swaps in for it.
    public const string LatchDoor = "ruin_elder_latch_door";
    /// <summary>
    /// StandInOf maps this and the warning door back to LatchDoor.
    /// </summary>
    public const string LatchDoorBreached = "ruin_elder_latch_door_breached";
    public const string LatchDoorWarning = "ruin_elder_latch_door_warning";
    /// <summary>
    /// Megasites use this share instead of their template's GuardShare, except Breakers megasites,
    /// which are never guarded.
    /// </summary>
    public const double MegasiteGuardShare = 0.30;
    /// <summary>
    /// The number of jumps NearestPocket searches. Ring 0 is the system itself, so a pocket system
    /// is its own nearest pocket.
    /// </summary>
    public const int PocketReach = 8;

    /// Published copies per hundred thousand systems, by template. Setters
    /// is the Rosette and Clock sample together.
    public static (int Min, int Max) Range(ElderTemplate t) => t switch
    {
        ElderTemplate.Setters => (20, 60),
        ElderTemplate.Gatewrights => (20, 60),
        ElderTemplate.Shellwrights => (10, 30),
        ElderTemplate.Sowers => (30, 80),
        ElderTemplate.Bellmakers => (200, 800),
        ElderTemplate.Breakers => (10, 30),
        _ => (40, MegasitesPer100k)
    };

    /// Drop in the fifth master slot when the works are read.
    public static string M5Of(ElderTemplate t) => t switch
    {
        ElderTemplate.Setters or ElderTemplate.Shellwrights => "relic.old_maker_alloy",
        ElderTemplate.Gatewrights or ElderTemplate.Bellmakers or ElderTemplate.Breakers => "relic.relic_core",
        ElderTemplate.Sowers => "mat.ancestor_seed",
        _ => "relic.pattern_shard"
    };

    /// The phenomenon the works gather around: the shell builds where the
    /// ringworld arc or dyson fragment is, the gate yards where the ancient
    /// gate network is. Other templates raise no phenomenon of their own.
    public static string LinkedPhenomenon(ElderTemplate t, ElderForm form) => t switch
    {
        ElderTemplate.Gatewrights => "ancient_gate_network",
        ElderTemplate.Shellwrights => form == ElderForm.ShellWorld ? "ringworld_arc" : "dyson_fragment",
        _ => null
    };

    /// The kind of single-system work a template raises.
    public static SiteKind WorkKind(ElderTemplate t) => t switch
    {
        ElderTemplate.Gatewrights => SiteKind.GateRing,
        ElderTemplate.Bellmakers => SiteKind.ElderBeacon,
        _ => SiteKind.ElderWork
    };

    /// <summary>
    /// The enum member name verbatim, so renaming a member changes this text.
    /// </summary>
    public static string TemplateWord(ElderTemplate t) => t.ToString();

    /// What the elder made, in the elder's own register.
    public static string TraderNoun(ElderTemplate t) => t switch
    {
        ElderTemplate.Setters => "Clockwrights",
        ElderTemplate.Gatewrights => "Ringbuilders",
        ElderTemplate.Shellwrights => "Shellwrights",
        ElderTemplate.Sowers => "Seeders",
        ElderTemplate.Bellmakers => "Lamplighters",
        ElderTemplate.Breakers => "Breakers",
        _ => "Latchkeepers"
    };

    /// After the namestone glosses: "the Old ringbuilder". The first name
    /// part gives the gloss; an elder without a name falls back to "Old".
    public static string Nickname(HistoryElder e)
        => "the " + NameParts.GlossOf(e.Name.Length > 0 ? e.Name[0] : NameParts.Of("Old")) + " " + TraderNoun(e.Template);

    /// The model drawn for a template's site, per kind and form. Kinds and
    /// forms without a drawing of their own fall back to the legacy ones.
    public static string ModelOf(ElderTemplate t, SiteKind kind, ElderForm form) => kind switch
    {
        SiteKind.ElderMegasite => t switch
        {
            ElderTemplate.Shellwrights => "ruin_elder_shell_arc_seg_a",
            ElderTemplate.Sowers => "ruin_elder_sower_husk",
            ElderTemplate.Latchmakers => "ruin_elder_latch_cube",
            ElderTemplate.Bellmakers => "ruin_elder_bell_tower",
            ElderTemplate.Breakers => "ruin_elder_breaker_bastion",
            ElderTemplate.Gatewrights => "ruin_elder_gate_yard_gantry",
            _ => "ruin_elder_setter_tooth_ring"
        },
        SiteKind.ElderWork => form switch
        {
            ElderForm.Rosette => "ruin_elder_setter_rosette_pylon",
            ElderForm.OrbitalClock => "ruin_elder_setter_orrery_arm",
            ElderForm.SwarmFragment => "ruin_elder_shell_panel",
            ElderForm.NullScar => "ruin_elder_breaker_scar_rock",
            ElderForm.ShellWorld => "ruin_elder_shell_arc_seg_b",
            ElderForm.SeedVault => "ruin_elder_sower_case_a",
            ElderForm.LockedArchive => LatchDoor,
            ElderForm.ShatteredWorld => "ruin_elder_breaker_shell_curve",
            _ => LegacyModelOf(t, kind, form)
        },
        _ => LegacyModelOf(t, kind, form)
    };

    /// The door an archive shows: the warned one draws the warning glyph,
    /// the occupied one draws the breached door. Only the Locked Archive
    /// door changes; every other model is returned untouched.
    public static string DoorOf(string model, ArchiveKind? kind) => model != LatchDoor ? model :
        (kind switch { ArchiveKind.Warnings => LatchDoorWarning, ArchiveKind.Occupied => LatchDoorBreached, _ => model });

    /// The legacy cover drawing a compatibility reader should stand in for
    /// an elder model when the asset is missing; empty for anything else.
    public static string StandInOf(string model) => model switch
    {
        LatchDoorBreached or LatchDoorWarning => LatchDoor,
        "ruin_elder_shell_arc_seg_a" or "ruin_elder_shell_arc_seg_b" or "ruin_elder_shell_panel" => "ruin_derelict_l",
        "ruin_elder_sower_husk" or "ruin_elder_latch_cube" or LatchDoor or "ruin_elder_sower_case_a" => "ruin_archive_vault",
        "ruin_elder_bell_tower" => "ruin_elder_beacon",
        "ruin_elder_breaker_shell_curve" or "ruin_elder_breaker_bastion" => "ruin_wreck_piece_01",
        "ruin_elder_breaker_scar_rock" => "ruin_debris_01",
        _ when model.StartsWith("ruin_elder_", StringComparison.Ordinal) && model != "ruin_elder_beacon" => "ruin_monument",
        _ => ""
    };

    /// The original generic drawings, for the kinds and forms ModelOf has
    /// no recipe of its own for.
    private static string LegacyModelOf(ElderTemplate t, SiteKind kind, ElderForm form) => kind switch
    {
        SiteKind.GateRing => "",
        SiteKind.ElderBeacon => "ruin_elder_beacon",
        SiteKind.ElderMegasite => t switch
        {
            ElderTemplate.Shellwrights => "ruin_derelict_l",
            ElderTemplate.Sowers or ElderTemplate.Latchmakers => "ruin_archive_vault",
            ElderTemplate.Bellmakers => "ruin_elder_beacon",
            ElderTemplate.Breakers => "ruin_wreck_piece_01",
            _ => "ruin_monument"
        },
        _ => form switch
        {
            ElderForm.Rosette => "ruin_monument",
            ElderForm.OrbitalClock => "ruin_probe",
            ElderForm.SwarmFragment => "ruin_debris_01",
            ElderForm.NullScar => "ruin_debris_01",
            ElderForm.ShellWorld => "ruin_derelict_l",
            ElderForm.SeedVault => "ruin_archive_vault",
            ElderForm.LockedArchive => "ruin_archive_vault",
            ElderForm.ShatteredWorld => "ruin_wreck_piece_01",
            _ => "ruin_monument"
        }
    };

    /// The share of a template's works that are still guarded.
    public static double GuardShare(ElderTemplate t) => t switch
    {
        ElderTemplate.Breakers => 0.25,
        ElderTemplate.Shellwrights => 0.12,
        ElderTemplate.Latchmakers => 0.12,
        ElderTemplate.Sowers => 0.10,
        ElderTemplate.Setters => 0.08,
        ElderTemplate.Gatewrights => 0.04,
        _ => 0.02
    };

    /// The life a template leaves at what it built.
    public static string GuardSpecies(ElderTemplate t) => t switch
    {
        ElderTemplate.Breakers or ElderTemplate.Latchmakers => "brood_lattice",
        ElderTemplate.Setters or ElderTemplate.Shellwrights => "hollow_shoal",
        ElderTemplate.Sowers => "graft_wasp",
        _ => "scrawl"
    };

    /// The life standing at an elder site, or null. Beacons, sites without
    /// a plan or an elder, and Breaker megasites are unguarded.
    public static string GuardOf(HistoryRecord record, World.Galaxy galaxy, HistorySite site)
    {
        if (galaxy.Plan == null || !site.ElderMade || site.Kind == SiteKind.ElderBeacon) return null;
        var el = record.ElderOf(site.Elder);
        if (el == null) return null;
        if (site.Kind == SiteKind.ElderMegasite && el.Template == ElderTemplate.Breakers) return null;
        var share = site.Kind == SiteKind.ElderMegasite ? MegasiteGuardShare : GuardShare(el.Template);
        // The top 53 bits of the seeded hash make a uniform double in [0,1). It is keyed on the
        // galaxy seed and site id, so a site's guard never changes between calls.
        if (!(((SplitMix.Mix(record.GalaxySeed, Salt, SplitMix.Mix(0x6A4D, (ulong)site.Id, 3)) >> 11)
               * (1.0 / (1UL << 53))) < share)) return null;
        return GuardSpecies(el.Template);
    }

    /// Whether the Standard Sunder's archive door is open in a system's
    /// time pocket: the nearest pocket, or the system itself when none is
    /// in reach.
    public static bool ArchiveOpen(World.Galaxy galaxy, int system, long unix)
    {
        // With no pocket in reach, the system's own id keys the door.
        var pocket = NearestPocket(galaxy, (uint)system);
        return Logistics.SunderedStandard.Open(pocket ?? (uint)system, unix);
    }

    /// The alignment window of the archive door, read through the same
    /// nearest pocket.
    public static (long Begin, long End) ArchiveWindow(World.Galaxy galaxy, int system, long unix)
    {
        var pocket = NearestPocket(galaxy, (uint)system);
        return Logistics.SunderedStandard.Alignment(pocket ?? (uint)system, unix);
    }

    /// The nearest time pocket: within eight jumps wins, nearer one wins,
    /// and the lower system id breaks a tie. A pocket at more than eight is
    /// out of reach and the system stands alone. Memoized per source
    /// system on the galaxy.
    public static uint? NearestPocket(World.Galaxy galaxy, uint from)
    {
        // One memo per galaxy instance. Null answers are memoized too.
        var by = PocketMemo.GetOrCreateValue(galaxy);
        // GetOrAdd may run the factory more than once under contention. The search reads only the
        // galaxy, so every run agrees.
        return by.GetOrAdd(from, f =>
        {
            // Expanding rings in ascending id order: the first ring with
            // any pocket answers, already nearest then lower id.
            var seen = new HashSet<uint> { f };
            var ring = new List<uint> { f };
            // Rings 0 through PocketReach inclusive, so a pocket exactly eight jumps away is
            // found. A component that runs out of systems ends early.
            for (var d = 0; d <= PocketReach && ring.Count > 0; d++)
            {
                // The cast to uint? lets an empty ring yield null rather than system 0.
                var hit = ring.Where(s => { var st = galaxy.Find(s); return st != null && st.Phenomena.Contains("time_pocket"); })
                              .OrderBy(s => s).Cast<uint?>().FirstOrDefault();
                if (hit != null) return hit;
                var next = new List<uint>();
                foreach (var n in ring)
                    foreach (var x in galaxy.JumpNeighbours(n))
                        if (seen.Add(x)) next.Add(x);
                ring = next;
            }
            return null;
        });
    }

    /// Which elders existed, with their names and when they rose and fell.
    /// all=true for the viewer's full-template preview.
    public static List<HistoryElder> Roll(ulong historySeed, bool all = false)
    {
        var r = new SplitMix(SplitMix.Mix(historySeed, Salt, 1));
        // pick is 0..9 against cumulative weights 1, 3, 7, 9, 10. 0 gives 3, 1–2 give 4, 3–6 give
        // 5, 7–8 give 6, and 9 gives 7.
        var pick = (int)(r.Next() % 10);
        var n = 3; int[] weights = [1, 2, 4, 2, 1];
        var cum = 0;
        for (var i = 0; i < 5; i++) { cum += weights[i]; if (pick < cum) { n = 3 + i; break; } }
        // A draw of 3 is raised to 4, so the four templates in pool always appear.
        n = Math.Max(n, 4); // the four-template guaranteed family
        // Seven is the four in pool plus all three of rest.
        if (all) n = 7;
        var pool = new List<ElderTemplate> { ElderTemplate.Setters, ElderTemplate.Gatewrights, ElderTemplate.Sowers, ElderTemplate.Bellmakers };
        var rest = new List<ElderTemplate> { ElderTemplate.Shellwrights, ElderTemplate.Breakers, ElderTemplate.Latchmakers };
        while (pool.Count < n && rest.Count > 0)
        {
            // Drawn without replacement, so no template appears twice.
            var k = (int)(r.Next() % (ulong)rest.Count);
            pool.Add(rest[k]); rest.RemoveAt(k);
        }
        // After this sort, Ids follow enum order, not draw order.
        pool.Sort(); // deterministic order for naming
        // Two-gloss names, both elements drawn from every gloss but People.
        var pool_g = Enumerable.Range(0, NameParts.Glosses.Count).Where(i => NameParts.Glosses[i] != "People")
                               .Select(i => (ushort)(500 + i)).ToList();
        var result = new List<HistoryElder>();
        foreach (var t in pool)
        {
            // Each template has its own stream keyed by its enum value. Its dates and name
            // therefore do not depend on which other templates were drawn.
            var er = new SplitMix(SplitMix.Mix(historySeed, Salt, 100UL + (byte)t));
            // Fell between 100,000 and 1,600,000 years ago.
            var age = 100000 + (int)(er.NextDouble() * 1500000);
            // Rose at least 60,000 years before it fell, capped at 2,000,000. Example: fell at
            // 1,000,000 with a draw of 0.5 gives 1,560,000.
            var rose = Math.Min(2000000, age + 60000 + (int)(er.NextDouble() * (2000000 - age)));
            var a = pool_g[(int)(er.Next() % (ulong)pool_g.Count)];
            var b = pool_g[(int)(er.Next() % (ulong)pool_g.Count)];
            // Both parts are drawn with replacement. A repeated part gives way to Old as the
            // second.
            result.Add(new HistoryElder { Id = result.Count + 1, Template = t,
                Name = a == b ? [a, NameParts.Of("Old")] : [a, b], RoseYearsAgo = rose, FellYearsAgo = age,
                Lodgers = t == ElderTemplate.Shellwrights });
        }
        return result;
    }

    /// How many sites a web earns this template: the per-100k published
    /// sample scaled to the web's system count, with a floor.
    public static int Scaled(ulong historySeed, ElderTemplate t, int webSystems, int minimum)
    {
        var (lo, hi) = Range(t);
        var copies = lo + new SplitMix(SplitMix.Mix(historySeed, Salt, 200UL + (byte)t)).NextDouble() * (hi - lo);
        // The draw depends only on seed and template, so every web shares one density. Example:
        // Sowers drawing 0.5 give 55 per 100k, so a 20,000-system web earns 11, never fewer than
        // minimum.
        return Math.Max(minimum, (int)Math.Round(copies * webSystems / 100000.0, MidpointRounding.AwayFromZero));
    }

    /// Lays the elders' sites into the record: one megasite per web (the
    /// Breakers' at the sovereign's megasite web, the others in turn), the
    /// works of every template per web, and the bridge beacons that bring
    /// each bridge region up to its floor.
    public static void Place(HistoryRecord record, World.Galaxy galaxy, ulong historySeed, IReadOnlySet<int> avoid)
    {
        var webs = galaxy.Webs;
        var undertow = galaxy.Frontier.UndertowNode;
        // Candidate systems per web, without the undertow node or avoided systems.
        var open = Enumerable.Range(0, webs)
            .Select(w => galaxy.OpenSpaceOf(w).Where(id => id != undertow && !avoid.Contains((int)id)).ToList())
            .ToArray();
        // Sizes count every system, open or not, by a full scan for each web.
        var webSizes = Enumerable.Range(0, webs)
            .Select(w => Enumerable.Range(0, galaxy.AllCount).Count(i => galaxy.WebOf((uint)i) == w))
            .ToArray();
        var elders = record.Elders;
        if (elders.Count == 0) return;
        var breakers = elders.FirstOrDefault(e => e.Template == ElderTemplate.Breakers);

        var megaWeb = 0;
        var megaSystem = galaxy.Plan != null ? PaleSovereign.MegasiteSystem(record, galaxy) : -1;
        if (megaSystem >= 0) megaWeb = Math.Clamp(galaxy.WebOf((uint)megaSystem), 0, webs - 1);
        var others = elders.Where(e => e != breakers).ToList();
        // A seeded starting offset rotates the other elders through the webs in turn.
        var start = (int)(new SplitMix(SplitMix.Mix(historySeed, Salt, 3)).Next() % (ulong)others.Count);
        var megaOf = new Dictionary<int, List<int>>();
        var turn = 0;
        for (var w = 0; w < webs; w++)
        {
            // Breakers take the sovereign's megasite web; every other web takes the next elder in
            // the rotation.
            var el = w == megaWeb && breakers != null ? breakers : others[(start + turn++) % others.Count];
            var system = el == breakers ? (megaSystem >= 0 ? megaSystem : PaleSovereign.MegasiteSystem(record, galaxy)) : -1;
            if (system < 0 && el != breakers && galaxy.Plan != null)
                system = RimMegasite(galaxy, galaxy.Plan, open[w], historySeed);
            // The fallback for every elder. Only Breakers prefer deep regions.
            if (system < 0) system = DeepestEligible(galaxy, open[w], historySeed, el == breakers);
            // A web with no candidate gets no megasite, and the rotation has already moved on.
            if (system < 0) continue;
            // Size 3 for megasites, 2 for works, 1 for beacons.
            var site = AddSite(el, SiteKind.ElderMegasite, system, ElderForm.None, 3);
            if (!megaOf.TryGetValue(el.Id, out var list)) megaOf[el.Id] = list = new List<int>();
            list.Add(site.Id);
        }

        foreach (var el in elders)
        {
            var works = new List<int>();
            var kind = WorkKind(el.Template);
            for (var w = 0; w < webs; w++)
            {
                // Shellwrights get at least two per web, so their first two forms, SwarmFragment
                // and ShellWorld, both appear.
                var count = Scaled(historySeed, el.Template, webSizes[w], el.Template == ElderTemplate.Shellwrights ? 2 : 1);
                var picks = open[w].Select(id =>
                {
                    // Seeded weighted sampling without replacement: a uniform roll is raised to
                    // 1/weight and the highest keys are kept. Heavier systems push their key
                    // toward 1.
                    var roll = (SplitMix.Mix(historySeed, Salt, SplitMix.Mix((ulong)el.Id, id, 7)) >> 11) * (1.0 / (1UL << 53));
                    // Deeper open bands weigh more. Band 8 triples the base before the radial
                    // factor.
                    var weight = (1 + galaxy.OpenBand(id) / 4.0) * World.RadialWeights.Ancient(galaxy, id, historySeed, 0x454C_4400UL + (ulong)el.Id);
                    // The floor keeps zero rolls from all tying at zero whatever their weight.
                    return (Id: id, Key: Math.Pow(Math.Max(roll, 1e-12), 1 / weight));
                }).OrderByDescending(k => k.Key).ThenBy(k => k.Id).Take(count).ToList();
                var index = 0;
                foreach (var p in picks)
                {
                    var form = FormFor(el.Template, index++, historySeed, p.Id, w);
                    works.Add(AddSite(el, kind, (int)p.Id, form, kind == SiteKind.ElderBeacon ? 1 : 2).Id);
                }
            }
            el.Works = works.ToArray();
            // Elders without a megasite get an empty array, never null.
            el.Megasites = megaOf.TryGetValue(el.Id, out var mega) ? mega.ToArray() : Array.Empty<int>();
        }

        var plan = galaxy.Plan;
        if (plan == null) return;
        // Bridge beacons need both a plan and Bellmakers among the elders.
        var bells = elders.FirstOrDefault(e => e.Template == ElderTemplate.Bellmakers);
        if (bells == null) return;
        var homes = record.Species.Where(s => s.Living).Select(s => s.Home).ToHashSet();
        var beaconAt = new HashSet<int>(record.Sites.Where(x => x.Kind == SiteKind.ElderBeacon).Select(x => x.System));
        var added = new List<int>();
        foreach (var region in Enumerable.Range(0, plan.Zone.Length).Where(i => plan.Zone[i] == World.PlanZone.Bridge)
                     .GroupBy(i => plan.Region[i]).OrderBy(g => g.Key))
        {
            // Beacons already placed as Bellmaker works count toward the BridgeBeacons floor.
            var have = region.Count(i => beaconAt.Contains(i));
            // Non-home systems come first, then a seeded order, then id for exact ties.
            foreach (var node in region.Where(i => galaxy.IsOpenSpace((uint)i) && i != undertow && !beaconAt.Contains(i))
                         .OrderBy(i => homes.Contains(i) ? 1 : 0)
                         .ThenBy(i => SplitMix.Mix(historySeed, Salt, SplitMix.Mix(0xB41D, (ulong)i, 9)))
                         .ThenBy(i => i)
                         .Take(Math.Max(0, BridgeBeacons - have)))
            {
                added.Add(AddSite(bells, SiteKind.ElderBeacon, node, ElderForm.None, 1).Id);
                beaconAt.Add(node);
            }
        }
        // Bridge beacons follow the per-web works in the Bellmakers' list.
        bells.Works = [.. bells.Works, .. added];

        HistorySite AddSite(HistoryElder maker, SiteKind siteKind, int at, ElderForm siteForm, int size)
        {
            // Seeded by the site's index in record.Sites, so BodyHint depends on the order of
            // AddSite calls. Ids are 1-based positions in that list.
            var r = new SplitMix(SplitMix.Mix(historySeed, Salt, 300 + (ulong)record.Sites.Count));
            var site = new HistorySite
            {
                Id = record.Sites.Count + 1, System = at, Kind = siteKind, Species = 0,
                BuiltYearsAgo = maker.RoseYearsAgo, FellYearsAgo = maker.FellYearsAgo, Event = -1,
                BodyHint = (uint)(r.Next() & 0xFFFF), Size = size, MakerStage = Stage.MinorPower,
                Elder = maker.Id, Form = siteForm
            };
            record.Sites.Add(site);
            return site;
        }
    }

    /// The form of a template's index-th work in a web.
    private static ElderForm FormFor(ElderTemplate t, int index, ulong seed, uint system, int web)
    {
        // The coin depends on template and system only, not on index or web.
        var coin = (SplitMix.Mix(seed, Salt, SplitMix.Mix(400UL + (byte)t, system, 1)) & 1) == 0;
        // Shellwrights take SwarmFragment, then ShellWorld, before using the coin. Breakers
        // alternate by web plus index.
        return t switch
        {
            ElderTemplate.Setters => coin ? ElderForm.Rosette : ElderForm.OrbitalClock,
            ElderTemplate.Shellwrights => index switch
            {
                0 => ElderForm.SwarmFragment,
                1 => ElderForm.ShellWorld,
                _ => coin ? ElderForm.SwarmFragment : ElderForm.ShellWorld
            },
            ElderTemplate.Sowers => ElderForm.SeedVault,
            ElderTemplate.Breakers => (web + index) % 2 == 0 ? ElderForm.ShatteredWorld : ElderForm.NullScar,
            ElderTemplate.Latchmakers => ElderForm.LockedArchive,
            _ => ElderForm.None
        };
    }

    /// A megasite in the rim band scaled to the asked galaxy size: the
    /// best ancient weight, then the deepest band, then a seeded pick.
    /// -1 when the band holds no open system.
    private static int RimMegasite(World.Galaxy galaxy, World.GalaxyPlan plan, List<uint> open, ulong seed)
    {
        // The rim band is 60 to 350 at 100,000 asked systems and scales with the square root. At
        // 25,000 it is 30 to 175.
        var scale = Math.Sqrt(plan.AskedSystems / 100000.0);
        var lo = (int)Math.Round(60 * scale);
        var hi = (int)Math.Round(350 * scale);
        var rim = open.Where(id => { var band = galaxy.OpenBand(id); return band >= lo && band <= hi; }).ToList();
        if (rim.Count == 0) return -1;
        // Weights are rounded to two places, so near-equal values tie and band depth decides.
        var best = rim.Max(id => Math.Round(World.RadialWeights.AncientMul(galaxy, id), 2));
        var top = rim.Where(id => Math.Round(World.RadialWeights.AncientMul(galaxy, id), 2) >= best).ToList();
        var deepest = top.Max(id => galaxy.OpenBand(id));
        var pick = top.Where(id => galaxy.OpenBand(id) == deepest).OrderBy(id => id).ToList();
        // This uses seeded stream 5 and DeepestEligible uses stream 4, so the two picks draw
        // differently.
        return (int)pick[(int)(new SplitMix(SplitMix.Mix(seed, Salt, 5)).Next() % (ulong)pick.Count)];
    }

    /// The deepest open system, seeded among ties. deepOnly prefers deep
    /// encounter regions at band eight or more when there are any.
    private static int DeepestEligible(World.Galaxy galaxy, List<uint> open, ulong seed, bool deepOnly)
    {
        IEnumerable<uint> pool = open;
        if (deepOnly)
        {
            var deep = open.Where(id => galaxy.OpenBand(id) >= 8
                && Encounters.EncounterRegions.Placement(galaxy, id) is Encounters.EncounterRegion.Deep or Encounters.EncounterRegion.Abyss).ToList();
            // With no deep candidate, every open system stays in the pool.
            if (deep.Count > 0) pool = deep;
        }
        var list = pool.ToList();
        if (list.Count == 0) return -1;
        var best = list.Max(id => galaxy.OpenBand(id));
        var pick = list.Where(id => galaxy.OpenBand(id) == best).OrderBy(id => id).ToList();
        return (int)pick[(int)(new SplitMix(SplitMix.Mix(seed, Salt, 4)).Next() % (ulong)pick.Count)];
    }

    /// The cache a work or gate ring holds: its fifth-slot item and the
    /// range of its count. Null for any other site.
    public static (string Item, int Min, int Max)? CacheOf(HistoryRecord record, HistorySite site)
    {
        // Megasites and beacons hold no cache.
        if (site.Kind is not (SiteKind.ElderWork or SiteKind.GateRing)) return null;
        var el = record.ElderOf(site.Elder);
        if (el == null) return null;
        var item = M5Of(el.Template);
        // Ranges follow the item, so templates sharing an item share its range.
        return item switch
        {
            "relic.old_maker_alloy" => (item, 4, 30),
            "relic.relic_core" => (item, 1, 4),
            "mat.ancestor_seed" => (item, 1, 4),
            _ => (item, 1, 5)
        };
    }

    /// <summary>
    /// Keyed weakly by galaxy instance, so a memo never outlives its galaxy or mixes two galaxies.
    /// </summary>
    static readonly ConditionalWeakTable<World.Galaxy, ConcurrentDictionary<uint, uint?>> PocketMemo = new();
}
