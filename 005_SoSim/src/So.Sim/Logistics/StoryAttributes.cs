namespace So.Sim.Logistics;

/// <summary>Marks a story record's member as a field of the authored record.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public sealed class FieldAttribute : Attribute;

/// <summary>Marks a story record's member as one the help matrix documents.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public sealed class HelpMatrixAttribute : Attribute;
