/*
 * Decides a civ's budget shares and runs its wars and pacts, reading the border lists in _border,
 * the wars in State.Wars and the pacts in State.Pacts. Plan turns a civ's economy, scouts and
 * threat into five normalised shares kept in _plan, and Hauls rebuilds the shortest border supply
 * route between each pair of neighbouring civs. ConsiderWar picks a target from ContactsOf and
 * GoalOf and calls Declare, which drags in the defender's allies through AlliesJoin and any
 * coalition members. Peace checks each war once a day and ends it through Treaty, which also
 * closes the wars that were joined on its behalf and sets cession, tribute or reparations.
 * ConsiderPacts drops soured pacts, then gathers candidates and signs the best-scoring pact only
 * if the other side would accept it too.
 */
using So.Catalog;
using So.Sim.Traffic;

namespace So.Sim.Strategy;

public sealed partial class StrategicSim : ITrafficPurse
{
    /// <summary>
    /// Returns a live view into _plan, not a copy, so the caller sees the civ's stored shares.
    /// Slots are expand, build, explore, fight and a reserve share, divided by their sum so they
    /// add to 1.
    /// </summary>
    private Span<double> Plan(Civ c, CivPersonality lean, bool atWar, double mint, double upkeep)
    {
        int id = c.Id;
        var p = _plan.AsSpan(id * 5, 5);
        // Margin is the share of income left after upkeep: mint 100 and upkeep 80 give 0.2; with
        // no income it is -1.
        double margin = mint > 0 ? (mint - upkeep) / mint : -1;
        // Expansion counts only when a settle candidate exists, and it is damped as the margin
        // shrinks.
        p[0] = _candidate[id] >= 0 ? CivMind.Rise(c.Expansion, 0.4, 1) * CivMind.Soft(CivMind.Rise(margin, -0.2, 0.3), 0.2) * lean.Expand : 0;
        // With no build option a small 0.05 share is kept instead of zero.
        p[1] = _bestBuild[id] >= 0 ? CivMind.Soft(CivMind.Rise(_bestScore[id] * System.Math.Max(1, c.Systems) / System.Math.Max(1, mint), 0, 1), 0.3) * lean.Build : 0.05;
        double scouts = c.Fleet[4];
        // Slot 4 of the fleet is read as scouts here; the explore share falls as they approach
        // ExplorerTarget.
        p[2] = CivMind.Fall(scouts, 0, ExplorerTarget(c)) * lean.Explore;
        double target2 = CivEconomy.MilitaryTarget(Weighted(c), lean.Fight, atWar);
        // Fight takes the largest of felt threat, a 0.8 floor while at war, and how far military
        // lags its target.
        p[3] = CivMind.Soft(System.Math.Max(_threatIn[id], System.Math.Max(atWar ? 0.8 : 0, CivMind.Fall(c.Military / System.Math.Max(1e-9, target2), 0.5, 1))), 0.1) * lean.Fight;
        // The reserve share starts at 0.2, rises with strain, and rises further when the treasury
        // covers only a few days of upkeep.
        p[4] = 0.2 + CivMind.Rise(c.Strain, 0, 0.3) + 0.5 * CivMind.Fall(c.Treasury / (upkeep + 1), 5, 20);
        double sum = 0;
        foreach (double v in p) sum += v;
        for (int i = 0; i < 5; i++) p[i] /= sum;
        return p;
    }

    /// <summary>
    /// Civs beyond the planned range get five zeros instead of an out-of-range read.
    /// </summary>
    public double[] PlanOf(Civ c) => c.Id * 5 + 5 > _plan.Length ? new double[5] : _plan.AsSpan(c.Id * 5, 5).ToArray();
    public double ThreatFelt(Civ c) => c.Id < _threatIn.Length ? _threatIn[c.Id] : 0;

