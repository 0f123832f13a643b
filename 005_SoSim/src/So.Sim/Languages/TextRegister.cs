/*
 * Text registers stored in a byte; Everyday is the zero default.
 */
namespace So.Sim.Languages;

public enum TextRegister : byte { Everyday, Formal, Trade, Ritual }
