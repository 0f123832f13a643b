namespace So.ClientCore.Bot;

/// <summary>What the brain is doing now. <see cref="None"/> until it has planned.</summary>
public enum BotTask
{
    None, Idle, Waiting, Launching, ToBelt, Mining, ToMarket, Docking, Docked,
    ToJumpPoint, Jumping, Fleeing, Recovering, Disabled, FarmGun, Patrol,
}

/// <summary>What one <see cref="BotOrder"/> asks of the driver.</summary>
public enum BotOrderKind
{
    None, TravelTo, Dock, Launch, Mine, Sell, Repair, Refuel, Jump, Halt,
}

/// <summary>How the driver's mining is going, as the brain reads it.</summary>
public enum BotMining
{
    Off, Working, HoldFull, NoRock, Unreachable,
}

/// <summary>The kinds of <see cref="BotGoal"/>, as goal.json names them.</summary>
public enum BotGoalKind { TrainSkill, FitModule, BuyHull, EarnCredits, VisitSystem, TryFeature, TakeJob, BuyModule, SellModule }

/// <summary>One docked step of the progress bot. <see cref="Stop"/> (the default) means nothing more here.</summary>
public enum ProgressStepKind { Stop, SelectSkill, Fit, Unfit, BuyShip, TakeCommand, BuyModule, SellModule, SellHull }

/// <summary>The class a module is upgraded within, in the order the planner prefers them.</summary>
public enum UpgradeKind { Mining, Cargo, Shield, Armour, Other }

/// <summary>What happens to a module a better one replaced.</summary>
public enum ModuleFate { Store, Sell }

/// <summary>What one look at the agent's answer file found.</summary>
public enum AgentPoll
{
    Nothing, Action, Refused, Stale,
}

/// <summary>Which check noticed a QA finding.</summary>
public enum QaDetector
{
    AiAgent, LowFps, Stuck, BadArt, TestBug, Connection, Self, ImplName, NoResponse, ServerImpossible,
}

/// <summary>Where a bot's next goal comes from.</summary>
public interface IBotGoalSource
{
    /// <summary>Why the last goal offered was set aside; null when none was.</summary>
    string? LastRejection { get; }

    BotGoal? Next(So.Sim.Skills.SkillSet skills, string flyingClass);
}

/// <summary>What a docked bot does about itself before it leaves (see <see cref="BotBrain.Hook"/>).</summary>
public interface IBotDockedHook
{
    /// <summary>What it is doing, for the brain's status line.</summary>
    string Status { get; }

    /// <summary>Whether there is still something going on at this port.</summary>
    bool Working(double now);
}
