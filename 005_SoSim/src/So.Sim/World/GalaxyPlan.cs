using System.IO;
using System.Text;

namespace So.Sim.World;

/// <summary>
/// The canonical galaxy plan: every planned system as one index into parallel arrays (its
/// place in plan light-years ×1000 from Sol, its zone, arm, region, themes, web, ring, band,
/// danger and holder), the lane graph in compressed rows, the holders, regions, origins,
/// bridges and pins, and the zone raster the plan was shaped on. Written by
/// <see cref="PlanBuilder"/>; shipped as bytes (<see cref="FromBytes"/>), and known by its
/// <see cref="Hash"/>.
/// </summary>
public sealed class GalaxyPlan
{
    public int Version { get; init; }
    public ulong Seed { get; init; }
    public int Attempt { get; init; }
    public int AskedSystems { get; init; }

    public int[] X { get; init; } = [];
    public int[] Y { get; init; } = [];
    public PlanZone[] Zone { get; init; } = [];
    public sbyte[] Arm { get; init; } = [];
    public ushort[] Region { get; init; } = [];
    public PlanTheme[] Theme { get; init; } = [];
    /// <summary>Per system: the distance to its region's border (0..3) in the low two bits,
    /// and 4 when its theme was rolled off its region's.</summary>
    public byte[] Edge { get; init; } = [];
    public PlanTheme[] NeighbourTheme { get; init; } = [];
    public byte[] Web { get; init; } = [];
    public PlanRing[] Ring { get; init; } = [];
    public ushort[] Band { get; init; } = [];
    public ushort[] Danger { get; init; } = [];
    public ushort[] Holder { get; init; } = [];
    public PlanPower[] Power { get; init; } = [];

    /// <summary>System s's lanes are <c>LaneTo[LaneStart[s]..LaneStart[s + 1]]</c>, in id order;
    /// each lane stands once at either end.</summary>
    public int[] LaneStart { get; init; } = [0];
    public int[] LaneTo { get; init; } = [];

    public string[] Holders { get; init; } = [];
    public ushort[] HolderParent { get; init; } = [];
    public PlanRegion[] Regions { get; init; } = [];
    public PlanOrigin[] Origins { get; init; } = [];
    public PlanBridge[] Bridges { get; init; } = [];
    public PlanPin[] Pins { get; init; } = [];
    public string[] ArmNames { get; init; } = [];

    /// <summary>The median lane length, in plan units.</summary>
    public int JumpLength { get; init; }
    public int CentreX { get; init; }
    public int CentreY { get; init; }

    /// <summary>The zone raster: <see cref="RasterW"/> × <see cref="RasterH"/> cells of
    /// <see cref="RasterCell"/> units, cell (0, 0) at (<see cref="RasterX"/>, <see cref="RasterY"/>);
    /// 0 is a void cell.</summary>
    public int RasterCell { get; init; }
    public int RasterX { get; init; }
    public int RasterY { get; init; }
    public int RasterW { get; init; }
    public int RasterH { get; init; }
    public byte[] Raster { get; init; } = [];

    private int[]? _deepest;

    public int Count => X.Length;

    public int LaneCount => LaneTo.Length / 2;

    public int Degree(int s) => LaneStart[s + 1] - LaneStart[s];

    public ArraySegment<int> Neighbours(int s) => new(LaneTo, LaneStart[s], LaneStart[s + 1] - LaneStart[s]);

    /// <summary>Hop counts from the nearest source over the plan's lanes, -1 where unreachable.</summary>
    public int[] Bfs(int[] sources)
    {
        var hops = new int[Count];
        Array.Fill(hops, -1);
        var queue = new Queue<int>();
        foreach (var s in sources)
            if (s >= 0 && s < hops.Length && hops[s] < 0) { hops[s] = 0; queue.Enqueue(s); }
        while (queue.Count > 0)
        {
            var at = queue.Dequeue();
            foreach (var next in Neighbours(at))
                if (hops[next] < 0) { hops[next] = hops[at] + 1; queue.Enqueue(next); }
        }
        return hops;
    }

    /// <summary>The system a named pin sits on, or null when the plan has no such pin.</summary>
    public uint? Pin(string name)
    {
        foreach (var p in Pins)
            if (p.Name == name) return p.System;
        return null;
    }

    /// <summary>Whether a system is one of an origin's stamped core systems.</summary>
    public bool IsCore(int id)
    {
        foreach (var o in Origins)
            if (id >= o.FirstId && id < o.FirstId + o.CoreCount) return true;
        return false;
    }

    /// <summary>How deep on the rim a system sits, 0 (home) to 1000 (its web's farthest band).</summary>
    public int RimDepth(int id)
    {
        var deepest = _deepest ??= DeepestBands();
        int most = deepest[Web[id]];
        return most <= 0 ? 0 : Math.Min(1000, Band[id] * 1000 / most);
    }

