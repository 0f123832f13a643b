/*
 * Two kinds, art and skin, each pinned to the values 0 and 1.
 */
namespace So.Patcher;

public enum LiveReadyKind
{
    Art = 0,
    Skin = 1,
}
