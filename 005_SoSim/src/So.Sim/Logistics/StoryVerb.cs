/*
 * Story verbs over ulong, one bit each from bit 0 to bit 56, 57 in all, so a task's verbs combine
 * with OR and test with AND. No member is zero. Count is an ordinary verb bit, 512, not a member
 * total.
 */
namespace So.Sim.Logistics;

// The verbs of a story task, one bit per verb.
public enum StoryVerb : ulong { Deliver = 1, Visit = 1 << 1, Bounty = 1 << 2, Scan = 1 << 3,
    Salvage = 1 << 4, Survive = 1 << 5, Witness = 1 << 6, Silent = 1 << 7, Hold = 1 << 8, Count = 1 << 9,
    Escort = 1 << 10, Vigil = 1 << 11, Window = 1 << 12, SetPiece = 1 << 13,
    /// <summary>
    /// From bit 14 on, the 1UL literal makes each shift a ulong shift, so Stay at bit 31 stays
    /// positive and bits 32 to 56 don't wrap, as an int shift count is taken mod 32.
    /// </summary>
    Dock = 1UL << 14, GiveItem = 1UL << 15, Engage = 1UL << 16, Arrive = 1UL << 17,
    Talk = 1UL << 18, Survey = 1UL << 19, Light = 1UL << 20, InField = 1UL << 21,
    Disable = 1UL << 22, Approach = 1UL << 23, Recover = 1UL << 24, Land = 1UL << 25,
    Jump = 1UL << 26, Encounter = 1UL << 27, Listen = 1UL << 28, Lay = 1UL << 29, Dwell = 1UL << 30,
    Stay = 1UL << 31, Scene = 1UL << 32, Rescue = 1UL << 33, Observe = 1UL << 34, Bring = 1UL << 35,
    Withdraw = 1UL << 36, Sync = 1UL << 37, Stop = 1UL << 38, StillWithin = 1UL << 39,
    Standard = 1UL << 40, Share = 1UL << 41, Shadow = 1UL << 42, Refine = 1UL << 43,
    OpenMarket = 1UL << 44, Load = 1UL << 45, Hover = 1UL << 46, Hijack = 1UL << 47,
    Feel = 1UL << 48, Destroy = 1UL << 49, CrownInterior = 1UL << 50, Craft = 1UL << 51,
    Combat = 1UL << 52, Collect = 1UL << 53, Board = 1UL << 54, Interact = 1UL << 55, Begin = 1UL << 56 }
