/*
 * Picks the next background song for a region. The Moods table tags each song id with mood words,
 * and the Themes table gives each theme a weight per mood. Weight averages a song's mood weights
 * under a theme. Chooser returns a closure that keeps the last few songs played and a draw count.
 * Each call filters the offered song indices, sums their Weights and walks a cumulative roll to
 * pick one. The caller passes idOf, which maps an index to a song id, so indices can reach the
 * tables. Song id lookup ignores case, while theme names and mood tags must match exactly.
 */
namespace So.Client;

/// <summary>
/// How loudly each region theme plays each song.
///
/// Every song wears mood tags (<see cref="Moods"/>), and every theme names the
/// kind of music it wants (<see cref="Themes"/>). The next song played in a
/// theme is drawn at random, weighted by how well its moods fit the theme.
/// </summary>
internal static class RegionMusic
{
    /// <summary>A piece never weighs nothing, so it can be drawn at any time.</summary>
    public const float Floor = 0.15f;

    /// <summary>How many recent songs a pool keeps out of the next draw.</summary>
    public const int Memory = 2;

    /// <summary>
    /// The mood tags of every internal song, by song id.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string[]> Moods =
        new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
        {
            [@"nebula_derelict_hum"] = [@"dark", @"mech"],
            [@"nebula_void_drift"] = [@"airy", @"cold"],
            [@"nebula_cold_stars"] = [@"cold", @"sparse"],
            [@"nebula_nebula_calm"] = [@"airy", @"warm"],
            [@"nebula_ancient_dark"] = [@"dark", @"sparse"],
            [@"nebula_long_watch"] = [@"sparse", @"dark"],
            [@"nebula_deep_space"] = [@"sparse", @"cold"],
            [@"nebula_quiet_transit"] = [@"sparse", @"slow"],
            [@"nebula_distant_chimes"] = [@"airy", @"bright"],
            [@"nebula_amber_drift"] = [@"warm", @"slow"],
            [@"nebula_crystal_haze"] = [@"bright", @"airy", @"cold"],
            [@"nebula_soft_horizon"] = [@"warm", @"bright"],
            [@"requiem_requiem_for_a_dead_sun"] = [@"funereal"],
            [@"requiem_welded_from_the_drowned"] = [@"mech", @"hollow"],
            [@"requiem_where_the_hush_hunts"] = [@"harsh", @"dark"],
            [@"requiem_calcine_litany"] = [@"mech", @"funereal"],
            [@"requiem_lure_of_the_abyss"] = [@"organic", @"harsh"],
            [@"requiem_marrow_of_the_old_reef"] = [@"organic"],
            [@"requiem_graveyard_of_carriers"] = [@"funereal", @"hollow"],
            [@"requiem_no_rescue_comes"] = [@"funereal", @"sparse"],
            [@"requiem_prey_among_the_stars"] = [@"harsh"],
            [@"requiem_the_long_dark_between"] = [@"sparse", @"dark", @"slow"],
            [@"compact_lamp_rule"] = [@"warm", @"airy"],
            [@"compact_tonnage"] = [@"warm", @"airy"],
            [@"compact_fair_weight"] = [@"warm", @"airy"],
            [@"compact_ark_calendar"] = [@"warm", @"airy"],
            [@"compact_stock_families"] = [@"warm", @"airy"],
            [@"compact_the_lidded"] = [@"warm", @"airy"],
            [@"compact_paper_for_the_sector"] = [@"warm", @"airy"],
            [@"compact_vashti_drive"] = [@"warm", @"airy"],
            [@"compact_cousin_in_shipping"] = [@"warm", @"airy"],
            [@"compact_edge_of_the_lamp"] = [@"warm", @"airy"],
            [@"even_allocation_zero"] = [@"mech", @"cold"],
            [@"even_the_standstill"] = [@"mech", @"cold"],
            [@"even_the_rounding"] = [@"mech", @"cold"],
            [@"even_pulsar_keeps_time"] = [@"mech", @"cold"],
            [@"even_forty_second_handshake"] = [@"mech", @"cold"],
            [@"even_coldstore"] = [@"mech", @"cold"],
            [@"even_twelve_stations_in_a_ring"] = [@"mech", @"cold"],
            [@"even_the_tally"] = [@"mech", @"cold"],
            [@"even_reattenders"] = [@"mech", @"cold"],
            [@"even_zero_weight"] = [@"mech", @"cold"],
            [@"taste_the_old_reef"] = [@"organic", @"warm"],
            [@"taste_tasting_at_arm_s_length"] = [@"organic", @"warm"],
            [@"taste_spring_tide"] = [@"organic", @"warm"],
            [@"taste_the_sour_century"] = [@"organic", @"warm"],
            [@"taste_green_amber"] = [@"organic", @"warm"],
            [@"taste_budding"] = [@"organic", @"warm"],
            [@"taste_dormant_shell"] = [@"organic", @"warm"],
            [@"taste_deep_tasters"] = [@"organic", @"warm"],
            [@"taste_beetle_fire"] = [@"organic", @"warm"],
            [@"taste_grown_over_the_dead"] = [@"organic", @"warm"],
            [@"regions_dusty_reaches"] = [@"dark", @"hollow"],
            [@"regions_quiet"] = [@"sparse", @"slow"],
            [@"regions_rookery"] = [@"bright", @"airy"],
            [@"regions_orchard"] = [@"warm", @"organic"],
            [@"regions_saltflats"] = [@"cold", @"sparse"],
            [@"regions_tidewater"] = [@"slow", @"airy"],
            [@"regions_furnace"] = [@"harsh", @"dark"],
            [@"regions_cinderfield"] = [@"hollow", @"harsh"],
            [@"regions_graveyard"] = [@"funereal", @"hollow"],
            [@"regions_strongbox"] = [@"dark", @"mech"],
            [@"regions_lantern_country"] = [@"airy", @"mech"],
            [@"regions_crowd"] = [@"harsh", @"bright"],
            [@"regions_weave"] = [@"hollow", @"cold"],
            [@"regions_elder_country"] = [@"dark", @"hollow"],
            [@"longdark_ring_a_the_core"] = [@"sparse", @"dark"],
            [@"longdark_core_edge"] = [@"sparse", @"dark"],
            [@"longdark_border_systems"] = [@"sparse", @"dark"],
            [@"longdark_the_open_near"] = [@"sparse", @"dark"],
            [@"longdark_sixty_jumps_out"] = [@"sparse", @"dark"],
            [@"longdark_the_middle_frontier"] = [@"sparse", @"dark"],
            [@"longdark_nobody_holds_this"] = [@"sparse", @"dark"],
            [@"longdark_two_hundred_fifty"] = [@"sparse", @"dark"],
            [@"longdark_the_deep_frontier"] = [@"sparse", @"dark"],
            [@"longdark_threat_tier_six"] = [@"sparse", @"dark"],
            [@"longdark_beyond_the_charts"] = [@"sparse", @"dark"],
            [@"longdark_back_to_the_lamp"] = [@"sparse", @"dark"],
            [@"things_lantern_maw"] = [@"organic", @"dark"],
            [@"things_hollow_shoal"] = [@"organic", @"dark"],
            [@"things_graft_wasp"] = [@"organic", @"dark"],
            [@"things_remora_tick"] = [@"organic", @"dark"],
            [@"things_hollow_moth"] = [@"organic", @"dark"],
            [@"things_tun_seed"] = [@"organic", @"dark"],
            [@"things_glass_choir"] = [@"organic", @"dark"],
            [@"things_mirror_skein"] = [@"organic", @"dark"],
            [@"things_brood_lattice"] = [@"organic", @"dark"],
            [@"things_throat_of_the_dark"] = [@"organic", @"dark"],
            [@"things_tide_singer_veil"] = [@"organic", @"dark"],
            [@"things_drift_whale"] = [@"organic", @"dark"],
            [@"stars_light"] = [@"sparse", @"dark"],
            [@"stars_warrant"] = [@"harsh", @"dark"],
            [@"stars_cathedral"] = [@"funereal", @"hollow"],
            [@"stars_hunts"] = [@"dark", @"organic"],
            [@"stars_lanterns"] = [@"warm", @"airy"],
            [@"stars_pressure"] = [@"harsh"],
            [@"stars_gardens"] = [@"warm", @"organic"],
            [@"stars_tomorrow"] = [@"bright", @"airy"],
            [@"battle_weapons_hot"] = [@"harsh"],
            [@"battle_shields_failing"] = [@"harsh"],
            [@"battle_boarding_action"] = [@"harsh"],
            [@"battle_disengage"] = [@"harsh"],
            [@"battle_pirate_ambush"] = [@"harsh"],
            [@"battle_last_stand"] = [@"harsh"],
            [@"battle_siege_window"] = [@"harsh"],
            [@"battle_dogfight"] = [@"harsh"],
            [@"battle_capital_ship_inbound"] = [@"harsh"],
            [@"battle_hull_breach"] = [@"harsh"],
            [@"battle_wanted"] = [@"harsh"],
            [@"battle_after_the_fire"] = [@"harsh"],
            [@"toll_toll_beacon"] = [@"mech", @"dark"],
            [@"toll_deserters_wake"] = [@"funereal", @"sparse"],
            [@"peoples_callers"] = [@"hollow", @"sparse"],
        };

