using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Combat;
using So.Sim.Flight;
using So.Sim.Fitting;
using So.Sim.Mining;
using So.Sim.Skills;

namespace So.Sim.World;

/// <summary>
/// One solar system at a fixed timestep: membership, ordering, movement, and the gun /
/// shield /
/// capacitor cycle. Nothing else — combat resolution, outposts and the AI attach further
/// down. Not thread-safe: a sector belongs to one thread.
/// </summary>
public sealed partial class SectorWorld
{
    /// <summary>
    /// Guided home by this factor over their unassisted enemy-missile authority holds line
    /// fire while aiming instead of snapping onto the new bearing. Fire control: the enemy
    /// were always the ones paying for this window — the witch could close what she fired at,
    /// and missiles never spent turn rate at all.
    /// </summary>
    public const double GuidedTurnHold = 1.5;

    /// <summary>
    /// Ticks a laser glows after its last shot reaches the rock (game inference): the frame
    /// rate of the quantum beam reel. Other weapons flare per shot, as before.
    /// </summary>
    public const int BeamFlushTicks = 15;

    /// <summary>Stasis mark (game inference from the flavor text: damage up, bubble tracking).</summary>
    public const double MarkDamage = 0.05;

    /// <summary>
    /// Precision bonus for shots whose line crosses the rock's inner half radius. Beams always get
    /// it.
    /// </summary>
    public const double MarkTracking = 0.10;

    /// <summary>Marked ships read as bigger on scan (game inference: EWAR bloom).</summary>
    public const double MarkCloakSight = 1.25;

    /// <summary>
    /// Leaders close step by step: the pack counts as whole again inside this radius.
    /// </summary>
    public const double FormationReach = 800;

    /// <summary>
    /// How long the leader keeps waiting for a member who has opened the formation since
    /// the position was last made. Then the line is marked short, and the chase ends.
    /// </summary>
    public const int FormationWindowTicks = 60;

    /// <summary>
    /// A laid node drifts (game inference: EVE expository — mines drift from their
    /// deployment vector). Its whole position is that line: no orbit, no turn — criminal,
    /// graveyard and cache nodes drift the same; only a player rebases to the sun and stops.
    /// </summary>
    public const double MineDrift = 0.2;

    /// <summary>
    /// A cloak drains continuously, and each module keeps a floor for capacitor work.
    /// A pulse runs for this long before automatic shutoff (canon: the cynosural field
    /// lasts five minutes). Renewal is deliberate — the haulage jump is the first user.
    /// </summary>
    public const int EmpMaxTicks = 450;

    /// <summary>Ship-scale projectiles reach this far; the rest is flight time (game inference).</summary>
    public const double InherentReach = 1_000;

    private bool _haveBounds;

    private Vec2 _rocksMin;

    private Vec2 _rocksMax;

    /// <summary>
    /// Ticks to reload after firing empty: the loader swaps in stock. With all
    /// ammunition gone (refit, emptied tank) the seam opens on its own.
    /// </summary>
    public const int RecoveryTicks = 900;

    /// <summary>Share of cargo hold dropped at the cut when ejection is enabled.</summary>
    public const double RecoveryFraction = 0.07;

    private bool _drifting;

    /// <summary>
    /// Hull lost on a lethal hit when the pilot chose to eject. Positive hull: life support
    /// holds a moment, so station rule 5 can refuse a spacewalk already dying and a
    /// self-destruct after an accepted ejection still kills the pilot — once.
    /// </summary>
    public const double EjectionHull = 0.30;

    /// <summary>Rock grid cell edge (m): coarse enough that a whole belt is a few hundred cells.</summary>
    private const double RockCell = 1024;

    private OrbitTable _orbits;

    /// <summary>Added to the per-tick index once, at the jump into a sector.</summary>
    private long _orbitOffset;

    /// <summary>
    /// Motherships come to rest this far from a threaded retargeter (game inference: the
    /// Triglavian conduits braked clear of the body they thread rather than through it).
    /// </summary>
    public const double SurgeBodyClearance = 1_000;

    /// <summary>
    /// Motherships hold off this far beyond the docking ring (admiralty: Inbound
    /// Armageddon waits offside until the carrier is docked and starts to burn home
    /// under its own batteries). They crowd the sun until then — clear of the body,
    /// but into the participants' operating reach.
    /// </summary>
    public const double BerthMargin = 250;

    /// <summary>
    /// Shots already settled on a rock: ShotHit.Rock names a node, and gone settles
    /// below — the hazard pass, the field selection, and everything that resolves a
    /// projectile — check it instead of one resolver each. Redundant and empty when
    /// no shot has reached a rock this sector.
    /// </summary>
    private HashSet<uint> _shotsGone;

    /// <summary>Flak caliber under the 40 m trigger floor (game inference, projectiles path band).</summary>
    public const double FlakTrigger = 40;

    /// <summary>Flak fuze radius (game inference, fireworks band).</summary>
    public const double FlakBlast = 70;

    /// <summary>
    /// A grown node zeroed by an outside kill: the ore lives until the ticker can place
    /// a fresh node on the spot. Private: world internals.
    /// </summary>
    private Dictionary<uint, OreType> _dormant;

    /// <summary>
    /// Regeneration share of a damaged regenerating driver's halved speed (game
    /// inference: the shield-booster shape at half rate — a full driver needs
    /// ~60 s to come back).
    /// </summary>
    public const double VenomShieldRegen = 0.50;

    /// <summary>Venom damage resonance: armour and shield only (game inference).</summary>
    public const double CorrodedArmour = 1.10;

    /// <summary>Broods out carry only this many juveniles at a time (game inference).</summary>
    public const int MaxBroodOut = 24;

    /// <summary>Live latches per home: a foothold is one aggression, not a flood.</summary>
    public const int MaxLatches = 24;

    private const double GridCell = 256;
    private const int GridMaxCells = 64;

