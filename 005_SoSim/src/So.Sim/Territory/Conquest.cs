/*
 * Works out, without a store or a clock, what a star-system holding becomes after one event and
 * which effect rows that change produces. Apply routes each event to one handler. Each handler
 * takes the current Holding and returns a new one built with `with`, so the caller's copy stays as
 * it was. The phase moves from Open to Held through a claim or a grant. It moves from Held to
 * Contested when an enemy occupies a system whose defences are down. It leaves Contested either
 * when the owner's side occupies it again or when Clock runs the window out and hands the title to
 * the conqueror. Every refusal returns the holding it was given, with no effects.
 */
namespace So.Sim.Territory;

/// <summary>The territory math, pure. Given a holding and the event that happened to it, this says what
/// the holding is afterwards. It owns no store and no clock.</summary>
public static class Conquest
{
    /// <summary>The answer to one event: what the holding is now, and — only when it is accepted — what
    /// changed, as rows a wire can be written from.</summary>
    public readonly record struct Result(Holding Next, TerritoryRefusal Refusal, IReadOnlyList<TerritoryEffect> Effects)
    {
        /// <summary>Whether the event was taken. A refusal carries the holding unchanged and no effects,
        /// which is what lets the caller send a reason without wondering whether half of it was applied.</summary>
        public bool Accepted => Refusal == TerritoryRefusal.None;
    }

    /// <summary>
    /// Refuse and Same both carry no effect rows. Same is also used for accepted events that change
    /// the holding but have nothing to put on a wire.
    /// </summary>
    private static Result Refuse(Holding h, TerritoryRefusal r) => new(h, r, []);
    private static Result Same(Holding h) => new(h, TerritoryRefusal.None, []);

    /// <summary>A holding at the moment a star system has been named and a body in it paid for. It starts
    /// open. A system that cannot be claimed has its defences dropped here rather than carried around
    /// doing nothing.</summary>
    public static Holding Start(uint system, uint body, bool isProtected, bool claimable, Holder holder, DefenceUnit[] garrison) => new()
    {
        System = system, Body = body, Protected = isProtected, Claimable = claimable, Owner = holder,
        Phase = HoldingPhase.Open, Defences = claimable ? garrison : Array.Empty<DefenceUnit>()
    };

    /// <summary>Whether an account may come in. A held system lets in anyone not banned under a public
    /// rule, its owner's side always, traders or citizens where the rule asks for them. A contested system
    /// keeps the owner's side out.</summary>
    public static bool HasAccess(Holding h, Guid account, bool trader = false, bool citizen = false)
    {
        // Bans is searched with Array.BinarySearch, so it must stay sorted; OnBan keeps it
        // ordered. In Held, a banned account is refused whatever the dock rule says. Open lets
        // anyone in.
        return h.Phase switch
        {
            HoldingPhase.Held => Array.BinarySearch(h.Bans, account) < 0
                && (h.Dock == DockRule.Public || h.OnOwnerSide(Holder.Player(account)) || (trader && h.Dock == DockRule.MembersAndTraders) || (citizen && h.Dock == DockRule.Citizens)),
            HoldingPhase.Contested => !h.OnOwnerSide(Holder.Player(account)) && Array.BinarySearch(h.Bans, account) < 0,
            _ => true
        };
    }

