using So.Sim.Crafting;
using So.Sim.Economy;
using So.Sim.Fitting;
using So.Sim.Fleet;
using So.Sim.History;
using So.Sim.Logistics;
using So.Sim.Loss;
using So.Sim.Mining;
using So.Sim.Social;
using So.Sim.Skills;
using So.Sim.Strategy;
using So.Sim.Survey;
using So.Sim.World;
using System.Linq;

namespace So.Sim.Balance;

/// <summary>The player-agent world: a population of agents pilots the game's real catalogs
/// day by day.</summary>
/// <remarks>The abstractions are listed in <see cref="Abstractions"/>: travel is map hops at
/// 30 s a jump plus a 90 s docking halt; goods trade on the replayed NPC markets; encounters
/// meet raiders in pirate-worked systems at 6% per raider a jump. Every credit moves through
/// <see cref="Money"/> as a faucet or a sink.</remarks>
public sealed class AgentWorld
{
  public readonly WorldRig Rig;
  public readonly Galaxy Galaxy;
  public readonly FleetConfig Config;
  public readonly FightTables Fights;
  public const long BrokeFloor = 2000;
  public readonly List<PlayerAgent> Agents = [];
  public readonly MoneyBook Money = new();
  public readonly SkillCatalog Skills = SkillCatalog.Default;
  public readonly EconomyCatalog Economy = EconomyCatalog.Default;

  // ----- alliances -----
  public readonly List<AgentAlliance> Alliances = [];
  public readonly List<AllianceWar> AllianceWars = [];
  private readonly Dictionary<int, int> _allianceOf = []; // agent id -> alliance id
  // Members an alliance takes at most.
  public const int AllianceCap = 200;
  public long AllianceClaimsTaken;
  public long TreasurySpent;
  public long DuesPaid;
  public int? AllianceOf(PlayerAgent a) => _allianceOf.TryGetValue(a.Id, out int al) ? al : null;

  // One months beat: membership (joiners by reach and origin, a few leave or kept
  // quitting), civ stances, dues in, upkeep out, new claims, and any war underway.
  private void AllianceMonth()
  {
    StrategicSim sim = Rig.Strategy;
    int month = Day / 30 + 1;
    foreach (PlayerAgent a in Agents)
    {
      // Quit pilots are pulled out of their alliance. Leave does nothing for a pilot who is not a
      // member.
      if (a.Quit || Day < a.JoinDay) { if (a.Quit) Leave(a, "quit"); continue; }
      if (_allianceOf.ContainsKey(a.Id))
      {
        if (a.Rng.NextDouble() < 0.02) Leave(a, "left");
      }
      else if (a.Tier >= 1)
      {
        if (a.Rng.NextDouble() < 0.5)
        {
          // Join: an alliance whose home or claims are within jump reach of the pilot,
          // preferring the pilot's own sort (its origin civilisation) and the biggest.
          int[] reach = Reach(a.Location);
          // Without the 10% cross draw, only alliances of the pilot's own origin are eligible.
          bool cross = a.Rng.NextDouble() < 0.10;
          AgentAlliance? pick = Alliances.Where(x => !x.Dissolved && x.Members.Count < AllianceCap
              && (cross || x.Origin == a.Origin)
              && (reach.Contains(x.Home) || x.Claims.Any(c => reach.Contains(c))))
            .OrderByDescending(x => x.Members.Count).FirstOrDefault();
          // A pilot who joins skips founding this month. A pilot who finds nothing may still found
          // one below.
          if (pick != null) { Join(a, pick); continue; }
        }
        // Founding needs 5 hours of the tier's Nph in the purse, but costs nothing.
        if (a.Rng.NextDouble() < 0.04 && a.Credits >= 5.0 * Rates.Nph[Math.Clamp(a.Tier, 0, 6)])
        {
          // Id equals the alliance's index in Alliances. Leave, FightWars and AllianceHoldings
          // index by it, and alliances are only ever flagged Dissolved, never removed, so the
          // indices stay valid.
          AgentAlliance founded = new AgentAlliance { Id = Alliances.Count, Tag = $"A{Alliances.Count:000}",
            Origin = a.Origin, Home = a.Location, FoundedDay = Day };
          Alliances.Add(founded);
          Hit("alliance_founded");
          Join(a, founded);
        }
      }
    }
    foreach (AgentAlliance al in Alliances.Where(x => !x.Dissolved))
    {
      if (al.Members.Count == 0) { Dissolve(al); continue; }
      // Dues: 3% of each paying member's purse, capped at 8 h of that tier's Nph.
      foreach (int id in al.Members)
      {
        // Agent ids equal their index in Agents, because Populate assigns Id = i in order.
        PlayerAgent m = Agents[id];
        // A 50,000 purse owes 1,500 unless 8 hours of the tier's Nph is lower. A purse under 34
        // rounds to zero and pays nothing.
        long due = Math.Min((long)(m.Credits * 0.03), (long)Rates.Nph[Math.Clamp(m.Tier, 0, 6)] * 8);
        if (due > 0) { m.Credits -= due; m.Spent += due; al.Treasury += due; DuesPaid += due; Hit("alliance_dues"); }
      }
      // Stance: with the bloc that holds the home, else the home's own species side.
      int owner = sim.OwnerOf(al.Home);
      // When the home is unowned and the origin has no major power, this is -1.
      int side = owner >= 0 ? Side(sim, owner) : MajorOf(al.Origin);
      if (side != al.Patron) { al.Patron = side; Hit("chose_side"); }
      // Claims: the treasury buys whole systems next to its holdings at the claim price.
      int tier = (int)Math.Round(al.Members.Average(id => Agents[id].Tier));
      long claimCost = ClaimCost(tier);
      // An alliance makes 1 + members/25 claims a month at most, so 60 members allow 3, and only
      // while the treasury covers each one.
      for (int i = 0; i < 1 + al.Members.Count / 25 && al.Treasury >= claimCost; i++)
      {
        // Each new claim searches from the latest one, so holdings spread as a chain outward from
        // home.
        int anchor = al.Claims.Count > 0 ? al.Claims[^1] : al.Home;
        int pick = OpenNear(anchor);
        if (pick < 0) break;
        al.Treasury -= claimCost; TreasurySpent += claimCost; Money.Add("claims", claimCost);
        al.Claims.Add(pick); _claimed.Add(pick); Hit("alliance_claim");
      }
      // Upkeep: 2%, with per-link rising the further a holding sits from home.
      long upkeep = al.Claims.Sum(c => (long)(claimCost * 0.02 * (1 + 0.15 * Math.Max(0, Hops(al.Home, c)))));
      if (al.Treasury >= upkeep) { al.Treasury -= upkeep; TreasurySpent += upkeep; Money.Add("upkeep", upkeep); }
      else if (al.Claims.Count > 0) { _claimed.Remove(al.Claims[^1]); al.Claims.RemoveAt(al.Claims.Count - 1); Hit("colony_lapsed"); }
    }
    DeclareWars();
    FightWars(month);
  }

  private bool OpenToClaim(int s)
  {
    StrategicSim sim = Rig.Strategy;
    // The size check comes first because the Protected lookup indexes by s.
    if (s >= sim.Map.Count || sim.OwnerOf(s) >= 0 || sim.Map.Protected[s] || Galaxy.IsProtectedCore((uint)s) || _claimed.Contains(s)) return false;
    So.Sim.World.StarSystem? sys = Galaxy.Find((uint)s);
    return sys != null && sys.Bodies.Any(b => So.Sim.Territory.TerritoryRules.Claimable(b));
  }

  private int OpenNear(int from)
  {
    bool Open(int s) => OpenToClaim(s);
    int[] near = Reach(from); // nearest-first: home, then ring by ring
    foreach (int s in near) if (Open(s)) return s;
    // If nothing in reach is open, the search goes one reach further out from each of the 20
    // farthest systems, outermost first.
    for (int i = near.Length - 1; i >= Math.Max(0, near.Length - 20); i--)
      foreach (int n in Reach(near[i])) if (Open(n)) return n;
    return -1;
  }

  private void Join(PlayerAgent a, AgentAlliance al)
  {
    al.Members.Add(a.Id);
    _allianceOf[a.Id] = al.Id;
    Hit("alliance_joined");
  }

  private void Leave(PlayerAgent a, string why)
  {
    if (!_allianceOf.Remove(a.Id, out int id)) return; // not a member
    Alliances[id].Members.Remove(a.Id);
    Hit("alliance_left");
  }

  // An empty alliance dissolves: its holdings go back to the pool and its wars end.
  private void Dissolve(AgentAlliance al)
  {
    al.Dissolved = true;
    foreach (int c in al.Claims) _claimed.Remove(c);
    al.Claims.Clear();
    // An EndDay below zero marks a war still running.
    foreach (AllianceWar w in AllianceWars.Where(w => w.EndDay < 0 && (w.A == al.Id || w.B == al.Id)))
    { w.EndDay = Day; Hit("alliance_peace"); }
  }

