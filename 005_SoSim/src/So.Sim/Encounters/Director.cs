using System.Collections.Generic;
using System.Linq;

namespace So.Sim.Encounters
{
    /// <summary>
    /// Pacing and picking: the spawn roll, the eligibility gates, the weighting table
    /// and the three hand-offs (direct force, seeded pick, faction name).
    /// </summary>
    public static class Director
    {
        /// <summary>One spawn decision per block.</summary>
        public const int BlockSeconds = 300;

        public const int BlocksPerHour = 12;

        /// <summary>Hard ceiling on encounters shown in one day.</summary>
        public const int DailyCap = 2;

        /// <summary>A closed encounter is dead for this long before the ramp starts.</summary>
        public const int DeadSeconds = 2400;

        public const int RampSeconds = 4800;

        /// <summary>Blocks with nothing shown before the drought bonus applies.</summary>
        public const int DroughtBlocks = 72;

        /// <summary>×1.5.</summary>
        public const double DroughtBonus = 1.5;

        /// <summary>A pilot who just commissioned sees nothing this early.</summary>
        public const int NewPilotBlocks = 24;

        /// <summary>60 sim days.</summary>
        public const long RepeatSeconds = 5184000L;

        public const double SeenShare = 0.8;

        public const int FairFirst = 3;

        /// <summary>A gap this long between blocks starts a new play day.</summary>
        public const long RestSeconds = 28800L;

        /// <summary>Family and twist spacing: 7 sim days.</summary>
        public const long FamilySeconds = 604800L;

        /// <summary>Different people, same trouble: 3 sim days.</summary>
        public const long ProblemSeconds = 259200L;

        /// <summary>×0.2.</summary>
        public const double OutOfSphere = 0.2;

        public const double GraveyardSinister = 3.0;

        public const double GraveyardDerelicts = 2.0;

        /// <summary>Unrest's context test reads the region's strategic score.</summary>
        public const double UnrestWeightFrom = 0.6;

        /// <summary>
        /// Fresh encounters per hour before regional pressure, by hours of active play today.
        /// </summary>
        public static double Lambda(double hours)
        {
            if (hours < 1d)
            {
                return 0.30;
            }

            if (hours < 4d)
            {
                // This reads OutOfSphere, so changing that weight also changes the rate for one to
                // four hours of play.
                return OutOfSphere;
            }

            if (hours < 8d)
            {
                return 0.15;
            }

            return 0.075;
        }

        /// <summary>
        /// Regional pressure: evaluated once when a block comes due. Everything past the
        /// middle band, the graveyard included, takes 1.2.
        /// </summary>
        public static double RegionM(EncounterRegion r)
        {
            return r switch
            {
                EncounterRegion.Protected => 0.7,
                EncounterRegion.Core => 0.85,
                EncounterRegion.Near => 1.0,
                EncounterRegion.Middle => 1.1,
                _ => 1.2,
            };
        }

        /// <summary>
        /// Spawn acceleration after a close: 0 for 40 minutes, then linear to 1 over the next
        /// 80.
        /// </summary>
        public static double Ramp(EncounterAccount a, long now)
        {
            if (a.ClosedAt <= 0)
            {
                return 1d;
            }

            long t = now - a.ClosedAt;
            // A ClosedAt of zero or less means nothing has closed. Example: 4800 s after a close
            // the ramp is (4800 − 2400) / 4800 = 0.5, and it reaches 1 at 7200 s.
            return t < DeadSeconds ? 0d : System.Math.Min(1d, (t - DeadSeconds) / (double)RampSeconds);
        }

        /// <summary>The drought bonus after a long stretch with nothing shown.</summary>
        public static double Drought(EncounterAccount a)
        {
            // ShownBlock is −1 until something is shown, so a new pilot's drought counts from
            // block 24 and the bonus first applies at block 96.
            return a.Blocks - System.Math.Max(a.ShownBlock, NewPilotBlocks) >= DroughtBlocks ? DroughtBonus : 1d;
        }

