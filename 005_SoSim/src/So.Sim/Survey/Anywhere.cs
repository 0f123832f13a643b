using System.Linq;
using So.Sim.Secrets;
using So.Sim.Skills;
using So.Sim.World;

namespace So.Sim.Survey;

// Hidden sites in open space: a star's corona, a gas giant's depth,
// a nebula's heart or a gravity well's hole, and the dark body where
// nothing shines.
public static class AnywhereSites
{
    // Sites per hundred thousand open systems of a web.
    public const int CoronaPer100k    = 400;
    public const int DeepCloudPer100k = 300;
    public const int VeiledPer100k    = 200;
    public const int DarkBodyPer100k  = 400;

    public const int MinPerWeb    = 2;
    public const int CoronaSlot   = 0;
    public const int DeepCloudSlot = 1;
    public const int VeiledSlot   = 2;
    public const int DarkBodySlot = 3;

    public const int CoronaConcealment    = 3;
    public const int DeepCloudConcealment = 2;
    public const int VeiledConcealment    = 3;
    public const int DarkBodyConcealment  = 3;

    public const string StellarAnalysisId    = "survey.stellar_analysis";
    public const string NebulaAnalysisId     = "survey.nebula_analysis";
    public const string GravitationalAnalysisId = "survey.gravitational_analysis";
    public const string DeepSpaceSurveyId    = "survey.deep_space";

    public const int CoronaAnomalyRank = 3;
    public const int VeiledAnomalyRank = 4;
    public const int DarkDeepScanRank  = 5;

    // The site lies at this fraction of the heat radius; the ship may
    // stand up to the slack beyond the site's distance from the star,
    // but never past the heat radius.
    public const double CoronaDepth = 0.50;
    public const double CoronaSlack = 1.10;

    // A star with a smaller heat radius holds no corona site.
    public const double MinHeatRadius = 600;

    // A nebula's heart is the core, not the halo.
    public const double VeilDepth = 0.60;

    // Past the horizon, and held inside it.
    public const double HoleDepth = 1.30;
    public const double HoleHold  = 1.60;

    // The dark body's ring radius bounds, and the reach beyond it.
    public const double DarkMinRadius = 260;
    public const double DarkMaxRadius = 620;
    public const double ColdReach     = 900;

    // Base hull burn per second.
    public const double CoronaBurn    = 14;
    public const double DeepCloudBurn = 10;
    public const double VeiledBurn    = 10;
    public const double DarkBurn      = 8;

    // Share of the armour burned per second.
    public const double CoronaBurnShare    = 0.020;
    public const double DeepCloudBurnShare = 0.015;
    public const double VeiledBurnShare    = 0.010;
    public const double DarkBurnShare      = 0.010;

    // The storm depth past which the deep cloud burns.
    public const double StormBurnDepth = 0.50;

    // The ion storm around a giant.
    public const double StormMargin = 1500;
    public const double StormFront  = 600;
    public const int    StormCrossSeconds  = 45;
    public const int    StormPeriodSeconds = 60;
    public const int    StormLastsSeconds  = 150;

    // The distance past which the site is left behind.
    public const double OpenReach   = 350;
    public const int    OpenSeconds = 8;

    // Their own generation stream, held apart from the rest.
    private const ulong Salt = 238423736050945UL;

    // The share of sites that have a keeper.
    public const double KeeperShare = 0.50;

    /// <summary>
    /// Eight ids per system leave room above the four slots: system 5, slot 3 gives 0xC0000000 +
    /// 43. Ids stay distinct only while the slot is below 8.
    /// </summary>
    public static uint IdOf(uint system, int slot)
        => 0xC0000000u + system * 8u + (uint)slot;

    public static bool IsAnywhere(HiddenKind kind)
        => kind is HiddenKind.Corona or HiddenKind.DeepCloud or HiddenKind.Veiled
            or HiddenKind.DarkBody;

    // Sites that must be held in place, not merely seen.
    public static bool MustHold(HiddenKind kind)
        => kind is HiddenKind.Corona or HiddenKind.DeepCloud or HiddenKind.Veiled;

    // What the scout reads of it: a dark body's own figures once the
    // band reaches its concealment.
    public static bool ScoutReads(HiddenSite site, int band)
        => site.Kind is HiddenKind.DarkBody && band >= site.Concealment;

    // A veiled site reads at the sensor band; any other body at the
    // reading band.
    public static int BandFor(HiddenSite site, int readingBand, int sensorBand)
        => site.Kind is HiddenKind.Veiled ? sensorBand : readingBand;

