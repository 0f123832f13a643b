using System;

namespace So.Contracts;

/// <summary>
/// Binds a message class to its wire type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class MessageAttribute(uint id) : Attribute
{
    /// <summary>
    /// This is the wire type id, for example 1552 for BarCommand and 901 for AssistantAsk.
    /// </summary>
    public uint Id { get; } = id;
}
