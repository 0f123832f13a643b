/*
 * Byte enums for language kinds, relations between languages, and link types.
 */
namespace So.Sim.History;

public enum LanguageKind : byte { Native, Proto, ElderProto, Dialect }
public enum LanguageRelation : byte { Dialect, Sister, Branch, Distant }
public enum LanguageLink : byte { Descent, Pidgin, Loan }