    /// <summary>One event: what the holding is afterwards, and what changed. No clock and no store, and
    /// nothing inside it throws where a bad caller value can reach.</summary>
    public static Result Apply(Holding h, TerritoryEvent e, ConquestRules rules)
    {
        // On a protected, claimable system, unit hp and NPC fort-layer events are handled before
        // the protection check, so they still take effect.
        if (h.Protected && h.Claimable && e is UnitHp pd) return OnUnitHp(h, pd);
        if (h.Protected && h.Claimable && e is NpcFortLayers np) return OnNpcFortLayers(h, np);

        // Defence fire gets through protection only while StarForts.Stands reports the defences as
        // standing. Otherwise it falls to the refusal below.
        if (h.Protected && h.Claimable && e is DefenceFire bd && StarForts.Stands(h.Defences)) return OnFire(h, bd);

        // For protected or unclaimable systems, Presence and Clock are accepted but change
        // nothing. Any other event is refused as Protected if the system is protected, and as
        // NotClaimable otherwise.
        if (h.Protected || !h.Claimable) return e is Presence or Clock ? Same(h) : Refuse(h, h.Protected ? TerritoryRefusal.Protected : TerritoryRefusal.NotClaimable);

        // Only unprotected, claimable holdings reach here. An event type not listed is refused as
        // Invalid, and BlightChange stores its state with no effects.
        return e switch
        {
            Presence p => OnPresence(h, p, rules),
            DefenceFire f => OnFire(h, f),
            UnitHp d => OnUnitHp(h, d),
            ClaimTitle c => OnClaim(h, c, rules),
            AddPlatform a => OnPlatform(h, a, rules),
            RepairPlatforms r => OnRepair(h, r),
            ImperialPatrols p => OnPatrols(h, p),
            FortLayers f => OnFortLayers(h, f),
            NpcFortLayers f => OnNpcFortLayers(h, f),
            GrantTitle g => OnGrant(h, g),
            SetBan b => OnBan(h, b),
            SetAllies a => OnAllies(h, a),
            Sell s => OnSell(h, s),
            SetDock d => OnDock(h, d),
            SetPolicy p => OnPolicy(h, p),
            Release r => OnRelease(h, r),
            BlightChange b => Same(h with { Blight = b.State }),
            Clock c => OnClock(h, c, rules),
            _ => Refuse(h, TerritoryRefusal.Invalid)
        };
    }

    private static Result OnPresence(Holding h, Presence p, ConquestRules rules)
    {
        // Writing the test as !(x > 0) also refuses NaN, because every comparison with NaN is
        // false.
        if (!(p.Seconds > 0d) || !double.IsFinite(p.Seconds)) return Refuse(h, TerritoryRefusal.Invalid);
        // Contested presence, or presence by nobody, wipes occupation progress. It returns the
        // holding untouched when progress is already clear.
        if (p.Contested || p.Side.IsNobody)
        {
            if (!h.Occupier.IsNobody || h.Occupied != 0d) return Same(h with { Occupier = Holder.Nobody, Occupied = 0d });
            return Same(h);
        }

        // Once the system is held or contested, any account on the owner's side counts as the
        // owner itself, so their presence adds up under one Holder.
        var who = h.Phase != HoldingPhase.Open && h.OnOwnerSide(p.Side) ? h.Owner : p.Side;
        // A per-event Occupy value overrides the rules only when it is positive and finite;
        // otherwise rules.OccupySeconds applies.
        var need = p.Occupy > 0d && double.IsFinite(p.Occupy) ? p.Occupy : rules.OccupySeconds;
        // Progress carries on only for the same occupier. If A has 10s and is present for 5s more,
        // the total is 15; if B is then present for 5s, B starts again at 5.
        var got = h.Occupier == who ? h.Occupied + p.Seconds : p.Seconds;

        switch (h.Phase)
        {
            case HoldingPhase.Open:
                // In Open, progress is capped at need, so OnClaim's Occupied >= need check passes
                // once it is reached. With need 60 and got 70, Occupied stores 60.
                return Same(h with { Occupier = who, Occupied = Math.Min(got, need) });

            // The owner's own presence, or anyone's presence while defences still stand, builds no
            // progress on a held system.
            case HoldingPhase.Held when who == h.Owner || !h.DefencesDown:
                return Same(h with { Occupier = who, Occupied = 0d });

            case HoldingPhase.Held when got < need:
                return Same(h with { Occupier = who, Occupied = got });

            // An enemy who reaches need with defences down opens a window. The Windows count goes
            // up and both timers reset. TitleStruck names the attacker, the old owner and the
            // window number.
            case HoldingPhase.Held:
                {
                    var windows = h.Windows + 1;
                    return new(h with
                    {
                        Phase = HoldingPhase.Contested, Conqueror = who, Windows = windows, Battle = 0d, Real = 0d,
                        Occupier = Holder.Nobody, Occupied = 0d
                    }, TerritoryRefusal.None, [new(TerritoryEffectKind.TitleStruck, who, h.Owner, windows)]);
                }

            // Phases other than Open and Held land here. Only the owner's side builds progress,
            // and a full occupation returns the system to Held with a Held effect that names the
            // beaten conqueror.
            default:
                if (who != h.Owner) return Same(h with { Occupier = who, Occupied = 0d });
                if (got < need) return Same(h with { Occupier = who, Occupied = got });
                return new(h with
                {
                    Phase = HoldingPhase.Held, Conqueror = Holder.Nobody, Battle = 0d, Real = 0d,
                    Occupier = Holder.Nobody, Occupied = 0d
                }, TerritoryRefusal.None, [new(TerritoryEffectKind.Held, h.Owner, h.Conqueror, h.Windows)]);
        }
    }