    // Its own ring's figure, between the dark ring's bounds.
    public static double DarkRadius(uint siteId)
        => DarkMinRadius
            + (DarkMaxRadius - DarkMinRadius) * (SplitMix.Mix(siteId, Salt, 0) % 1024 / 1023.0);

    public static Vec2 PositionNow(HiddenSite site, StarSystem home,
        System.Collections.Generic.IReadOnlyList<Body> bodies)
        => PositionNow(site.Body, site.Position, home, bodies);

    public static Vec2 PositionNow(uint body, Vec2 position, StarSystem home,
        System.Collections.Generic.IReadOnlyList<Body> bodies)
    {
        // A site tied to a body moves with it. The site keeps its offset from the body's home
        // position, added to the body's live position. With no body, or a body missing from either
        // list, the stored position stands.
        SystemBody b = body == 0 ? null : home.Bodies.FirstOrDefault(x => x.Id == body);
        if (b is null) return position;
        foreach (Body e in bodies) if (e.Id == body) return e.Position + (position - b.Position);
        return position;
    }

    // The veil's own heart in this system, if one stands here.
    public static SpaceField VeilOf(StarSystem home, Vec2 site)
    {
        foreach (SpaceField f in home.Fields)
            if (IsVeil(f) && (site - f.Centre).Length <= f.CoreRadius * VeilDepth) return f;
        return null;
    }

    /// <summary>
    /// A still nebula (period 0) with a size and no full shroud. A nebula with no variant counts.
    /// </summary>
    private static bool IsVeil(SpaceField f)
        => f.Kind == FieldKind.Nebula && f.Period == 0 && f.Radius > 0
           && f.Variant?.Shroud != ShroudForm.Full;

    // Whether the ship stands where the site can be read, by the
    // site's kind.
    public static bool InPlace(HiddenSite site, StarSystem home,
        System.Collections.Generic.IReadOnlyList<StarBody> stars,
        System.Collections.Generic.IReadOnlyList<Body> bodies, Vec2 ship, long orbitTick)
    {
        switch (site.Kind)
        {
            case HiddenKind.Corona:
                // Only the first star counts. The ship must be strictly inside the heat radius of
                // the star as it stands at orbitTick. It must also be no farther out than 1.1
                // times the site's own distance: with a heat radius of 1000 the site lies 500 out,
                // so the ship must be within 550.
                if (stars.Count == 0) return false;
                StarBody s = stars[0].At(orbitTick);
                double depth = (ship - s.Centre).Length;
                if (depth >= s.HeatRadius) return false;
                return depth <= (site.Position - stars[0].Centre).Length * CoronaSlack;
            case HiddenKind.DeepCloud:
                foreach (Body b in bodies)
                    if (b.Id == site.Body)
                    {
                        // The ship must hold the shell between the giant's surface and 1.6 radii,
                        // while the site itself sits at 1.3 radii. A giant missing from the live
                        // list fails the check.
                        double r = (ship - b.Position).Length;
                        return r >= b.Radius && r <= b.Radius * HoleHold;
                    }
                return false;
            case HiddenKind.Veiled:
                // A veil's heart wins over any well. Failing that, the first well whose hold
                // reaches the site decides, and the ship must be inside that same hold.
                SpaceField veil = VeilOf(home, site.Position);
                if (veil is not null) return (ship - veil.Centre).Length <= veil.CoreRadius * VeilDepth;
                foreach (GravityWell w in home.Wells)
                    if ((site.Position - w.Centre).Length <= w.TidalRadius * HoleHold)
                        return (ship - w.Centre).Length <= w.TidalRadius * HoleHold;
                return false;
            case HiddenKind.DarkBody:
                return (ship - site.Position).Length
                    <= DarkRadius(site.Id) + ColdReach;
            default: return false;
        }
    }

    // What is burned off the hull each second out here: a base plus a
    // share of the armour, the deep cloud only past the storm depth,
    // cut by twelve points per Hazard Navigation rank (up to five).
    public static double BurnPerSecond(HiddenKind kind, double stormDepth,
        int hazardNavigationRank, double armourMax = 0)
    {
        double g = kind switch
        {
            HiddenKind.Corona      => CoronaBurn    + CoronaBurnShare    * armourMax,
            HiddenKind.DeepCloud   => stormDepth > StormBurnDepth
                                        ? DeepCloudBurn + DeepCloudBurnShare * armourMax
                                        : 0,
            HiddenKind.Veiled      => VeiledBurn    + VeiledBurnShare    * armourMax,
            HiddenKind.DarkBody    => DarkBurn      + DarkBurnShare      * armourMax,
            _ => 0,
        };
        // Rank is clamped to 0..5, so the cut runs from none to 60 percent. A corona with
        // armourMax 500 at rank 5 burns (14 + 0.02 × 500) × 0.4 = 9.6 per second. The deep cloud
        // burns nothing at or below a storm depth of 0.5.
        double held = 1.0 - 0.12 * System.Math.Clamp(hazardNavigationRank, 0, 5);
        return g * held;
    }