    /// <summary>
    /// Theme to (mood, weight). Weights above one are how much a fit counts
    /// for; a missing mood counts as one, so a theme a song shares nothing
    /// with still plays it. Empty weights leave the pool indifferent.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string,
        (string Mood, float Weight)[]> Themes = new System.Collections.Generic.Dictionary<string,
            (string, float)[]>(System.StringComparer.Ordinal)
        {
            // An empty list such as this one, or a theme name not in the table, makes Weight
            // return one for every song. The draw is then even across the open songs.
            ["plain"] = [],
            ["dusty"] = [(@"dark", 3f), (@"hollow", 1.5f), (@"bright", .5f)],
            ["quiet"] = [(@"sparse", 3f), (@"slow", 2f), (@"dark", 1.5f), (@"harsh", .4f)],
            ["rookery"] = [(@"bright", 3f), (@"airy", 2f), (@"funereal", .4f)],
            ["orchard"] = [(@"warm", 3f), (@"organic", 1.5f), (@"harsh", .4f)],
            ["saltflats"] = [(@"cold", 3f), (@"sparse", 1.5f), (@"warm", .5f)],
            ["tidewater"] = [(@"slow", 2f), (@"airy", 2f), (@"warm", 1.5f)],
            ["furnace"] = [(@"harsh", 4f), (@"dark", 1.5f), (@"bright", .4f), (@"airy", .6f)],
            ["cinderfield"] = [(@"hollow", 3f), (@"harsh", 1.5f), (@"funereal", 1.5f)],
            ["graveyard"] = [(@"funereal", 4f), (@"hollow", 2f), (@"bright", .3f)],
            ["strongbox"] = [],
            ["lantern"] = [(@"airy", 2f), (@"mech", 2f), (@"cold", 1.5f)],
            ["crowd"] = [(@"harsh", 1.5f), (@"bright", 1.5f), (@"mech", 1.5f)],
            ["weave"] = [(@"hollow", 2f), (@"cold", 2f), (@"organic", 1.5f)],
            ["veilfall"] = [(@"airy", 4f), (@"cold", 1.5f), (@"harsh", .5f)],
            ["ringlands"] = [(@"slow", 3f), (@"airy", 1.5f)],
            ["home"] = [(@"warm", 2f), (@"bright", 1.5f), (@"airy", 1.5f), (@"harsh", .6f)],
            ["lattice"] = [(@"mech", 5f), (@"cold", 3f), (@"warm", .4f), (@"organic", .2f)],
            ["reef"] = [(@"organic", 5f), (@"airy", 1.5f), (@"mech", .2f)],
        };