    private static Result OnFire(Holding h, DefenceFire f)
    {
        // The NaN-safe guard refuses zero, negative, NaN and infinite damage.
        if (!(f.Damage > 0d) || !double.IsFinite(f.Damage)) return Refuse(h, TerritoryRefusal.Invalid);
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        // Fire at defences that are already down is accepted but changes nothing.
        if (h.DefencesDown) return Same(h);

        // TerritoryRules.Siege returns the new defence array and how many units it destroyed.
        var (next, destroyed) = TerritoryRules.Siege(h.Defences, f.Damage, 1d);
        var after = h with { Defences = next };
        var effects = new List<TerritoryEffect>();
        if (destroyed > 0) effects.Add(new(TerritoryEffectKind.PlatformLost, Holder.Nobody, h.Owner, destroyed));
        if (after.DefencesDown) effects.Add(new(TerritoryEffectKind.DefencesDown, Holder.Nobody, h.Owner, 0));
        return new(after, TerritoryRefusal.None, effects);
    }

    /// <summary>One defence unit's own hp, taken from what a mob did to it. Hp only ever goes down here,
    /// and the same rows come out as for any other event, so a wire can be written from it.</summary>
    private static Result OnUnitHp(Holding h, UnitHp d)
    {
        // Hp must be finite, and Unit must be an index inside Defences.
        if (!double.IsFinite(d.Hp) || d.Unit < 0 || d.Unit >= h.Defences.Length) return Refuse(h, TerritoryRefusal.Invalid);
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);

        var unit = h.Defences[d.Unit];
        // Clamping to the unit's current hp means a report can only lower it. With current hp 40,
        // a report of 55 becomes 40 and ends as Same; a report of -3 becomes 0.
        var hp = Math.Clamp(d.Hp, 0d, unit.Hp);
        // A tiny residue such as 5e-10 snaps to zero, so the unit counts as lost.
        if (hp <= 1e-9) hp = 0d;
        if (hp >= unit.Hp) return Same(h);

        // Writes go to a copied array, so the caller's holding keeps its own defences.
        var defences = h.Defences.ToArray();
        defences[d.Unit] = unit with { Hp = hp };
        var next = h with { Defences = defences };