        /// <summary>
        /// p = λ · (300/3600) · M · ramp · drought, on the 5-minute cadence.
        /// </summary>
        public static double Chance(EncounterAccount a, EncounterRegion region, long now)
        {
            // Accrue has already added the current block to Day, so the first block after a rest
            // gives zero hours. Dividing by BlocksPerHour turns blocks into hours for Lambda.
            int hours = System.Math.Max(0, ActiveBlocksToday(a) - 1);
            // Worked example: with one block today λ is 0.30, and 300/3600 makes it 0.025 per
            // block. In an outer region with the drought bonus, that becomes 0.025 × 1.2 × 1.5 =
            // 0.045.
            return Lambda(hours / (double)BlocksPerHour) * BlockSeconds / 3600d
                * RegionM(region) * Ramp(a, now) * Drought(a);
        }

        /// <summary>
        /// The "active blocks today" count for the Lambda table: blocks since the last long rest.
        /// </summary>
        public static int ActiveBlocksToday(EncounterAccount a)
        {
            int start = a.Day.Count;
            // Walk back to the newest gap of at least RestSeconds; everything after it is today.
            // Example: Day = [t, t+300, t+30000, t+30300] has a 29700 s gap before index 2, so the
            // count is 4 − 2 = 2. With no such gap every entry counts, and Prune keeps only the
            // last 24 hours in Day.
            for (int i = a.Day.Count - 1; i > 0; i--)
            {
                if (a.Day[i] - a.Day[i - 1] >= RestSeconds)
                {
                    start = a.Day.Count - i;
                    break;
                }
            }

            return start;
        }

        /// <summary>Not due and not blocked: nothing open, fewer than two shown today, past the new-pilot window.</summary>
        public static bool CanRoll(EncounterAccount a, bool open)
        {
            // Shown is pruned to the last 24 hours, so DailyCap is a rolling day, not a calendar
            // one. Due stays set after a hit, so no further roll happens until it is cleared. The
            // first roll is at block 25.
            return !a.Due && !open && a.Shown.Count < DailyCap && a.Blocks > NewPilotBlocks;
        }

        /// <summary>The block's own draw: the first uniform of its stream.</summary>
        public static double Unit(ulong seed) => new SplitMix(seed).NextDouble();

        /// <summary>
        /// Meter real seconds into blocks and run the spawn roll for each one that fills. The
        /// block's draw stream is seeded by the block number, never the time.
        /// </summary>
        public static bool Accrue(EncounterAccount a, double seconds, long now, EncounterRegion region, bool open, System.Func<long, ulong> seedOf)
        {
            // The negated test also turns away NaN, which a plain seconds <= 0 check would let
            // through.
            if (!(seconds > 0d))
            {
                return false;
            }

            a.BlockSeconds += seconds;
            bool hit = false;
            // Leftover seconds carry over to the next call. Every block filled in one call gets
            // the same now in Day, and open is fixed for the whole call.
            while (a.BlockSeconds >= BlockSeconds)
            {
                a.BlockSeconds -= BlockSeconds;
                a.Blocks++;
                a.Day.Add(now);
                a.Prune(now);
                if (CanRoll(a, open))
                {
                    a.Stats.Rolls++;
                    // seedOf sees the block count after the increment, so splitting the same
                    // seconds across different calls hands it the same block numbers. Once a hit
                    // sets Due, the remaining blocks in this call still count but cannot roll.
                    if (Unit(seedOf(a.Blocks)) < Chance(a, region, now))
                    {
                        a.Due = true;
                        a.DueBlock = a.Blocks;
                        a.Stats.Hits++;
                        hit = true;
                    }
                }
            }

            a.Version++;
            return hit;
        }

        /// <summary>
        /// The likely result: walk every step's choices, add each outcome's share of its
        /// choice's weight to its result, and take the largest. Ties resolve to the earlier
        /// result in table order.
        /// </summary>
        public static EncounterResult Likely(EncounterCatalog cat, Scenario s)
        {
            // Indexed by EncounterResult value, with slot 0 for None. Each choice with positive
            // total weight adds exactly 1, spread over its outcomes: weights of 3 good and 1 bad
            // add 0.75 and 0.25.
            var sum = new double[4];
            foreach (StepDef step in s.Steps)
            {
                foreach (ChoiceDef ch in cat.Choices(step))
                {
                    double total = ch.AllOutcomes.Sum(o => o.Weight);
                    if (total <= 0d)
                    {
                        continue;
                    }

                    foreach (OutcomeDef o in ch.AllOutcomes)
                    {
                        sum[(int)EncounterVocabulary.ResultOf(o.Result)] += o.Weight / total;
                    }
                }
            }

            var best = EncounterResult.None;
            // best starts at None, so a result wins only by beating None's share by more than
            // 1e-9. The epsilon also keeps the earlier result on near-ties, and all-zero sums
            // return None.
            for (int i = 1; i < 4; i++)
            {
                if (sum[i] > sum[(int)best] + 1e-9)
                {
                    best = (EncounterResult)i;
                }
            }

            return best;
        }

