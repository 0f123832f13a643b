using System;

namespace So.Contracts;

/// <summary>Per-player skill state published by the server —
/// the full set of skills with rank/xp, the tree-picker selection, and
/// the player's encountered-ledger.</summary>
[Message(200)]
public sealed record SkillSheet
{
    [Field(1, MaxLength = 256)] public SkillEntry[] Skills { get; init; } = [];
    [Field(2, MaxLength = 32)] public TreeSelection[] Selected { get; init; } = [];
    /// <summary>Content-hashes of items the player has met.</summary>
    [Field(3, MaxLength = 1024)] public string[] Encountered { get; init; } = [];
}

/// <summary>
/// Element type of SkillSheet.Skills, but it also has its own message id.
/// </summary>
[Message(201)]
public sealed record SkillEntry
{
    [Field(1, MaxLength = 64)] public string Skill { get; init; } = "";
    [Field(2)] public int Rank { get; init; }
    [Field(3)] public long Xp { get; init; }
}

[Message(202)]
public sealed record TreeSelection
{
    [Field(1, MaxLength = 64)] public string Tree { get; init; } = "";
    /// <summary>
    /// Same 64-character cap as SkillEntry.Skill and SelectSkill.Skill.
    /// </summary>
    [Field(2, MaxLength = 64)] public string Skill { get; init; } = "";
    [Field(3)] public bool Chosen { get; init; }
}

/// <summary>One XP grant from a gameplay source, with the rank the
/// skill reaches after it.</summary>
[Message(203)]
public sealed record XpGain
{
    [Field(1)] public XpSource Source { get; init; }
    [Field(2, MaxLength = 64)] public string Skill { get; init; } = "";
    /// <summary>
    /// Amount of this one grant, unlike SkillEntry.Xp, which is the skill's standing total.
    /// </summary>
    [Field(3)] public long Xp { get; init; }
    /// <summary>
    /// Rank after the grant is applied, so receivers need not work out rank from Xp.
    /// </summary>
    [Field(4)] public int NewRank { get; init; }
}

/// <summary>Choose one skill in a tree: the player picks which branch
/// to walk.</summary>
[Message(204)]
public sealed record SelectSkill
{
    [Field(1)] public Guid CommandId { get; init; }
    [Field(2, MaxLength = 64)] public string Skill { get; init; } = "";
}