    // How far from its own site a survey may stray before it is left:
    // a dark body's own ring plus the open reach, or the open reach.
    public static double OpenDistance(HiddenSite site)
        => site.Kind == HiddenKind.DarkBody
            ? DarkRadius(site.Id) + OpenReach
            : OpenReach;

    /// <summary>
    /// The front travels the storm's diameter plus twice its 600 length in StormCrossSeconds, so
    /// radius 1000 gives 2 × 1600 / 45 ≈ 71 per second. Period is in ticks: the seconds times the
    /// tick rate.
    /// </summary>
    public static SpaceField Storm(Vec2 centre, double radius, uint seed)
        => new("ion_storm", FieldKind.IonStorm, centre, radius, seed)
            {
                Length = 600,
                Speed  = 2.0 * (radius + 600) / StormCrossSeconds,
                Period = StormPeriodSeconds * SimConstants.SimulationTickHz,
                Edge   = 4000,
            };

    /// <summary>
    /// A giant of radius 400 gets 400 × 1.6 + 1500 = 2140, so the storm covers the whole hold shell
    /// and reaches beyond it.
    /// </summary>
    public static double StormRadius(double giantRadius)
        => giantRadius * HoleHold + StormMargin;
    /// <summary>
    /// Stream 3 of the salt, apart from the stream 0 used for the dark ring.
    /// </summary>
    public static uint StormSeed(uint siteId) => (uint)SplitMix.Mix(siteId, Salt, 3);

    // The cache a site holds: two to four stash ores, three to twelve
    // units each.
    public static System.Collections.Generic.IReadOnlyList<CampLoot> Cache(ulong salt, uint siteId)
    {
        // Seeded by the world salt and the site id, so a site's cache comes out the same on every
        // call.
        SplitMix rng = new(SplitMix.Mix(salt, siteId, Salt));
        var loot = new System.Collections.Generic.List<CampLoot>();
        // Two to four picks, and the same ore may be picked more than once.
        int n = 2 + (int)(rng.Next() % 3);
        // The amount is 3 plus 9u rounded, so u = 0.3 gives 6.
        for (int i = 0; i < n; i++)
            loot.Add(new CampLoot(RogueCamps.StashOres[(int)(rng.Next() % (ulong)RogueCamps.StashOres.Count)],
                null, 3 + System.Math.Round(9 * rng.NextDouble())));
        return loot;
    }

    // Whether the site has a keeper, by the keeper share.
    public static bool HasKeeper(ulong salt, uint siteId)
        => Secrets.SecretSeeds.Unit(SplitMix.Mix(salt, siteId, 55524UL))
           < KeeperShare;

    /// <summary>
    /// Any kind not listed falls to the dark body's scenario.
    /// </summary>
    public static string KeeperScenario(HiddenKind kind) => kind switch
    {
        HiddenKind.Corona    => "anywhere.corona",
        HiddenKind.DeepCloud => "anywhere.deep_cloud",
        HiddenKind.Veiled    => "anywhere.veiled",
        _                    => "anywhere.dark_body",
    };
    /// <summary>
    /// The flag is the scenario name with a fixed prefix, so the two stay in step.
    /// </summary>
    public static string KeeperFlag(HiddenKind kind) => "enc." + KeeperScenario(kind);

    // Every open-space site in the world as a pure function of seed
    // and galaxy, drawn from each web's open systems.
    public static System.Collections.Generic.IReadOnlyList<HiddenSite> Foundings(
        Galaxy galaxy, ulong salt)
    {
        // Every draw below hangs off this key, so a different salt reshuffles every site.
        ulong key = SplitMix.Mix(salt, Salt, 0);
        var sites = new System.Collections.Generic.List<HiddenSite>();
        // Webs are walked in key order and the four kinds in fixed slot order, so the same seed
        // and galaxy give the list in the same order. Ids that Find does not resolve are dropped
        // by OfType.
        foreach (var web in galaxy.OpenSpace.GroupBy(galaxy.WebOf).OrderBy(g => g.Key))
        {
            StarSystem[] systems = web.Select(galaxy.Find).OfType<StarSystem>().ToArray();
            Take(sites, systems, CoronaPer100k, CoronaSlot, key,
                CoronaWeight, s => CoronaIn(s, key));
            Take(sites, systems, DeepCloudPer100k, DeepCloudSlot, key,
                DeepCloudWeight, s => DeepCloudIn(s, key));
            Take(sites, systems, VeiledPer100k, VeiledSlot, key,
                VeiledWeight, s => VeiledIn(s, key));
            Take(sites, systems, DarkBodyPer100k, DarkBodySlot, key,
                DarkWeight, s => DarkBodyIn(s, key));
        }
        return sites;
    }

