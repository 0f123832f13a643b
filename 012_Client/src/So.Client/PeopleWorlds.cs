using So.Sim;
using So.Sim.World;

namespace So.Client;

/// <summary>
/// How a people has shaped a world it lives on: which people, how far along (stage 1 is a
/// first foothold, 4 the Calcine's finished archive), how much of the surface it covers, whether
/// it has fallen, two shape salts and, for the Elders, which of their forms. The planet shader
/// draws the surface from a pick; <see cref="PeopleOrbit"/> places what it keeps in orbit.
/// </summary>
internal static class PeopleWorlds
{
    public enum WorldPeople : byte { None, Calcine, Ossari, Sol, Minor, Elder }

    public enum ElderForm : byte { Plain, Setters, Shellwrights, Breakers, Sowers, Latchmakers }

    public readonly record struct Pick(WorldPeople People, int Stage, float Coverage, bool Fallen,
        float A1, float A2, ElderForm Form)
    {
        /// <summary>An unshaped world.</summary>
        public static readonly Pick None = new(WorldPeople.None, 0, 0f, false, 0f, 0f, ElderForm.Plain);

        public bool Any => People != WorldPeople.None && Stage > 0;
    }

    /// <summary>Classes drawn as giants (banded, no solid surface to shape).</summary>
    public static bool Giant(PlanetClass c) => c is PlanetClass.Giant or PlanetClass.IceGiant
        or PlanetClass.ColdGiant or PlanetClass.MiniNeptune or PlanetClass.HotGiant or PlanetClass.PuffyGiant or PlanetClass.WarmGiant;
}

/// <summary>
/// What a shaped world keeps in orbit: the Calcine hold relays and, from stage 3, a ring of
/// evenly spaced stations on one exact orbit; the Ossari tether seed bladders; Sol builds
/// orbital yards and bays. A fallen people keeps nothing up. Slot angles are a pure function
/// of the system and body ids, so every client sees the same sky.
/// </summary>
internal static class PeopleOrbit
{
    public enum Kind : byte { CalcineRelay, CalcineRing, OssariBladder, SolYard, SolBay }

    /// <summary>One orbital structure: what it is, where on its orbit (radians), the orbit's
    /// radius, the art to draw (first found wins) and whether a tether ties it down.</summary>
    public readonly record struct Slot(Kind Kind, double Angle, double Radius, string[] Models, bool Tether);

    public static List<Slot> For(PeopleWorlds.Pick pick, double bodyRadius, uint systemId, uint bodyId)
    {
        var slots = new List<Slot>();
        if (!pick.Any || pick.Fallen) return slots;
        double phase = Hash(systemId * 73856093u ^ bodyId * 19349663u) * Math.Tau;
        switch (pick.People)
        {
            case PeopleWorlds.WorldPeople.Calcine when pick.Stage >= 3:
                int ring = 2 * pick.Stage;
                for (int i = 0; i < ring; i++)
                    slots.Add(new(Kind.CalcineRing, phase + Math.Tau * i / ring, bodyRadius * 1.8,
                        [StationVisuals.CalcineHabitat, StationVisuals.CalcineClaim], false));
                break;
            case PeopleWorlds.WorldPeople.Calcine:
                for (int i = 0; i < pick.Stage; i++)
                    slots.Add(new(Kind.CalcineRelay, phase + Math.PI * i, bodyRadius * 1.6,
                        [StationVisuals.CalcineClaim], false));
                break;
            case PeopleWorlds.WorldPeople.Ossari when pick.Stage >= 2:
                for (int i = 0; i < pick.Stage; i++)
                    slots.Add(new(Kind.OssariBladder, phase + Math.Tau * Hash(bodyId * 31u + (uint)i), bodyRadius * 1.35,
                        [StationVisuals.OrganicHabitat], true));
                break;
            case PeopleWorlds.WorldPeople.Sol when pick.Stage >= 2:
                slots.Add(new(Kind.SolYard, phase, bodyRadius * 1.5, [StationVisuals.ColonyDrydock, StationVisuals.PlanetBay], false));
                for (int i = 2; i < pick.Stage + 1; i++)
                    slots.Add(new(Kind.SolBay, phase + 0.6 * (i - 1), bodyRadius * 1.5, [StationVisuals.PlanetBay2, StationVisuals.PlanetBay], false));
                break;
        }
        return slots;
    }

    /// <summary>A tether from the surface below <paramref name="at"/> up to it, in
    /// <paramref name="points"/> points, sagging to one side by a salted amount.</summary>
    public static Vec2[] TetherPoints(Vec2 centre, double bodyRadius, Vec2 at, uint salt, int points)
    {
        var d = at - centre;
        var dir = d * (1.0 / d.Length);
        var from = centre + dir * bodyRadius;
        var side = new Vec2(-dir.Y, dir.X);
        double sag = (Hash(salt) - 0.5) * 0.3 * (at - from).Length;
        var line = new Vec2[points];
        for (int i = 0; i < points; i++)
        {
            double t = points == 1 ? 1 : (double)i / (points - 1);
            line[i] = from + (at - from) * t + side * (sag * 4 * t * (1 - t));
        }
        return line;
    }

    // 0..1 from a 32-bit mix.
    private static double Hash(uint v)
    {
        v ^= v >> 16; v *= 0x7FEB352Du; v ^= v >> 15; v *= 0x846CA68Bu; v ^= v >> 16;
        return v / 4294967296.0;
    }
}