    private double _maxRockRadius;

    /// <summary>Quiet drone ticks since its home's mine last fired (game inference: EVE cadence in sector ticks).</summary>
    public const int MenderQuietTicks = 2_700;

    /// <summary>Second-beam damage: left to right, was the old symmetric sweep's average (game inference: 1/(turrets+1)).</summary>
    public const double SecondBeam = 0.5;

    /// <summary>
    /// Heat-sinking fills one battery one percent every 15 ticks — half a second (game
    /// inference: Rapid Heat Sink runs twice per 7.5 s; depletion carried the same tick).
    /// </summary>
    public const int PowerStepTicks = 15;

    public const double PowerStepShare = 0.02;

    /// <summary>
    /// A wreck left in a player sector drifts this long before it despawns (game
    /// inference: inside one tow interval, so a nearby base can collect it).
    /// </summary>
    public const int HulkLifeTicks = 36_000;

    /// <summary>
    /// Closest any two ships may stand (game inference): what a mooring can respect.
    /// A wreck is not of the field — a berth's distance monitor cannot measure from it —
    /// so the standoff and a tow's hook stop at gaps Gap() still accepts.
    /// </summary>
    public const double TowGap = 25;

    public const double HulkScrapShare = 0.08;

    /// <summary>
    /// Most wrecks one sector will carry. Losses past the cap drop no scrap — accretion
    /// bounds the state a battlefield (or a drifting derelict under repeated gates) can
    /// demand and keeps two builds' replays identical. (Game inference.)
    /// </summary>
    public const int MaxHulks = 24;

    public const double WreckTankLow = 0.20;

    public const double WreckTankHigh = 0.80;

    public const double WreckFuelShare = 0.5;

    /// <summary>
    /// Slots number drivers first, then decoys: with 3 drivers, slot 4 is the second decoy.
    /// </summary>
    private static ModuleDef SlotModule(Fit fit, int slot) =>
        slot < fit.Drivers.Count ? fit.Drivers[slot].Module : fit.Decoys[slot - fit.Drivers.Count].Module;

    private static int SlotCount(Fit fit) => fit.Drivers.Count + fit.Decoys.Count;