    /// <summary>
    /// Rebuilds _haul from scratch: for every border system of each census civ and every
    /// foreign-owned neighbour, it keeps the smallest hop count per civ pair.
    /// </summary>
    private void Hauls()
    {
        _haul.Clear();
        var systems = State.Systems;
        for (int id = 0; id < _censusCivs; id++)
        foreach (int s in _border[id])
        foreach (int n in Map.Neighbours[s])
        {
            int owner = systems[n].Owner;
            if (owner < 0 || owner == id) continue;
            // Hops are the two systems' distances, each clamped at 0, plus 1 for the crossing, so
            // distances 2 and 3 give 6.
            int j = System.Math.Max(0, DistanceOf(s)) + System.Math.Max(0, DistanceOf(n)) + 1;
            long key = Key(id, owner);
            // A later contact replaces the stored route only if it is strictly shorter.
            if (!_haul.TryGetValue(key, out int best) || j < best) _haul[key] = j;
        }
    }

    /// <summary>Border hops between two civs - the war's supply route - or -1.</summary>
    public int HaulJumps(int a, int b) => _haul.TryGetValue(Key(a, b), out int j) ? j : -1;

    /// <summary>The systems a war would grab on `b`: border-adjacent neighbours with no
    /// protected system involved, best value first, at most three.</summary>
    public List<int> GoalOf(Civ a, Civ b)
    {
        // Only border systems of a that are not protected can launch a claim.
        var goal = new List<int>();
        var systems = State.Systems;
        foreach (int s in _border[a.Id])
        {
            if (Map.Protected[s]) continue;
            foreach (int n in Map.Neighbours[s])
                if (systems[n].Owner == b.Id && !Map.Protected[n] && !systems[n].PlayerHeld && !goal.Contains(n)) goal.Add(n);
        }
        // Highest settle value for a comes first, and ties go to the lower system id so the order
        // is repeatable.
        goal.Sort((x, y) =>
        {
            int c = SettleValue(a, y).CompareTo(SettleValue(a, x));
            return c != 0 ? c : x.CompareTo(y);
        });
        if (goal.Count > 3) goal.RemoveRange(3, goal.Count - 3);
        return goal;
    }

    /// <summary>
    /// Lists each foreign owner adjacent to a's border once, in ascending id order, so callers scan
    /// contacts in a fixed order.
    /// </summary>
    private List<int> ContactsOf(Civ a)
    {
        var list = new List<int>();
        foreach (int s in _border[a.Id])
            foreach (int n in Map.Neighbours[s])
            {
                int o = State.Systems[n].Owner;
                if (o >= 0 && o != a.Id && !list.Contains(o)) list.Add(o);
            }
        list.Sort();
        return list;
    }

    /// <summary>
    /// A system counts as contested if any war between the two civs, in either direction, lists it
    /// as a goal.
    /// </summary>
    private bool Contested(int system, int attacker, int holder)
    {
        foreach (War w in State.Wars)
            if (((w.A == attacker && w.B == holder) || (w.A == holder && w.B == attacker)) && w.Goal.Contains(system)) return true;
        return false;
    }

    public War Declare(int attacker, int defender, IReadOnlyList<int> goal, string reason, bool coalition = false, int joinedFor = -1)
    {
        Civ a = State.Civs[attacker], b = State.Civs[defender];
        // Both fleets are snapshotted at the start so Peace and Treaty can later measure losses as
        // a fraction of them.
        var war = new War
        {
            A = attacker, B = defender, Start = State.Tick, Coalition = coalition, Goal = goal.ToList(), Reason = reason,
            JoinedFor = joinedFor, StartA = a.Military, StartB = b.Military,
        };
        State.Wars.Add(war);
        _wars.Add(Key(attacker, defender));
        // Keep the ledger consistent: an attack is wartime hostility already on the books, and a
        // pact does not survive the declaration of war that breaks it.
        Relation relation = Rel(attacker, defender);
        // The relation is only lowered: a value already below -80 is left as it is.
        relation.Value = System.Math.Min(relation.Value, -80);
        Pact pact = PactOf(attacker, defender);
        if (pact != null) Unsign(pact);
        // The goal list is copied into the war, so later changes to the caller's list do not reach
        // it.
        var names = goal.Select(s => Map.Names[s]).ToList();
        string what = joinedFor >= 0
            ? (coalition ? $"{a.Name} joins the coalition against {b.Name}: {reason}" : $"{a.Name} honours its alliance with {State.Civs[joinedFor].Name} and declares war on {b.Name}: {reason}")
            : coalition ? $"{a.Name} leads a coalition against {b.Name} for {CivMind.Join(names)}: {reason}"
            : names.Count > 0 ? $"{a.Name} declares war on {b.Name} for {CivMind.Join(names)}: {reason}"
            : $"{a.Name} declares war on {b.Name}: {reason}";
        // Only alliance calls use the AllianceJoins kind; a coalition join is reported as a war
        // declaration.
        News(joinedFor >= 0 && !coalition ? NewsKind.AllianceJoins : NewsKind.WarDeclared, attacker, defender,
            goal.Count > 0 ? goal[0] : -1, what);
        // Allies are called only for a primary declaration; every joiner declares with joinedFor
        // set, so a joining war never calls further allies.
        if (joinedFor < 0) AlliesJoin(a, b);
        return war;
    }