        /// <summary>
        /// The scenario lists this region; in the graveyard, the band it lies in counts too.
        /// </summary>
        public static bool InRegion(Scenario s, IEncounterWorld w)
        {
            // The band test is skipped when the band is itself the graveyard, so only a named
            // inner band gives a second chance to match.
            return s.Regions.Contains(EncounterVocabulary.Name(w.Region))
                || (w.Region == EncounterRegion.Graveyard && w.Band != EncounterRegion.Graveyard
                    && s.Regions.Contains(EncounterVocabulary.Name(w.Band)));
        }

        /// <summary>Whether a scenario can happen here at all: region, cast, object, place, local words, where and conditions.</summary>
        public static bool Fits(Scenario s, IEncounterWorld w, EncounterAccount a, long now)
        {
            if (!InRegion(s, w))
            {
                return false;
            }

            // Protected space takes only mild scenarios.
            if (w.Region == EncounterRegion.Protected && !s.Mild)
            {
                return false;
            }

            if (CastHere(s, w) == null)
            {
                return false;
            }

            // Any object rules a scenario out while docked; ship and yacht objects also need
            // w.Ships.
            if (s.Object != null && s.Object.Kind == "ship" && !w.Ships)
            {
                return false;
            }

            if (s.Object != null && w.Docked)
            {
                return false;
            }

            if (s.Object != null && s.Object.Kind == "yacht" && !w.Ships)
            {
                return false;
            }

            if (s.Places.Length > 0 && !s.Places.Any(w.At))
            {
                return false;
            }

            foreach (string used in s.LocalWordsUsed)
            {
                if (w.Word(used) == null)
                {
                    return false;
                }
            }

            string faction = w.SystemFaction;
            // frontier relies on region order: Near and every region after it. Any other Where is
            // compared with SystemFaction as is, with no independent fallback. Conditions run
            // through Holds with no run, so a condition naming a Fact never holds here.
            return s.Where switch
            {
                "any" => true,
                "border" => w.AtBorder,
                "frontier" => w.Region >= EncounterRegion.Near,
                _ => s.Where == faction,
            } && s.Conditions.All(c => Holds(c, w, a, now));
        }

        /// <summary>The cast token resolved against everyone actually here: voice pack, then faction.</summary>
        public static CastBinding CastHere(Scenario s, IEncounterWorld w)
        {
            string[] casts = s.Casts.Length > 0 ? s.Casts : new[] { s.Cast };
            if (casts.Any(c => c == "people" || VoicePacks.Worn(c)))
            {
                LocalPeople p = w.People;
                // First-meeting scenarios bind only people not yet heard; all others bind only
                // people already heard.
                if (p != null && p.Heard != s.FirstMeeting)
                {
                    foreach (string c in casts)
                    {
                        // && binds tighter than ||. So "people" takes whoever is here, while a
                        // voice-pack cast must equal their voice and be worn. The binding always
                        // carries the local voice.
                        if (c == "people" || c == p.Voice && VoicePacks.Worn(c))
                        {
                            return new CastBinding(p.Voice, p);
                        }
                    }
                }
            }

            // A first meeting needs local people, so it gets no faction fallback.
            if (s.FirstMeeting)
            {
                return null;
            }

            // An empty system faction reads as independent. The local faction wins over list
            // order. After it comes the first met faction-like cast in list order, and "any" only
            // as a last resort.
            string faction = w.SystemFaction.Length > 0 ? w.SystemFaction : "independent";
            if (casts.Contains(faction) && w.PeopleMet(faction))
            {
                return new CastBinding(faction, null);
            }

            foreach (string c in casts)
            {
                if (c != "any" && c != "people" && !VoicePacks.Worn(c) && w.PeopleMet(c))
                {
                    return new CastBinding(c, null);
                }
            }

            return casts.Contains("any") ? new CastBinding("any", null) : null;
        }