  private bool AtWar(int x, int y) => AllianceWars.Any(w => w.EndDay < 0 &&
    ((w.A == x && w.B == y) || (w.A == y && w.B == x)));

  // New wars between alliances holding ground next to one another. Rivalry between
  // sides is the likeliest spark; in-sort disputes are rarer.
  private void DeclareWars()
  {
    // Only alliances that hold ground can start a war, and a.Claims[^1] below relies on that.
    List<AgentAlliance> live = Alliances.Where(x => !x.Dissolved && x.Claims.Count > 0).ToList();
    for (int i = 0; i < live.Count; i++) for (int j = i + 1; j < live.Count; j++)
    {
      AgentAlliance a = live[i], b = live[j];
      if (AtWar(a.Id, b.Id)) continue;
      // Adjacency is judged only from a's newest claim: b must hold something within 5 jumps of
      // it.
      int[] reach = Reach(a.Claims[^1]);
      if (!b.Claims.Any(c => reach.Contains(c))) continue;
      bool cross = a.Patron != b.Patron || a.Origin != b.Origin;
      // The pass above dissolved every empty alliance, so a live alliance here has at least one
      // member. Its first member's stream makes the roll.
      if (Agents[a.Members[0]].Rng.NextDouble() >= (cross ? 0.33 : 0.05)) continue;
      AllianceWars.Add(new AllianceWar { A = a.Id, B = b.Id, StartDay = Day,
        Why = cross ? "border, other side" : "border feud, same side" });
      Hit("alliance_war_declared");
    }
  }

  // A war month: members of both sides meet in pairs, each a draw from the FightSim
  // tables; the side with more wins takes the loser's latest claim. Peace comes after
  // six months, when either side has no claims left, or when one falls apart.
  private void FightWars(int month)
  {
    foreach (AllianceWar w in AllianceWars.Where(w => w.EndDay < 0).ToList())
    {
      AgentAlliance la = Alliances[w.A], lb = Alliances[w.B];
      List<PlayerAgent> fa = Fighters(la), fb = Fighters(lb);
      // Fighters are paired in list order and the longer roster's extras sit out. With no fighters
      // on one side there are no skirmishes, the score stays tied and nothing changes hands.
      int rounds = Math.Min(fa.Count, fb.Count);
      for (int n = 0; n < rounds; n++)
      {
        PlayerAgent ma = fa[n], mb = fb[n];
        // The outcome is read from ma's side, with ma's class and skill, so a roll under Win is a
        // point for A.
        FightOutcome o = Fights.Outcome(FleetConfig.HullPeople[ma.Origin], FleetConfig.HullPeople[mb.Origin],
          ClassOf(ma), ma.Tier >= 3 ? SkillLevel.Max : SkillLevel.Low, true);
        double r = ma.Rng.NextDouble();
        w.Skirmishes++; Hit("alliance_skirmish");
        if (r < o.Win) { w.ScoreA++; mb.Losses++; LoseShip(mb); w.LossesB++; }
        else if (r < o.Win + o.Escape) { ma.Escapes++; mb.Escapes++; }
        else { w.ScoreB++; ma.Losses++; LoseShip(ma); w.LossesA++; }
      }
      if (w.ScoreA != w.ScoreB)
      {
        // A tied month moves nothing. A captured system stays in _claimed; only its holder
        // changes.
        AgentAlliance wa = w.ScoreA > w.ScoreB ? la : lb, wb = wa == la ? lb : la;
        if (wb.Claims.Count > 0)
        {
          int c = wb.Claims[^1];
          wb.Claims.RemoveAt(wb.Claims.Count - 1); wa.Claims.Add(c);
          if (wa == la) w.TakenA++; else w.TakenB++;
          AllianceClaimsTaken++; Hit("alliance_claim_taken");
        }
      }
      // 180 days is six months.
      if (Day - w.StartDay >= 180 || la.Claims.Count == 0 || lb.Claims.Count == 0 || la.Dissolved || lb.Dissolved)
      { w.EndDay = Day; Hit("alliance_peace"); }
    }
  }

  private List<PlayerAgent> Fighters(AgentAlliance al) => al.Members.Select(id => Agents[id])
    .Where(m => !m.Quit && (m.Role is AgentRole.Hunter or AgentRole.Pirate || m.Rng.NextDouble() < 0.25)).ToList();

  // An alliance's holdings go to the strategic layer under its tag, one account per alliance.
  private void AllianceHoldings(List<PlayerHolding> holdings)
  {
    foreach (AgentAlliance al in Alliances)
    {
      if (al.Dissolved) continue;
      // The third field and last byte set to 2 keep alliance accounts apart from pilot accounts,
      // which use 1 in the same places.
      Guid agent = new(al.Id + 1, 0x7466, 2, 0, 0, 0, 0, 0, 0, 0, 2);
      foreach (int c in al.Claims) holdings.Add(new PlayerHolding(c, 1, agent, al.Tag, false));
    }
  }

  public AgentWorld(WorldRig rig, FleetConfig config, FightTables fights)
  {
    Rig = rig; Galaxy = rig.Galaxy; Config = config; Fights = fights;
    // Ordering by body id keeps MarketsNear in a fixed order for a given reach.
    foreach (IGrouping<int, MarketSpec> g in rig.Specs.GroupBy(s => (int)s.SystemId))
      _specsAt[g.Key] = g.OrderBy(s => s.BodyId).ToArray();
    // The boards get their own stream mixed from the seed, so they share no draws with the agents.
    _boards = new JobBoards(Galaxy, Economy, rig.Specs, SplitMix.Mix(config.Seed, 0x4A4F4253, 0));
    // Indexed [origin][tier 0..6]: player-buyable, priced, non-craft base hulls, cheapest first,
    // with ties broken by id.
    _ladder = FleetConfig.HullPeople.Select(p =>
      Enumerable.Range(0, 7).Select(t => HullCatalog.Specs
        .Where(h => h.Origin == p && h.Tier == t && !h.NpcOnly && h.HullPrice > 0
          && h.Kind != "craft" && h.VariantOf.Length == 0
          && Hulls.Find(h.Id) is { IsCraft: false })
        .OrderBy(h => h.HullPrice).ThenBy(h => h.Id, StringComparer.Ordinal).ToList()).ToArray()).ToArray();
    CraftingCatalog cc = CraftingCatalog.Default;
    _refining = cc.Recipes.Where(CraftingCatalog.IsRefining).ToList();
    _combines = cc.Recipes.Where(r => !CraftingCatalog.IsRefining(r) && !r.Module && r.Inputs.Count > 0
      && r.Outputs.Count > 0 && r.Inputs.All(i => Economy.Find(i.Item1) != null)
      && r.Outputs.All(o => Economy.Find(o.Item1) != null)).ToList();
    foreach (string p in FleetConfig.HullPeople)
      _modulesByOrigin[p] = Modules.Shared.Where(m => m.ValueF <= 0)
        .Select(m => (m, Shipyards.ModuleValue(m))).Where(x => x.Item2 > 0)
        .OrderBy(x => x.Item1.Id, StringComparer.Ordinal).ToList();
  }

  /// <summary>The origin's home capital system (0 for origin 0).</summary>
  public uint Capital(int origin) => origin == 0 ? 0 : Galaxy.RegionOf(FleetConfig.OriginIds[origin])?.CapitalId ?? 0;

  /// <summary>The hull a pilot flies at a tier: the largest hold for traders
  /// and tanked for hunters, the middle one otherwise; falls back a tier when a species has
  /// none at that tier.</summary>
  public HullSpec? HullFor(int origin, int tier, AgentRole role)
  {
    // Returns null only when no hull exists at this tier or any tier below.
    for (int t = tier; t >= 0; t--)
    {
      List<HullSpec> opts = _ladder[origin][t];
      if (opts.Count == 0) continue;
      return role switch
      {
        AgentRole.Trader or AgentRole.Courier or AgentRole.Colonist =>
          opts.OrderByDescending(h => h.Hold).ThenBy(h => h.HullPrice).First(),
        AgentRole.Hunter or AgentRole.Pirate =>
          opts.OrderByDescending(h => h.Shield + h.Armour + h.Hull).ThenBy(h => h.HullPrice).First(),
        _ => opts[opts.Count / 2],
      };
    }
    return null;
  }

