using System;

namespace So.Contracts;

/// <summary>
/// Wire number of a property.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FieldAttribute(int order) : Attribute
{
    /// <summary>
    /// The constructor parameter is named order, which is why some records write Field(order: 1);
    /// Number is the wire number.
    /// </summary>
    public int Number { get; } = order;

    /// <summary>
    /// String cap in characters. 0 (default) leaves it unbounded.
    /// </summary>
    public int MaxLength { get; init; }
}
