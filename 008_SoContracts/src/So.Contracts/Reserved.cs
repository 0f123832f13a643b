using System;

namespace So.Contracts;

/// <summary>
/// Numbers that removed fields gave up.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ReservedAttribute(params int[] numbers) : Attribute
{
    /// <summary>
    /// This is exactly the params array given, so it is empty when no numbers are passed.
    /// </summary>
    public int[] Numbers { get; } = numbers;
}
