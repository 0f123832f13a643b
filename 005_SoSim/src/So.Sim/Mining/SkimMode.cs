namespace So.Sim.Mining;

// Skimming mode changes source and product.
public enum SkimMode : byte { Fuel, Hydrogen, Helium3 }

/// <summary>
/// None is 0 here, unlike SkimMode, whose 0 value is Fuel.
/// </summary>
public enum SkimSource : byte { None, Star, GasGiant, IceGiant, Nebula }
