using System;
using System.Collections.Generic;
using So.Sim.Languages;

namespace So.Sim.Augments;

/// <param name="GateCells">Catalogue ids of the cells that must be provisioned for the augment to fit.</param>
/// <param name="Effects">Additive modifiers applied when the augment is fitted — numeric terms
/// keyed by an effect name.</param>
public sealed record AugmentDef(string Id, string Name, AugmentKind Kind, string Family,
    int Tier, IReadOnlyList<string> GateCells, IReadOnlyList<(string Effect, double Value)> Effects)
{
    /// <summary>
    /// Can be set only when the record is created, through an object initializer or a
    /// with-expression; a with-expression makes a copy and leaves the original's count as it was.
    /// When no value is given it stays 0, so the augment opens no slots.
    /// </summary>
    public int OpensSlots { get; init; }

    /// <summary>The Translator form this augment grants while fitted. Left at its default for
    /// augments that grant none.</summary>
    public TranslatorForm TranslatorForm { get; init; }

    /// <summary>Multiplier applied to High-Rank costs. 1.0 = no relief; 0.4 = forty percent
    /// of the cost.</summary>
    public double HighRankCostFactor { get; init; } = 1.0;

    /// <summary>The cost-price of installing it permanently, paid once per install.</summary>
    public long Price { get; init; }

    /// <summary>The one-time fitting fee, paid at the same time as the price — 10% of Price
    /// for an Implant and nothing for any other kind.</summary>
    public long FittingFee => Kind != AugmentKind.Implant ? 0L : (long)Math.Round(Price * 0.1);

    /// <summary>The effective Gate rank of the augment — its own Tier, with a floor of 1 for an
    /// augment left at Tier 0.</summary>
    public int GateRank => Math.Max(1, Tier);
}