    /// <summary>
    /// Scores every eligible neighbour and declares on the best one, if any, that reaches
    /// Config.WarThreshold, bringing a coalition along when fear is high.
    /// </summary>
    private void ConsiderWar(Civ a)
    {
        if (!a.Alive || a.Enclave || a.Systems == 0 || a.Id >= _censusCivs || WarsOf(a.Id) >= Config.MaxWarsPerCiv || !CanAffordWar(a)) return;
        var personality = a.Personality ?? new CivPersonality();
        double best = 0;
        Civ target = null;
        List<int> goal = null;
        List<int> coalition = null;
        CivMind.Input[] winning = null;
        double winRatio = 0;
        double meanValue = MeanValue(a);

        foreach (int id in ContactsOf(a))
        {
            Civ d = State.Civs[id];
            // A defender may already carry one war more than the usual limit before it stops being
            // a target.
            if (!d.Alive || AtWar(a.Id, id) || AtPeaceByPact(a, d) || State.Tick < Rel(a.Id, id).TruceUntil || WarsOf(id) >= Config.MaxWarsPerCiv + 1) continue;
            var g = GoalOf(a, d);
            if (g.Count == 0) continue;
            double fear = Fear(a.Id, id);
            List<int> c = null;
            // The attacker's own strength is split across its current wars: 100 military with one
            // war counts as 50.
            double militaryFor = a.Military / (1 + WarsOf(a.Id));
            // A coalition is sought only at fear 0.5 or more, among the defender's own contacts
            // who fear it at least 0.35 and can pay for a war.
            if (fear >= 0.5 && _border.Length > id)
                foreach (int n in ContactsOf(d))
                {
                    Civ f = State.Civs[n];
                    if (n == a.Id || !f.Alive || AtWar(n, id) || AtPeaceByPact(f, d) || !CanAffordWar(f) || Fear(n, id) < 0.35) continue;
                    (c ??= new List<int>()).Add(n);
                    // Partners count at 70 percent and the defender's allies at 50 percent, unless
                    // they are coalition members. Example: 50 plus 0.7 of 40 gives 78 against 60
                    // plus 0.5 of 20, which is 70, a ratio of about 1.11.
                    militaryFor += 0.7 * f.Military;
                }
            double militaryAgainst = d.Military;
            foreach (int n in AlliesOf(d))
                if (n != a.Id && !(c?.Contains(n) == true)) militaryAgainst += 0.5 * State.Civs[n].Military;
            double ratio = militaryFor / System.Math.Max(1e-9, militaryAgainst);
            double value = 0;
            foreach (int s in g) value += SettleValue(a, s);
            // The prize is the larger of the goal's mean settle value relative to a's own systems
            // and the defender's treasury relative to a's, each saturated.
            double prize = System.Math.Max(CivMind.Sat(value / g.Count / System.Math.Max(1e-9, meanValue), 1), CivMind.Sat((double)d.Treasury / System.Math.Max(1, a.Treasury), 1));
            double rel = RelationOf(a.Id, id);
            double mint = MintPerDay(a);

            // Scarcity means no free settle candidate remains while the civ still wants to expand;
            // it alone can raise hostility to 0.6.
            bool scarcity = _candidate[a.Id] < 0 && CivMind.Rise(a.Expansion, 0.4, 1) > 0;
            // WarReason reads these by position, prize at 0 and hostility at 3, so the order must
            // stay.
            var inputs = new CivMind.Input[] {
                new("prize", CivMind.Soft(prize, 0.2)),
                new("strength", CivMind.Rise(ratio, 0.9, 2.5)),
                new("margin", CivMind.Soft(CivMind.Rise(mint > 0 ? 1 - UpkeepPerDay(a) / mint : 0, 0, 0.5), 0.3)),
                new("hostility", CivMind.Soft(System.Math.Max(System.Math.Max(CivMind.Rise(-rel, 0, 70), fear), 0.6 * (scarcity ? 1 : 0)), 0.2)),
                new("rested", CivMind.Fall(a.WarWeariness, 0, 0.5)),
            };
            // Pirates fight at 1.2 times their personality, and the jitter is seeded from world
            // seed, tick and both ids so a rerun decides the same way.
            double score = CivMind.Score(inputs, personality.Fight * (a.Kind == CivKind.Pirate ? 1.2 : 1.0), CivMind.Jitter(State.Seed, State.Tick, a.Id, (ulong)id));
            // Strict comparison keeps the earliest of equal scores, which is the lowest contact
            // id.
            if (score > best) { best = score; target = d; goal = g; coalition = c; winning = inputs; winRatio = ratio; }
        }
        if (target == null || best < Config.WarThreshold) return;
        Civ b = target;
        bool lead = coalition is { Count: > 0 };
        string reason = WarReason(a, b, winning, winRatio, coalition);
        Declare(a.Id, b.Id, goal, reason, lead);
        Why(a, "war", $"declares war on {b.Name} for {CivMind.Join(goal.Select(s => Map.Names[s]).ToList())}: {reason}", winning);
        if (coalition != null)
            foreach (int id in coalition)
            {
                Civ d = State.Civs[id];
                // Partners are checked again because the declaration above may already have pulled
                // them into this war through alliances.
                if (AtWar(id, b.Id) || WarsOf(id) >= Config.MaxWarsPerCiv) continue;
                string why = $"it fears {b.Name}'s land grabs too (threat remembered {CivMind.F(ThreatOf(id, b.Id), "0.0")})";
                Declare(id, b.Id, _border.Length > id ? GoalOf(d, b) : new List<int>(), why, true, a.Id);
                Why(d, "war", $"joins {a.Name}'s coalition against {b.Name}: {why}",
                    new CivMind.Input("fear", Fear(id, b.Id)));
            }
    }