    // Weighted picks: the strongest keyed ranks first, each an
    // eligible system's own site in turn.
    private static void Take(System.Collections.Generic.List<HiddenSite> into,
        StarSystem[] systems, int per100k, int slot, ulong key,
        System.Func<StarSystem, double> weight, System.Func<StarSystem, HiddenSite> site)
    {
        // At least two per web whatever its size. With 10,000 systems at 400 per 100k, 40 are
        // kept; 100 systems round 0.4 to 0 and are lifted to 2.
        int keep = System.Math.Max(MinPerWeb,
            (int)System.Math.Round(systems.Length * per100k / 100000.0));
        // Weighted draw without replacement: each system's keyed uniform draw u becomes u^(1/w),
        // so a heavier weight pulls the key toward one. At u = 0.25 a weight of 2 gives 0.5, while
        // a weight of 1 stays 0.25. Zero weights never enter, and ties fall back to the system id
        // so the order is fixed for a seed. The slot in the mix gives each kind its own ranking.
        var rank = systems.Select(s => (s, w: weight(s)))
            .Where(x => x.w > 0)
            .Select(x => (x.s, r: System.Math.Pow(
                SecretSeeds.Unit(SplitMix.Mix(key, x.s.Id, (ulong)slot)), 1.0 / x.w)))
            .OrderByDescending(x => x.r).ThenBy(x => x.s.Id);
        foreach ((StarSystem s, _) in rank)
        {
            if (keep == 0) return;
            HiddenSite made = site(s);
            // A system whose builder returns null does not count against the quota, and the next
            // ranked system is tried instead. A web that runs out of candidates keeps fewer.
            if (made is not null) { into.Add(made); keep--; }
        }
    }

    // A hotter or larger star weighs more.
    private static double CoronaWeight(StarSystem s) =>
        StarBody.BaseRadius(s.Star) <= 0 ? 0
        : s.Star switch
        {
            StarClass.O or StarClass.B or StarClass.A or StarClass.Giant => 2.0,
            StarClass.WhiteDwarf or StarClass.NeutronStar => 1.5,
            StarClass.M or StarClass.BrownDwarf => 0.6,
            _ => 1.0,
        };

    // A system with a giant; one under an ion storm weighs three times.
    private static double DeepCloudWeight(StarSystem s) =>
        !s.Bodies.Any(SurveyData.IsGiant) ? 0
        : s.Fields.Any(f => f.Kind == FieldKind.IonStorm) ? 3 : 1;

    // A system with a veil or a gravity well.
    private static double VeiledWeight(StarSystem s) =>
        s.Fields.Any(IsVeil) || s.Wells.Count > 0 ? 1 : 0;

    // A system with nothing in it at all is the likelier empty.
    private static double DarkWeight(StarSystem s)
        => s.Star is StarClass.WhiteDwarf or StarClass.NeutronStar ? 4
           : s.Archetype is Archetype.BareSystem or Archetype.ColdDark
             || s.Star == StarClass.BrownDwarf ? 2 : 1;

    /// <summary>
    /// A uniform angle from the keyed draw, returned as a unit vector. The last argument picks the
    /// stream: 1 for bearings, 2 for choosing among several, 16 and 32 upward for dark-body tries.
    /// </summary>
    private static Vec2 Bearing(ulong key, uint id, ulong what)
    {
        double a = SecretSeeds.Unit(SplitMix.Mix(key, id, what)) * System.Math.PI * 2;
        return new Vec2(System.Math.Cos(a), System.Math.Sin(a));
    }
    private static Vec2 Rounded(Vec2 v) => new(System.Math.Round(v.X), System.Math.Round(v.Y));

    private static HiddenSite CoronaIn(StarSystem s, ulong key)
    {
        var stars = StarBody.Of(s);
        // A star below 600 heat radius holds no site even if CoronaWeight ranked its system; Take
        // then moves on.
        if (stars.Count == 0 || stars[0].HeatRadius < MinHeatRadius) return null;
        uint id = IdOf(s.Id, CoronaSlot);
        // Half the heat radius out from the star's centre, along a keyed bearing, rounded to whole
        // units.
        Vec2 at = Rounded(stars[0].Centre + Bearing(key, id, 1) * (stars[0].HeatRadius * CoronaDepth));
        return new HiddenSite(id, HiddenKind.Corona, s.Id, 0, at,
            CoronaConcealment, HiddenScan.Surveying, CoronaGate);
    }