  public void Populate()
  {
    // Profile, role and join day come from one shared stream in agent order, so adding an agent
    // changes no earlier agent's draws. Each agent's own play stream is seeded separately.
    SplitMix rng = new(SplitMix.Mix(Config.Seed, 0x41474E54, 0));
    for (int i = 0; i < Config.Agents; i++)
    {
      PlayerAgent a = new()
      {
        Id = i,
        Account = new Guid(i + 1, 0x7466, 1, 0, 0, 0, 0, 0, 0, 0, 1),
        Rng = new SplitMix(SplitMix.Mix(Config.Seed, (ulong)i, 0x504C4159)),
        Origin = Pick(Config.OriginShare, (i + 0.5) / Config.Agents),
      };
      a.Profile = (PlayProfile)Pick(FleetConfig.ProfileShare, rng.NextDouble());
      a.Role = a.StartRole = (AgentRole)Pick(FleetConfig.RoleShare, rng.NextDouble());
      double r = rng.NextDouble();
      // Two fixed join cohorts take the first two shares. Everyone else joins on a day from 0 to
      // 13.
      a.JoinDay = r < FleetConfig.Joiners[0].Item1 ? FleetConfig.Joiners[0].Item2
        : r < FleetConfig.Joiners[0].Item1 + FleetConfig.Joiners[1].Item1 ? FleetConfig.Joiners[1].Item2
        : (int)(rng.NextDouble() * 14);
      a.Home = a.Location = (int)Capital(a.Origin);
      // If the origin has no tier-0 hull, any player tier-0 hull from the catalog is used.
      a.Hull = HullFor(a.Origin, 0, a.Role) ?? HullCatalog.Specs.First(h => h.Tier == 0 && !h.NpcOnly);
      a.Credits = 10000;
      a.TierHours[0] = 0; // tier 0 unlocked the day the pilot joined (negative = future)
      foreach (SkillDef s in Skills.Skills.Where(s => s.Granted)) a.Ranks[s.Id] = 1;
      Agents.Add(a);
    }
  }

  /// <summary>A draw from a list of shares: the index whose running share passes r.</summary>
  private static int Pick(IReadOnlyList<double> shares, double r)
  {
    double total = shares.Sum(), acc = 0;
    // Shares are normalised, so they need not sum to 1. For shares [1, 3], r = 0.3 passes 0.25 and
    // picks index 1. If rounding leaves r past the end, the last index is taken.
    for (int k = 0; k < shares.Count; k++) { acc += shares[k] / total; if (r < acc) return k; }
    return shares.Count - 1;
  }

  // ----- the day the replay calls -----

  public void PlayDay(int day)
  {
    Day = day;
    List<PlayerHolding> holdings = new();
    foreach (PlayerAgent a in Agents)
    {
      if (day < a.JoinDay || a.Quit) continue;
      // The multiplier runs 0.5 to 1.5 with mean 1. At 21 h a week a day averages 3 h and falls
      // between 1.5 and 4.5 h.
      double h = FleetConfig.HoursPerWeek[(int)a.Profile] / 7.0 * (0.5 + a.Rng.NextDouble()); // mean-1 day weights
      Play(a, h);
      foreach (int c in a.Claims) holdings.Add(new PlayerHolding(c, 1, a.Account, "agent" + a.Id, false));
    }
    // Months close on days 29, 59, 89 and so on. Pilot colony upkeep is charged before the
    // alliance pass, so purses have paid upkeep before dues are taken.
    if (day % 30 == 29) { MonthEnd(); AllianceMonth(); }
    // Runs every day, after any monthly change, so claims won or lapsed today appear in today's
    // handoff.
    AllianceHoldings(holdings);
    // Deterministic order before handoff: by system, then by side.
    holdings.Sort((x, y) => x.System == y.System ? x.Side.CompareTo(y.Side) : x.System.CompareTo(y.System));
    // The list is rebuilt and replaced each day rather than updated.
    Rig.Strategy.PlayerHoldings = holdings;
  }

  /// <remarks>Monthly colony upkeep: 2% of the claim price per claim; a pilot who cannot
  /// pay loses the latest claim.</remarks>
  private void MonthEnd()
  {
    foreach (PlayerAgent a in Agents)
    {
      if (a.Quit || a.Claims.Count == 0) continue;
      long cost = (long)(ClaimCost(a.Tier) * 0.02) * a.Claims.Count;
      if (a.Credits >= cost) { Pay(a, cost, "upkeep"); Hit("colony_upkeep"); }
      else { _claimed.Remove(a.Claims[^1]); a.Claims.RemoveAt(a.Claims.Count - 1); Hit("colony_lapsed"); }
    }
  }

  /// <summary>One day's hours in the agent's role, or in a fallback role when broke.</summary>
  private void Play(PlayerAgent a, double hours)
  {
    double left = hours;
    int guard = 0; // fall-back can starve every role of hours (no buyer aboard, nowhere to raid)
    // Leftover time under 0.05 h is dropped. The guard caps the day at 40 passes.
    while (left > 0.05 && guard++ < 40)
    {
      // The `or` patterns all bind to the role test. Only traders, pirates, industrialists and
      // colonists fall back; miners, couriers, hunters and explorers keep their role however poor
      // they are.
      bool broke = a.Credits < BrokeFloor
        && a.Role is AgentRole.Trader or AgentRole.Pirate or AgentRole.Industrialist or AgentRole.Colonist;
      AgentRole role = broke ? (a.Rng.NextDouble() < 0.5 ? AgentRole.Courier : AgentRole.Miner) : a.Role;
      if (role != a.Role) Hit("fell_back"); // a broke pilot only does work that pays now
      double used = role switch
      {
        AgentRole.Miner => Mine(a, left),
        AgentRole.Trader => Trade(a, left),
        AgentRole.Courier => Courier(a, left),
        AgentRole.Hunter => Hunt(a, left),
        AgentRole.Pirate => Raid(a, left),
        AgentRole.Explorer => Explore(a, left),
        AgentRole.Industrialist => Industry(a, left),
        AgentRole.Colonist => Colonise(a, left),
        _ => left,
      };
      // Ensures every pass consumes time, so the loop always moves toward its end even when a role
      // does nothing.
      if (used <= 0) used = Math.Min(left, 0.25); // a system with nothing left to do
      left -= used; a.PlayHours += used;
      Learn(a, used);
    }
    Progress(a);
    // Only a tier-0 pilot under 500 counts as broke. The count resets only at BrokeFloor, so a
    // purse between 500 and 2,000 neither adds to it nor clears it.
    if (a.Credits < 500 && a.Tier == 0) { a.BrokeHours += hours; a.Broke = true; }
    else if (a.Credits >= BrokeFloor) a.BrokeHours = 0;
    // Quitting needs more than 40 broke hours. That is several play days, since each day adds its
    // full hours.
    if (a.BrokeHours > 40 && !a.Quit)
    {
      a.Quit = true; Hit("quit");
      Stalls.Add($"agent {a.Id} ({a.StartRole}, {FleetConfig.OriginIds[a.Origin]}) quit broke at T{a.Tier} after {a.PlayHours:0} h");
    }
  }

  public readonly Dictionary<string, long> VerbHits =
    Verbs.ToDictionary(v => v, _ => 0L, StringComparer.Ordinal);
  public readonly Dictionary<string, long> ModuleBuys = new(StringComparer.Ordinal);
  public readonly Dictionary<string, long> HullBuys = new(StringComparer.Ordinal);
  public readonly Dictionary<string, (double, long)> GoodsSold = new(StringComparer.Ordinal);
  public readonly Dictionary<string, (double, long)> GoodsBought = new(StringComparer.Ordinal);
  public readonly Dictionary<string, (long, long, int)> Recipes = new(StringComparer.Ordinal);
  public readonly Dictionary<JobKind, (long, long, long, long, double)> Missions =
    new(); // offered, completed, failed, reward credits, contracted minutes
  public long BrokerListedT, BrokerSoldT, LostShipsCredits, InsurancePremiums, InsurancePaid;
  public readonly Dictionary<string, (long, long, long, long)> FightsByHull =
    new(StringComparer.Ordinal); // hull id -> (contacts, wins, killed, escaped)
  public readonly HashSet<int> SystemsVisited = new();
  public readonly Dictionary<int, long> BrokerFlow = new();
  public readonly List<string> Stalls = new();
  public long ConservationErrors;
  public int Day;

  /// <summary>Counts one use of a verb in <see cref="VerbHits"/>.</summary>
  public void Hit(string verb) => VerbHits[verb] = VerbHits.GetValueOrDefault(verb) + 1;
  private readonly JobBoards _boards;
  private readonly List<HullSpec>[][] _ladder; // origin -> tier -> hulls, cheapest first
  private readonly IReadOnlyList<RecipeDef> _refining, _combines;
  private readonly Dictionary<int, MarketSpec[]> _specsAt = new();
  private readonly Dictionary<int, int[]> _reach = new(); // system -> systems within 5 jumps, nearest first
  private readonly Dictionary<string, List<(ModuleDef, long)>> _modulesByOrigin = new(StringComparer.Ordinal);
  private readonly Guid _broker = new("00000000-0000-0000-0000-00000000b0b0");

  // ----- faucets and sinks -----

  private void Earn(PlayerAgent a, long credits, string faucet)
  {
    // Zero or negative earnings book nothing.
    if (credits <= 0) return;
    a.Credits += credits; a.Earned += credits; Money.Add(faucet, credits);
  }

  /// <returns>False when the agent cannot afford it: nothing is spent or booked.</returns>
  private bool Pay(PlayerAgent a, long credits, string sink)
  {
    // A zero or negative charge succeeds and books nothing.
    if (credits <= 0) return true;
    if (a.Credits < credits) return false;
    a.Credits -= credits; a.Spent += credits; Money.Add(sink, credits);
    return true;
  }

