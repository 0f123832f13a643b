namespace So.Contracts;

/// <summary>Slot words carried in StoreItems.slot and Skins.slot. A skin may supply any subset; the
/// item's kit decides which prefab serves which slot, the slot decides which slave of the entity wears it.</summary>
public static class StoreSlots
{
    /// <summary>The base exterior, modelless kinds included.</summary>
    public const string Paint = "paint";
    /// <summary>
    /// Slot words compare ordinally and case-sensitively, both in EarnedOnly's pattern and in the
    /// Contains lookups over Of.
    /// </summary>
    public const string Modules = "modules";
    public const string Model = "model";
    public const string Glow = "glow";
    public const string Lamp = "lamp";
    public const string JumpFlash = "jumpflash";
    public const string Nameplate = "nameplate";
    public const string Number = "number";
    public const string Emblem = "emblem";
    public const string KillMarks = "killmarks";
    public const string Frame = "frame";
    public const string PortraitBg = "portrait_bg";
    public const string Backdrop = "backdrop";
    /// <summary>
    /// This is the same word as HudTarget, so the string "hud" equals both constants.
    /// </summary>
    public const string Hud = "hud";
    /// <summary>
    /// Bundle is in no kind's slot set, so Wearable("bundle") is false. The earned-only slots do
    /// appear in Of, so they are wearable.
    /// </summary>
    public const string Bundle = "bundle";

    /// <summary>Lensing overlay: earned only.</summary>
    public const string Overlay = "overlay";
    /// <summary>Extra particle system along the shot: earned only.</summary>
    public const string Beam = "beam";
    /// <summary>Engine trailing ribbon: earned only.</summary>
    public const string Trail = "trail";
    /// <summary>Comm channel of a theme: earned only.</summary>
    public const string Comm = "comm";
    /// <summary>Matches any slaved target: Light's fixed entity.</summary>
    public const string AnyTarget = "any";
    /// <summary>Lit when the profile displays: Profile's fixed entity.</summary>
    public const string ProfileTarget = "profile";
    /// <summary>The HUD straight, no live prefab.</summary>
    public const string HudTarget = "hud";
    /// <summary>Equip target prefix for a kit set: <c>kit.stores</c> targets the kit set "stores".</summary>
    public const string KitPrefix = "kit.";

    /// <summary>Slot set a kind supports, in wear order: the first slot's prefab replaces the kit's main
    /// part, the rest are slaved looks; a theme's slots are channels the HUD reads itself.</summary>
    public static IReadOnlyList<string> Of(SkinKindCode kind) => kind switch
    {
        SkinKindCode.Ship => [Paint, Modules, Model],
        SkinKindCode.Station => [Paint, Model],
        SkinKindCode.Drone => [Paint, Model],
        SkinKindCode.Light => [Glow, Lamp, JumpFlash, Beam, Trail],
        SkinKindCode.Module => [Modules, Model],
        SkinKindCode.Marking => [Nameplate, Number, Emblem, KillMarks, Overlay],
        SkinKindCode.Profile => [Frame, PortraitBg],
        SkinKindCode.Backdrop => [Backdrop],
        SkinKindCode.Theme => [Hud, Comm],
        _ => []
    };

    /// <summary>True for the slots that can only be earned, not bought.</summary>
    public static bool EarnedOnly(string slot) => slot is Overlay or Beam or Trail or Comm;

    /// <summary>True when some skin kind supports the slot.</summary>
    public static bool Wearable(string slot) => Enum.GetValues<SkinKindCode>().Any(k => Of(k).Contains(slot));

    /// <summary>Kinds whose live target is fixed: a light serves any lit entity, a profile and a backdrop
    /// are the same card, a theme is the HUD straight.</summary>
    public static string? FixedTarget(SkinKindCode kind) => kind switch
    {
        SkinKindCode.Light => AnyTarget,
        SkinKindCode.Profile or SkinKindCode.Backdrop => ProfileTarget,
        SkinKindCode.Theme => HudTarget,
        _ => null
    };

    /// <summary>Blank normalizes to <see cref="Paint"/>, so one-slot catalogues and carriers read unchanged.</summary>
    public static string Normal(string slot) => string.IsNullOrEmpty(slot) ? Paint : slot;

    /// <summary>
    /// The set is not checked. KitTarget("stores") is "kit.stores", and KitSet gives back "stores".
    /// KitTarget("") is "kit.", which KitSet maps to null.
    /// </summary>
    public static string KitTarget(string set) => KitPrefix + set;

    /// <summary>Kit set named by a kit target, null for a non-kit target.</summary>
    public static string? KitSet(string target) =>
        target.StartsWith(KitPrefix, StringComparison.Ordinal) && target.Length > KitPrefix.Length
            ? target[KitPrefix.Length..]
            : null;

    /// <summary>Name prefixes that class a target as a station, tested in order.</summary>
    public static readonly string[] StationPrefixes = ["station_", "struct_", "fort_", "model_station_", "prop_"];

    /// <summary>True when a target's name starts with a station prefix and has more after it.</summary>
    public static bool IsStationTarget(string target) =>
        StationPrefixes.Any(p => target.StartsWith(p, StringComparison.Ordinal) && target.Length > p.Length);

    /// <summary>Store skin id of a fort: the fort id with the high bit set.</summary>
    public static uint FortSkinKey(uint fortId) => 0x80000000u | fortId;

    /// <summary>True when the target names a craft.</summary>
    public static bool IsCraftTarget(string target) =>
        target.StartsWith("craft_", StringComparison.Ordinal);

    /// <summary>0..255 tint seed for an account: the high byte of FNV-1a over the GUID octets, so every
    /// client derives the same tint for a given account.</summary>
    public static int TintSeed(Guid account)
    {
        // These are the FNV-1a 32-bit offset basis and prime. The uint multiplication must wrap
        // modulo 2^32, which needs an unchecked context.
        var hash = 0x811c9dc5u;
        // ToByteArray puts the first three GUID groups in little-endian order. Hashing the bytes
        // in the GUID's text order would give different seeds.
        foreach (var octet in account.ToByteArray()) hash = (hash ^ octet) * 0x01000193u;
        // This keeps the top 8 bits, 0..255, so the int is never negative.
        return (int)(hash >> 24);
    }
}
