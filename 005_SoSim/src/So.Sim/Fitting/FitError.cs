/*
 * Fitting errors stored in a byte, with None as the zero default.
 */
namespace So.Sim.Fitting;

public enum FitError : byte {
    None,
    UnknownHull,
    UnknownSocket,
    UnknownModule,
    SocketUsedTwice,
    NotAccepted,
    NeedsAdapter,
    OrganicOnly,
    NotInternal,
    OutfitFull,
}