    private int[] DeepestBands()
    {
        var deepest = new int[256];
        for (int i = 0; i < Count; i++)
            deepest[Web[i]] = Math.Max(deepest[Web[i]], Band[i]);
        return deepest;
    }

    /// <summary>The arm no origin sits on, -1 when every arm holds one.</summary>
    public int WildArm
    {
        get
        {
            int arms = Math.Max(4, ArmNames.Length);
            for (int a = 0; a < arms; a++)
                if (!Origins.Any(o => o.Arm == a)) return a;
            return -1;
        }
    }

    /// <summary>Whether a system's theme was rolled off its region's own.</summary>
    public bool OffTheme(int id) => (Edge[id] & 4) != 0;

    /// <summary>How many void raster cells the straight line between two systems crosses.</summary>
    public int VoidCells(int a, int b)
    {
        if (RasterCell <= 0 || RasterW <= 0) return 0;
        long ax = X[a], ay = Y[a], bx = X[b], by = Y[b];
        long span = Math.Max(Math.Abs(bx - ax), Math.Abs(by - ay));
        int steps = (int)(span * 2 / RasterCell) + 1;
        int count = 0, last = -1;
        for (int k = 0; k <= steps; k++)
        {
            long x = ax + (bx - ax) * k / steps, y = ay + (by - ay) * k / steps;
            long col = FloorDiv(x - RasterX, RasterCell), row = FloorDiv(y - RasterY, RasterCell);
            if (col < 0 || row < 0 || col >= RasterW || row >= RasterH) continue;
            int cell = (int)(row * RasterW + col);
            if (cell == last) continue;
            last = cell;
            if (Raster[cell] == 0) count++;
        }
        return count;
    }

    private static long FloorDiv(long v, long d) => v >= 0 ? v / d : -((-v + d - 1) / d);

    /// <summary>The plan's fingerprint: FNV-1a over its canonical bytes, so a shipped file
    /// hashes back to the plan it holds.</summary>
    public ulong Hash()
    {
        ulong h = 14695981039346656037UL;
        foreach (byte b in Bytes())
        {
            h ^= b;
            h *= 1099511628211UL;
        }
        return h;
    }