  // ----- travel, danger, encounter, the fight model -----

  /// <summary>Systems within 5 hyperlanes, nearest first; BFS over the map once per system.</summary>
  private int[] Reach(int system)
  {
    if (_reach.TryGetValue(system, out int[]? r)) return r;
    var dist = new Dictionary<int, int> { [system] = 0 };
    var q = new Queue<int>([system]);
    while (q.Count > 0)
    {
      int s = q.Dequeue();
      // Systems at 5 jumps are recorded but not expanded.
      if (dist[s] == 5) continue;
      foreach (int n in Rig.Strategy.Map.Neighbours[s]) if (dist.TryAdd(n, dist[s] + 1)) q.Enqueue(n);
    }
    // Ties in distance are broken by system id, so the order is fixed.
    r = dist.OrderBy(kv => kv.Value).ThenBy(kv => kv.Key).Select(kv => kv.Key).ToArray();
    _reach[system] = r;
    _hops[system] = dist;
    return r;
  }

  private readonly Dictionary<int, Dictionary<int, int>> _hops = new();
  /// <summary>
  /// Reach fills _hops. A system beyond 5 jumps reads as 6.
  /// </summary>
  private int Hops(int from, int to) { Reach(from); return _hops[from].TryGetValue(to, out int d) ? d : 6; }

  private IEnumerable<MarketSpec> MarketsNear(int system)
    => Reach(system).SelectMany(s => _specsAt.TryGetValue(s, out MarketSpec[]? m) ? m : Array.Empty<MarketSpec>());

  /// <summary>One leg: per-jump encounter, arrival, docking; returns hours used.</summary>
  private double Fly(PlayerAgent a, int to)
  {
    int jumps = a.Location == to ? 0 : Hops(a.Location, to);
    // At a fuel price of 30 and tier 2, a jump costs 30 × 2 × 1.96 = 117.6, so 3 jumps cost 353.
    long fuel = (long)Math.Ceiling(jumps * FuelPerJump(a));
    // Fuel is capped at the purse, so this charge never blocks the flight.
    Pay(a, Math.Min(fuel, a.Credits), "fuel");
    int losses = a.Losses;
    for (int j = 0; j < jumps; j++)
      if (Encounter(a, to)) break; // one fight per leg at most
    // LoseShip has already moved the pilot home, so the location must not be set to the
    // destination. The full leg time is still charged: 3 jumps cost (90 + 90) / 3600 = 0.05 h.
    if (a.Losses > losses) return (jumps * 30.0 + 90.0) / 3600; // lost on the way: back home
    a.Location = to;
    if (a.Visited.Add(to)) SystemsVisited.Add(to);
    Meet(a, to);
    return (jumps * 30.0 + 90.0) / 3600;
  }

  public readonly Dictionary<int, long> PeoplesFirstContact = new();
  private double FuelPerJump(PlayerAgent a)
    => (Economy.Find("fuel.standard")?.Price ?? 30) * 2 * Math.Pow(1.4, a.Tier);

  private void Meet(PlayerAgent a, int system)
  {
    HistorySpecies? people = Rig.History.PeopleAt(system);
    if (people == null) return;
    if (a.PeoplesMet.Add(people.Id))
    { Hit("first_contact"); PeoplesFirstContact.TryAdd(people.Id, Day); }
  }

  private double Security(int system)
    => Math.Clamp(Rig.BaseSecurity((uint)system) + Rig.Strategy.SecurityShift(system), 0, 1);

  /// <summary>Raiders in a system: none off the pirate books or above 0.85 security,
  /// one down to 0.30 and two below.</summary>
  private int Raiders(int system)
  {
    if (MapDanger.PirateBookAt(Galaxy, (uint)system) == null) return 0; // no pirate book here
    double sec = Security(system);
    // Each jump rolls against the destination's raiders. Security up to 0.850000001 still draws
    // one raider.
    return sec > 0.850000001 ? 0 : sec >= 0.3 ? 1 : 2;
  }

  /// <summary>A jump's hazard: raiders met with a 6% chance per raider in the system.</summary>
  private bool Encounter(PlayerAgent a, int system)
  {
    int raiders = Raiders(system);
    if (raiders == 0 || a.Role == AgentRole.Pirate) return false; // pirates raid, they do not tangle
    if (a.Rng.NextDouble() >= 0.06 * raiders) return false;
    Hit("encounter");
    Fight(a, system, hunting: false);
    // During Fly the pilot still stands in the departure system, so this is true after any fight.
    // That ends the leg after one encounter. The one exception is a loss that sends the pilot home
    // to this very system, where it returns false.
    return a.Location != system;
  }

  private string ClassOf(PlayerAgent a) => FightBook.Classes[Math.Clamp(a.Tier, 0, FightBook.Classes.Length - 1)];

  /// <summary>Meets a defender in the hull of the system's host people: a draw from the
  /// FightSim outcome tables; a win pays repairs at the damage share x 5% of hull price.</summary>
  private bool Fight(PlayerAgent a, int system, bool hunting)
  {
    string us = FleetConfig.HullPeople[a.Origin];
    int web = Galaxy.WebOf((uint)system); // 0 Solari, 1 Calidor, 2 Ossuary: the host's hull people
    string them = FleetConfig.HullPeople[Math.Clamp(web, 0, 2)];
    // Seasoned pilots fly at the ceiling level, the rest low.
    SkillLevel level = a.Tier >= 3 || a.Ranks.Count > 12 ? SkillLevel.Max : SkillLevel.Low;
    FightOutcome o = Fights.Outcome(us, them, ClassOf(a), level, hunting);
    double r = a.Rng.NextDouble();
    var (hc, hw, hk, he) = FightsByHull.GetValueOrDefault(a.Hull.Id);
    // Every branch below overwrites this entry with a full tuple built from the values read above.
    // Each keeps the contact count at hc + 1 and adds its own outcome.
    FightsByHull[a.Hull.Id] = (hc + 1, hw, hk, he);
    if (r < o.Win)
    {
      FightsByHull[a.Hull.Id] = (hc + 1, hw + 1, hk, he);
      a.Wins++; Hit("won_fight");
      // Repairs are capped at the purse. A 0.4 damage share on a 50,000 hull costs 1,000.
      Pay(a, Math.Min(a.Credits, (long)(o.DamageOnWin * a.Hull.HullPrice * 0.05)), "repairs");
      return true;
    }
    if (r < o.Win + o.Escape) { FightsByHull[a.Hull.Id] = (hc + 1, hw, hk, he + 1); a.Escapes++; Hit("escaped"); return false; }
    FightsByHull[a.Hull.Id] = (hc + 1, hw, hk + 1, he);

    LoseShip(a);
    return false;
  }

  private void LoseShip(PlayerAgent a)
  {
    Hit("lost_ship");
    a.Losses++; a.Cargo = 0;
    LostShipsCredits += a.Hull.HullPrice;
    // Insurance: a full claim pays out the policy's cover against the hull price.
    long covered = a.Policy.Covered;
    if (InsuranceRules.Claim(a.Policy, false) == ClaimResult.Paid)
    {
      long payout = InsuranceRules.Payout(covered, a.Hull.HullPrice);
      Hit("insurance_claim"); InsurancePaid += payout; Earn(a, payout, "insurance_payouts");
    }
    // Buy back at the pilot's tier, or step down tiers until affordable (tier 0 is free).
    int t = a.Tier;
    while (t > 0 && a.Credits < (HullFor(a.Origin, t, a.Role)?.HullPrice ?? 0)) t--;
    HullSpec hull = HullFor(a.Origin, t, a.Role)!;
    if (t > 0 && Pay(a, hull.HullPrice, "hulls")) { HullBuys[hull.Id] = HullBuys.GetValueOrDefault(hull.Id) + 1; Hit("hull_bought"); }
    a.Hull = hull; a.Tier = Math.Max(0, t); a.Location = a.Home;
  }

  // ----- market sales -----

  /// <summary>Books a NPC sale through the live market; returns the gross.</summary>
  private double Sell(PlayerAgent a, Market m, int line, double tonnes, string faucet, string verb)
  {
    double fee = Economy.SaleFee;
    TradeQuote q = m.QuoteSell(line, a.Account, tonnes, fee, 1);
    // A sale that nets nothing is not applied to the market or the books.
    if (q.Net <= 0) return 0;
    m.ApplySell(line, a.Account, tonnes);
    // The pilot receives the net, while Money books the gross as a faucet and the fee as a sink.
    a.Credits += q.Net; a.Earned += q.Net;
    Money.Add(faucet, q.Gross); Money.Add("sale_fees", q.Fee);
    Rig.Strategy.ReportTrade((int)m.Spec.SystemId, q.Gross);
    string com = m.Spec.Lines[line].Commodity.Id;
    var (tot, gross) = GoodsSold.GetValueOrDefault(com);
    GoodsSold[com] = (tot + tonnes, gross + q.Gross);
    Hit(verb);
    if (m.Spec.Lines[line].Fence) Hit("fence_sell");
    else if (Rig.History.PeopleAt((int)m.Spec.SystemId) != null && !Galaxy.IsProtectedCore(m.Spec.SystemId)) Hit("people_market_sell");
    return q.Gross;
  }

