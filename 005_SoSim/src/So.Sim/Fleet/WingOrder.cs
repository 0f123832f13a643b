/*
 * Wing orders stored in a byte; Defend is zero, the default value.
 */
namespace So.Sim.Fleet;

public enum WingOrder : byte { Defend, Attack, Recall }
