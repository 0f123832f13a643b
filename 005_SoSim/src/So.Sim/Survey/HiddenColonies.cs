using So.Sim.Economy;
using So.Sim.Secrets;
using So.Sim.World;

namespace So.Sim.Survey;
/// <summary>Hidden colonies ride the world's bodies as colony-class listings.</summary>
public static class HiddenColonies
{
    /// <summary>
    /// Three hundred sites per 100,000 systems of a web.
    /// </summary>
    public const int Per100k = 300;
    public const int MinPerWeb = 2;
    public const int Concealment = 2;
    public const int SurveyBand = 3;
    /// <summary>
    /// Systems at or above this security form the near band, which is searched only after
    /// low-security systems.
    /// </summary>
    public const double NearBandSecurity = 0.45;

    /// <summary>Survey stage 3: isolation has to be visible.</summary>
    public static bool SurveyReads(HiddenSite site, int readingBand, Func<string, int> rank)
        => site.Kind == HiddenKind.HiddenColony
           && readingBand >= SurveyBand
           && site.Gate.Met(rank);

    public static HiddenSite SiteOn(uint system, int slot, SystemBody world, ulong salt)
    {
        // Eight ids per system. Slots here stay below 3. Example: system 10, slot 1 gives
        // 0x80000051.
        uint id = 0x80000000u + system * 8 + (uint)slot;
        double angle = SecretSeeds.Unit(SplitMix.Mix(salt, id, 0xD601)) * Math.PI * 2;
        var at = world.Position + new Vec2(Math.Cos(angle), Math.Sin(angle)) * world.Radius;

        return new HiddenSite(id, HiddenKind.HiddenColony, system, world.Id,
            new Vec2(Math.Round(at.X), Math.Round(at.Y)),
            Concealment, HiddenScan.Detector, Gate, 0);
    }

    /// <summary>Founded per web, on open-space systems, worlds only.</summary>
    public static IReadOnlyList<HiddenSite> Foundings(Galaxy galaxy, ulong salt,
        Func<uint, IReadOnlyList<HiddenSite>> placedIn)
    {
        var found = new List<HiddenSite>();
        ulong seed = SplitMix.Mix(salt, 0xD602, 0);

        // Per web, at least two each, scaled with volume,
        // so the first webs are not the only ones left to find.
        foreach (var web in galaxy.OpenSpace.GroupBy(galaxy.WebOf).OrderBy(g => g.Key))
        {
            var systems = web.ToArray();
            // Example: 1,000 systems gives 3. Any web under 834 systems gets the floor of 2. The
            // quota can go unmet if too few systems qualify.
            int quota = Math.Max(MinPerWeb, (int)Math.Round(
                systems.Length * Per100k / 100000.0));

            // Salted shuffle, with ties broken by id, so the same salt always deals the same
            // order.
            var deck = systems.OrderBy(s => SplitMix.Mix(salt, s, 0xD603)).ThenBy(s => s).ToArray();

            // Low security first, then the near band, until the quota is met.
            foreach (bool near in new[] { false, true })
                foreach (var id in deck)
                {
                    // This only leaves the inner loop; the second pass then stops at once.
                    if (quota == 0) break;
                    var system = galaxy.Find(id);
                    if (system is null || (system.Security >= NearBandSecurity) != near) continue;

                    var placed = placedIn(id);
                    // At most three sites per system, and the count placed becomes the new slot.
                    if (placed.Count >= 3) continue;

                    var world = RogueCamps.WorldIn(galaxy, system,
                        placed.Select(h => h.Body).ToArray(), seed);
                    if (world is null) continue;

                    found.Add(SiteOn(id, placed.Count, world, salt));
                    quota--;
                }
        }

        return found;
    }

    /// <summary>What a colony’s world says at survey 3 / by docking: who keeps it.</summary>
    public static ColonyKind KindOf(ulong salt, uint siteId)
        => (ColonyKind)SecretSeeds.Index(SplitMix.Mix(salt, siteId, 0xD604), 3);

    /// <summary>All three hold a real market — their names live there.</summary>
    public static MarketClass ClassOf(ulong salt, uint siteId)
    {
        double r = SecretSeeds.Unit(SplitMix.Mix(salt, siteId, 0xD605));
        // 50% Outpost, 35% Colony, 15% Port.
        return r < 0.5 ? MarketClass.Outpost : r < 0.85 ? MarketClass.Colony : MarketClass.Port;
    }

    public static string NameOf(ulong salt, uint siteId)
    {
        // The name row follows the kind, so Names needs one row per ColonyKind value, three in
        // all.
        var row = Names[(int)KindOf(salt, siteId)];
        return row[SecretSeeds.Index(SplitMix.Mix(salt, siteId, 0xD606), row.Length)];
    }

    public static readonly HiddenGate Gate = new HiddenGate("survey.planetary_survey", 3, null, 0, null, 0);

    private static readonly string[][] Names = new[]
    {
        new[] { "The Undercroft", "Tallow Row", "The Salt Cellar", "Ninth Door",
                "The Long Count", "Dry Dock Nothing" },
        new[] { "The Waiting Hall", "Black Vesper", "The Shut Eye", "Ash Vigil",
                "The Low Office", "Second Burial" },
        new[] { "No Flag", "Last Charter", "The Unfiled", "Severance", "Struck Off",
                "The Remainder" },
    };
}