    private static HiddenSite DeepCloudIn(StarSystem s, ulong key)
    {
        // Ordered by id so the keyed pick does not depend on the order the bodies are listed in.
        var giants = s.Bodies.Where(SurveyData.IsGiant).OrderBy(b => b.Id).ToArray();
        if (giants.Length == 0) return null;
        uint id = IdOf(s.Id, DeepCloudSlot);
        SystemBody g = giants[SecretSeeds.Index(SplitMix.Mix(key, id, 2), giants.Length)];
        Vec2 at = Rounded(g.Position + Bearing(key, id, 1) * (g.Radius * HoleDepth));
        return new HiddenSite(id, HiddenKind.DeepCloud, s.Id, g.Id, at,
            DeepCloudConcealment, HiddenScan.Surveying, DeepCloudGate);
    }

    private static HiddenSite VeiledIn(StarSystem s, ulong key)
    {
        uint id = IdOf(s.Id, VeiledSlot);
        var cores = s.Fields.Where(IsVeil).ToArray();
        // A veil is preferred over a gravity well.
        if (cores.Length > 0)
        {
            SpaceField n = cores[SecretSeeds.Index(SplitMix.Mix(key, id, 2), cores.Length)];
            // Within 0.3 core radii, half the heart depth, so VeilOf finds the site inside the 0.6
            // heart.
            Vec2 at = Rounded(n.Centre + Bearing(key, id, 1) * (n.CoreRadius * VeilDepth * 0.5));
            return new HiddenSite(id, HiddenKind.Veiled, s.Id, 0, at,
                VeiledConcealment, HiddenScan.Surveying, VeiledNebulaGate);
        }
        if (s.Wells.Count == 0) return null;
        GravityWell w = s.Wells[SecretSeeds.Index(SplitMix.Mix(key, id, 2), s.Wells.Count)];
        // At 1.3 tidal radii, inside the 1.6 hold that InPlace checks.
        Vec2 hole = Rounded(w.Centre + Bearing(key, id, 1) * (w.TidalRadius * HoleDepth));
        return new HiddenSite(id, HiddenKind.Veiled, s.Id, 0, hole,
            VeiledConcealment, HiddenScan.Surveying, VeiledHoleGate);
    }

    private static HiddenSite DarkBodyIn(StarSystem s, ulong key)
    {
        uint id = IdOf(s.Id, DarkBodySlot);
        // Up to eight keyed tries, then null, and Take moves on to the next system.
        for (ulong attempt = 0; attempt < 8; attempt++)
        {
            // The spot lies 0.4 to 0.8 of the sector radius from the system origin.
            Vec2 at = Rounded(Bearing(key, id, 16 + attempt)
                * (s.SectorRadius * (0.4 + 0.4 * SecretSeeds.Unit(SplitMix.Mix(key, id, 32 + attempt)))));
            // DarkRadius maps ten bits of the mix as n/1023, so both 260 and 620 are reachable. A
            // value of 511 gives about 440, which makes clear about 2840. The spot must keep that
            // much past the star keep-out, from every star and from every body's surface.
            double clear = DarkRadius(id) + ColdReach + StormMargin;
            if (at.Length > s.StarKeepOut + clear && s.StarsClear(at, clear)
                && s.Bodies.All(b => (b.Position - at).Length > b.Radius + clear))
                return new HiddenSite(id, HiddenKind.DarkBody, s.Id, 0, at,
                    DarkBodyConcealment, HiddenScan.Surveying, DarkBodyGate);
        }
        return null;
    }

    public static readonly HiddenGate CoronaGate = new(StellarAnalysisId, 1, "survey.anomaly", CoronaAnomalyRank);

    // The deep cloud is gated by the atmosphere survey alone.
    public static readonly HiddenGate DeepCloudGate = new("survey.atmosphere_survey", 3);

    public static readonly HiddenGate VeiledNebulaGate = new(NebulaAnalysisId, 3, "survey.anomaly", VeiledAnomalyRank);
    public static readonly HiddenGate VeiledHoleGate = new(GravitationalAnalysisId, 1, "survey.anomaly", VeiledAnomalyRank);
    public static readonly HiddenGate DarkBodyGate = new(DeepSpaceSurveyId, 1, "survey.deep_scanning", DarkDeepScanRank);
}