    /// <summary>The canonical bytes: little-endian, arrays and strings length-first, in the
    /// order the fields are declared.</summary>
    private byte[] Bytes()
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(Version); w.Write(Seed); w.Write(Attempt); w.Write(AskedSystems);
            int n = Count;
            w.Write(n);
            for (int i = 0; i < n; i++)
            {
                w.Write(X[i]); w.Write(Y[i]); w.Write((byte)Zone[i]); w.Write(Arm[i]); w.Write(Region[i]);
                w.Write((byte)Theme[i]); w.Write(Edge[i]); w.Write((byte)NeighbourTheme[i]); w.Write(Web[i]);
                w.Write((byte)Ring[i]); w.Write(Band[i]); w.Write(Danger[i]); w.Write(Holder[i]); w.Write((byte)Power[i]);
            }
            foreach (var s in LaneStart) w.Write(s);
            w.Write(LaneTo.Length);
            foreach (var t in LaneTo) w.Write(t);
            w.Write(Holders.Length);
            foreach (var s in Holders) w.Write(s);
            w.Write(HolderParent.Length);
            foreach (var p in HolderParent) w.Write(p);
            w.Write(Regions.Length);
            foreach (var r in Regions) { w.Write((byte)r.Zone); w.Write((byte)r.Theme); w.Write(r.Systems); w.Write(r.PaletteKey); }
            w.Write(Origins.Length);
            foreach (var o in Origins)
            {
                w.Write(o.Origin); w.Write(o.Capital); w.Write(o.FirstId); w.Write(o.Systems);
                w.Write(o.CoreCount); w.Write(o.Arm); w.Write(o.ArcPermille);
            }
            w.Write(Bridges.Length);
            foreach (var b in Bridges)
            {
                w.Write(b.ArmA); w.Write(b.ArmB); w.Write(b.Systems); w.Write(b.From); w.Write(b.To);
                w.Write(b.TipA); w.Write(b.TipB);
            }
            w.Write(Pins.Length);
            foreach (var p in Pins) { w.Write(p.Name); w.Write(p.System); }
            w.Write(ArmNames.Length);
            foreach (var s in ArmNames) w.Write(s);
            w.Write(JumpLength); w.Write(CentreX); w.Write(CentreY);
            w.Write(RasterCell); w.Write(RasterX); w.Write(RasterY); w.Write(RasterW); w.Write(RasterH);
            w.Write(Raster.Length);
            w.Write(Raster);
        }
        return stream.ToArray();
    }

    /// <summary>Read a plan from its canonical bytes. Throws on a truncated or malformed file.</summary>
    public static GalaxyPlan FromBytes(byte[] bytes)
    {
        using var r = new BinaryReader(new MemoryStream(bytes, writable: false), Encoding.UTF8);
        int version = r.ReadInt32();
        ulong seed = r.ReadUInt64();
        int attempt = r.ReadInt32(), asked = r.ReadInt32();
        int n = Length(r, bytes.Length);
        var x = new int[n]; var y = new int[n]; var zone = new PlanZone[n]; var arm = new sbyte[n];
        var region = new ushort[n]; var theme = new PlanTheme[n]; var edge = new byte[n];
        var neighbour = new PlanTheme[n]; var web = new byte[n]; var ring = new PlanRing[n];
        var band = new ushort[n]; var danger = new ushort[n]; var holder = new ushort[n]; var power = new PlanPower[n];
        for (int i = 0; i < n; i++)
        {
            x[i] = r.ReadInt32(); y[i] = r.ReadInt32(); zone[i] = (PlanZone)r.ReadByte(); arm[i] = r.ReadSByte();
            region[i] = r.ReadUInt16(); theme[i] = (PlanTheme)r.ReadByte(); edge[i] = r.ReadByte();
            neighbour[i] = (PlanTheme)r.ReadByte(); web[i] = r.ReadByte(); ring[i] = (PlanRing)r.ReadByte();
            band[i] = r.ReadUInt16(); danger[i] = r.ReadUInt16(); holder[i] = r.ReadUInt16(); power[i] = (PlanPower)r.ReadByte();
        }
        var start = new int[n + 1];
        for (int i = 0; i <= n; i++) start[i] = r.ReadInt32();
        var to = new int[Length(r, bytes.Length)];
        for (int i = 0; i < to.Length; i++) to[i] = r.ReadInt32();
        if (start[0] != 0 || start[n] != to.Length || to.Any(t => t < 0 || t >= n))
            throw new InvalidDataException("plan lanes do not match its systems");
        var holders = new string[Length(r, bytes.Length)];
        for (int i = 0; i < holders.Length; i++) holders[i] = r.ReadString();
        var parent = new ushort[Length(r, bytes.Length)];
        for (int i = 0; i < parent.Length; i++) parent[i] = r.ReadUInt16();
        var regions = new PlanRegion[Length(r, bytes.Length)];
        for (int i = 0; i < regions.Length; i++)
            regions[i] = new PlanRegion((PlanZone)r.ReadByte(), (PlanTheme)r.ReadByte(), r.ReadInt32(), r.ReadUInt16());
        var origins = new PlanOrigin[Length(r, bytes.Length)];
        for (int i = 0; i < origins.Length; i++)
            origins[i] = new PlanOrigin(r.ReadString(), r.ReadUInt32(), r.ReadUInt32(), r.ReadInt32(),
                r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        var bridges = new PlanBridge[Length(r, bytes.Length)];
        for (int i = 0; i < bridges.Length; i++)
            bridges[i] = new PlanBridge(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadUInt32(), r.ReadUInt32(),
                r.ReadUInt32(), r.ReadUInt32());
        var pins = new PlanPin[Length(r, bytes.Length)];
        for (int i = 0; i < pins.Length; i++) pins[i] = new PlanPin(r.ReadString(), r.ReadUInt32());
        var armNames = new string[Length(r, bytes.Length)];
        for (int i = 0; i < armNames.Length; i++) armNames[i] = r.ReadString();
        int jump = r.ReadInt32(), cx = r.ReadInt32(), cy = r.ReadInt32();
        int cell = r.ReadInt32(), rx = r.ReadInt32(), ry = r.ReadInt32(), rw = r.ReadInt32(), rh = r.ReadInt32();
        var raster = r.ReadBytes(Length(r, bytes.Length));
        if (raster.Length != (long)rw * rh) throw new InvalidDataException("plan raster is truncated");
        return new GalaxyPlan
        {
            Version = version, Seed = seed, Attempt = attempt, AskedSystems = asked,
            X = x, Y = y, Zone = zone, Arm = arm, Region = region, Theme = theme, Edge = edge, NeighbourTheme = neighbour,
            Web = web, Ring = ring, Band = band, Danger = danger, Holder = holder, Power = power,
            LaneStart = start, LaneTo = to, Holders = holders, HolderParent = parent,
            Regions = regions, Origins = origins, Bridges = bridges, Pins = pins, ArmNames = armNames,
            JumpLength = jump, CentreX = cx, CentreY = cy,
            RasterCell = cell, RasterX = rx, RasterY = ry, RasterW = rw, RasterH = rh, Raster = raster,
        };
    }

    /// <summary>A length prefix no larger than the file could hold.</summary>
    private static int Length(BinaryReader r, int fileLength)
    {
        int n = r.ReadInt32();
        if (n < 0 || n > fileLength) throw new InvalidDataException("plan length out of range");
        return n;
    }
}
