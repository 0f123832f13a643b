/*
 * Translator forms, with None first, and the three translator origins, each stored in a byte.
 */
namespace So.Sim.Languages;

public enum TranslatorForm : byte { None, Suite, SignalParser, Chemosensory, NeuralImplant, CoProcessor, Symbiont }

public enum TranslatorOrigin : byte { Human, Ai, Organic }