    /// <summary>A free launcher carries ammunition like any other; a doomsday replenishes alone.</summary>
    private static bool SpendsAmmo(Fit fit)
    {
        for (int s = 0; s < SlotCount(fit); s++)
        {
            if (Combat.Ammo.KindOf(SlotModule(fit, s)) != AmmoKind.None)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Seeds a ship's munitions from the first load: every chamber loaded from stock,
    /// the rest of the supply aboard. The same launcher with a longer skill rolls more in
    /// the racks — ammunition is carried, not fed per shot. A refit keeps what the cargo
    /// hold covers and spills the rest (see <see cref="AddAmmo"/> for the return ride).
    /// </summary>
    private void InitAmmo(int i, bool keep)
    {
        uint id = _ids[i];
        Fit fit = _fits[i];
        AmmoState old;
        // old stays null for a ship that had no ammunition state.
        _ammo.TryGetValue(id, out old);
        // A fit with no ammunition-using slot keeps no state at all.
        if (!SpendsAmmo(fit))
        {
            _ammo.Remove(id);
            return;
        }
        int n = SlotCount(fit);
        var st = new AmmoState
        {
            Mag = new int[n],
            Full = new int[n],
            Loaded = new int[n],
            Reload = new int[n],
            Regrow = new double[n],
            Rounds = new double[n],
        };
        var reserve = new double[Combat.Ammo.Count];
        // On a kept refit, the old reserve carries over and every round still in a magazine
        // returns to it. A magazine of 6 shots at 2 rounds per shot gives back 12.
        if (keep && old is not null)
        {
            old.Reserve.CopyTo(reserve, 0);
            old.Spent.CopyTo(st.Spent, 0);
            st.Synced = old.Synced;
            for (int c = 0; c < old.Loaded.Length; c++)
            {
                if (old.Loaded[c] >= 0 && old.Mag[c] > 0)
                {
                    reserve[old.Loaded[c]] += old.Mag[c] * old.Rounds[c];
                }
            }
        }
        for (int s = 0; s < n; s++)
        {
            ModuleDef m = SlotModule(fit, s);
            AmmoKind kind = Combat.Ammo.KindOf(m);
            st.Rounds[s] = Combat.Ammo.RoundsPerShot(m);
            st.Full[s] = kind == AmmoKind.None ? 0 : Combat.Ammo.MagazineShots(m, fit.SacSteps);
            // Grown slots start full. Slots with no ammunition read -1, which AmmoReady treats as
            // always ready. Every other slot starts empty until Load.
            st.Mag[s] = kind == AmmoKind.Grown ? st.Full[s] : kind == AmmoKind.None ? -1 : 0;
            st.Loaded[s] = -1;
            // A fresh stock is a full magazine plus the reserve shots, in rounds. Full 10, reserve
            // 30, 2 rounds per shot gives 80. A kind with no stock item gets nothing.
            if (!keep || old is null)
            {
                int stock = Combat.Ammo.StockItem(kind);
                if (stock >= 0)
                {
                    reserve[stock] += (st.Full[s] + Combat.Ammo.ReserveShots(m)) * Combat.Ammo.RoundsPerShot(m);
                }
            }
        }
        // The reserve must be in place before Load, which draws from it.
        st.Reserve = reserve;
        // Only empty magazines load; grown ones are already full and -1 slots have none.
        for (int s = 0; s < n; s++)
            if (st.Mag[s] == 0)
                Load(st, fit, s);
        _ammo[id] = st;
    }

    /// <summary>
    /// The stock a launcher loads: kind first, blast class when the hull asks for it
    /// (graveyard crates — a hissed offshoot crewed by mining hands pulls the wreck
    /// blast it bought its ore for), then caliber-fitting rounds before anti-materiel
    /// before flak, then the most rounds aboard.
    /// </summary>
    private static int PickItem(AmmoKind kind, double[] reserve, double rounds, bool blast = false)
    {
        int pick = -1;
        for (int j = 0; j < Combat.Ammo.Count; j++)
        {
            AmmoItem it = Combat.Ammo.Items[j];
            // An item must hold at least one shot's rounds; 1e-9 absorbs floating drift.
            if (it.Kind != kind || reserve[j] + 1e-9 < rounds)
            {
                continue;
            }
            // Ore-buster stock is considered only when blast is asked for.
            if (it.OreBuster && !blast)
            {
                continue;
            }
            if (pick < 0)
            {
                pick = j;
                continue;
            }
            AmmoItem cur = Combat.Ammo.Items[pick];
            // When both are allowed, an ore buster always beats a plain round.
            if (it.OreBuster != cur.OreBuster)
            {
                if (it.OreBuster)
                {
                    pick = j;
                }
                continue;
            }
            // Decoys prefer a higher grade, then more stock at equal grade. Slugs prefer non-flak,
            // then more stock. Other kinds go by stock alone. The comparisons are strict, so ties
            // keep the earlier item.
            bool better = kind switch
            {
                AmmoKind.Decoy => it.Grade <= cur.Grade
                    ? it.Grade == cur.Grade && reserve[j] > reserve[pick] + 1e-9
                    : true,
                AmmoKind.Slug => it.Flak != cur.Flak ? !it.Flak : reserve[j] > reserve[pick] + 1e-9,
                _ => reserve[j] > reserve[pick] + 1e-9,
            };
            if (better)
            {
                pick = j;
            }
        }
        return pick;
    }

    private static void Load(AmmoState st, Fit fit, int s, bool blast = false)
    {
        ModuleDef m = SlotModule(fit, s);
        AmmoKind kind = Combat.Ammo.KindOf(m);
        double rps = Combat.Ammo.RoundsPerShot(m);
        int pick = PickItem(kind, st.Reserve, rps, blast);
        // With nothing that fits, the slot stays unloaded and Mag is left unchanged.
        if (pick < 0)
        {
            st.Loaded[s] = -1;
            return;
        }
        // Shots loaded are the whole shots the reserve covers, capped at a full magazine. With
        // reserve 7, 2 rounds per shot and Full 10, it loads 3 shots and leaves 1 round.
        int n = (int)Math.Min(st.Full[s], Math.Floor((st.Reserve[pick] + 1e-9) / rps));
        st.Reserve[pick] = Math.Max(0, st.Reserve[pick] - n * rps);
        st.Mag[s] = n;
        st.Loaded[s] = pick;
    }

    /// <summary>
    /// Plinking, left to right: a wrecking slug trades for awake anti-materiel rather
    /// than braving the worked rock's stasis web with a fine rail on free fire (an
    /// engaged rock arrives blast-armed and never reaches that branch). A magazine
    /// still holding rounds swaps at once — the trailing seconds were one shot from
    /// the breech — and its reload restarts at half weight. One factory for the
    /// doctrine and the menu. Returns false when nothing changed.
    /// </summary>
    private static bool SwapRounds(AmmoState st, ModuleDef m, int s, bool blast)
    {
        // Requires a loaded slot; Loaded[s] indexes the item table directly.
        AmmoItem loaded = Combat.Ammo.Items[st.Loaded[s]];
        double rps;
        if (loaded.Kind != AmmoKind.Slug && loaded.Kind != AmmoKind.Rocket)
        {
            return false;
        }
        rps = Combat.Ammo.RoundsPerShot(m);
        if (loaded.OreBuster == blast)
        {
            return false;
        }
        // Switching to blast needs an ore buster in stock. Switching back does not check.
        if (!loaded.OreBuster)
        {
            int best = PickItem(loaded.Kind, st.Reserve, rps, blast: true);
            if (best < 0 || !Combat.Ammo.Items[best].OreBuster)
            {
                return false;
            }
        }
        // The magazine's rounds go back to the reserve before the re-pick, so the new load can
        // draw on them.
        st.Reserve[st.Loaded[s]] += Math.Max(0, st.Mag[s]) * rps;
        st.Mag[s] = 0;
        st.Loaded[s] = -1;
        // The slot is left empty: a 90-tick reload when something can fill it, otherwise none.
        st.Reload[s] = PickItem(loaded.Kind, st.Reserve, rps, blast) >= 0 ? 90 : 0;
        return true;
    }

    /// <summary>The click left to right: load and report.</summary>
    private bool AmmoReady(int i, int slot, out int item)
    {
        item = -1;
        AmmoState st;
        // Ships without a model, or slots past it, are always ready.
        if (_ammo.Count == 0 || !_ammo.TryGetValue(_ids[i], out st) || slot >= st.Mag.Length)
        {
            return true; // no ammunition model for this ship
        }
        if (st.Mag[slot] < 0)
        {
            return true; // a gun or cloak
        }
        item = st.Loaded[slot];
        // item reports the loaded stock, -1 if none. An empty magazine is not ready.
        return st.Mag[slot] > 0;
    }

    private void SpendAmmo(int i, int slot)
    {
        AmmoState st;
        // No-op on an empty magazine or on a slot with none.
        if (_ammo.Count == 0 || !_ammo.TryGetValue(_ids[i], out st) || slot >= st.Mag.Length || st.Mag[slot] <= 0)
        {
            return;
        }
        st.Mag[slot]--;
        int item = st.Loaded[slot];
        if (item >= 0)
        {
            // Spent counts rounds, not shots, and is drained by TakeAmmoSpent.
            st.Spent[item] += Combat.Ammo.RoundsPerShot(SlotModule(_fits[i], slot));
            if (st.Mag[slot] == 0)
            {
                // An emptied magazine unloads, so the next Load picks afresh.
                st.Loaded[slot] = -1;
            }
        }
    }

    /// <summary>
    /// Whether a gun that's ready to spend will also fire: a shot discovers an empty
    /// magazine, so the clock of a ship with no ammunition behind its guns holds at
    /// the threshold instead of firing on thin air each tick and flooding the log.
    /// An empty magazine whose hoppers can still pack it — a rig bay with ore to eat,
    /// ammunition hauled from the outpost — reloads; only the ending stops the cycle,
    /// and a sector without supply answers as one.
    /// </summary>
    public bool CanFireAt(int i)
    {
        Fit f = _fits[i];
        // Any laser or pulse projector makes the ship able to fire, whatever its drivers hold.
        if (f.Lasers.Count > 0 || f.EmpProjectors.Count > 0)
        {
            // Beams spend capacitor only, and a pulse's one shot is its count-down.
            return true;
        }
        if (f.Drivers.Count == 0)
        {
            return false;
        }
        AmmoState st;
        if (_ammo.Count == 0 || !_ammo.TryGetValue(_ids[i], out st))
        {
            return true;
        }
        // Only driver slots are checked; decoys never keep the clock running.
        for (int s = 0; s < f.Drivers.Count && s < st.Mag.Length; s++)
        {
            // A slot blocks firing only when it is empty, not reloading, not grown, and no stock
            // can fill it. Any other slot makes the ship able to fire.
            if (st.Mag[s] == 0 && st.Reload[s] <= 0)
            {
                AmmoKind kind = Combat.Ammo.KindOf(SlotModule(f, s));
                if (kind != AmmoKind.Grown
                    && PickItem(kind, st.Reserve, Combat.Ammo.RoundsPerShot(SlotModule(f, s))) < 0)
                {
                    continue;
                }
            }
            return true;
        }
        return false;
    }

    public bool CanFire(ShipId id) => CanFireAt(IndexOfOrThrow(id));

    /// <summary>The ship's magazines, one per launcher, in fit order.</summary>
    public IReadOnlyList<MagazineView> Magazines(ShipId id)
    {
        int i = IndexOf(id);
        if (i < 0 || !_ammo.TryGetValue(id.Value, out AmmoState st))
        {
            return Array.Empty<MagazineView>();
        }
        Fit f = _fits[i];
        var v = new MagazineView[st.Mag.Length];
        for (int s = 0; s < v.Length; s++)
        {
            ModuleDef m = SlotModule(f, s);
            AmmoKind kind = Combat.Ammo.KindOf(m);
            double rps = Combat.Ammo.RoundsPerShot(m);
            // An empty slot shows what would load next.
            int item = st.Loaded[s] >= 0 ? st.Loaded[s] : PickItem(kind, st.Reserve, rps);
            // Whole shots the reserve still holds for that item.
            int rounds = item >= 0 ? (int)Math.Floor((st.Reserve[item] + 1e-9) / rps) : 0;
            // -1 magazines show as 0.
            v[s] = new MagazineView(Math.Max(0, st.Mag[s]), st.Full[s], rounds, st.Reload[s],
                st.Loaded[s], kind == AmmoKind.Grown);
        }
        return v;
    }

    /// <summary>The pilot's munitions, wherever the rounds sit: cargo and magazines.</summary>
    public double[] AmmoAboard(ShipId id)
    {
        var aboard = new double[Combat.Ammo.Count];
        int i = IndexOf(id);
        if (i < 0 || !_ammo.TryGetValue(id.Value, out AmmoState st))
        {
            return aboard;
        }
        st.Reserve.CopyTo(aboard, 0);
        for (int s = 0; s < st.Mag.Length; s++)
        {
            if (st.Loaded[s] >= 0 && st.Mag[s] > 0)
            {
                // Magazine shots are converted back to rounds.
                aboard[st.Loaded[s]] += st.Mag[s] * Combat.Ammo.RoundsPerShot(SlotModule(_fits[i], s));
            }
        }
        return aboard;
    }

    public bool AmmoSynced(ShipId id) => _ammo.TryGetValue(id.Value, out AmmoState st) && st.Synced;

    /// <summary>
    /// What the pilot's launchers answer to: the hold (cargo plus magazine rounds) after a
    /// delivery or ride dumps ammunition aside, tip-otterish. A ship whose ammunition never
    /// reached the field synchronizes silently on its first word — its own fit stock.
    /// </summary>
    public void SetAmmo(ShipId id, ReadOnlySpan<double> aboard)
    {
        int i = IndexOf(id);
        if (i < 0 || !_ammo.TryGetValue(id.Value, out AmmoState st))
        {
            return;
        }
        Fit fit = _fits[i];
        // On the first sync, the pilot's totals replace the reserve wholesale. Magazines are then
        // emptied and reloaded from those totals, so magazine rounds are counted inside them.
        if (!st.Synced)
        {
            for (int t = 0; t < Combat.Ammo.Count; t++)
            {
                // Negative entries read 0, and items the span lacks read 0.
                st.Reserve[t] = t < aboard.Length ? Math.Max(0, aboard[t]) : 0;
            }
            for (int s = 0; s < st.Mag.Length; s++)
            {
                // Skips slots with no magazine and grown slots.
                if (st.Mag[s] >= 0 && Combat.Ammo.KindOf(SlotModule(fit, s)) != AmmoKind.Grown)
                {
                    st.Mag[s] = 0;
                    st.Loaded[s] = -1;
                    st.Reload[s] = 0;
                    Load(st, fit, s);
                }
            }
            // The same loads the fresh-spawn path draws — ledger-free. The next word from
            // the pilot is an ordinary sync.
            st.Synced = true;
            return;
        }
        // Later syncs deal each item's total to the magazines loaded with it first, in slot order,
        // and put the rest in the reserve. With 10 rounds, 2 rounds per shot and two magazines of
        // 4 shots, the first keeps 4 shots, the second keeps 1, and the reserve is 0. Magazines
        // only shrink here.
        for (int t = 0; t < Combat.Ammo.Count; t++)
        {
            double left = t < aboard.Length ? Math.Max(0, aboard[t]) : 0;
            for (int s = 0; s < st.Mag.Length; s++)
            {
                if (st.Loaded[s] != t || st.Mag[s] <= 0)
                {
                    continue;
                }
                double rps = Combat.Ammo.RoundsPerShot(SlotModule(fit, s));
                int keep = (int)Math.Min(st.Mag[s], Math.Floor((left + 1e-9) / rps));
                st.Mag[s] = keep;
                if (keep == 0)
                {
                    st.Loaded[s] = -1;
                }
                left -= keep * rps;
            }
            st.Reserve[t] = Math.Max(0, left);
        }
    }

    public double[] TakeAmmoSpent(ShipId id)
    {
        var spent = new double[Combat.Ammo.Count];
        if (!_ammo.TryGetValue(id.Value, out AmmoState st))
        {
            return spent;
        }
        st.Spent.CopyTo(spent, 0);
        // Cleared so each round is reported once.
        Array.Clear(st.Spent);
        return spent;
    }

    /// <summary>Rounds dumped in the sector for the pilot to claim (the wreck / rescue rule).</summary>
    public double AddAmmo(ShipId id, int item, double rounds)
    {
        // Returns 0 when nothing is added. Rounds land in the reserve only; no magazine is
        // reloaded here.
        if (rounds <= 0 || item < 0 || item >= Combat.Ammo.Count
            || !_ammo.TryGetValue(id.Value, out AmmoState st))
        {
            return 0;
        }
        st.Reserve[item] += rounds;
        return rounds;
    }

    /// <summary>
    /// What the ship's fitting still lacks, and returns as rounds beyond the load left aboard: the depot delivers what
    /// a fit needs, not what it carries (Threnody's first run crossed the ocean carrying 19 inapplicable rounds; game
    /// inference).
    /// </summary>
    public double[] AmmoShortfall(ShipId id)
    {
        var need = new double[Combat.Ammo.Count];
        int i = IndexOf(id);
        if (i < 0 || !_ammo.TryGetValue(id.Value, out AmmoState st))
        {
            return need;
        }
        Fit fit = _fits[i];
        for (int s = 0; s < st.Mag.Length; s++)
        {
            ModuleDef m = SlotModule(fit, s);
            AmmoKind kind = Combat.Ammo.KindOf(m);
            // An empty slot counts against its kind's stock item.
            int item = st.Loaded[s] >= 0 ? st.Loaded[s] : Combat.Ammo.StockItem(kind);
            if (item >= 0)
            {
                // Need per item is a full magazine plus reserve shots in rounds, summed over the
                // slots sharing that item.
                need[item] += (st.Full[s] + Combat.Ammo.ReserveShots(m)) * Combat.Ammo.RoundsPerShot(m);
            }
        }
        double[] aboard = AmmoAboard(id);
        for (int t = 0; t < need.Length; t++)
        {
            // Everything aboard, reserve and magazines alike, counts against the need, and the
            // result is never negative.
            need[t] = Math.Max(0, need[t] - aboard[t]);
        }
        return need;
    }

    /// <summary>
    /// Scales the spread of this ship's shots. A live ship fits while it flies; this names a list entry that flies a
    /// pilot-less build by the build's name. Nobody else calls it
    /// (ghost-capability). A fit that loses its gunnery withdraws back to five level.
    /// </summary>
    public void SetNpcGunnery(ShipId id, double scale)
    {
        // A scale of zero or less drops the override, and the spread falls back to 1.
        if (scale <= 0)
        {
            _npcGunnery.Remove(id.Value);
            return;
        }
        // Ignored for a ship not in this sector.
        if (IndexOf(id) >= 0)
        {
            _npcGunnery[id.Value] = scale;
        }
    }

    private double SpreadScale(uint id) =>
        _npcGunnery.Count > 0 && _npcGunnery.TryGetValue(id, out double s) ? s : 1;

    /// <summary>
    /// A guided shot goes where it is sent, unlike a kinetic one with aim authority and lead. Gunnery
    /// slowly flies a guided ship: the enemy were always the ones paying for that window — the witch could close
    /// what she fired at, turret depth keeps firing past the target's supply, and missiles never spent turret rate.
    /// </summary>
    private bool HoldsGuided(int i, int t, DriverStats d)
    {
        if (_npcGunnery.Count == 0 || !_npcGunnery.ContainsKey(_ids[i]))
        {
            return false;
        }
        // Budget is the guided turn in degrees per second. At 20°/s, a target turning faster than
        // 30°/s is held.
        double budget = FixedAngle.ToDegrees(d.TurnPerTick) * SimConstants.SimulationTickHz;
        return _fits[t].Stats.TurnRateDegrees(_states[t].CargoMass) > GuidedTurnHold * budget;
    }

    private void ForgetAmmo(uint id, bool refit)
    {
        // A refit keeps all three tables for InitAmmo to rebuild with.
        if (refit)
        {
            return;
        }
        _ammo.Remove(id);
        _npcGunnery.Remove(id);
        _ammoMass.Remove(id);
    }

    private void HashAmmo(uint id, Action<ulong> mix)
    {
        if (_npcGunnery.Count > 0 && _npcGunnery.TryGetValue(id, out double scale))
        {
            mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(scale)));
        }
        if (_ammoMass.Count > 0 && _ammoMass.TryGetValue(id, out double mass))
        {
            mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(mass)));
        }
        if (_ammo.Count == 0 || !_ammo.TryGetValue(id, out AmmoState st))
        {
            return;
        }
        for (int s = 0; s < st.Mag.Length; s++)
        {
            mix(unchecked((ulong)st.Mag[s]));
            mix(unchecked((ulong)st.Loaded[s]));
            mix(unchecked((ulong)st.Reload[s]));
            mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(st.Regrow[s])));
        }
        for (int t = 0; t < st.Reserve.Length; t++)
        {
            // The first 18 reserve entries are always hashed; later ones only when non-zero. Full
            // and Spent never enter the hash.
            if (t < 18 || st.Reserve[t] != 0)
            {
                mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(st.Reserve[t])));
            }
        }
    }

    /// <summary>Rock strikes during the last step, in resolution order.</summary>
    public IReadOnlyList<RockBreak> RockBreaks => _rockBreaks;

    /// <summary>
    /// Every projectile that reached each target or rock, in resolution order: the last
    /// step's (<see cref="ClearShotHits"/>). Misses are not here — seeing one is the
    /// observer's business, from the shot bounds against the target.
    /// </summary>
    public IReadOnlyList<ShotHit> ShotHits => _shotHits;

    /// <summary>
    /// The skirmish's judgment: may this taker work the cut another holds? (Station
    /// rule 20, canon — the Concord claim of a rock, generalized to its field.) Null
    /// (the default) holds every claim off: the admiral settles them, takers win by
    /// comparing standings. Takes the two ids and returns whether the taker may proceed;
    /// fed by the game's consequence seam. The callback short-circuits with independent
    /// columns of the pilot's current allegiance state — the sector's world standing
    /// table stays a churn-free tick input.
    /// </summary>
    public Func<uint, uint, bool> ClaimKin { get; set; }

    /// <summary>
    /// Whether a shot names the rock it last found: a ping keeps leading a stranger
    /// that — after holding still between the surveyor's first and second breath
    /// — has quit the rock and reached warp, so a projectile already in flight no
    /// longer steers at it (Intelligence/orientation-ping.md, pin
    /// 9). Null (the default) knows every rock: the offline fit and the mass view
    /// shoot true.
    /// </summary>
    public Func<uint, uint, bool> OreKnownTo { get; set; }

    // The thunk is the client's: one capture reused per shot and per tick. It
    // short-circuits when there is no belief to read, and when the bearer holds its own
    // reading.
    private bool Blind(uint shooter, uint rock)
    {
        var known = OreKnownTo;
        // With no callback set, nobody is blind.
        return known is not null && !known(shooter, rock);
    }

    /// <summary>Whether id's last AI tick blasted (the one the speedup saw): the precision miss's blast band follows it.</summary>
    public bool InBlastMode(ShipId id) => BlastMode(IndexOfOrThrow(id));

    /// <summary>
    /// The tick at which the brittle-gas shock breaks down, or 0 for a rock indifferent to it.
    /// </summary>
    public long FracturedUntil(uint rock)
    {
        // Expired entries read 0 even before BeginBlasting sweeps them.
        return _fractured.Count > 0 && _fractured.TryGetValue(rock, out long until) && until > Tick ? until : 0;
    }

    public bool IsFractured(uint rock) => FracturedUntil(rock) != 0;

    /// <summary>For admiral scripted scenes only; ordinary Rorqual cycles are detected in ResolveRockHits.</summary>
    public void Fracture(uint rock, int seconds)
    {
        if (AsteroidIndex(rock) < 0)
        {
            throw new KeyNotFoundException($"Asteroid {rock} is not in this sector.");
        }
        if (seconds <= 0)
        {
            _fractured.Remove(rock);
            return;
        }
        // Converts at 30 ticks per second: 10 s becomes 300 ticks. Zero or fewer seconds clears
        // the fracture.
        _fractured[rock] = Tick + seconds * 30L;
    }

    /// <summary>
    /// Whether a taker may work what an owner holds: no owner, the owner itself, the
    /// owner's party, or else whatever <see cref="ClaimKin"/> says (nothing when unset).
    /// </summary>
    public bool ClaimedBy(uint owner, uint taker)
    {
        // Owner 0 means unclaimed.
        if (owner == 0 || owner == taker || SameParty(owner, taker))
        {
            return true;
        }
        // With no callback set, every claim by another party holds.
        return ClaimKin?.Invoke(owner, taker) ?? false;
    }

    /// <summary>
    /// Side 0 is no party, so two side-0 ships are never kin.
    /// </summary>
    private bool SameParty(uint first, uint second) =>
        _sides.Count > 0
        && _sides.TryGetValue(first, out var firstSide)
        && _sides.TryGetValue(second, out var secondSide)
        && firstSide.Item1 != 0
        && firstSide.Item1 == secondSide.Item1;

    /// <summary>Loose scrap is free to all; a claimed fragment waits out its claim or its owner's leave.</summary>
    private bool MayTake(int i, in ScrapPiece p) =>
        !p.Fragment || Tick >= p.ClaimUntil || ClaimedBy(p.ClaimOwner, _ids[i]);

    public bool MayTake(ShipId id, in ScrapPiece piece) =>
        !piece.Fragment || Tick >= piece.ClaimUntil || ClaimedBy(piece.ClaimOwner, id.Value);

    private void BeginBlasting()
    {
        _rockHits.Clear();
        _rockBreaks.Clear();
        _shotHits.Clear();
        _cutting.Clear();
        // Expired fractures are swept only every 30 ticks. Lookups ignore them in between. Pending
        // beam hits are not cleared here: they batch across ticks.
        if (_fractured.Count > 0 && Tick % 30 == 0)
        {
            foreach (uint id in _fractured.Where(kv => kv.Value <= Tick).Select(kv => kv.Key).ToArray())
            {
                _fractured.Remove(id);
            }
        }
    }

    /// <summary>The nearest rock to the mining AI's own escalation rule, or -1 outside blast mode.</summary>
    private int BlastTarget(int i) =>
        !BlastMode(i) ? -1 : AsteroidIndex(_targets[i]);

    /// <summary>Stasis-marked aim, no new module.</summary>
    private static double HitPrecision(double skill, Vec2 start, Vec2 travel, Asteroid rock)
    {
        double len2 = travel.LengthSquared;
        // u places the rock's centre along the travel line, clamped to no earlier than the start.
        // The bonus applies when the nearest point on that line is within half the radius. The
        // result never exceeds 1: skill 0.95 gives 1.
        double u = len2 > 0 ? Math.Clamp(((rock.Position - start).X * travel.X + (rock.Position - start).Y * travel.Y) / len2, 0, 1e9) : 0;
        return Math.Min(1, skill + ((start + travel * u - rock.Position).Length <= rock.Radius * 0.5 ? MarkTracking : 0));
    }

    private void QueueShotOnRock(Projectile shot, int a, Vec2 travel)
    {
        int assailant = IndexOf(new ShipId(shot.Owner));
        if (assailant >= 0)
        {
            ShipState shooterState = _states[assailant];
            // A shooter inside a protected zone does nothing to rocks. Shots whose owner has left
            // still land.
            if (InProtectedZone(shooterState.Position))
            {
                return;
            }
        }
        Asteroid rock = CutAs(shot.Owner, _asteroids[a]);
        // A blast needs a present owner and a shot aimed at this very rock.
        bool blast = assailant >= 0 && shot.BlastRock == rock.Id;
        bool beam = shot.Kind is ShotKind.Laser or ShotKind.Quantum;
        (double loss, double rate) = shot.OreBuster
            ? beam ? (3.0, 0.8) : (1.5, 0.7)
            : beam ? (2.5, 1.2) : (1.0, 1.0);
        int gap = Mining.Blasting.ClassGap((ModuleSize)shot.SizeClass, rock.Ore);
        double broken = Mining.Blasting.Broken(shot.Driver.Damage, rock.Ore, rock.Grade, gap, loss);
        if (broken <= 0)
        {
            return;
        }
        SkillEffects assailantSkills = assailant >= 0 ? _fits[assailant].Skills : SkillEffectsNone;
        // The precision miss is the assailant's own doing: the eye its scan left, else
        // the mass view's truth. Blindness on any shot blinds the tick (station rule 18).
        bool blind = blast && Blind(shot.Owner, rock.Id);
        // A blind blast is scored as iron, for both loss and class gap.
        OreType lastOre = blind ? OreType.Iron : rock.Ore;
        // Stray hits get precision 1, so all they break is lost.
        double precision = blast
            ? Mining.Blasting.Loss(lastOre, HitPrecision(assailantSkills.BlastPrecision, shot.Position, travel, rock),
                blind ? Mining.Blasting.ClassGap((ModuleSize)shot.SizeClass, lastOre) : gap, rate)
            : 1;
        // The hit names the rock it found, not the node it shot (Mining §1): stasis and
        // scan below compare against what the pilot last believed (ShotHit.Rock, the
        // other half of rule 18 — game inference), and a node held across a jump is
        // nowhere the shooter's eye is.
        _rockHits.Add(new RockHitEntry(rock.Id, shot.Owner, blast ? RockHitKind.Blast : RockHitKind.Stray,
            broken, broken * precision, assailantSkills.PrecisionBlasting, assailantSkills.BlastAndGrab, blind));
    }

    private void QueueBeamOnRock(int i, int a, Mounted laser, double damage)
    {
        Vec2 start = laser.Mount.At(_states[i]);
        // The rock actually struck can differ from the one aimed at; only a strike on the aimed
        // rock is a blast.
        int struck = StruckRock(start, a);
        if (struck < 0)
        {
            // Dead ahead of a shared mount, off the end of the ray: nothing (station
            // rule 18 — the shot point must sit against the rock).
            return;
        }
        Asteroid rock = CutAs(_ids[i], _asteroids[struck]);
        bool blast = struck == a;
        int gap = Mining.Blasting.ClassGap(laser.Module.Type.Size, rock.Ore);
        double broken = Mining.Blasting.Broken(damage, rock.Ore, rock.Grade, gap, 1.5);
        if (broken <= 0)
        {
            return;
        }
        SkillEffects skills = _fits[i].Skills;
        bool blind = blast && Blind(_ids[i], rock.Id);
        OreType lastOre = blind ? OreType.Iron : rock.Ore;
        double precision = blast
            ? Mining.Blasting.Loss(lastOre, Math.Min(1, skills.BlastPrecision + MarkTracking),
                blind ? Mining.Blasting.ClassGap(laser.Module.Type.Size, lastOre) : gap)
            : 1;
        var hit = new RockHitEntry(rock.Id, _ids[i], blast ? RockHitKind.Blast : RockHitKind.Stray,
            broken, broken * precision, skills.PrecisionBlasting, skills.BlastAndGrab, blind);
        var key = (_ids[i], rock.Id);
        // Beam hits on one ship and rock pair accumulate while kind and blindness match. A change
        // flushes the pending entry and starts a new one.
        if (_beamPending.TryGetValue(key, out RockHitEntry pending) && pending.Kind == hit.Kind && pending.Blind == hit.Blind)
        {
            RockHitEntry merged = pending;
            merged = merged with { Broken = pending.Broken + hit.Broken };
            merged = merged with { Lost = pending.Lost + hit.Lost };
            hit = merged;
        }
        else if (_beamPending.ContainsKey(key))
        {
            _rockHits.Add(pending);
        }
        _beamPending[key] = hit;
    }

    private bool FireBeamAtRock(int i, int k, int a)
    {
        Fit fit = _fits[i];
        ShipState state = _states[i];
        Asteroid rock = _asteroids[a];
        BeamStats b = fit.Lasers[k].Module.Beam;
        Vec2 toRock = rock.Position - fit.Lasers[k].Mount.At(state);
        int bearing = FixedAngle.HeadingOf(toRock.X, toRock.Y);
        // Range is measured to the rock's surface. The hull must face within the half arc, and the
        // turret must be on target.
        if (toRock.Length - rock.Radius > b.Range
            || Math.Abs(FixedAngle.Delta(state.Heading, bearing)) > b.HalfArc
            || Math.Abs(FixedAngle.Delta(_turrets[i][k], bearing)) > b.OnTarget)
        {
            return false;
        }
        // The environment multiplier applies only where _env covers this ship.
        double laserMult = _env.Length > i && _env[i].Lasers != 1.0 ? _env[i].Lasers : 1;
        QueueBeamOnRock(i, a, fit.Lasers[k], fit.WeaponScaled(b.Dps * (1.0 / SimConstants.SimulationTickHz)) * laserMult);
        _beaming[i] = true;
        _quiet[i] = 0; // a mining beam resets the re-run cadence
        return true;
    }

    /// <summary>
    /// The aim a ship has on a rock: the salvo leads it with the rock's own velocity, so
    /// dead on rock is dead on shot; outside arc and range the given velocity falls
    /// through to the caller.
    /// </summary>
    private Vec2 AimAtRock(ShipState shooter, Vec2 mount, DriverStats d, int a, Vec2 velocity)
    {
        Vec2 to = _asteroids[a].Position - mount;
        double range = to.Length;
        if (range <= 0 || range - _asteroids[a].Radius > d.Range
            || Math.Abs(FixedAngle.Delta(shooter.Heading, FixedAngle.HeadingOf(to.X, to.Y))) > d.AimHalfArc)
        {
            return velocity;
        }
        // Rock leading by the shooter's own velocity plus the shot's speed along the line to the
        // rock; range > 0 guards the division.
        return shooter.Velocity + to * (d.Speed / range);
    }

    /// <summary>
    /// Resolves the queued rock strikes (in fire order): pools every same-tick stream into one hit per (rock,
    /// shooter, kind, blindness), takes the broken tonnes off the rock, and spills what a blast did not lose as
    /// ore fragments at the cut.
    /// </summary>
    private void ResolveRockHits()
    {
        // Pending beam batches are released only every PowerStepTicks, so beam damage lands in
        // 15-tick lumps.
        if (_beamPending.Count > 0 && Tick % PowerStepTicks == 0)
        {
            foreach (RockHitEntry pending in _beamPending.Values)
            {
                _rockHits.Add(pending);
            }
            _beamPending.Clear();
        }
        if (_rockHits.Count == 0)
        {
            return;
        }
        bool[] done = new bool[_rockHits.Count];
        for (int h = 0; h < _rockHits.Count; h++)
        {
            if (done[h])
            {
                continue;
            }
            // Every hit on this pair this tick first, whatever order the systems appended
            // in.
            RockHitEntry first = _rockHits[h];
            double whole = 0;
            double lostMass = 0;
            // Groups form by rock, shooter, kind and blindness, whatever the append order. The
            // group's first hit fixes its place in the output.
            for (int j = h; j < _rockHits.Count; j++)
            {
                RockHitEntry e = _rockHits[j];
                if (done[j] || e.Rock != first.Rock || e.Shooter != first.Shooter
                    || e.Kind != first.Kind || e.Blind != first.Blind)
                {
                    continue;
                }
                done[j] = true;
                whole += e.Broken;
                lostMass += e.Lost;
            }
            // Vacated meanwhile: the hit is dropped.
            int a = AsteroidIndex(first.Rock);
            if (a < 0 || whole <= 0)
            {
                continue;
            }
            Asteroid rock = _asteroids[a];
            Asteroid seen = CutAs(first.Shooter, rock);
            // The loss share is taken before whole is capped, so the cap keeps the ratio.
            double lossShare = lostMass / whole;
            whole = Math.Min(whole, seen.Tonnes);
            double tonnes = seen.Tonnes - whole;
            bool blast = first.Kind == RockHitKind.Blast;
            // A blast that leaves under 2 t takes the node. A 10 t rock broken by 9 t gives whole
            // 10 and removes the rock.
            if (blast && tonnes < 2)
            {
                // Less than one unit is waste mass, not fragments: the ore is already
                // broken out, so the remainder counts as whole and the node ends.
                whole += tonnes;
                tonnes = 0;
            }
            double remainder = whole * lossShare;
            // Seeded from rock, tick and shooter, so a replay rolls the same.
            var rng = new SplitMix(SplitMix.Mix(first.Rock, (ulong)Tick, first.Shooter));
            // Crystal ores shatter on 4% of sighted blasts, or 2% at precision rank 5 and up, and
            // then everything broken is lost.
            if (blast && !first.Blind && Ores.IsCrystal(seen.Ore)
                && rng.NextDouble() < 0.04 * (first.PrecisionRank >= 5 ? 0.5 : 1))
            {
                remainder = whole;
            }
            if (tonnes <= 1e-6)
            {
                RemoveRockAt(a);
                _fractured.Remove(first.Rock);
            }
            else
            {
                _asteroids[a] = rock.WithTonnes(Math.Round(tonnes, 6));
                if (blast)
                {
                    // Every blast that leaves the node standing resets its fracture to 18000 ticks
                    // ahead.
                    _fractured[first.Rock] = Tick + 18_000;
                }
            }
            // Only blasts make fragments: what was broken minus what was lost.
            double fragments = blast ? whole - remainder : 0;
            int items = 0;
            if (fragments > 1e-6)
            {
                (int count, double placed) = DropFragments(seen, first, fragments, ref rng);
                items = count;
                // Whatever DropFragments could not place counts as lost.
                remainder += fragments - placed;
                fragments = placed;
            }
            // For non-blast hits, everything broken is reported lost.
            _rockBreaks.Add(new RockBreak(first.Rock, first.Shooter, first.Kind, whole, blast ? remainder : whole,
                fragments, items));
        }
        // Runs once, after every drop of the step.
        TrimScrap();
    }
}