        public static readonly string[] StrategicKeys =
            { "front", "blockade", "unrest", "breakaway", "hostile_pair" };

        /// <summary>The full test: a real trigger, eligible now, and past every repeat- and novelty-gate.</summary>
        public static bool Eligible(EncounterCatalog cat, Scenario s, IEncounterWorld w, EncounterAccount a, EncounterTrigger trigger, long now, double seenShare)
        {
            if (!s.Triggers.Contains(EncounterVocabulary.Name(trigger)) || !Fits(s, w, a, now))
            {
                return false;
            }

            // A seen scenario returns only after RepeatSeconds, and only once at least 80% of the
            // fitting scenarios have been seen. Legendary scenarios never return.
            bool isSeen = a.Seen.TryGetValue(s.Id, out long last);
            if (isSeen)
            {
                if (s.Rarity == "legendary")
                {
                    return false;
                }

                if (now - last < RepeatSeconds || seenShare < SeenShare)
                {
                    return false;
                }
            }

            // The same hook kind never runs twice in a row.
            if (s.Hook.Kind == a.LastHook)
            {
                return false;
            }

            if (s.Who != null && GeneratedTooSoon(s, a, now))
            {
                return false;
            }

            if (FamilyTooSoon(cat, s, a, now))
            {
                return false;
            }

            EncounterResult likely = Likely(cat, s);
            // Two bad results in a row keep out anything likely to end badly. Two good ones keep
            // out rare and legendary scenarios.
            if (a.LastResults.Count >= 2 && a.LastResults.TakeLast(2).All(r => r == "bad") && likely == EncounterResult.Bad)
            {
                return false;
            }

            bool twiceGood = a.LastResults.Count >= 2 && a.LastResults.TakeLast(2).All(r => r == "good")
                && (s.Rarity == "rare" || s.Rarity == "legendary");
            if (twiceGood)
            {
                return false;
            }

            // A pilot with fewer than three encounters sees nothing likely to end badly.
            if (a.Count < FairFirst && likely == EncounterResult.Bad)
            {
                return false;
            }

            return true;
        }