  private Market? MarketOf(MarketSpec s) => Rig.MarketAt(s.SystemId, s.BodyId);

  // ----- mining -----

  /// <returns>Hours used, including the leg to a belt if there is none here.</returns>
  private double Mine(PlayerAgent a, double hours)
  {
    StarSystem? sys = Galaxy.Find((uint)a.Location);
    if (sys == null || sys.Belts.Count == 0)
    {
      int belt = Reach(a.Location).FirstOrDefault(s =>
        Galaxy.Find((uint)s) is { Belts.Count: > 0 } && _specsAt.ContainsKey(s), -1);
      if (belt < 0) { a.Role = AgentRole.Trader; return 0.1; }
      return Fly(a, belt);
    }
    IReadOnlyList<double> curve = Skills.Curve.MiningReferenceTonnesPerHour;
    double rate = curve[Math.Clamp(a.Tier, 0, curve.Count - 1)];
    double hold = Math.Max(10, a.Hull.Hold);
    // The hold caps mining time: a 100 t hold at 20 t/h fills in 5 h.
    double mined = Math.Min(hours, hold / rate);
    double tonnes = rate * mined;
    Hit("mine");
    double[] mix = sys.Belts[0].Mix;
    double total = mix.Sum();
    double used = mined;
    // Ores under a 2% share are ignored, and shares are normalised against the belt's total mix.
    foreach ((OreType ore, double share) in mix.Select((x, i) => (ore: (OreType)i, share: x / Math.Max(1e-9, total)))
               .Where(t => t.share > 0.02))
    {
      Commodity? com = Economy.ForOre(ore);
      if (com == null) continue;
      double held = tonnes * share;
      // The best live ore bid in reach takes the haul.
      (MarketSpec? to, int line) = MarketsNear(a.Location)
        .Select(s => (m: s, line: s.IndexOf(com.Id)))
        .Where(x => x.line >= 0 && x.m.Lines[x.line].BidRef > 0)
        .OrderByDescending(x => x.m.Lines[x.line].BidRef).ThenBy(x => x.m.SystemId)
        .FirstOrDefault();
      Market? market = to != null ? MarketOf(to) : null;
      if (market == null) { a.Cargo += held; continue; } // parked aboard, no sale booked
      int losses = a.Losses;
      // Sale legs count at half their flight time.
      used += Fly(a, (int)to!.SystemId) * 0.5; // the legs count half
      // Ores after a lost ship go unsold.
      if (a.Losses > losses) break; // lost on the way: the haul went with the ship
      Sell(a, market, line, held, "npc_market_sales", "market_sell");
      // The pilot is put back at the belt for the next ore, with no return time charged.
      a.Location = (int)sys.Id;
    }
    if (a.Cargo > 0 && a.Rng.NextDouble() < 0.3) ListOnBroker(a);
    return used;
  }

  /// <summary>A miner lists the cargo left aboard on the player book at 95% of the catalog
  /// price, paying the listing fee on the estimated proceeds. Traders buy it in
  /// <see cref="Trade"/>.</summary>
  private void ListOnBroker(PlayerAgent a)
  {
    // Leftover cargo is listed as iron ore whatever was mined.
    string? com = Economy.ForOre(OreType.Iron)?.Id; // listed as iron ore
    if (com == null || a.Cargo <= 1) return;
    var key = (a.Location, com);
    // Each system and commodity has one seller. Another seller's open listing blocks this one.
    if (_book.TryGetValue(key, out var held) && held.seller != a.Id) return; // one seller a listing
    double ask = Economy.Find(com)!.Price * 0.95;
    long fee = MarketRules.ListingFee(a.Cargo * ask, 7);
    if (!Pay(a, fee, "broker_fees")) return;
    var (q, _, _) = _book.GetValueOrDefault(key);
    // Quantity adds to the pilot's own standing listing, and the price is reset to the current
    // ask.
    _book[key] = (q + a.Cargo, ask, a.Id);
    BrokerListedT += (long)a.Cargo; a.Cargo = 0;
    Hit("broker_list");
  }

  // The player broker book: (system, commodity) -> (quantity, price, seller).
  private readonly Dictionary<(int, string), (double qty, double price, int seller)> _book = new();

  // ----- trading (the replayed markets, TF4 goods and prices, proposal lanes) -----

  private double Trade(PlayerAgent a, double hours)
  {
    double hold = Math.Max(10, a.Hull.Hold);
    // First: player-broker listings that clear here, cheapest supply for nothing up front.
    foreach ((int sys, string com) key in _book.Keys.Where(k => k.Item1 == a.Location).ToArray())
    {
      (double listed, double price, int seller) = _book[key];
      // The take is capped by hold size alone.
      double take = Math.Min(listed, hold);
      // Rounded up: 12.5 t at 40 costs 500.
      long refund = (long)Math.Ceiling(take * price);
      if (take <= 0 || a.Credits < refund) continue;
      PlayerAgent s = Agents[seller];
      long fee = MarketRules.SaleFee(refund, Economy.SaleFee);
      // The payment goes to the seller, not to an NPC: it is taken back out of
      // npc_market_buys. The broker's own fee is our sink.
      Pay(a, refund, "npc_market_buys"); Money.Month["npc_market_buys"] -= refund; Money.Total["npc_market_buys"] -= refund; // escrow pay, not a purchase
      s.Credits += refund - fee; s.Earned += refund - fee;
      Money.Add("broker_fees", fee);
      if (a.Credits + s.Credits < 0) ConservationErrors++;
      _book[key] = (listed - take, price, seller);
      if (_book[key].qty <= 1e-6) _book.Remove(key);
      BrokerSoldT += (long)take;
      BrokerFlow[a.Location] = BrokerFlow.GetValueOrDefault(a.Location) + refund;
      Hit("broker_buy");
      (MarketSpec? outlet, int outLine) = MarketsNear(a.Location)
        .Select(ms => (m: ms, line: ms.IndexOf(key.com)))
        .Where(x => x.line >= 0 && x.m.Lines[x.line].BidRef > 0)
        .OrderByDescending(x => x.m.Lines[x.line].BidRef).ThenBy(x => x.m.SystemId)
        .FirstOrDefault();
      Market? outM = outlet != null ? MarketOf(outlet) : null;
      if (outM == null || Sell(a, outM, outLine, take, "npc_market_sales", "market_sell") <= 0) a.Cargo += take;
    }

    // Then the main route: best margin from markets a hop away to buyers in reach.
    MarketSpec[] near = MarketsNear(a.Location).Where(s => Hops(a.Location, (int)s.SystemId) <= 1).Take(6).ToArray();
    MarketSpec[] there = MarketsNear(a.Location).Where(s => Hops(a.Location, (int)s.SystemId) >= 1).ToArray();
    if (near.Length == 0 || there.Length == 0) return Fly(a, a.Home);
    // Up to eight random candidate buyers a trip, not always the same nearest few.
    MarketSpec[] sample = Enumerable.Range(0, Math.Min(8, there.Length))
      .Select(_ => there[(int)(a.Rng.Next() % (ulong)there.Length)]).Distinct().ToArray();

    MarketSpec? buyMkt = null, sellMkt = null;
    int buyLine = -1, sellLine = -1;
    double bestMargin = 0;
    foreach (MarketSpec b in near)
      for (int i = 0; i < b.Lines.Count; i++)
      {
        if (b.Lines[i].Ask <= 0 || b.Lines[i].Fence) continue;
        foreach (MarketSpec a2 in sample)
        {
          int j = a2.IndexOf(b.Lines[i].Commodity.Id);
          if (j < 0 || a2.Lines[j].BidRef <= b.Lines[i].Ask) continue;
          // Margin is per hop: a bid of 120 against an ask of 100, three hops apart, scores 20 / 4
          // = 5.
          double margin = (a2.Lines[j].BidRef - b.Lines[i].Ask) / (1 + Hops((int)b.SystemId, (int)a2.SystemId));
          if (margin > bestMargin) (buyMkt, buyLine, sellMkt, sellLine, bestMargin) = (b, i, a2, j, margin);
        }
      }
    // With no profitable pair, the pilot repositions to a sampled buyer.
    if (buyMkt == null) { MarketSpec where0 = sample[0]; return Fly(a, (int)where0.SystemId); }

    double legOut = Fly(a, (int)buyMkt!.SystemId);
    Market? fromM = MarketOf(buyMkt), toM = MarketOf(sellMkt!);
    if (fromM == null || toM == null) return legOut;

    // At most 80% of the purse is spent, and only the hold space left free by cargo is filled.
    double budget = a.Credits * 0.8;
    double ask = fromM.AskOf(buyLine);
    double qty = Math.Min(hold - a.Cargo, ask > 0 ? budget / ask : 0);
    if (qty < 1) return legOut + 0.1;
    TradeQuote? bought = fromM.QuoteBuy(buyLine, qty);
    if (bought == null || bought.Value.Gross > a.Credits) return legOut + 0.1;
    // The resale net is checked before buying. Without a margin the rest of the day goes to
    // couriering.
    if (toM.QuoteSell(sellLine, a.Account, qty, Economy.SaleFee, 1).Net <= bought.Value.Gross) { Hit("no_margin"); return legOut + Courier(a, Math.Max(0.1, hours - legOut)); }
    fromM.ApplyBuy(buyLine, qty);
    Pay(a, bought.Value.Gross, "npc_market_buys");
    var (gq, gc) = GoodsBought.GetValueOrDefault(buyMkt.Lines[buyLine].Commodity.Id);
    GoodsBought[buyMkt.Lines[buyLine].Commodity.Id] = (gq + qty, gc + bought.Value.Gross);
    Rig.Strategy.ReportTrade((int)buyMkt.SystemId, bought.Value.Gross);
    Hit("market_buy");
    legOut += Fly(a, (int)toM.Spec.SystemId);
    // Arrival is tested by location, because a loss on the way leaves the pilot at home.
    if (a.Location == (int)toM.Spec.SystemId) Sell(a, toM, sellLine, qty, "npc_market_sales", "market_sell");
    else a.Cargo = 0; // the ship was lost on the way: the cargo went with it
    return legOut;
  }