    /// <summary>
    /// Each living ally of the defender that is free to fight declares on the attacker, with its
    /// goal from its own border.
    /// </summary>
    private void AlliesJoin(Civ attacker, Civ defender)
    {
        foreach (int id in AlliesOf(defender))
        {
            Civ ally = State.Civs[id];
            if (id == attacker.Id || !ally.Alive || AtWar(id, attacker.Id) || AtPeaceByPact(ally, attacker) || WarsOf(id) >= Config.MaxWarsPerCiv + 1) continue;
            Pact p = PactOf(id, defender.Id);
            string why = p != null ? $"its alliance with {defender.Name} ({p.Reason})" : "its bloc with " + defender.Name;
            // Civs outside the _border range get an empty goal, since GoalOf would index past it.
            Declare(id, attacker.Id, _border.Length > id ? GoalOf(ally, attacker) : new List<int>(), why, false, defender.Id);
            Why(ally, "war", $"joins {defender.Name}'s war against {attacker.Name}: {why}", new CivMind.Input("alliance", 1));
        }
    }

    /// <summary>
    /// Builds the reason in up to three parts: what is being taken, the strength ratio with any
    /// partners, and at most one grievance.
    /// </summary>
    private string WarReason(Civ a, Civ b, CivMind.Input[] inputs, double ratio, List<int> partners)
    {
        var parts = new List<string>();
        double prize = inputs[0].Value, hostility = inputs[3].Value;
        if (b.Treasury > 1.5 * a.Treasury && b.Military < a.Military) parts.Add(b.Name + "'s full treasury, thinly guarded");
        else if (prize >= 0.55) parts.Add("rich border systems");
        else parts.Add("land on its border");
        parts.Add($"its fleet {CivMind.F(ratio, "0.0")} times theirs" + (partners is { Count: > 0 } ? $" with {partners.Count} {(partners.Count == 1 ? "ally" : "allies")} who fear them too" : ""));
        double threat = ThreatOf(a.Id, b.Id);
        if (Fear(a.Id, b.Id) >= 0.25) parts.Add(b.Name + " has been grabbing land near it (threat " + CivMind.F(threat, "0.0") + ")");
        else if (RelationOf(a.Id, b.Id) <= -40 && hostility > 0.4) parts.Add("bad blood");
        else if (_candidate[a.Id] < 0 && a.Expansion >= 0.7) parts.Add("it has no free land left to settle");
        return string.Join("; ", parts);
    }

