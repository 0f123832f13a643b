/*
 * Builds the hidden wreck site for a system by scanning its nebula contents for the first wreck
 * entry, then placing the site inside that entry's lobe with seeded tries. Site ids come from the
 * system number with a stride of 8. A log line for the wreck is picked deterministically from its
 * family's three lines.
 */
using So.Sim.Secrets;
using So.Sim.Survey;


namespace So.Sim.World;

/// <summary>The wreck hidden in a system's nebula: one per system whose cloud content holds a wreck, placed inside its lobe, with one of its family's log lines.</summary>
public static class NebulaWrecks
{
    /// <summary>
    /// The same 4 also appears as the fixed offset in IdOf and as the residue that IsWreckId
    /// checks.
    /// </summary>
    public const int Slot = 4;
    private const uint BaseId = 0xC0000000u;
    private const ulong Salt = 0x4E575245434B0001uL; // "NWRECK", 1

    /// <summary>
    /// For example, system 3 gives BaseId + 24 + 4, so each system owns a block of 8 ids and the
    /// wreck takes offset 4 in it.
    /// </summary>
    public static uint IdOf(uint system) => BaseId + system * 8 + 4;

    /// <summary>
    /// This accepts any id at or above BaseId whose offset is 4 mod 8, which is exactly what IdOf
    /// produces.
    /// </summary>
    public static bool IsWreckId(uint id) => id >= BaseId && (id - BaseId) % 8 == 4;

    public static HiddenSite? In(Galaxy galaxy, StarSystem system, ulong salt)
    {
        if (!galaxy.IsOpenSpace(system.Id)) return null;
        // The method returns at the first wreck entry, so a system yields at most one wreck site;
        // any later wreck entries are ignored.
        foreach (var (v, c) in NebulaContents.In(system))
        {
            if (c.Kind != NebulaContentKind.Wreck) continue;
            var id = IdOf(system.Id);
            var lobe = v.Variant.Shape.Lobes[c.Lobe];
            // the point: up to 16 tries inside the lobe, deep enough in the shape; else the lobe's centre.
            var pos = v.Centre + lobe.Offset;
            // If none of the 16 candidates is deep enough, pos stays at the lobe's centre.
            for (ulong k = 0; k < 16; k++)
            {
                var ang = Math.PI * 2 * SecretSeeds.Unit(SplitMix.Mix(salt, id, 256 + k));
                // Taking the square root of a uniform value spreads the points evenly over the
                // disc's area rather than bunching them at the centre. The radius is capped at
                // half the lobe's minor axis.
                var dist = lobe.Minor * 0.5 * Math.Sqrt(SecretSeeds.Unit(SplitMix.Mix(salt, id, 512 + k)));
                var q = v.Centre + lobe.Offset + new Vec2(Math.Cos(ang), Math.Sin(ang)) * dist;
                // Depth is measured relative to the cloud centre. A candidate is accepted only
                // when its depth exceeds a quarter of the lobe's minor axis.
                if (v.Variant.Shape.Depth(q - v.Centre) > lobe.Minor * 0.25) { pos = q; break; }
            }
            // Band drops as clutter rises. For example, clutter 0.9 gives 0.46, and clutter 0.45
            // gives 0.73.
            var band = 1.0 - 0.6 * v.Variant.Effect.Clutter;
            // The argument is 1 when the band is at or below 0.6, which happens when clutter is at
            // least about 0.67. Otherwise it is 2.
            return new HiddenSite(id, HiddenKind.Anomaly, system.Id, 0, new(Math.Round(pos.X), Math.Round(pos.Y)), band <= 0.6 ? 1 : 2, HiddenScan.Inactive, HiddenSites.BuriedGate, 0);
        }
        return null;
    }

    /// <summary>The family of the cloud that holds the system's wreck.</summary>
    public static NebulaFamily FamilyOf(StarSystem system) => NebulaContents.In(system).FirstOrDefault(x => x.Item2.Kind == NebulaContentKind.Wreck).Item1?.Variant?.Family ?? default;

    /// <summary>One of the family's three lines, seed-derived so a given site always reads the same.</summary>
    public static string LogLine(ulong salt, uint siteId, NebulaFamily family)
    {
        var lines = Lines(family);
        // The index is fixed by salt and siteId, so repeated calls with the same inputs return the
        // same line.
        return lines[SecretSeeds.Index(SplitMix.Mix(salt, siteId, Salt), lines.Length)];
    }

    /// <summary>The family's three log lines.</summary>
    public static string[] Lines(NebulaFamily family)
    {
        // Every set has exactly three lines. Lanes has no case of its own and takes the default
        // set.
        return family switch
        {
            NebulaFamily.Ink => ["Her last entry is a single word, repeated until the page ends: dark.", "The crew sealed the bridge from inside and logged the hour. There is no log after it.", "Nobody aboard saw the cloud take her. The cameras recorded four hours of nothing, evenly lit."],
            NebulaFamily.Ember => ["The shields burned for eleven minutes. The log counts every one of them.", "Her captain ordered the reactor opened to the glow, to keep the cold out. It did not keep the cold out.", "Fifty-two crew, and each logged the colour of the sky before the screens went. It was never the same colour twice."],
            NebulaFamily.Static => ["The last hours of her log are a transcript of the static, taken down by hand by someone who believed it was speaking.", "Every console aboard shows the same cursor, blinking, waiting for a command nobody remembers.", "She ran out of shield and kept her drive on. The drive outlived the crew by nine days."],
            NebulaFamily.Caustic => ["The hull is gone in strips, clean as if cut. The armour log stops counting at plate forty.", "The crew painted their names inside the airlock, in case the outside was all that went.", "Her paint is yellow now. It was grey when she flew in."],
            NebulaFamily.Spore => ["Something is growing in the bunks. It is arranged the way the crew slept.", "The medical log notes a cough, a rash, then a sentence that begins 'we are very quiet now'.", "The air scrubbers were still running. They were running for the benefit of the rooms."],
            NebulaFamily.Fog => ["Her jump drive spooled for the last time forty hours before the hull stopped answering, and did not finish.", "The nav log lists seven jumps out of the fog. Each begins here.", "Her gun crews fired at one another for an hour. The fog gave them a reason each time."],
            NebulaFamily.Pyre => ["The guns were still trying to cool when the hull let go. The firing log runs on for an hour after the last hand on it.", "Her heat sinks are melted to the deck in the order they failed. Somebody numbered them.", "She came in with a full crew and a hold of ice. The ice was the first thing they mourned."],
            NebulaFamily.Veil => ["The sensor log lists the crew of another ship, hailing her, for three days. No such ship is in the registers.", "Contacts crowded her screens until the operator logged 'they are all me'.", "She was found by a scan that showed two of her. One was the wreck."],
            _ => ["She flew the rings by the book and missed the gap by the width of a hand. The book was right and the hand was not.", "Her cargo of pearls is still aboard, ringed in dust, undisturbed. Her crew are not.", "Her last log is a safe speed, written out for each ring in a careful hand, with the last one crossed out."],
        };
    }
}
