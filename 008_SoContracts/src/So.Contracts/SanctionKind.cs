/*
 * Sanction kinds stored in one byte, with explicit values so each number stays fixed.
 */
namespace So.Contracts;


public enum SanctionKind : byte
{
	Mute = 0,
	Ban = 1,
	Caution = 2,
}
