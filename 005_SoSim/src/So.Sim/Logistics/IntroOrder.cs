namespace So.Sim.Logistics;

// 0 = unset, 1/2/3 = A/B/C.
public enum IntroOrder : byte { A = 1, B = 2, C = 3 }
