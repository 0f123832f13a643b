/*
 * Language modalities stored in a byte; Vocal is the zero default.
 */
namespace So.Sim.Languages;

public enum Modality : byte { Vocal, Written, EmProtocol, Chemical, Chromatic, Mixed }
