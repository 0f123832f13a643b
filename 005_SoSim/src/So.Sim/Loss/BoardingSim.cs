/*
 * Records the odds for a boarding action and the ticks and target of one boarding attempt.
 */
namespace So.Sim.Loss;

public readonly record struct BoardOdds(BoardAction Action,
    int Percent,
    int Base,
    int Skill,
    int Size,
    int Risk,
    bool CapturedBefore);

public readonly record struct BoardAttempt(uint Boarder,
    uint Target,
    BoardAction Action,
    long StartTick,
    long EndTick,
    int Attempt);
