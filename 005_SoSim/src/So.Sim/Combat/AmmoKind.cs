namespace So.Sim.Combat;

/// <summary>What a launcher loads: the stock family a magazine is filled from. <see cref="None"/>
/// for energy weapons (nothing to load), <see cref="Grown"/> for organic launchers that regrow
/// their own rounds.</summary>
public enum AmmoKind : byte { None, Slug, Shell, Rocket, Missile, Decoy, Torpedo, Airburst, Grown }
