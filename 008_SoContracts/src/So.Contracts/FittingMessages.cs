/*
 * Declares immutable record messages for fitting and removing modules, for saving and loading
 * layout slots, and for saving, deleting and querying hull plans. Each record carries a message
 * number and numbered fields, and PlansView reuses NamedLayout for its entries.
 */
#nullable enable
using System;

namespace So.Contracts;

[Message(602)]
public sealed record NamedLayout
{
    [Field(1)] public int Slot { get; init; }
    /// <summary>
    /// Name and Modules start as empty values rather than null, so a record built without them
    /// still holds non-null values under nullable checks.
    /// </summary>
    [Field(2, MaxLength = 64)] public string Name { get; init; } = "";
    [Field(3, MaxLength = 64)] public FittedModule[] Modules { get; init; } = Array.Empty<FittedModule>();
}

[Message(603)]
public sealed record FitModule
{
    /// <summary>
    /// CommandId is in every request record here, but not in NamedLayout or PlansView.
    /// </summary>
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string Socket { get; init; } = "";
    [Field(3, MaxLength = 64)] public string Module { get; init; } = "";
}

[Message(604)]
public sealed record RemoveModule
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string Socket { get; init; } = "";
    [Field(3)] public bool ToHold { get; init; }
}

[Message(605)]
public sealed record SaveLayout
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public int Slot { get; init; }
    [Field(3, MaxLength = 64)] public string Name { get; init; } = "";
}

[Message(606)]
public sealed record LoadLayout
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2)] public int Slot { get; init; }
}


[Message(1556)]
public sealed record SavePlan
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string HullId { get; init; } = "";
    [Field(3)] public int Plan { get; init; }
    [Field(4, MaxLength = 64)] public string Name { get; init; } = "";
    /// <summary>
    /// Modules reuses the FittedModule array shape of NamedLayout.Modules.
    /// </summary>
    [Field(5, MaxLength = 64)] public FittedModule[] Modules { get; init; } = Array.Empty<FittedModule>();
}

[Message(1557)]
public sealed record DeletePlan
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string HullId { get; init; } = "";
    [Field(3)] public int Plan { get; init; }
}

[Message(1558)]
public sealed record PlansQuery
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string HullId { get; init; } = "";
}

[Message(1559)]
public sealed record PlansView
{
    [Field(1, MaxLength = 64)] public string HullId { get; init; } = "";
    [Field(2)] public int MaxPlans { get; init; }
    /// <summary>
    /// MaxPlans is its own field, separate from the MaxLength of 8 declared on Plans.
    /// </summary>
    [Field(3, MaxLength = 8)] public NamedLayout[] Plans { get; init; } = Array.Empty<NamedLayout>();
}
