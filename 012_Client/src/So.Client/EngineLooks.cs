using System.Numerics;
using So.Sim.Fitting;

namespace So.Client;

/// <summary>
/// What an engine's exhaust looks like, by module family, brightened by the fitted module's size tier.
/// </summary>
internal static class EngineLooks
{
    /// <summary>The fitted module's size tier.</summary>
    public static int Tier( ModuleDef module )
        => ModuleTier.Of( module );

    private const string Prefix = "core:module/";

    /// <summary>Cap on the flares kept per ship.</summary>
    public const int MaxFlares = 8;

    /// <summary>Light-line gain per average size tier.</summary>
    private const float LineGainPerTier = 0.06f;

    public static string Family( string id )
    {
        var name = id.StartsWith( Prefix, StringComparison.Ordinal ) ? id[Prefix.Length..] : id;
        // Only one size suffix is stripped, so "core:module/ion_thruster_xl" becomes
        // "ion_thruster". Each candidate starts with an underscore, so "_xl" cannot match a "_xxl"
        // name.
        foreach ( var suffix in new[] { "_xxl", "_xl", "_s", "_m", "_l" } )
            if ( name.EndsWith( suffix, StringComparison.Ordinal ) )
                return name[..^suffix.Length];
        return name;
    }

    /// <summary>What this fitted module's exhaust should be: its family's base, tier-brightened.</summary>
    public static EngineLook? For( ModuleDef module )
    {
        if ( ModuleVisuals.ClassOf( module ) != ModuleClass.Engine )
            return null;

        // An unknown family falls back to the "ion_thruster" entry rather than getting no look.
        var (look, flareGain, intensityGain) = Families.GetValueOrDefault( Family( module.Id ), Families["ion_thruster"] );
        var tier = Tier( module );
        // Both gains grow linearly with tier. For example, tier 3 with a flare gain of 0.04 scales
        // Flare by 1.12.
        return look with
               {
                   Flare = look.Flare * (1f + flareGain * tier),
                   Gain = look.Gain * (1f + intensityGain * tier),
               };
    }

    /// <summary>
    /// The light-line tint and lift: the tint of the first lit engine among the fitted modules, the lift
    /// from their average size tier; null when both are neutral.
    /// </summary>
    public static (Vector3 Tint, float Lift)? Lines( IReadOnlyCollection<ModuleDef> fitted )
    {
        if ( fitted.Count == 0 )
            return null;

        var tint = fitted.Select( For ).FirstOrDefault( l => l != null && !l.Unlit )?.Tint ?? Vector3.One;
        // The average runs over every fitted module, not just engines. An average tier of 2.5
        // gives a lift of 1.15.
        var lift = 1f + LineGainPerTier * (float)fitted.Average( Tier );
        // Exact float equality is intended here. It only matches when no lit engine was found and
        // every tier is zero.
        return tint == Vector3.One && lift == 1f ? null : (tint, lift);
    }

    /// <summary>
    /// A light-line material: any emissive one that isn't an engine glow, energy field, nav light or strobe.
    /// </summary>
    public static bool IsLightLine( string material, Vector3 emissive )
        => emissive != Vector3.Zero && material is not ("M_EngineGlow" or "M_EnergyField"
                                                        or "M_NavRed" or "M_NavGreen" or "M_Strobe");

    /// <summary>
    /// The nozzles that get flares (unlit engines' sockets skipped, at most <see cref="MaxFlares"/>), the scaled
    /// radius, colour, tint and gain; null when nothing differs from the plain look.
    /// </summary>
    public static (
        Vector3[] Nozzles,
        string[] Sockets,
        float Radius,
        Vector3? Colour,
        Vector3 Tint,
        float Intensity)? Flares(
        IReadOnlyList<Vector3> nozzles
      , IReadOnlyList<string> nozzleSockets
      , float radius
      , Vector3? colour
      , IReadOnlyDictionary<string, EngineLook> bySocket
    )
    {
        if ( bySocket.Count == 0 )
            return null;

        // Unlit engines' nozzles never get a flare.
        var lit = bySocket.Values.Where( l => l.Unlit == false ).ToList();
        var unlitSockets = bySocket.Where( p => p.Value.Unlit ).Select( p => p.Key ).ToHashSet( StringComparer.Ordinal );
        var keptPositions = new List<Vector3>();
        var keptSockets = new List<string>();
        for ( var i = 0; i < nozzles.Count; i++ )
        {
            // The socket list may be shorter than the nozzle list. A nozzle without a socket is
            // kept, with a null socket.
            var socket = i < nozzleSockets.Count ? nozzleSockets[i] : null;
            if ( socket != null && unlitSockets.Contains( socket ) )
                continue;

            // The cap is checked after the unlit skip, so skipped nozzles never count toward it.
            if ( keptPositions.Count == MaxFlares )
                break;

            keptPositions.Add( nozzles[i] );
            keptSockets.Add( socket );
        }

        // The radius follows the largest Flare among the lit engines, or stays as given when none
        // is lit.
        var lineGain = lit.Count > 0 ? lit.Max( l => l.Flare ) : 1f;
        // Tint and gain both come from the single lit look with the highest Gain.
        var skipped = lit.Count > 0 ? lit.MaxBy( l => l.Gain ) : EngineLook.Plain;
        // The first lit look that has a colour overrides the supplied colour.
        var mapped = lit.FirstOrDefault( l => l.Colour != null )?.Colour ?? colour;

        // The result is null only when every nozzle was kept and nothing differs from the inputs.
        if ( keptPositions.Count == nozzles.Count && lineGain == 1f
                                                  && mapped == colour
                                                  && skipped.Tint == Vector3.One && skipped.Gain == 1f )
            return null;

        return (keptPositions.ToArray(), keptSockets.ToArray(), radius * lineGain, mapped, skipped.Tint, skipped.Gain);
    }

    /// <summary>
    /// Keys are family names with the prefix and size suffix removed. Unlit entries have zero
    /// gains.
    /// </summary>
    private static readonly Dictionary<string, (EngineLook Look, float FlareGain, float IntensityGain)> Families =
        new( StringComparer.Ordinal )
        {
            ["ion_thruster"] = (EngineLook.Plain, 0.04f, 0.06f),
            ["long_jump_drive_lj1"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["long_jump_drive_lj2"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["chain_drive_cd2"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["chain_drive_cd3"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["protocol_ion_thruster"] = (
                new EngineLook( new Vector3( 0.62f, 0.77f, 1.00f ) * 1.6f, 1f, new Vector3( 0.80f, 0.95f, 1.20f ), 1.1f, false ),
                0.04f, 0.06f),
            ["thrust_bladder"] = (
                new EngineLook( new Vector3( 1f, 0.46f, 0.06f ) * 1.5f, 1.1f, new Vector3( 1.25f, 0.75f, 0.30f ), 1.05f, false ),
                0.05f, 0.08f),
            ["protocol_long_jump_drive_lj1"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["protocol_long_jump_drive_lj2"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["jump_organ_lj1"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["jump_organ_lj2"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["protocol_chain_drive_cd2"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["protocol_chain_drive_cd3"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["chain_organ_cd2"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
            ["chain_organ_cd3"] = (EngineLook.Plain with { Unlit = true }, 0f, 0f),
        };
}