    /// <summary>
    /// Averages settle value over border systems plus a valid capital; a civ with neither gets 1 so
    /// the prize division stays finite.
    /// </summary>
    private double MeanValue(Civ c)
    {
        double s = 0, n = 0;
        foreach (int x in _border[c.Id]) { s += SettleValue(c, x); n++; }
        if (c.Capital >= 0 && c.Capital < Map.Count) { s += SettleValue(c, c.Capital); n++; }
        return n > 0 ? s / n : 1;
    }

    // ------------------------------------------------------------- peace / ruin

    private void Peace()
    {
        // Runs backwards, and the index is checked again because one Treaty can end several wars
        // and shrink the list below c.
        for (int c = State.Wars.Count - 1; c >= 0; c--)
        {
            if (c >= State.Wars.Count) continue;
            War w = State.Wars[c];
            Civ a = State.Civs[w.A], b = State.Civs[w.B];
            long age = State.Tick - w.Start;
            if (!a.Alive || !b.Alive) { EndWar(c); continue; }
            // A joined war ends with plain news once the civ it joined for is no longer at war
            // with B, unless in a coalition war that civ is at war with A.
            if (w.JoinedFor >= 0 && !AtWar(w.JoinedFor, w.B) && !(w.Coalition && AtWar(w.JoinedFor, w.A)))
            { EndWar(c); News(NewsKind.Peace, w.A, w.B, -1, $"{a.Name} makes peace with {b.Name} as {State.Civs[w.JoinedFor].Name} did"); continue; }
            // Wars past MaxWarTicks get a forced treaty; otherwise terms are weighed only on whole
            // days after MinWarTicks.
            if (age >= Config.MaxWarTicks) { Treaty(c, "the war had dragged on too long"); continue; }
            if (age < Config.MinWarTicks || age % TicksPerDay != 0) continue;
            // A zero or negative starting fleet is replaced by the current one so the loss ratios
            // below do not divide by zero.
            if (w.StartA <= 0) w.StartA = System.Math.Max(a.Military, 1e-9);
            if (w.StartB <= 0) w.StartB = System.Math.Max(b.Military, 1e-9);
            // Taken is the share of goal systems A now owns: 2 of 3 gives about 0.67, which also
            // halves A's weariness pull by a third.
            double taken = w.Goal.Count == 0 ? 0 : (double)w.Goal.Count(s => OwnerOf(s) == a.Id) / w.Goal.Count;
            double lossA = 1 - a.Military / w.StartA, lossB = 1 - b.Military / w.StartB;
            var seekA = new CivMind.Input[] {
                new("goal taken", taken >= 1 ? 1 : 0),
                new("weariness", CivMind.Rise(a.WarWeariness, 0.6, 1) * (1 - 0.5 * taken)),
                new("losses", CivMind.Rise(lossA, 0.3, 0.7)),
                new("unpaid upkeep", CivMind.Rise(a.Strain, 0.1, 0.5)),
                new("losing", w.Score < 0 ? CivMind.Rise(-w.Score, 0, 3) : 0),
            };
            var seekB = new CivMind.Input[] {
                new("weariness", CivMind.Rise(b.WarWeariness, 0.6, 1)),
                new("losses", CivMind.Rise(lossB, 0.3, 0.7)),
                new("unpaid upkeep", CivMind.Rise(b.Strain, 0.1, 0.5)),
                new("losing", w.Score > 0 ? CivMind.Rise(w.Score, 0, System.Math.Max(2, w.Goal.Count)) : 0),
            };
            double needA = 0; foreach (var v in seekA) needA = System.Math.Max(needA, v.Value);
            double needB = 0; foreach (var v in seekB) needB = System.Math.Max(needB, v.Value);
            // Each side's need is its strongest single input, and peace is sought only when one
            // side reaches 0.6; on a tie A is the seeker.
            if (System.Math.Max(needA, needB) < 0.6) continue;
            Civ seeker = needA >= needB ? a : b;
            var inputs = needA >= needB ? seekA : seekB;
            Why(seeker, "peace", "seeks peace with " + ((ReferenceEquals(seeker, a) ? b : a).Name) + ": " + Strongest(inputs),
                needA >= needB ? seekA : seekB);
            Treaty(c, seeker.Name + " sought peace (" + Strongest(inputs) + ")");
        }
    }