  // ----- couriers: a mission button on trade hours -----

  /// <remarks>A pilot browses a board one hop away over a dozen windows and takes the first
  /// job its tier, standing and purse allow.</remarks>
  private double Courier(PlayerAgent a, double hours)
  {
    MarketSpec[] near = MarketsNear(a.Location).Where(s => Hops(a.Location, (int)s.SystemId) <= 1).ToArray();
    if (near.Length == 0) return Fly(a, a.Home);
    MarketSpec board = near[(int)(a.Rng.Next() % (ulong)near.Length)];
    // Each day advances the clock 86,400 s from a fixed base. The random 0 to 63 offset keeps
    // pilots from seeing the same windows.
    long now = 1_800_000_000L + (long)Day * 86_400, win = JobBoards.WindowAt(now) + (long)(a.Rng.Next() % 64);
    JobOffer? pick = null;
    for (int k = 0; k < 12 && pick == null; k++)
    {
      JobOffer? o = _boards.Offer(board, win + k);
      if (o != null && o.Tier <= a.Tier && JobRules.OnBoards(o.Kind)
        && StandingRules.MaxMissionTier(StandingRules.Level(a.Standing.Points.GetValueOrDefault(o.Faction))) >= o.Tier
        && o.Deposit <= a.Credits) pick = o;
    }
    double handing = Fly(a, (int)board.SystemId);
    if (pick == null) return handing + 0.1; // a quiet day: rest out the window at the board
    Hit("mission_take");
    var m = Missions.GetValueOrDefault(pick.Kind);
    m.Item1++;
    // The deposit leaves the purse before the flight. On failure it is never returned and stays
    // booked in deposits_lost.
    if (!Pay(a, pick.Deposit, "deposits_lost")) return handing + 0.1; // on lodging, held until the job lands
    double contracted = pick.PlannerMinutes;
    int lossesBefore = a.Losses;
    // The trip: 30% of the flight plus 70% of the contracted time.
    handing += Fly(a, (int)pick.TargetSystem) * 0.3 + contracted / 60 * 0.7;
    // A job fails if its contracted time is over three times the day's hours, so on a 2 h day
    // anything over 6 h fails.
    if (a.Losses > lossesBefore || contracted / 60 > hours * 3) // lost the cargo, or took too long
    {
      m.Item3++;
      Hit("mission_failed");
      a.Standing.Points[pick.Faction] = a.Standing.Points.GetValueOrDefault(pick.Faction) + StandingRules.ExpiredLoss(StandingRules.MissionGain(pick.Tier, contracted));
    }
    else
    {
      m.Item2++;
      m.Item4 += pick.Reward;
      m.Item5 += contracted;
      Hit("mission_done");
      Earn(a, pick.Reward, "mission_rewards");
      // The deposit was booked to deposits_lost when the job was taken. On success, Earn hands it
      // back and both books are wound down by the same amount, so a 500 deposit ends at zero in
      // deposits_lost and adds nothing to mission_rewards.
      Earn(a, pick.Deposit, "mission_rewards"); Money.Add("deposits_lost", -pick.Deposit); Money.Add("mission_rewards", -pick.Deposit); // returned, not earned
      a.Standing.Points[pick.Faction] = a.Standing.Points.GetValueOrDefault(pick.Faction) + StandingRules.MissionGain(pick.Tier, contracted);
    }
    Missions[pick.Kind] = m;
    return handing;
  }

  // ----- bounties: hunters take them where the host hates enough to pay -----

  private int PirateSystemNear(PlayerAgent a) => Reach(a.Location).FirstOrDefault(s => Raiders(s) > 0, -1);

  private double Hunt(PlayerAgent a, double hours)
  {
    if (WarFront(a) is (int w, bool enemy) && a.Rng.NextDouble() < 0.4)
    {
      double leg = Fly(a, w);
      // enemy is true when the pilot's side is the war's A, and then the front is pushed +1.
      if (Fight(a, w, hunting: true)) { Rig.Strategy.ReportFrontPush(w, enemy ? 1 : -1); Earn(a, LawRules.Bounty(a.Tier, 1.2), "bounties"); }
      Hit("war_sortie");
      return leg + 0.5;
    }
    int pirate = PirateSystemNear(a);
    if (pirate < 0) return Courier(a, hours);
    double hopIn = Fly(a, pirate);
    Hit("bounty_fight");
    if (Fight(a, pirate, hunting: true))
    {
      a.Kills++;
      // The multiplier is 1.3 at security 0.2 and 0.6 at security 0.9.
      Earn(a, LawRules.Bounty(a.Tier, 1 + (0.5 - Security(pirate))), "bounties"); // more in empty space
      string? mine = MapDanger.PirateBookAt(Galaxy, (uint)pirate);
      if (mine != null) a.Standing.Points[mine] = a.Standing.Points.GetValueOrDefault(mine) + StandingRules.Destroyed(a.Tier, a.Standing.Points.GetValueOrDefault(mine), false);
    }
    return hopIn + 0.4;
  }

  /// <remarks>The front a hunter of a warring side is called to: a front system in reach,
  /// else the war's first goal. Agents do not declare wars; a civ at war asks its member
  /// hunters to turn out toward the front.</remarks>
  private (int sys, bool enemy)? WarFront(PlayerAgent a)
  {
    StrategicSim sim = Rig.Strategy;
    int side = MajorOf(a.Origin);
    if (side < 0) return null;
    foreach (War w in sim.State.Wars)
    {
      int rel = Side(sim, w.A) == side ? 1 : Side(sim, w.B) == side ? -1 : 0;
      if (rel == 0) continue;
      foreach (int s in Reach(a.Location))
        if (sim.State.Systems[s].Front) return (s, rel > 0);
      if (w.Goal.Count > 0) return (w.Goal[0], rel > 0);
    }
    return null;
  }

  private static int Side(StrategicSim sim, int civ)
  {
    Civ c = sim.Civs[civ];
    while (c.Parent >= 0) c = sim.Civs[c.Parent];
    // The civ climbs to its root parent before alignment is applied.
    return c.AlignedWith >= 0 ? c.AlignedWith : c.Id; // a satellite's side is its ally's side
  }

  /// <summary>The origin's major power civilisation.</summary>
  public int MajorOf(int origin)
  {
    StrategicSim sim = Rig.Strategy;
    // -2 means not yet resolved. -1 means no such major exists.
    if (_majorSol == -2) // resolve once
    {
      _majorSol = 0;
      _majorCal = sim.Civs.FirstOrDefault(c => c.Kind == CivKind.Major && c.Species == "ai")?.Id ?? -1;
      _majorOss = sim.Civs.FirstOrDefault(c => c.Kind == CivKind.Major && c.Species == "organic")?.Id ?? -1;
    }
    // Origin 0 is taken as civ 0, and every origin above 1 maps to the organic major.
    return origin switch { 0 => _majorSol, 1 => _majorCal, _ => _majorOss };
  }
  private int _majorSol = -2, _majorCal = -2, _majorOss = -2;

  // ----- piracy: raids on held systems, standing loss, fines -----

