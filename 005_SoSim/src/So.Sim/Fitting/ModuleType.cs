/*
 * Identifies a module by kind and size, names common combinations, and converts between a type and
 * its lowercase code. TryParse accepts only the exact text that Code produces, so every code
 * round-trips.
 */
using So.Sim.Combat;

namespace So.Sim.Fitting;

public readonly record struct ModuleType(ModuleKind Kind, ModuleSize Size)
{
    public static readonly ModuleType EngineS = new(ModuleKind.Engine, ModuleSize.S);
    public static readonly ModuleType EngineM = new(ModuleKind.Engine, ModuleSize.M);
    public static readonly ModuleType EngineL = new(ModuleKind.Engine, ModuleSize.L);
    public static readonly ModuleType WeaponS = new(ModuleKind.Weapon, ModuleSize.S);
    public static readonly ModuleType WeaponM = new(ModuleKind.Weapon, ModuleSize.M);
    public static readonly ModuleType MiningS = new(ModuleKind.Mining, ModuleSize.S);
    public static readonly ModuleType MiningM = new(ModuleKind.Mining, ModuleSize.M);
    public static readonly ModuleType MiningL = new(ModuleKind.Mining, ModuleSize.L);
    public static readonly ModuleType UtilityS = new(ModuleKind.Utility, ModuleSize.S);
    public static readonly ModuleType UtilityM = new(ModuleKind.Utility, ModuleSize.M);
    public static readonly ModuleType UtilityL = new(ModuleKind.Utility, ModuleSize.L);
    public static readonly ModuleType CargoS = new(ModuleKind.Cargo, ModuleSize.S);
    public static readonly ModuleType BayM = new(ModuleKind.Bay, ModuleSize.M);
    public static readonly ModuleType BayL = new(ModuleKind.Bay, ModuleSize.L);
    public static readonly ModuleType BayXL = new(ModuleKind.Bay, ModuleSize.XL);
    public static readonly ModuleType OutfitS = new(ModuleKind.Outfit, ModuleSize.S);
    public static readonly ModuleType LightS = new(ModuleKind.Light, ModuleSize.S);
    /// <summary>
    /// Joins the lowercased enum names with an underscore; for example, Engine with S gives
    /// "engine_s".
    /// </summary>
    public string Code => Kind.ToString().ToLowerInvariant() + "_" + Size.ToString().ToLowerInvariant();

    public static bool TryParse(string code, out ModuleType type)
    {
        type = default;
        // The last underscore is the split point. No underscore, or one at index 0, leaves no kind
        // part.
        int cut = code.LastIndexOf('_');
        if (cut <= 0) return false;
        if (!Enum.TryParse(code[..cut], ignoreCase: true, out ModuleKind kind) || !Enum.IsDefined(kind)) return false;
        if (!Enum.TryParse(code[(cut + 1)..], ignoreCase: true, out ModuleSize size) || !Enum.IsDefined(size)) return false;
        type = new ModuleType(kind, size);
        // Case variants and numeric forms, such as "ENGINE_S", parse but differ from the rebuilt
        // code. They return false while type still holds the parsed value.
        return code == type.Code;
    }

    public override string ToString() => Code;
}