    /// <summary>
    /// On equal values the first input wins.
    /// </summary>
    private static string Strongest(CivMind.Input[] inputs)
    {
        var best = inputs[0];
        foreach (var v in inputs) if (v.Value > best.Value) best = v;
        return best.Name;
    }

    private void Treaty(int index, string why)
    {
        War w = State.Wars[index];
        Civ a = State.Civs[w.A], b = State.Civs[w.B];
        // Losses are measured before EndWar, while the war's starting fleets are still in hand.
        double lossA = w.StartA > 0 ? 1 - a.Military / w.StartA : 0;
        double lossB = w.StartB > 0 ? 1 - b.Military / w.StartB : 0;
        EndWar(index);
        // A coalition partner that joined for this war has no reason to fight on once it ends.
        for (int i = State.Wars.Count - 1; i >= 0; i--)
        {
            War cw = State.Wars[i];
            // Ends wars fought on a's behalf against b, or on b's behalf against a; the loop runs
            // backwards because EndWar changes the list.
            if ((cw.JoinedFor == a.Id && cw.B == b.Id) || (cw.JoinedFor == b.Id && cw.B == a.Id)) EndWar(i);
        }
        // A system can be ceded only if B still holds it, it is neither protected nor player-held,
        // and it touches a system of A.
        var taken = w.Goal.Where(s => OwnerOf(s) == b.Id && !Map.Protected[s] && !State.Systems[s].PlayerHeld
                                      && Map.Neighbours[s].Any(n => OwnerOf(n) == a.Id)).ToList();
        string terms;
        // A winning attacker gains terms only if its losses are no more than 0.3 above the
        // defender's; it takes the first goal system, which GoalOf ranked as most valuable, or 10
        // percent of B's treasury.
        if (w.Score > 0 && lossA <= lossB + 0.3)
        {
            if (taken.Count > 0) { int s = taken[0]; Transfer(s, a.Id); State.Systems[s].Unrest = System.Math.Min(1, State.Systems[s].Unrest + 0.15);
                Grabbed(a.Id, s, 1, b.Id); terms = b.Name + " cedes " + Map.Names[s]; }
            else
            {
                long paid = Pay(b.Id, a.Id, b.Treasury / 10);
                terms = paid > 0 ? $"{b.Name} pays {paid:N0} credits in tribute" : "the border stands where the fighting left it";
            }
        }
        else if (w.Score < 0 || lossA > lossB + 0.15)
        {
            long paid = Pay(a.Id, b.Id, a.Treasury * 15 / 100);
            terms = paid > 0 ? $"{a.Name} pays {paid:N0} credits in reparations" : "the border stands where the fighting left it";
        }
        else terms = "the border stands where the fighting left it";
        // The treaty is named after the losing side's capital, using system 0 when it has none.
        string place = Map.Names[w.Score >= 0 ? (b.Capital >= 0 ? b.Capital : 0) : (a.Capital >= 0 ? a.Capital : 0)];
        if (a.Alive && b.Alive)
            News(NewsKind.Peace, w.A, w.B, -1, $"{a.Name} and {b.Name} sign the Treaty of {place}: {terms} ({why})");
    }

