/*
 * Three language states backed by int; Unheard is the zero default.
 */
namespace So.Sim.Languages;

public enum LanguageState { Unheard, Heard, Named }
