namespace So.Sim.Logistics;

// 0 means "no intro declared yet".
public enum IntroVerb : byte { Mine = 1, Sell = 2, Craft = 3, Bounty = 4, Deliver = 5 }