    /// <summary>
    /// The next song a region pool deals, drawn from the offered songs,
    /// weighted by how well each fits the theme, and keeping the song just
    /// played and the last <see cref="Memory"/> songs out of it where possible.
    /// </summary>
    public static System.Func<System.Collections.Generic.IReadOnlyList<int>, int, int> Chooser(
        string theme, uint systemId, System.Func<int, string> idOf)
    {
        // This holds the recently played indices, oldest first and newest last, trimmed to Memory
        // entries. It lives in the closure, so every call to one returned function shares it,
        // while each Chooser call starts a fresh list.
        var recent = new System.Collections.Generic.List<int>();
        // This counts the rolls this chooser has made and goes into the roll key, so successive
        // draws use different keys. Calls that return -1 do not advance it.
        int draws = 0;
        // ticked holds the offered song indices and after is the index just played. The result is
        // one of the offered indices, or -1 when none can be chosen.
        return (ticked, after) =>
        {
            // A negative after, such as before the first song, records nothing. It also excludes
            // no index in the filter below.
            if (after >= 0)
            {
                // Removing before adding moves a song that is already recent to the end instead of
                // listing it twice. With Memory 2 and recent [5, 7], after 5 gives [7, 5]. Then
                // after 9 gives [7, 5, 9], which is trimmed to [5, 9].
                recent.Remove(after);
                recent.Add(after);
                while (recent.Count > Memory)
                {
                    recent.RemoveAt(0);
                }
            }
            // Never repeat the song just played; with more than three to pick
            // from, skip the recent ones too.
            var open = ticked.Where(i => i != after && (ticked.Count <= 3 || !recent.Contains(i))).ToList();
            // When every offered song is recent or just played, recency is dropped and only the
            // just-played song stays out.
            if (open.Count == 0)
            {
                open = ticked.Where(i => i != after).ToList();
            }
            // The list can still be empty only when nothing was offered or every offered index
            // equals after.
            if (open.Count == 0)
            {
                return -1;
            }
            // Each open song adds its Weight, which is at least Floor or exactly one, so total is
            // positive whenever open has entries.
            float total = open.Sum(i => Weight(theme, idOf(i)));
            // The result of U for a key built from the theme, the system id and the draw count is
            // scaled by total. The post-increment means the next call uses the next count.
            float roll = SkyMixer.U($"music:{theme}:{systemId}:{draws++}") * total;
            // The loop subtracts each weight in turn and takes the song where the roll first drops
            // below zero. With weights 2.25 and 1 (total 3.25), a roll of 2.0 gives the first
            // song, while a roll of 3.0 leaves 0.75, then -0.25, and gives the second. Weight is
            // recomputed here, and it depends only on the theme, the song id and the tables, so it
            // matches the sum above.
            foreach (int i in open)
            {
                roll -= Weight(theme, idOf(i));
                if (roll < 0f)
                {
                    return i;
                }
            }
            // This is reached when the roll never drops below zero, for example a roll equal to
            // total or a float rounding remainder. The last open song is taken.
            return open[^1];
        };
    }

