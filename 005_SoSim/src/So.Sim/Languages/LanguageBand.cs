namespace So.Sim.Languages;

// Understanding of a language in six named bands, ascending.
public enum LanguageBand { Unintelligible, Fragments, Working, Conversant, Technical, Mastery }
