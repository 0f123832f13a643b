/*
 * Captures ship and shot state for snapshot records in three shapes. OwnFields keeps the local
 * ship at full double precision and narrows only afterburn, surge and spin to shorts. RemoteFields
 * and ShotFields quantize through SimPackets into integers and bytes, and RemoteFields.ToRemote
 * scales them back into a RemoteShip. Each type's static Of builds it from the live simulation
 * view.
 */
using System;
using So.Sim.Combat;
using So.Sim.Flight;
using So.Sim.Mining;

namespace So.Sim.Net;

// The own ship's full state as retained in a snapshot record.
public struct OwnFields
{
    public double Px;
    public double Py;
    public double Vx;
    public double Vy;
    public int Heading;
    public double Cargo;
    public double Level;
    public short Spin;
    public short Afterburn;
    public double Shield;
    public double Armour;
    public double Hull;
    public uint Flags;
    public uint Target;
    public uint Docked;
    public OreHold Ore;
    public short Surge;

    public OwnFields(double px, double py, double vx, double vy, int heading, double cargo, double level,
        short spin, short afterburn, double shield, double armour, double hull, uint flags, uint target,
        uint docked, OreHold ore)
    {
        Surge = 0;
        Px = px;
        Py = py;
        Vx = vx;
        Vy = vy;
        Heading = heading;
        Cargo = cargo;
        Level = level;
        Spin = spin;
        Afterburn = afterburn;
        Shield = shield;
        Armour = armour;
        Hull = hull;
        Flags = flags;
        Target = target;
        Docked = docked;
        Ore = ore;
    }

    /// <summary>
    /// Afterburn and Surge are clamped to the short range before the cast, so 40000 stores as 32767
    /// instead of wrapping; Spin is cast without a clamp. Surge is set in the initializer because
    /// the constructor leaves it zero.
    /// </summary>
    public static OwnFields Of(in ShipState own, in Defenses d, ShipFlags flags, uint target, uint docked,
        in OreHold ore)
    {
        return new OwnFields(own.Position.X, own.Position.Y, own.Velocity.X, own.Velocity.Y, own.Heading,
            own.CargoMass, own.ThrustLevel, (short)own.Spin, (short)Math.Clamp(own.Afterburn, -32768, 32767),
            d.Shield, d.Armour, d.Hull, (uint)flags, target, docked, AsDecoded(in ore))
        {
            Surge = (short)Math.Clamp(own.Surge, -32768, 32767),
        };
    }

    // A negative-zero entry in the hold is folded to positive zero so equal holds stay bit-equal.
    private static OreHold AsDecoded(in OreHold ore)
    {
        // Negative zero has only the sign bit set, so its bits equal long.MinValue; the bit
        // comparison is needed because -0.0 == 0.0 is true for doubles.
        bool hasNegativeZero = false;
        for (int i = 0; i < 22; i++)
        {
            hasNegativeZero |= BitConverter.DoubleToInt64Bits(ore[(OreType)i]) == long.MinValue;
        }
        // The usual case returns the hold as given without building a new one.
        if (!hasNegativeZero)
        {
            return ore;
        }

        var values = new double[22];
        for (int i = 0; i < 22; i++)
        {
            // Since -0.0 != 0d is false, a negative zero takes the 0d branch and becomes positive
            // zero; every other value passes through unchanged.
            values[i] = ore[(OreType)i] != 0d ? ore[(OreType)i] : 0d;
        }
        return OreHold.FromArray(values);
    }
}

// A remote ship quantized the way the wire carries it: position at 1/16, velocity at 1/8, level and defenses as bytes.
public struct RemoteFields
{
    public int Px;
    public int Py;
    public short Vx;
    public short Vy;
    public ushort Heading;
    public short Spin;
    public byte Level;
    public byte Input;
    public byte Shield;
    public byte Armour;
    public byte Hull;
    public uint Flags;
    public uint Target;

    public RemoteFields(int px, int py, short vx, short vy, ushort heading, short spin, byte level, byte input,
        byte shield, byte armour, byte hull, uint flags, uint target)
    {
        Px = px;
        Py = py;
        Vx = vx;
        Vy = vy;
        Heading = heading;
        Spin = spin;
        Level = level;
        Input = input;
        Shield = shield;
        Armour = armour;
        Hull = hull;
        Flags = flags;
        Target = target;
    }

    /// <summary>
    /// Heading is normalized before the ushort cast, and the last input is packed into a single
    /// byte.
    /// </summary>
    public static RemoteFields Of(in RemoteShip o)
    {
        return new RemoteFields(
            SimPackets.QuantizePosition(o.State.Position.X), SimPackets.QuantizePosition(o.State.Position.Y),
            SimPackets.QuantizeVelocity(o.State.Velocity.X), SimPackets.QuantizeVelocity(o.State.Velocity.Y),
            (ushort)FixedAngle.Normalize(o.State.Heading), (short)o.State.Spin,
            SimPackets.QuantizeLevel(o.State.ThrustLevel), SimPackets.PackInput(o.LastInput),
            o.Combat.Shield, o.Combat.Armour, o.Combat.Hull, (uint)o.Combat.Flags, o.Combat.Target);
    }

    public readonly RemoteShip ToRemote(uint id)
    {
        // Decoding multiplies back by the wire steps: Px 160 gives 10.0, Vx 12 gives 1.5, and
        // Level 255 gives thrust 1.0. Detail finer than those steps is not recovered.
        var state = new ShipState(new Vec2(Px * 0.0625, Py * 0.0625), new Vec2(Vx * 0.125, Vy * 0.125), Heading, 0d)
        {
            Spin = Spin,
            ThrustLevel = Level / 255d,
        };
        return new RemoteShip(id, state, SimPackets.UnpackInput(Input),
            new CombatView(Shield, Armour, Hull, (ShipFlags)Flags, Target));
    }
}

// A shot quantized for the snapshot: kind in the low bits, guidance family in the high nibble, flak at bit 6.
public struct ShotFields
{
    public uint Owner;
    public int Px;
    public int Py;
    public short Vx;
    public short Vy;
    public byte Ticks;
    public byte Kind;
    public byte Tier;

    public ShotFields(uint owner, int px, int py, short vx, short vy, byte ticks)
    {
        Kind = 0;
        Tier = 0;
        Owner = owner;
        Px = px;
        Py = py;
        Vx = vx;
        Vy = vy;
        Ticks = ticks;
    }

    public static ShotFields Of(in ProjectileView p)
    {
        // A MassLock family is sent as None, so a receiver cannot tell the two apart from Kind.
        var family = p.Family == GuidanceFamily.MassLock ? GuidanceFamily.None : p.Family;
        // Kind 2 with family 1 and flak packs as 2 | 0x10 | 0x40 = 0x52. TicksLeft is clamped to
        // 0–255 to fit a byte.
        return new ShotFields(p.Owner,
            SimPackets.QuantizePosition(p.Position.X), SimPackets.QuantizePosition(p.Position.Y),
            SimPackets.QuantizeVelocity(p.Velocity.X), SimPackets.QuantizeVelocity(p.Velocity.Y),
            (byte)Math.Clamp(p.TicksLeft, 0, 255))
        {
            Kind = (byte)((byte)p.Kind | (byte)family << 4 | (p.Flak ? 0x40 : 0)),
            Tier = p.Tier,
        };
    }
}
