using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using So.Catalog;

namespace So.Sim.Colonies;

/// <summary>A declared hold on a surface deposit.</summary>
public sealed class SurfaceClaim
{
    public int Deposit { get; set; }
    /// <summary>First step a rig may start on this claim.</summary>
    public long ReadyStep { get; set; }
}

public sealed class DrillRig
{
    public int Claim { get; set; }
    public RigTier Tier { get; set; }
    /// <summary>Fraction of design life left: 1 = fresh, 0 = finished.</summary>
    public double Structure { get; set; } = 1;
    /// <summary>Why the rig's drill is dormant ("" = running). Display/diagnostic only.</summary>
    public string Stopped { get; set; } = "";
    /// <summary>Ore banked on the rig (`product` → u).</summary>
    public SortedDictionary<string, double> Store { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Total banked ore on the rig, u.</summary>
    public double Stored => Store.Values.Sum();

    /// <summary>A field-by-field copy sharing no containers with the original.</summary>
    public DrillRig Clone()
    {
        var copy = (DrillRig)MemberwiseClone();
        // MemberwiseClone leaves both rigs pointing at one Store, so a fresh dictionary is built.
        // Keeping the Ordinal comparer keeps key order culture-independent.
        copy.Store = new SortedDictionary<string, double>(Store, StringComparer.Ordinal);
        return copy;
    }
}

/// <summary>Per-faction mining state.</summary>
public sealed class MiningState
{
    public List<SurfaceClaim> Claims { get; set; } = new();
    public List<DrillRig> Rigs { get; set; } = new();
    /// <summary>Share of work allotted to drilling.</summary>
    public double Priority { get; set; } = .5;
    public long ReadyStep { get; set; }
    /// <summary>Cumulative nanobots provisioned to rigs.</summary>
    public double Nanobots { get; set; } = 0;
    public double Produced { get; set; }
    public double PartsUsed { get; set; } = 0;
    /// <summary>Cumulative nanobots retired.</summary>
    public double NanobotsWorn { get; set; } = 0;
    /// <summary>Cumulative rig-days of drilling.</summary>
    public double WearDays { get; set; }
    /// <summary>Rigs that were lost; see <see cref="LostRig"/>.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<LostRig>? Lost { get; set; }

    /// <summary>A field-by-field copy sharing no containers with the original.</summary>
    public MiningState Clone()
    {
        var copy = (MiningState)MemberwiseClone();
        // SurfaceClaim is a mutable class, so each claim is rebuilt rather than shared with the
        // original.
        copy.Claims = Claims.Select(c => new SurfaceClaim { Deposit = c.Deposit, ReadyStep = c.ReadyStep })
            .ToList();
        // Each rig goes through DrillRig.Clone so no two states share a Store.
        copy.Rigs = Rigs.Select(r => r.Clone()).ToList();
        // A null Lost stays null, so it is still omitted when written. LostRig is an immutable
        // record, so sharing its elements is harmless.
        copy.Lost = Lost?.ToList();
        return copy;
    }
}

/// <summary>A drill rig that was lost, with the claim it belonged to and its tier.</summary>
public sealed record LostRig(int Claim, RigTier Tier);
