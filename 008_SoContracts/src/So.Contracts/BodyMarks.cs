/*
 * Record for message 1550 holding three numbered arrays, each capped at 32; nothing here ties
 * their lengths together.
 */
namespace So.Contracts;

[Message(1550)]
public sealed record BodyMarks
{
    [Field(1, MaxLength = 32)]
    public uint[] SystemIds { get; init; } = [];

    [Field(2, MaxLength = 32)]
    public uint[] BodyIds { get; init; } = [];

    [Field(3, MaxLength = 32)]
    public int[] Marks { get; init; } = [];
}
