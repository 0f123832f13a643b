/*
 * Lists background pattern choices stored as one byte, with None at zero.
 */
namespace So.Contracts;

public enum BackgroundPattern : byte
{
    None = 0,
    Grid = 1,
    Scanlines = 2,
    Stars = 3,
    Vignette = 4,
    Motes = 5,
    Static = 6,
}
