using System;
using System.Collections.Generic;
using System.Linq;
using So.Sim.Combat;
using So.Sim.Traffic;
using So.Sim.World;

namespace So.Sim.Territory
{
    /// <summary>One second of siege at a world: the damage the attackers dealt and what the defence fired back.</summary>
    public readonly record struct SiegeFire(double Damage, double Back);

    /// <summary>A defence unit drawn into a pilot's fight: unit index and flyer ship.</summary>
    public readonly record struct SiegeFlyer(int Unit, uint Ship);

    public static class SiegeStep
    {
        /// <summary>Fires? Not while contested or with its defences down, nor without attackers.</summary>
        public static bool Fires(Holding h, int attackers)
            => attackers > 0 && h.Phase != HoldingPhase.Contested && !h.DefencesDown;

        /// <summary>The summed fire of the living platforms.</summary>
        public static double PlatformDps(Holding h) => h.Defences.Where(d => d.Alive && d.Kind == DefenceKind.Platform).Sum(d => d.Dps);

        /// <summary>One second. <paramref name="attackers"/> not targeting a flyer add their fire to the damage; the
        /// fire of units flown off into a fight is taken from the defence's, and what remains, with the guard's and
        /// the tracking platforms', hits the first attacker.</summary>
        public static SiegeFire Step(SectorWorld world, Holding h, IReadOnlyList<ShipId> attackers,
                                     IReadOnlyList<SiegeFlyer> flying, double guardDps, double platformTracking,
                                     bool holdFire = false)
        {
            var engaged = flying.Select(n => n.Ship).ToHashSet();
            // Attackers aiming at a ship flown off into a fight do not count; the rest add to the
            // siege damage, which is returned as Damage.
            double back = attackers.Where(p => !engaged.Contains(world.GetTarget(p))).Sum(p => TerritoryRules.Dps(world.GetFit(p)));
            double pierced = flying.Where(n => n.Unit < h.Defences.Length && h.Defences[n.Unit].Alive).Sum(n => h.Defences[n.Unit].Dps);

            if (back > 0)
            {
                int front = TerritoryRules.Front(h.Defences);
                if (front >= 0 && Flyer(flying, front) is { } bringer)
                {
                    // Scale by the front unit's hit points against the flyer's whole pool.
                    var s = world.GetDefenseStats(new ShipId(bringer.Ship));
                    double pool = s.ShieldMax + s.ArmourMax + s.HullMax;
                    // Only when the front unit has a flyer out. Example: MaxHp 500 against a pool
                    // of 2000 leaves a quarter of the damage. A zero pool skips the scaling rather
                    // than dividing by zero.
                    if (pool > 0) back *= h.Defences[front].MaxHp / pool;
                }
            }

            // The clamp keeps flown-off fire from cancelling the guard's and platforms' fire.
            // Platform fire is scaled by tracking.
            double hit = Math.Max(0, h.DefenceDps - pierced) + guardDps + PlatformDps(h) * platformTracking;
            // Only the return fire is silenced; the siege damage is still reported.
            if (holdFire) hit = 0;

            // All return fire lands on the first attacker, so the list needs at least one ship
            // whenever hit is positive.
            if (hit > 0) world.ApplyDamage(attackers[0], hit);
            return new SiegeFire(back, hit);
        }

        static SiegeFlyer? Flyer(IReadOnlyList<SiegeFlyer> flying, int unit)
        {
            foreach (var f in flying)
                if (f.Unit == unit) return f;
            return null;
        }

        /// <summary>The ship the platforms track this second: the lowest-numbered hostile in reach and outside a
        /// protected zone, among undocked pirates, outlaws and the given pilots.</summary>
        public static uint PlatformTarget(SectorWorld world, IEnumerable<Npc> npcs, Func<uint, bool> outlaw, Vec2 body,
                                          IEnumerable<(ShipId Pilot, Vec2 At)> pilots)
        {
            bool InReach(Vec2 at) => (at - body).Length <= 6000 && !world.InProtectedZone(at);

            uint target = 0;
            foreach (var npc in npcs)
            {
                var id = new ShipId(npc.ShipId);
                // Undocked only.
                if (npc.ShipId == 0 || npc.Owned || npc.Activity == NpcActivity.Dead || !world.Contains(id)
                    || world.GetDefenses(id).IsDestroyed || world.GetPilot(id).Docked
                    || npc.Role != NpcRole.Pirate && !outlaw(npc.ShipId) || !InReach(world.Get(id).Position))
                    continue;
                // Lowest id wins, so the choice does not depend on enumeration order; 0 means no
                // target.
                if (target == 0 || npc.ShipId < target) target = npc.ShipId;
            }
            foreach (var (pilot, at) in pilots)
                if (InReach(at) && (target == 0 || pilot.Value < target)) target = pilot.Value;
            return target;
        }
    }
}
