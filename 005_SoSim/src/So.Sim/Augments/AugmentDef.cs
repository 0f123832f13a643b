using System.Text.Json;
using System.Xml.Schema;
using So.Catalog;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace So.Sim.Augments;

public sealed record AugmentDef(string Id, string Name, AugmentKind Kind, string Family, int FamilyTier,
    IReadOnlyList<string> GateCells, IReadOnlyList<(string Stat, double Value)> Effects)
{
    public double HighRankCostFactor { get; init; } = 1;
    // Lattice Integration nodes open agentic slots; nothing else does (devlog #64).
    public int OpensSlots { get; init; }
    public long Price { get; init; } = 40_000;
    public uint GateRank { get; init; } = 2;
    // A translator implant's translation form AND its Pilot-slot gate (devlog #95,
    // docs/specs/languages-and-translation.md §III.A): the implant family competes
    // for the same primitive; the co-processor/symbiont forms are Convergence-budget
    // relief, not slot-gated. None on every non-translator augment.
    public Languages.TranslatorForm TranslatorForm { get; init; } = Languages.TranslatorForm.None;
}
