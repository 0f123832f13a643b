/*
 * Six one-bit frame traits in a byte, combined with bitwise OR; two bits stay free.
 */
using System;

namespace So.Sim.Fitting;

[Flags]
public enum FrameSpecial : byte {
    None = 0,
    MirrorSails = 1 << 0,
    RibSkimming = 1 << 1,
    SealedBarges = 1 << 2,
    SonarCloakSense = 1 << 3,
    SiblingShields = 1 << 4,
    NoBlindArc = 1 << 5,
}
