using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using So.Catalog;
using So.Sim.World;

namespace So.Sim;

/// <summary>
/// Content integrity and sim identity.
///
/// Gameplay content ships inside this assembly as embedded resources —
/// <see cref="WorldHash"/> fingerprints them; <see cref="Id"/> is the
/// embedded golden source hash.
/// </summary>
public static class SimBuild
{
    /// <summary>
    /// Left out of WorldHash so the golden file never feeds the content fingerprint. Renaming the
    /// resource affects both readers.
    /// </summary>
    private const string GoldenResource = "So.Sim.simhash.txt";

    /// <summary>SHA-256 over every embedded resource except the golden
    /// file (names and bytes, name-ordered), first 16 bytes as hex.</summary>
    public static string WorldHash { get; } = HashContent();

    /// <summary>Memoized per plan instance.</summary>
    private static readonly ConditionalWeakTable<GalaxyPlan, string> _withPlan = new();

    /// <summary>World hash of a planned galaxy: the engine identity with
    /// the plan's version and hash appended.</summary>
    public static string WorldHashWith(GalaxyPlan plan) =>
        _withPlan.GetValue(plan, p => Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(
                $"{WorldHash}/plan/{p.Version}/{p.Hash():x16}")).AsSpan(0, 16)));

    /// <summary>A galaxy's world hash: engine + plan when planned.</summary>
    public static string WorldHashOf(Galaxy galaxy)
        => galaxy.Plan is { } p ? WorldHashWith(p) : WorldHash;

    /// <summary>The resident catalog set's <see cref="CatalogSet.Hash"/>.</summary>
    public static string CatalogHash => CatalogSet.Current.Hash;

    /// <summary>The resident catalog set's <see cref="CatalogSet.Serial"/>.</summary>
    public static long CatalogSerial => CatalogSet.Current.Serial;

    /// <summary>The golden source hash embedded as simhash.txt, or
    /// "unknown" when it is missing.</summary>
    public static string Id { get; } = ReadGolden();

    private static Assembly Sim => typeof(SimBuild).Assembly;

    private static string ReadGolden()
    {
        using var s = Sim.GetManifestResourceStream(GoldenResource);
        // A missing resource yields "unknown" instead of throwing.
        if (s == null) return "unknown";
        using var r = new StreamReader(s);
        // Trim drops any trailing newline in the file.
        return r.ReadToEnd().Trim();
    }

    /// <summary>SHA-256 over embedded resource streams, name-ordered.</summary>
    private static string HashContent()
    {
        using var i = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Ordinal ordering keeps the hash independent of enumeration order and culture.
        foreach (var name in Sim.GetManifestResourceNames().Where(n => n != GoldenResource)
                     .Order(StringComparer.Ordinal))
        {
            // The name and a newline go in before the bytes. Renaming a resource, or shifting
            // bytes between resources, changes the hash.
            i.AppendData(Encoding.UTF8.GetBytes(name + "\n"));
            using var s = Sim.GetManifestResourceStream(name)!;
            var buf = new byte[64 * 1024];
            int n;
            while ((n = s.Read(buf, 0, buf.Length)) > 0) i.AppendData(buf, 0, n);
        }
        // Sixteen bytes become 32 lowercase hex characters, the same truncation WorldHashWith
        // uses.
        return Convert.ToHexStringLower(i.GetHashAndReset().AsSpan(0, 16));
    }
}
