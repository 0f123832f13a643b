namespace So.Sim.Logistics;

// The verbs of a story task, one bit per verb.
public enum StoryVerb : ushort { Deliver = 1, Visit = 1 << 1, Bounty = 1 << 2, Scan = 1 << 3,
    Salvage = 1 << 4, Survive = 1 << 5, Witness = 1 << 6, Silent = 1 << 7, Hold = 1 << 8, Count = 1 << 9,
    Escort = 1 << 10, Vigil = 1 << 11, Window = 1 << 12, SetPiece = 1 << 13 }