    /// <summary>
    /// How well a song fits a theme: the mean, over the song's moods, of the
    /// theme's weight for each (one where the theme names none), at least
    /// <see cref="Floor"/>, and one when either is unknown or empty.
    /// </summary>
    public static float Weight(string theme, string songId)
    {
        // Four cases make a song weigh one, neither favoured nor penalised: an unknown theme, a
        // theme with no weights, a song id missing from Moods, or a song with no tags.
        if (!Themes.TryGetValue(theme, out var prefer)
            || prefer.Length == 0
            || !Moods.TryGetValue(songId, out var mood)
            || mood.Length == 0)
        {
            return 1f;
        }
        // The sum covers the song's tags, each taking the theme's weight or one. Under "dusty",
        // the tags dark and hollow give 3 + 1.5 = 4.5.
        float score = 0f;
        foreach (string has in mood)
        {
            float weight = 1f;
            foreach ((string want, float w) in prefer)
            {
                // There is no break, so if a theme listed a mood twice, its last weight would win.
                // The comparison is case-sensitive, so a tag must be spelled exactly as the theme
                // spells it.
                if (want == has)
                {
                    weight = w;
                }
            }
            score += weight;
        }
        // Dividing by the tag count gives a mean, so extra tags do not raise a song's weight by
        // number alone. The "dusty" example gives 4.5 / 2 = 2.25. Under "lattice", organic and
        // warm give (0.2 + 0.4) / 2 = 0.3, which is above Floor, while a mean of 0.1 would be
        // raised to 0.15.
        return System.Math.Max(Floor, score / mood.Length);
    }
}