    // ---------------------------------------------------------------- alliances

    private void ConsiderPacts(Civ a)
    {
        // Soured pacts are checked first; the list is walked backwards because Unsign removes
        // entries.
        if (!a.Alive || a.Id >= _censusCivs) return;
        for (int i = State.Pacts.Count - 1; i >= 0; i--)
        {
            Pact p = State.Pacts[i];
            if (p.A != a.Id && p.B != a.Id) continue;
            Civ other = State.Civs[p.A == a.Id ? p.B : p.A];
            double rel = RelationOf(p.A, p.B);
            // A pact survives while the partner lives, no war runs between them and relations stay
            // at -10 or above for a defensive pact, or -25 for the others.
            if (other.Alive && !AtWar(p.A, p.B) && rel >= (p.Kind == PactKind.Defensive ? -10 : -25)) continue;
            Unsign(p);
            if (other.Alive)
            {
                News(NewsKind.Peace, a.Id, other.Id, -1, $"{a.Name} ends {PactName(p.Kind)} with {other.Name}: relations soured to {CivMind.F(rel, "0")}");
                Why(a, "pact", $"ends {PactName(p.Kind)} with {other.Name}: relations soured", new CivMind.Input("relation", rel));
            }
        }
        // Civs holding six pacts sign no more, and candidates with six are skipped below.
        if (PactsOf(a.Id) >= 6) return;
        // Candidates are sorted contacts plus the other opponents of each of a's enemies.
        var cand = new SortedSet<int>(ContactsOf(a));
        foreach (War w in State.Wars)
        {
            int enemy = w.A == a.Id ? w.B : (w.B == a.Id ? w.A : -1);
            if (enemy < 0) continue;
            foreach (War w2 in State.Wars)
            {
                if (w2.A == enemy && w2.B != a.Id) cand.Add(w2.B);
                else if (w2.B == enemy && w2.A != a.Id) cand.Add(w2.A);
            }
        }
        // Civs that also fear whoever this civ fears most are candidates too.
        int fears = TopFeared(a);
        if (fears >= 0)
            foreach (Threat t in State.Threats)
                if (t.Grabber == fears && t.Watcher != a.Id && Fear(t.Watcher, fears) >= 0.2) cand.Add(t.Watcher);
        cand.Remove(a.Id);
        double bestScore = 0;
        PactKind bestKind = PactKind.Trade;
        Civ bestTo = null;
        CivMind.Input[] bestWin = null;
        string bestWhy = "";
        foreach (int id in cand)
        {
            Civ b = State.Civs[id];
            if (!b.Alive || AtWar(a.Id, id) || PactsOf(id) >= 6) continue;
            Pact existing = PactOf(a.Id, id);
            foreach (PactKind kind in new[] { PactKind.Defensive, PactKind.Trade, PactKind.NonAggression })
            {
                // Defensive is treated as the top pact and trade ranks above non-aggression, so an
                // existing pact is only replaced by a higher kind.
                if (existing != null && (existing.Kind == kind || existing.Kind == PactKind.Defensive || (kind == PactKind.NonAggression && existing.Kind == PactKind.Trade))) continue;
                var (score, inputs, why) = PactScore(a, b, kind, CivMind.Jitter(State.Seed, State.Tick, a.Id, 32 + (uint)kind));
                if (score <= bestScore) continue;
                // The partner must also value the pact at 0.15 or more, scored with a fixed jitter
                // of 1.0.
                if (PactScore(b, a, kind, 1.0).Score < 0.15) continue;
                bestScore = score; bestKind = kind; bestTo = b; bestWin = inputs; bestWhy = why;
            }
        }
        // Nothing is signed unless the best offer reaches 0.22.
        if (bestTo == null || bestScore < 0.22) return;
        Sign(a.Id, bestTo.Id, bestKind, bestWhy);
        Headline(NewsKind.PactSigned, a.Id, bestTo.Id, -1, $"{a.Name} and {bestTo.Name} sign {PactName(bestKind)}: {bestWhy}");
        Why(a, "pact", $"signs {PactName(bestKind)} with {bestTo.Name}: {bestWhy}", bestWin);
    }