        /// <summary>The same generated person within a sim day, or the same twist within the family spacing.</summary>
        public static bool GeneratedTooSoon(Scenario s, EncounterAccount a, long now)
        {
            string who = EncounterGenerator.WhoOf(s);
            string twist = EncounterGenerator.TwistOf(s);
            // Seen keys that Split cannot read are skipped. The scenario's own key is not
            // excluded, so the same generated person is also held off for 86400 s. A twist of
            // "none" never blocks.
            foreach (KeyValuePair<string, long> kv in a.Seen)
            {
                (string, string, string)? parts = EncounterGenerator.Split(kv.Key);
                if (!parts.HasValue)
                {
                    continue;
                }

                if (parts.Value.Item1 == who && now - kv.Value < 86400L)
                {
                    return true;
                }

                if (twist != "none" && parts.Value.Item3 == twist && now - kv.Value < FamilySeconds)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The explicit "Family" spacing and the generated problem floor.</summary>
        public static bool FamilyTooSoon(EncounterCatalog cat, Scenario s, EncounterAccount a, long now)
        {
            string problem = s.Who != null ? EncounterGenerator.ProblemOf(s) : "";
            if (s.Family.Length == 0 && problem.Length == 0)
            {
                return false;
            }

            foreach (KeyValuePair<string, long> kv in a.Seen)
            {
                // The scenario's own repeat is left to the repeat gate in Eligible.
                if (kv.Key == s.Id)
                {
                    continue;
                }

                if (s.Family.Length > 0 && now - kv.Value < FamilySeconds)
                {
                    // A catalog miss gives null here, which never equals a non-empty Family.
                    if (cat.Find(kv.Key)?.Family == s.Family)
                    {
                        return true;
                    }
                }

                // Problem spacing applies only to generated scenarios and compares the middle part
                // of each readable Seen key.
                if (problem.Length > 0 && now - kv.Value < ProblemSeconds
                    && EncounterGenerator.Split(kv.Key) is var pair && pair.HasValue && pair.Value.Item2 == problem)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The regional tilt: the graveyard favours sinister and derelict scenarios.</summary>
        public static double RegionTilt(Scenario s, EncounterRegion region)
        {
            if (region != EncounterRegion.Graveyard)
            {
                return 1d;
            }

            return s.Group switch
            {
                "sinister" => GraveyardSinister,
                "derelicts" => GraveyardDerelicts,
                _ => 1d,
            };
        }

        /// <summary>The weighting chain in key order, then the width nudge.</summary>
        public static double Weight(Scenario s, IEncounterWorld w, EncounterAccount a, long now)
        {
            double wt = EncounterVocabulary.RarityWeight(s.Rarity) * RegionTilt(s, w.Region);
            // Ordinal key order makes the floating-point product the same whatever the dictionary
            // order, so the same seed picks the same scenario.
            foreach (KeyValuePair<string, double> kv in s.Weights.OrderBy(kv => kv.Key, System.StringComparer.Ordinal))
            {
                if (Context(kv.Key, w, a, now))
                {
                    wt *= kv.Value;
                }
            }

            // A scene cast with local people who are away from their home is scaled down.
            if (!s.FirstMeeting && s.Who == null)
            {
                LocalPeople here = CastHere(s, w)?.People;
                if (here != null && !here.Home)
                {
                    wt *= OutOfSphere;
                }
            }

            // Each condition adds 25%, as do a non-any Where and a non-any Cast. Example: two
            // conditions, Where "border" and Cast "any" give 1 + 0.25 × 3 = 1.75. Only s.Cast is
            // read here, not s.Casts.
            int width = s.Conditions.Length + (s.Where != "any" ? 1 : 0) + (s.Cast != "any" ? 1 : 0);
            return wt * (1d + (0.25 * width));
        }

        /// <summary>One named test the weighting table and the triggers share.</summary>
        public static bool Context(string key, IEncounterWorld w, EncounterAccount a, long now)
        {
            // unrest compares with an epsilon so a stored 0.6 that rounds just below still counts.
            // Named keys match before the suffix and prefix forms. The slices strip "_space",
            // "flag:" and "cargo:". Keys that are not region names are false.
            return key switch
            {
                "front" => w.Strategic.Front,
                "blockade" => w.Strategic.Blockade,
                "unrest" => w.Strategic.Unrest >= UnrestWeightFrom - 1e-9,
                "breakaway" => w.Strategic.Breakaway,
                "hostile_pair" => w.Strategic.HostilePair,
                "border" => w.AtBorder,
                "docked" => w.Docked,
                "wanted" => w.Wanted,
                _ when key.EndsWith("_space", System.StringComparison.Ordinal) => w.SystemFaction == key[..^6],
                _ when key.StartsWith("flag:", System.StringComparison.Ordinal) => a.HasFlag(key[5..], now),
                _ when key.StartsWith("cargo:", System.StringComparison.Ordinal) => w.Cargo(key[6..]) > 0d,
                _ => EncounterVocabulary.Regions.Contains(key) && EncounterVocabulary.Name(w.Region) == key,
            };
        }

        /// <summary>
        /// The director's only output: · a direct force, which skips eligibility and weighting
        /// but must still fit, · a seeded weighted pick over what is eligible, or · null when
        /// nothing is eligible. The director decides which, never whether.
        /// </summary>
        public static Scenario Pick(EncounterCatalog cat, EncounterAccount a, IEncounterWorld w, EncounterTrigger trigger, long now, ulong seed, string force = null)
        {
            if (force != null)
            {
                Scenario s = cat.Find(force);
                // A force skips the retired and chain filters and every eligibility gate, but the
                // scenario must still be live and fit.
                return s != null && cat.Live.Contains(s) && Fits(s, w, a, now) ? s : null;
            }

            RetiredRows retired = RetiredRows.Current;
            // Chain scenarios arrive only through DueChain. seenShare is measured over what fits,
            // not what is eligible, and is 0 when nothing fits.
            Scenario[] live = cat.Live
                .Where(s => s.Chain == null && !retired.Is(CatalogKind.Scenario, s.Id) && Fits(s, w, a, now))
                .ToArray();
            double seenShare = live.Length == 0 ? 0d : live.Count(s => a.Seen.ContainsKey(s.Id)) / (double)live.Length;
            var open = live
                .Where(s => Eligible(cat, s, w, a, trigger, now, seenShare))
                .Select(s => (s, wt: Weight(s, w, a, now)))
                .Where(x => x.wt > 0d)
                .ToArray();
            if (open.Length == 0)
            {
                return null;
            }

            // The generated share ceiling: generated ≤ 35% of eligible weight.
            double simple = open.Where(x => x.s.Who == null).Sum(x => x.wt);
            // Generated entries drop their Weight result and take GeneratedWeight instead, doubled
            // when local people are bound.
            double generated = open.Where(x => x.s.Who != null).Sum(x => x.s.GeneratedWeight * (CastHere(x.s, w)?.People != null ? 2 : 1));
            if (generated > 0d)
            {
                // The scale caps generated weight at 35% of the total. Example: simple 13 and
                // generated 10 give a cap of 13 × 0.35 / 0.65 = 7, so the scale is 0.7 and
                // generated ends at 7 of 20. With no simple weight there is no cap.
                double scale = simple > 0d ? System.Math.Min(1d, simple * GeneratedShare / (1 - GeneratedShare) / generated) : 1d;
                for (int i = 0; i < open.Length; i++)
                {
                    if (open[i].s.Who != null)
                    {
                        open[i].wt = open[i].s.GeneratedWeight * (CastHere(open[i].s, w)?.People != null ? 2 : 1) * scale;
                    }
                }
            }

            double total = open.Sum(x => x.wt);
            // Entries are walked in catalog order. The final return covers r landing at or past
            // the end through rounding.
            double r = Unit(seed) * total;
            foreach ((Scenario s, double wt) in open)
            {
                if (r < wt)
                {
                    return s;
                }

                r -= wt;
            }

            return open[^1].s;
        }

        private const double GeneratedShare = 0.35;

        /// <summary>
        /// One requirement's truth: every field left empty passes. Fact requires a run.
        /// </summary>
        public static bool Holds(Requirement r, IEncounterWorld w, EncounterAccount a, long now, string cast = "any", EncounterRun run = null)
        {
            // Without a run, any Fact requirement fails.
            if (r.Fact != null && r.Fact.Length > 0 && run?.Facts.Contains(r.Fact) != true)
            {
                return false;
            }

            // Ranks and crew levels floor at 1, so a skill named with Rank 0 still needs rank 1.
            if (r.Skill != null && r.Skill.Length > 0 && w.SkillRank(r.Skill) < System.Math.Max(1, r.Rank))
            {
                return false;
            }

            if (r.Also != null && r.Also.Length > 0 && w.SkillRank(r.Also) < System.Math.Max(1, r.AlsoRank))
            {
                return false;
            }

            string role = r.CrewRole;
            if (role != null && role.Length > 0 && !So.Sim.Crew.CrewRules.Aboard(a).Any(
                n => So.Sim.Crew.CrewRules.LevelFor(n.Crew, role) >= System.Math.Max(1, r.CrewLevel)))
            {
                return false;
            }

            if (r.Good != null && r.Good.Length > 0)
            {
                // "*" means the largest good held, and holding none fails. T floors at 0.001, so
                // any positive amount passes an unset T.
                string g = r.Good == "*" ? w.LargestGood() : r.Good;
                if (g == null || w.Cargo(g) < System.Math.Max(0.001, r.T))
                {
                    return false;
                }
            }

            if (r.Hold > 0d && w.FreeHold < r.Hold)
            {
                return false;
            }

            if (r.Fuel > 0d && w.FuelJumps < r.Fuel)
            {
                return false;
            }

            // Credits scale with NphHour: 120 with NphHour 500 needs 1000 credits.
            if (r.Credits > 0d && w.Credits < r.Credits / 60d * w.NphHour)
            {
                return false;
            }

            // A Level that does not parse skips the standing test entirely. The faction defaults
            // to the local one.
            if (r.Level != null && r.Level.Length > 0 && System.Enum.TryParse(r.Level, out So.Sim.Social.StandingLevel level))
            {
                if (So.Sim.Social.StandingRules.Level(w.Standing(Faction(r.Faction ?? "$system", w, cast))) < level)
                {
                    return false;
                }
            }

            if (r.Flag != null && r.Flag.Length > 0 && !a.HasFlag(r.Flag, now))
            {
                return false;
            }

            if (r.NotFlag != null && r.NotFlag.Length > 0 && a.HasFlag(r.NotFlag, now))
            {
                return false;
            }

            if (r.Wanted is bool wanted && w.Wanted != wanted)
            {
                return false;
            }

            // Core covers every region up to Core in enum order.
            if (r.Core is bool core && (w.Region <= EncounterRegion.Core) != core)
            {
                return false;
            }

            if (r.Npc != null && r.Npc.Length > 0 && MatchNpc(r, a) == null)
            {
                return false;
            }

            // An unknown comprehension band gives index −1, which floors to 1.
            if (r.Comprehension != null && r.Comprehension.Length > 0
                && w.Comprehension < System.Math.Max(1, System.Array.IndexOf(EncounterVocabulary.Bands, r.Comprehension)))
            {
                return false;
            }

            if (r.Place != null && r.Place.Length > 0 && !w.At(r.Place))
            {
                return false;
            }

            // Unarmed true requires Armed false, and the reverse.
            if (r.Unarmed is bool unarmed && w.Armed == unarmed)
            {
                return false;
            }

            // Up to 0.01 of used hold counts as empty.
            if (r.EmptyHold is bool empty && (w.HoldUsed <= 0.01) != empty)
            {
                return false;
            }

            if (r.Convoy is bool convoy && w.InConvoy != convoy)
            {
                return false;
            }

            return true;
        }

        /// <summary>An NPC requirement's person: the named one, or for "*" the best-disposed match, most recently seen first.</summary>
        public static EncounterNpc MatchNpc(Requirement r, EncounterAccount a)
        {
            // This local function shadows Director.Fits inside MatchNpc. Dead captains never
            // match, and bounds allow 1e-9 of slack.
            bool Fits(EncounterNpc n)
            {
                if (n.Status == "dead")
                {
                    return false;
                }

                return (r.Min == null || n.Disposition >= r.Min.Value - 1e-9)
                    && (r.Max == null || n.Disposition <= r.Max.Value + 1e-9);
            }

            if (r.Npc != "*")
            {
                EncounterNpc n = a.Npc(r.Npc ?? "");
                return n != null && Fits(n) ? n : null;
            }

            // With a Min set, the highest disposition comes first; otherwise the lowest does. Ties
            // go to the most recently seen, then to key order, so the result is stable.
            return a.Npcs.Where(Fits)
                .OrderBy(n => r.Min != null ? -n.Disposition : n.Disposition, System.Collections.Generic.Comparer<double>.Default)
                .ThenByDescending(n => n.Seen)
                .ThenBy(n => n.Key, System.StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>The first live chain whose due time and trigger and fit all hold right now.</summary>
        public static (PendingChain, Scenario)? DueChain(EncounterCatalog cat, EncounterAccount a, IEncounterWorld w, EncounterTrigger trigger, long now)
        {
            foreach (PendingChain p in a.Chains)
            {
                // An Expires of 0 never expires. The order of a.Chains decides which due chain
                // wins, and the entry is returned, not removed.
                if (!p.Due(a) || (p.Expires > 0 && p.Expires <= now) || p.NotBefore > now)
                {
                    continue;
                }

                Scenario s = cat.Find(p.Scenario);
                // Chain scenarios skip eligibility and weighting but must still be live, match the
                // trigger and fit.
                if (s != null && cat.Live.Contains(s) && s.Triggers.Contains(EncounterVocabulary.Name(trigger)) && Fits(s, w, a, now))
                {
                    return (p, s);
                }
            }

            return null;
        }

        /// <summary>
        /// A faction token resolved: <c>$system</c> to the local faction, <c>$cast</c> to the
        /// cast's faction, and the named powers to their faction keys.
        /// </summary>
        public static string Faction(string token, IEncounterWorld w, string cast)
        {
            string here = w.SystemFaction.Length > 0 ? w.SystemFaction : "independent";
            // $cast keeps a known faction, people or a worn voice pack; anything else falls back
            // to the local faction.
            return token switch
            {
                "$system" => here,
                "allocation" => "ai",
                "tidemoot" => "organic",
                "$cast" => cast switch
                {
                    "allocation" => "ai",
                    "tidemoot" => "organic",
                    _ when So.Sim.Social.Factions.Find(cast) != null || cast == "people" || VoicePacks.Worn(cast) => cast,
                    _ => here,
                },
                _ => token,
            };
        }
    }
}
