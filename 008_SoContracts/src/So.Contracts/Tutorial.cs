using System.Buffers;

namespace So.Contracts;

/// <summary>The guided screens (and escape-pod drill) already done — sent on login.</summary>
[Message(2400u)]
public sealed record TutorialProgress
{
    /// <summary>
    /// The guided screens done, with the same 128 cap as TutorialUpdate.Completed, so the full list
    /// a client sends there fits here. Defaults to an empty array rather than null.
    /// </summary>
    [Field(1, MaxLength = 128)]
    public string[] Completed { get; init; } = [];

    /// <summary>The ship tour's community question has been answered.</summary>
    [Field(2)]
    public bool TourAnswered { get; init; }

    /// <summary>The character the cockpit follows first.</summary>
    [Field(3)]
    public Guid CharacterId { get; init; }
}

/// <summary>The client finished a guided screen (or the escape drill) — stored server-side.</summary>
[Message(2401u)]
public sealed record TutorialUpdate
{
    /// <summary>
    /// Identifies this update. Because it holds field 1, Completed and TourAnswered are fields 2
    /// and 3 here but 1 and 2 in TutorialProgress, so the numbers cannot be reused between the two
    /// records.
    /// </summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>The guided screens (and escape-pod drills) completed. The full list, capped at 128.</summary>
    [Field(2, MaxLength = 128)]
    public string[] Completed { get; init; } = [];

    /// <summary>The ship tour's community question has been answered.</summary>
    [Field(3)]
    public bool TourAnswered { get; init; }
}

/// <summary>The guided-intro position: step, out-of-steps, whether it is finished, the standing,
/// and what's done out of what's there.</summary>
[Message(2402u)]
public sealed record IntroNotice
{
    /// <summary>The current step.</summary>
    [Field(1)]
    public int Step { get; init; }

    /// <summary>The number of steps.</summary>
    [Field(2)]
    public int Steps { get; init; }

    /// <summary>The intro has been finished.</summary>
    [Field(3)]
    public bool Finished { get; init; }

    /// <summary>The pilot's standing.</summary>
    [Field(4)]
    public double Standing { get; init; }

    /// <summary>Lessons done of those available.</summary>
    [Field(5)]
    public int Done { get; init; }

    /// <summary>Lessons available.</summary>
    [Field(6)]
    public int Lessons { get; init; }
}

/// <summary>The server hailing a guided-intro client.</summary>
[Message(2403u)]
public sealed record IntroHail
{
    /// <summary>Open one lesson or close one.</summary>
    [Field(1)]
    public bool Open { get; init; }

    /// <summary>The lesson to open; empty to close.</summary>
    [Field(2, MaxLength = 24)]
    public string Scenario { get; init; } = "";

    /// <summary>Optional order; -1 when unset.</summary>
    [Field(3)]
    public int Order { get; init; } = -1;
}

/// <summary>The pilot's answer to an <see cref="IntroHail"/>.</summary>
[Message(2404u)]
public sealed record IntroHailAnswer
{
    /// <summary>The hail's command-id.</summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>True if the order was accepted.</summary>
    [Field(2)]
    public bool Accept { get; init; }
}

/// <summary>What the escape screen asks for. One submit message, motions differentiated by
/// <see cref="Kind"/>.</summary>
[Message(2405u)]
public sealed record EscapeCommand
{
    /// <summary>Identifies the command.</summary>
    [Field(1)]
    public Guid CommandId { get; init; }

    /// <summary>Which motion — <see cref="EscapeCommandCode"/>.</summary>
    [Field(2)]
    public EscapeCommandCode Kind { get; init; }
}