    /// <summary>Whoever scares this civ most, by remembered grabs, or -1.</summary>
    private int TopFeared(Civ a)
    {
        int best = -1;
        double bestFear = 0;
        foreach (Threat t in State.Threats)
            if (t.Watcher == a.Id)
            {
                double f = Fear(a.Id, t.Grabber);
                // Equal fears go to the lower grabber id.
                if (f > bestFear || (f == bestFear && f > 0 && t.Grabber < best)) { bestFear = f; best = t.Grabber; }
            }
        return bestFear > 0 ? best : -1;
    }

    /// <summary>The value of signing `kind` from a's side, with its inputs and the reason given.</summary>
    private (double Score, CivMind.Input[] Inputs, string Why) PactScore(Civ a, Civ b, PactKind kind, double jitter)
    {
        var lean = a.Personality ?? new CivPersonality();
        double rel = RelationOf(a.Id, b.Id);
        // Contacts is the stored count of shared lanes for this pair, 0 if none were recorded.
        int contacts = _contacts.TryGetValue(Key(a.Id, b.Id), out int c) ? c : 0;
        switch (kind)
        {
            case PactKind.Trade:
            {
                // Trade needs at least one shared lane and no pirate on either side.
                if (contacts == 0 || a.Kind == CivKind.Pirate || b.Kind == CivKind.Pirate) return (0, System.Array.Empty<CivMind.Input>(), "");
                var inputs = new CivMind.Input[] { new("shared lanes", CivMind.Sat(contacts, 2)), new("relation", CivMind.Rise(rel, -10, 30)) };
                return (CivMind.Score(inputs, lean.Trade * 0.8, jitter), inputs,
                    $"{contacts} shared {(contacts == 1 ? "lane" : "lanes")} and good relations ({CivMind.F(rel, "0")})");
            }
            case PactKind.Defensive:
            {
                var (shared, foe) = SharedEnemy(a, b);
                // A defensive pact needs a shared enemy; the reason says war if both already fight
                // it, fear otherwise.
                if (shared <= 0) return (0, System.Array.Empty<CivMind.Input>(), "");
                var inputs = new CivMind.Input[] { new("shared enemy", shared), new("relation", CivMind.Rise(rel, -40, 30)),
                    new("trust", CivMind.Soft(lean.Trade / 1.5, 0.4)) };
                string why = AtWar(a.Id, foe) && AtWar(b.Id, foe) ? "both are at war with " + State.Civs[foe].Name
                    : "both fear " + State.Civs[foe].Name + "'s land grabs";
                return (CivMind.Score(inputs, 1, jitter), inputs, why);
            }
            case PactKind.NonAggression:
            // Any kind not handled above is scored as non-aggression.
            default:
            {
                if (contacts == 0) return (0, System.Array.Empty<CivMind.Input>(), "");
                double ratio = b.Military / System.Math.Max(1e-9, a.Military);
                // Any running war counts as fully busy, whatever the strength ratio.
                double busy = WarsOf(a.Id) > 0 ? 1.0 : 0;
                var inputs = new CivMind.Input[] { new("cannot afford a fight", System.Math.Max(busy, CivMind.Rise(ratio, 0.8, 2))),
                    new("relation", CivMind.Rise(rel, -40, 0) * CivMind.Fall(rel, 20, 50)) };
                string why = busy > 0 ? "its fleets are busy elsewhere" : b.Name + "'s fleet is " + CivMind.F(ratio, "0.0") + " times its own";
                // Weight falls as fight lean rises but never below 0.5: lean 0.5 weighs 1.5.
                return (CivMind.Score(inputs, 2 - System.Math.Min(1.5, lean.Fight), jitter), inputs, why);
            }
        }
    }
}