  private double Raid(PlayerAgent a, double hours)
  {
    // Skips 0 to 5 of the owned, unprotected systems in reach, giving -1 when fewer remain.
    int target = Reach(a.Location).Where(s => Rig.Strategy.OwnerOf(s) >= 0 && !Rig.Strategy.Map.Protected[s])
      .Skip((int)(a.Rng.Next() % 6)).FirstOrDefault(-1);
    // The last reach entry is the farthest system.
    if (target < 0) return Fly(a, Reach(a.Location)[^1]); // nothing in reach: move on empty-handed
    double hopIn = Fly(a, target);
    Hit("pirate_raid");
    if (Fight(a, target, hunting: true))
    {
      MarketSpec[] buyers = MarketsNear(target).Take(3).ToArray();
      var (minC, maxC) = JobBoards.CargoBand[Math.Clamp(a.Tier, 0, JobBoards.CargoBand.Length - 1)];
      // A quarter of the band's sum, capped at the hold: a band of (20, 60) steals 20 t.
      double stolen = Math.Min(a.Hull.Hold, (minC + maxC) / 4);
      int owner = Rig.Strategy.OwnerOf(target);
      Rig.Strategy.ReportPiracy(target, owner);
      // The owner's garrison faction loses standing toward the raider.
      string? fac = owner >= 0 ? WorldRig.GarrisonFaction(Rig.Strategy, owner) : null;
      if (fac is not null && Factions.Find(fac) is not null)
        a.Standing.Points[fac] = a.Standing.Points.GetValueOrDefault(fac) + StandingRules.Destroyed(a.Tier, a.Standing.Points.GetValueOrDefault(fac), Galaxy.IsProtectedCore((uint)target));
      a.Wanted = true;
      // Only the first fence line among the three nearest markets is used. When there is none,
      // fence.s stays null.
      var fence = buyers.SelectMany(s => s.Lines.Select((l, i) => (s, l, i))).FirstOrDefault(x => x.l.Fence);
      bool sold = false;
      if (fence.s != null) { Market? m = MarketOf(fence.s); if (m != null) { Sell(a, m, fence.i, stolen, "loot_sales", "market_sell"); sold = true; } }
      if (!sold) Earn(a, (long)(stolen * 0.6 * (Economy.Find("good.machine_parts")?.Price ?? 100)), "loot_sales"); // fence's flat discount if no line here
    }
    // Wanted raiders get fined in secure space; three fines turn them honest.
    if (a.Wanted && Security(a.Location) >= 0.5 && a.Rng.NextDouble() < 0.08)
    {
      long fine = LawRules.Fine(a.Tier);
      Pay(a, Math.Min(fine, a.Credits), "fines"); a.Fines++; Hit("piracy_fined");
      if (a.Fines >= 3 && !a.Turned) { a.Turned = true; a.Wanted = false; a.Role = AgentRole.Trader; Hit("turned_legit"); }
    }
    return hopIn + 0.5;
  }

  // ----- exploration and charting -----

  private double Explore(PlayerAgent a, double hours)
  {
    StrategicMap map = Rig.Strategy.Map;
    double used = 0;
    // Up to two systems a call, unvisited neighbours first.
    for (int k = 0; k < 2 && used < hours; k++)
    {
      // The hash gives each pilot its own fixed order over unvisited neighbours.
      int next = map.Neighbours[a.Location].Where(n => !a.Visited.Contains(n))
        .OrderBy(n => SplitMix.Mix((ulong)n, (ulong)a.Id, 0)).FirstOrDefault(-1);
      if (next < 0) next = map.Neighbours[a.Location][(int)(a.Rng.Next() % (ulong)map.Neighbours[a.Location].Length)];
      int seen = a.Visited.Count;
      used += Fly(a, next);
      Hit("explore_system");
      // One find every ten systems visited, sold as an ordinary chart.
      if (a.Visited.Count > seen && a.Visited.Count % 10 == 0) { Earn(a, SiteCharts.FirstFee(a.Tier, 1), "chart_sales"); Hit("chart_sold"); }
    }
    // Language practice with the first three peoples met.
    foreach (int p in a.PeoplesMet.Take(3))
    { a.LanguageHours[p] = a.LanguageHours.GetValueOrDefault(p) + used / 3; Hit("language_hour"); }
    return used + 0.3;
  }

  // ----- industry -----

  private double Industry(PlayerAgent a, double hours)
  {
    MarketSpec[] near = MarketsNear(a.Location).Where(s => Hops(a.Location, (int)s.SystemId) <= 2).ToArray();
    if (near.Length == 0) return Fly(a, a.Home);
    // 60% of calls refine. Refining is forced when there are no combine recipes.
    bool refine = a.Rng.NextDouble() < 0.6 || _combines.Count == 0;
    IReadOnlyList<RecipeDef> pool = refine ? _refining : _combines;
    if (pool.Count == 0) return 0.25;
    RecipeDef recipe = pool[(int)(a.Rng.Next() % (ulong)pool.Count)];
    if (recipe.Tier > a.Tier + 1) return 0.1;
    // Runs: as many as fit in the hold (up to 200 t) by the recipe's total input.
    double runs = Math.Max(1, Math.Floor(Math.Min(a.Hull.Hold, 200) / Math.Max(1, recipe.Inputs.Sum(i => i.Item2))));
    long bought = 0;
    var buys = new List<(Market m, int line, double q)>();
    foreach ((string inCom, double inQty) in recipe.Inputs)
    {
      (MarketSpec m, int i) = near.Select(s => (s, i: s.IndexOf(inCom))).Where(x => x.i >= 0 && x.s.Lines[x.i].Ask > 0)
        .OrderBy(x => x.s.Lines[x.i].Ask).ThenBy(x => x.s.SystemId).FirstOrDefault();
      Market? bm = m != null ? MarketOf(m) : null;
      TradeQuote? cost = bm?.QuoteBuy(i, inQty * runs);
      // Bailing out here leaves nothing bought, because purchases are applied only further down.
      if (cost == null) return 0.2; // an input nobody stocks here this week
      bought += cost.Value.Gross;
      buys.Add((bm!, i, inQty * runs));
    }
    var outs = recipe.Outputs.Select(o => (o.Item2 * runs * (refine ? CraftingCatalog.RefineYield(recipe, null, false, false) : 1))).ToArray();
    // What the output sells into in reach: without a buyer, leave the run undone.
    List<(string o, double q)> outs2 = recipe.Outputs.Select((o, i) => (o.Item1, outs[i])).ToList();
    // If any output lacks a buyer in reach, the run is dropped before money moves.
    if (outs2.Any(o => !MarketsNear(a.Location).Any(s => { int l = s.IndexOf(o.o); return l >= 0 && s.Lines[l].BidRef > 0; })))
    { Hit("no_buyer"); return Courier(a, hours); }
    double CostOf(string id) => Economy.Find(id)?.Price ?? 0; // catalog price
    long fee = refine ? CraftingCatalog.RefineryFee(recipe, outs2, false, CostOf) : CraftingCatalog.CertificationFee(recipe, outs2);
    if (bought + fee > a.Credits * 0.8) return 0.2; // can't afford the fee and the buy together at the risk cap
    foreach ((Market bm, int line, double q) in buys) { bm.ApplyBuy(line, q); Rig.Strategy.ReportTrade((int)bm.Spec.SystemId, 0); }
    Pay(a, bought, "npc_market_buys");
    Pay(a, fee, refine ? "refinery_fees" : "refinery_fees");
    Hit(refine ? "refine" : "craft");
    Hit("market_buy");
    long receipt = 0;
    foreach ((string o, double q) in outs2)
    {
      (MarketSpec? m, int line) = MarketsNear(a.Location).Select(s => (s, line: s.IndexOf(o))).Where(x => x.line >= 0 && x.s.Lines[x.line].BidRef > 0)
        .OrderByDescending(x => x.s.Lines[x.line].BidRef).ThenBy(x => x.s.SystemId).FirstOrDefault();
      Market? bm = m != null ? MarketOf(m) : null;
      if (bm == null) { a.Cargo += q; continue; } // kept aboard, no sale booked
      long before = a.Credits;
      Sell(a, bm, line, q, "npc_market_sales", "market_sell");
      // Receipt is the change in purse, so it counts the net after sale fees.
      receipt += a.Credits - before;
    }
    var (rcv, spent, n) = Recipes.GetValueOrDefault(recipe.Id);
    Recipes[recipe.Id] = (rcv + bought + fee, spent + receipt, n + 1);
    // 600 s × 6 runs is 1 h. A quarter of that plus the half hour gives 0.75 h.
    return recipe.Seconds * runs / 3600 * 0.25 + 0.5; // a run spans real time
  }

  // ----- colonies -----

  /// <summary>The claim price: 40 hours of the tier's NPH.</summary>
  public static long ClaimCost(int tier)
    => (long)(40.0 * Rates.Nph[Math.Clamp(tier, 0, 6)]);

  private double Colonise(PlayerAgent a, double hours)
  {
    // Each claim pays 0.4 × Nph × hours/24 per call. At an Nph of 300 and 6 h, that is 30 a claim.
    foreach (int c in a.Claims) // colony output pays day by day (proposal: 0.4 x NPH)
      Earn(a, (long)(0.4 * Rates.Nph[Math.Clamp(a.Tier, 0, 6)] * hours / 24), "colony_output");
    // A pilot holds at most 1 + tier claims and needs 1.2 times the claim price before claiming.
    if (a.Claims.Count >= 1 + a.Tier || a.Credits < ClaimCost(a.Tier) * 1.2) return Trade(a, hours);
    int next = OpenNear(a.Location);
    if (next < 0) return Fly(a, Reach(a.Location)[^1]);
    double used = Fly(a, next);
    // If the pilot can no longer pay on arrival, the flight hours are spent with no claim made.
    if (!Pay(a, ClaimCost(a.Tier), "claims")) return used;
    a.Claims.Add(next); _claimed.Add(next);
    Hit("claim");
    return used + 1; // an hour to set up the claim
  }

