/*
 * Showcase kinds stored in a byte; People is the zero default.
 */
namespace So.Sim.History;

public enum ShowcaseKind : byte { People, Fauna, Wildlife }
