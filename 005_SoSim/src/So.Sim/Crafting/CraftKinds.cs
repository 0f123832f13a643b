namespace So.Sim.Crafting;

/// <summary>Why a craft or research job was refused. <c>None</c> is a success.</summary>
public enum CraftRefusal : byte
{
    None, Unknown, BadRuns, NotKnown, NeedsSkill, NoFacility, MissingInputs, Done, NeedsResearch, WrongStandard,
}

/// <summary>What an item of the crafting catalog is.</summary>
public enum ItemKind : byte { Raw, Material, Part, Module, Good, Blueprint }

/// <summary>Whose labs a research project runs on: rented station labs, or the player's own.</summary>
public enum LabKind : byte { Station, Own }

/// <summary>A rig row's kind (Crafting.Rigs).</summary>
public enum RigKind : byte { TradeOff, Master, Overclock, Bodge, SelfHack, Wave, Resonant, Continuous }

/// <summary>The yard a hull is laid in; <c>None</c> where there is none in reach.</summary>
public enum HullFacility : byte { None, Berth, Upgraded, Slip, Bay, Bay2, Drydock, GreatSlip, MobileYard }