  private readonly HashSet<int> _claimed = new();
  public IReadOnlyCollection<int> Claimed => _claimed;

  // ----- skill learning -----

  private void Learn(PlayerAgent a, double hours)
  {
    a.Xp += Skills.RatePerHour(a.Tier) * hours;
    string tree = TreeOf(a.Role);
    // Each round buys the cheapest open cell. It stops when that cell costs more than the XP held.
    for (int k = 0; k < 4; k++) // spend in rounds: a rank can open the next cell down the line
    {
      SkillDef? best = null;
      long cost = long.MaxValue;
      foreach (SkillDef s in Skills.InTree(tree))
      {
        int have = a.Ranks.GetValueOrDefault(s.Id);
        // Every need must be met, each by any one of its alternatives.
        if (have >= s.MaxRank || !s.Needs.All(n => n.AnyOf.Any(x => a.Ranks.GetValueOrDefault(x.Item1) >= x.Item2))) continue;
        long c = Skills.Cost(s, have + 1);
        if (c < cost) { best = s; cost = c; }
      }
      if (best == null || cost > a.Xp) break;
      a.Xp -= cost;
      a.Ranks[best.Id] = a.Ranks.GetValueOrDefault(best.Id) + 1;
      Hit("skill_rank");
      SkillRanks[best.Id] = SkillRanks.GetValueOrDefault(best.Id) + 1;
    }
  }

  private string TreeOf(AgentRole role)
  {
    string want = role switch
    {
      AgentRole.Miner => "mining",
      AgentRole.Trader => "trade",
      AgentRole.Courier => "trade",
      AgentRole.Hunter => "combat",
      AgentRole.Pirate => "combat",
      AgentRole.Explorer => "exploration",
      AgentRole.Industrialist => "industry",
      AgentRole.Colonist => "industry",
      _ => "trade",
    };
    // Trees are matched by case-insensitive substring. With no match, the first tree is used.
    return Skills.Trees.FirstOrDefault(t => t.Id.Contains(want, StringComparison.OrdinalIgnoreCase))?.Id
      ?? Skills.Trees[0].Id;
  }

  // ----- progression: hull upgrades, modules, insurance -----

  public readonly Dictionary<string, long> SkillRanks = new(StringComparer.Ordinal);

  /// <summary>End-of-day check: insure the hull, buy a module, and upgrade the hull when
  /// the role's skills have grown enough and the pilot can afford it with a buffer.</summary>
  private void Progress(PlayerAgent a)
  {
    // Insurance: a pilot above tier 0 with no policy and twice the hull price in hand
    // insures the hull.
    if (a.Tier > 0 && a.Policy.TotalUnits == 0 && a.Credits > 2 * a.Hull.HullPrice)
    {
      long premium = InsuranceRules.BuyCost(a.Policy, a.Hull.HullPrice, false);
      if (Pay(a, premium, "insurance_premiums")) { InsuranceRules.Buy(a.Policy, a.Hull.HullPrice); InsurancePremiums += premium; Hit("insurance_bought"); }
    }
    // Module spend: until a quarter of the hull price has gone on modules, buy a random
    // affordable one from the origin's list.
    if (a.ModuleSpend < a.Hull.HullPrice * 0.25 && _modulesByOrigin.TryGetValue(FleetConfig.HullPeople[a.Origin], out List<(ModuleDef, long)>? pool) && pool.Count > 0)
    {
      // For a 100,000 hull, modules must cost 500 to 25,000 and no more than a fifth of the purse.
      var opts = pool.Where(m => m.Item2 <= a.Credits * 0.2 && m.Item2 <= a.Hull.HullPrice * 0.25
        && m.Item2 >= a.Hull.HullPrice * 0.005).ToList();
      if (opts.Count > 0)
      {
        (ModuleDef m, long value) = opts[(int)(a.Rng.Next() % (ulong)opts.Count)];
        if (Pay(a, value, "modules")) { a.ModuleSpend += value; ModuleBuys[m.Id] = ModuleBuys.GetValueOrDefault(m.Id) + 1; Hit("module_bought"); }
      }
    }
    if (a.Tier >= 6) return;
    HullSpec? next = HullFor(a.Origin, a.Tier + 1, a.Role);
    // HullFor falls back to a lower tier when the next tier has no hull, so a hull that is not
    // above the current tier means there is nothing to upgrade to.
    if (next == null || next.Tier <= a.Tier) return;
    // Only ranks in the current role's tree count, including ranks granted at start.
    int grown = a.Ranks.Where(r => Skills.Skills.FirstOrDefault(s => s.Id == r.Key)?.Tree == TreeOf(a.Role)).Sum(r => r.Value);
    // Moving from tier 2 needs 6 ranks and 1.3 times the next hull's price.
    if (a.Credits < next.HullPrice * 1.3 || grown < 2 * (a.Tier + 1)) return;
    if (!Pay(a, next.HullPrice, "hulls")) return;
    HullBuys[next.Id] = HullBuys.GetValueOrDefault(next.Id) + 1;
    Hit("hull_bought");
    a.Hull = next;
    a.ModuleSpend = 0;
    a.Policy.Units = a.Policy.PvpUnits = 0; a.Policy.Covered = 0; // the old hull's cover lapses
    // TierHours stamps the play hours at which each tier is first reached, including tiers skipped
    // over. Negative means not yet reached.
    for (int t = a.Tier + 1; t <= next.Tier; t++) if (a.TierHours[t] < 0) a.TierHours[t] = a.PlayHours;
    a.Tier = next.Tier;
  }

  // ----- reporting -----

  public static readonly string[] Abstractions =
  [
    "Flight: jumps x 30 s plus 90 s docking a stop; no route hazards beyond the encounter roll.",
    "Encounters: a jump into a pirate-worked system (MapDanger.PirateBookAt) meets raiders with chance 6% x raiders (1 or 2 by security, the host's resident rule); proposal.",
    "Fights: a draw from FightSim's real outcome tables (TF2) by people, class and skill; repairs = damage share x 5% of hull price (proposal).",
    "Mining: the skill catalog's reference tonnes per hour by tier (sources.miningReferenceTonnesPerHour) on the system's belt mix.",
    "Exploring: two new systems an hour; one new system in ten holds a find whose chart sells at SiteCharts.FirstFee(tier, ordinary richness) (the find rate is a proposal).",
    "Colonies: a claim costs 40 x the T-tier NPH and 2% of that a month in upkeep; it yields 0.4 x NPH a day (proposal; the colony economy is TF4's).",
    "Modules: 25% of a hull's price is spent on modules over its life, drawn from the origin's catalog rows by tier (counts only; fit power comes from TF2's archetype fits).",
    "Skills: XP at the catalog's XPR(tier) per active hour into the role's primary tree, spent on the cheapest open cell whose needs are met.",
    "Wars: an agent of an origin at war spends a share of combat hours on the front (ReportFrontPush). Agents never declare civ wars.",
    "Broke pilots (2026-11-18): a trader, industrialist, colonist or pirate under 2,000 cr does missions or mines until it can afford its role again; the quit clock counts one broke spell (40 h in a row), not every broke hour.",
    "Alliances (TF4): a Tier 1+ agent joins an alliance in reach half the months (one in ten across origins) or founds one (4%); 2% leave a month; dues 3% of the purse (capped at 8 h of NPH) go to the treasury, which claims open systems next to its holdings at the claim price and pays 2% upkeep; it sides with the bloc holding its home; neighbours on other sides go to war one month in three (same side one in twenty); a month of war is FightSim skirmishes, the month's winner takes one system; wars end after six months (all proposals)."
  ]; // proposals and expectations, reported openly

  /// <summary>Actions counted by <see cref="Hit"/>.</summary>
  public static readonly string[] Verbs =
  [
    "market_buy", "market_sell", "people_market_sell", "fence_sell", "broker_list", "broker_buy",
    "mine", "refine", "craft", "mission_take", "mission_done", "mission_failed",
    "bounty_fight", "pirate_raid", "piracy_fined", "turned_legit", "explore_system", "chart_sold",
    "first_contact", "language_hour", "hull_bought", "module_bought", "insurance_bought",
    "insurance_claim", "skill_rank", "claim", "colony_upkeep", "colony_lapsed", "war_sortie",
    "alliance_founded", "alliance_joined", "alliance_left", "alliance_dues", "chose_side",
    "alliance_claim", "alliance_war_declared", "alliance_skirmish", "alliance_claim_taken", "alliance_peace",
    "encounter", "escaped", "lost_ship", "won_fight", "quit", "rejoined", "fell_back", "no_buyer", "no_margin"
  ];
}