        var effects = new List<TerritoryEffect>();
        // Exactly one PlatformLost row, counting 1, is emitted when this unit reaches zero,
        // whatever its kind.
        if (hp == 0d) effects.Add(new(TerritoryEffectKind.PlatformLost, Holder.Nobody, h.Owner, 1));
        if (next.DefencesDown) effects.Add(new(TerritoryEffectKind.DefencesDown, Holder.Nobody, h.Owner, 0));
        return new(next, TerritoryRefusal.None, effects);
    }

    private static Result OnClaim(Holding h, ClaimTitle c, ConquestRules rules)
    {
        // A claim needs an Open system, defences down, and the claimant as the current occupier
        // with at least need seconds. The new owner starts with no defences.
        if (h.Phase != HoldingPhase.Open) return Refuse(h, TerritoryRefusal.AlreadyHeld);
        if (!h.DefencesDown) return Refuse(h, TerritoryRefusal.DefencesUp);
        var need = c.Occupy > 0d && double.IsFinite(c.Occupy) ? c.Occupy : rules.OccupySeconds;
        if (h.Occupier != Holder.Player(c.By) || h.Occupied < need) return Refuse(h, TerritoryRefusal.NotPresent);
        return Hold(h, Holder.Player(c.By), Array.Empty<DefenceUnit>());
    }

    private static Result OnPlatform(Holding h, AddPlatform a, ConquestRules rules)
    {
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        if (h.Phase != HoldingPhase.Held || h.Owner != Holder.Player(a.By)) return Refuse(h, TerritoryRefusal.NotOwner);
        // a.Limit can raise the cap above rules.MaxPlatforms but never lower it. With MaxPlatforms
        // 5, a Limit of 3 gives 5 and a Limit of 8 gives 8.
        var limit = a.Limit > 0 ? Math.Max(a.Limit, rules.MaxPlatforms) : rules.MaxPlatforms;
        if (h.Platforms >= limit) return Refuse(h, TerritoryRefusal.Limit);

        // A supplied unit is used, at full hp, only if it is a platform with finite stats and
        // positive MaxHp; otherwise the default TerritoryRules.Platform is added.
        var unit = a.Unit is { Kind: DefenceKind.Platform } u && u.MaxHp > 0d && double.IsFinite(u.MaxHp) && double.IsFinite(u.Dps)
            ? u with { Hp = u.MaxHp } : TerritoryRules.Platform;
        // The defences are rebuilt as live non-fort units, then the new platform, then the fort
        // layers at the end. Dead non-fort units are dropped here.
        var defences = h.Defences.Where(d => d.Alive && d.Kind != DefenceKind.Fort).Append(unit).Concat(StarForts.Layers(h.Defences)).ToArray();
        return Same(h with { Defences = defences });
    }

    private static Result OnPatrols(Holding h, ImperialPatrols p)
    {
        // The patrol count must be between 0 and 8.
        if (p.Alive is < 0 or > 8) return Refuse(h, TerritoryRefusal.Invalid);
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        if (h.Phase != HoldingPhase.Held) return Refuse(h, TerritoryRefusal.NotOwner);

        // Non-patrol, non-fort units are kept even if dead. Live patrols are kept up to p.Alive,
        // extra ones are dropped, and any shortfall is filled with fresh default patrols.
        var others = h.Defences.Where(d => d.Kind != DefenceKind.Patrol && d.Kind != DefenceKind.Fort).ToList();
        var patrols = h.Defences.Where(d => d.Kind == DefenceKind.Patrol && d.Alive).Take(p.Alive).ToList();
        while (patrols.Count < p.Alive) patrols.Add(TerritoryRules.Patrol);

        var defences = others.Concat(patrols).Concat(StarForts.Layers(h.Defences)).ToArray();
        // SequenceEqual uses the units' value equality, so an identical rebuild returns the
        // original holding.
        return defences.SequenceEqual(h.Defences) ? Same(h) : Same(h with { Defences = defences });
    }

    private static Result OnRepair(Holding h, RepairPlatforms r)
    {
        // Share is a fraction of MaxHp. With MaxHp 100, Hp 70 and Share 0.5, the result is
        // min(100, 120) = 100.
        if (!(r.Share > 0d) || !double.IsFinite(r.Share)) return Refuse(h, TerritoryRefusal.Invalid);
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        if (h.Phase != HoldingPhase.Held) return Refuse(h, TerritoryRefusal.NotOwner);

        var defences = h.Defences.ToArray();
        var any = false;
        for (var i = 0; i < defences.Length; i++)
        {
            var d = defences[i];
            // Only live, damaged platforms are repaired; dead platforms are not brought back.
            if (d.Kind != DefenceKind.Platform || !d.Alive || d.Hp >= d.MaxHp) continue;
            defences[i] = d with { Hp = Math.Min(d.MaxHp, d.Hp + r.Share * d.MaxHp) };
            any = true;
        }
        return any ? Same(h with { Defences = defences }) : Same(h);
    }

    private static Result OnFortLayers(Holding h, FortLayers f)
    {
        // Every unit must be a fort with finite numbers. An empty list is accepted and removes all
        // fort layers.
        if (f.Units is null || f.Units.Any(u => u.Kind != DefenceKind.Fort || !double.IsFinite(u.Hp) || !double.IsFinite(u.MaxHp) || !double.IsFinite(u.Dps))) return Refuse(h, TerritoryRefusal.Invalid);
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        if (h.Phase != HoldingPhase.Held) return Refuse(h, TerritoryRefusal.NotOwner);
        return Same(h with { Defences = h.Defences.Where(d => d.Kind != DefenceKind.Fort).Concat(f.Units).ToArray() });
    }

    /// <summary>The NPC-owned cognate of <see cref="OnFortLayers"/>: a star system that no player owns has
    /// no by, so its fort layers are refreshed without a player command. Only open holdings without a
    /// player owner are eligible, so a system a player has claimed is never overwritten.</summary>
    private static Result OnNpcFortLayers(Holding h, NpcFortLayers f)
    {
        if (f.Units is null || f.Units.Any(u => u.Kind != DefenceKind.Fort || !double.IsFinite(u.Hp) || !double.IsFinite(u.MaxHp) || !double.IsFinite(u.Dps))) return Refuse(h, TerritoryRefusal.Invalid);
        // Only an Open holding whose owner is not a player accepts NPC layers.
        if (h.Phase != HoldingPhase.Open || h.Owner.IsPlayer) return Refuse(h, TerritoryRefusal.NotOwner);
        return Same(h with { Defences = h.Defences.Where(d => d.Kind != DefenceKind.Fort).Concat(f.Units).ToArray() });
    }

    /// <summary>Force-claim: an open system is handed to a player without occupation. Territory lands it
    /// like any other hold, keeping only the fort layers that were already there.</summary>
    private static Result OnGrant(Holding h, GrantTitle g)
    {
        if (h.Phase != HoldingPhase.Open) return Refuse(h, TerritoryRefusal.AlreadyHeld);
        // An empty account cannot be granted a title.
        if (g.By == Guid.Empty) return Refuse(h, TerritoryRefusal.Invalid);
        // A granted holding keeps only the fort layers that already existed, while a claimed one
        // starts empty.
        return Hold(h, Holder.Player(g.By), StarForts.Layers(h.Defences));
    }

    private static Result OnBan(Holding h, SetBan b)
    {
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        if (h.Phase != HoldingPhase.Held || h.Owner != Holder.Player(b.By)) return Refuse(h, TerritoryRefusal.NotOwner);
        // An owner cannot ban themselves, and the empty account cannot be banned.
        if (b.Who == b.By || b.Who == Guid.Empty) return Refuse(h, TerritoryRefusal.Invalid);

        // A non-negative index means the account is already banned.
        var at = Array.BinarySearch(h.Bans, b.Who);
        // Because >= binds tighter than ==, this asks whether the request matches the current
        // state. Banning an account that is already banned, or unbanning one that is not, is a
        // no-op.
        if (b.Ban == at >= 0) return Same(h);
        var bans = b.Ban ? h.Bans.Append(b.Who).Order().ToArray() : h.Bans.Where(x => x != b.Who).ToArray();
        // Only a new ban produces an AccessLost row; an unban produces none.
        return new(h with { Bans = bans }, TerritoryRefusal.None,
            b.Ban ? [new(TerritoryEffectKind.AccessLost, h.Owner, Holder.Player(b.Who), 0, b.Who)] : []);
    }

    private static Result OnAllies(Holding h, SetAllies a)
    {
        // A null list, or a list containing the empty account, is refused before anything changes.
        if (a.Members is null || a.Members.Contains(Guid.Empty)) return Refuse(h, TerritoryRefusal.Invalid);
        // The owner is removed from the list, duplicates are dropped and the rest is sorted. A
        // holding without a player owner ends up with no allies.
        var allies = h.Owner.IsPlayer
            ? a.Members.Where(m => m != h.Owner.Account).Distinct().Order().ToArray()
            : Array.Empty<Guid>();
        // Because both arrays are sorted, sending the same set in a different order is a no-op.
        if (allies.SequenceEqual(h.Allies)) return Same(h);
        // Any change to the ally set also clears occupation progress.
        return Same(h with { Allies = allies, Occupier = Holder.Nobody, Occupied = 0d });
    }

    private static Result OnSell(Holding h, Sell s)
    {
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        if (h.Phase != HoldingPhase.Held || h.Owner != Holder.Player(s.By)) return Refuse(h, TerritoryRefusal.NotOwner);
        // A negative KeepPlatforms count is refused, as is selling to the empty account or to
        // oneself.
        if (s.To == Guid.Empty || s.To == s.By || s.KeepPlatforms < 0) return Refuse(h, TerritoryRefusal.Invalid);

        // Kept units are the first KeepPlatforms live non-fort units in array order, patrols
        // included. The effect counts those dropped: 5 live units with 2 kept gives 3, and with 9
        // kept gives 0.
        var nonForts = h.Defences.Where(d => d.Alive && d.Kind != DefenceKind.Fort).ToArray();
        var defences = nonForts.Take(s.KeepPlatforms).Concat(StarForts.Layers(h.Defences)).ToArray();
        var next = Holder.Player(s.To);
        return new(h with { Owner = next, Defences = defences, Bans = [], Allies = [], Dock = DockRule.Public, Policy = DefensePolicy.DefendOnly, Occupier = Holder.Nobody, Occupied = 0d },
            TerritoryRefusal.None, [new(TerritoryEffectKind.Reassigned, next, h.Owner, nonForts.Length - Math.Min(nonForts.Length, s.KeepPlatforms))]);
    }

    private static Result OnRelease(Holding h, Release r)
    {
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        if (h.Phase != HoldingPhase.Held || h.Owner != Holder.Player(r.By)) return Refuse(h, TerritoryRefusal.NotOwner);
        // Release returns the system to Open with no owner and no effect row. Fort layers are
        // discarded, and the picket count is clamped to 0–8, so a request for 12 gives 8.
        return Same(h with
        {
            Owner = Holder.Nobody, Phase = HoldingPhase.Open,
            Occupier = Holder.Nobody, Occupied = 0d,
            Defences = Enumerable.Repeat(TerritoryRules.Picket, Math.Clamp(r.Pickets, 0, 8)).ToArray(),
            Bans = [], Allies = [], Dock = DockRule.Public, Policy = DefensePolicy.DefendOnly
        });
    }

    private static Result OnDock(Holding h, SetDock d)
    {
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        if (h.Phase != HoldingPhase.Held || h.Owner != Holder.Player(d.By)) return Refuse(h, TerritoryRefusal.NotOwner);
        // Enum.IsDefined refuses integers cast to DockRule that name no member.
        if (!Enum.IsDefined(d.Rule)) return Refuse(h, TerritoryRefusal.Invalid);
        return h.Dock == d.Rule ? Same(h) : Same(h with { Dock = d.Rule });
    }

    private static Result OnPolicy(Holding h, SetPolicy p)
    {
        if (h.Phase == HoldingPhase.Contested) return Refuse(h, TerritoryRefusal.WindowOpen);
        if (h.Phase != HoldingPhase.Held || h.Owner != Holder.Player(p.By)) return Refuse(h, TerritoryRefusal.NotOwner);
        if (!Enum.IsDefined(p.Policy)) return Refuse(h, TerritoryRefusal.Invalid);
        return h.Policy == p.Policy ? Same(h) : Same(h with { Policy = p.Policy });
    }

    private static Result OnClock(Holding h, Clock c, ConquestRules rules)
    {
        // Negative, NaN and infinite time are refused.
        if (!(c.Battle >= 0d) || !(c.Real >= 0d) || !double.IsFinite(c.Battle) || !double.IsFinite(c.Real)) return Refuse(h, TerritoryRefusal.Invalid);
        // A clock tick changes nothing outside a contested window.
        if (h.Phase != HoldingPhase.Contested) return Same(h);

        var battle = h.Battle + c.Battle;
        var real = h.Real + c.Real;
        // The window ends when either battle time or real time reaches its limit. With limits of
        // 300 and 900, a battle total of 120 with a real total of 900 ends it.
        if (battle < rules.WindowBattleSeconds && real < rules.WindowRealCapSeconds) return Same(h with { Battle = battle, Real = real });

        var conqueror = h.Conqueror;
        var owner = h.Owner;
        // The conqueror takes the title with no defences. A former player owner is banned from the
        // new holding, and Windows keeps its count.
        var bans = owner.IsPlayer ? new[] { owner.Account } : [];
        return new(h with
        {
            Owner = conqueror, Phase = HoldingPhase.Held, Defences = [], Conqueror = Holder.Nobody,
            Battle = 0d, Real = 0d, Occupier = Holder.Nobody, Occupied = 0d, Bans = bans, Allies = [],
            Dock = DockRule.Public, Policy = DefensePolicy.DefendOnly
        }, TerritoryRefusal.None, [new(TerritoryEffectKind.TitleAbandoned, conqueror, owner, h.Windows)]);
    }

    /// <summary>
    /// Every hold resets occupation, bans, allies, dock and policy. ClaimEntered names the new
    /// owner, with the previous Owner as the second holder.
    /// </summary>
    private static Result Hold(Holding h, Holder by, DefenceUnit[] defences) => new(
        h with { Owner = by, Phase = HoldingPhase.Held, Defences = defences, Occupier = Holder.Nobody,
            Occupied = 0d, Bans = [], Allies = [], Dock = DockRule.Public, Policy = DefensePolicy.DefendOnly },
        TerritoryRefusal.None, [new(TerritoryEffectKind.ClaimEntered, by, h.Owner, 0)]);
}
