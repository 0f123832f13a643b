using System.Text.Json;

namespace So.Patcher;

/// <summary>A manifest that cannot be used: unsigned, signed with another key, or malformed.</summary>
public sealed class ManifestException(string message) : Exception(message);

/// <summary>manifest.signed: one line "SO-MANIFEST-1 &lt;base64 Ed25519 signature&gt;", then the
/// manifest JSON exactly as signed. The signature is checked before a byte of the JSON is read.</summary>
public static class SignedManifest
{
    private const string Magic = "SO-MANIFEST-1 ";

    /// <summary>The verified manifest, or a ManifestException; never "trust it anyway".</summary>
    public static ContentManifest Verify(byte[] file, byte[] publicKey)
    {
        var payload = SignedCatalog.SignedPayload(file, publicKey, Magic, "manifest", m => new ManifestException(m));

        ContentManifest manifest;
        try { manifest = JsonSerializer.Deserialize<ContentManifest>(payload, ContentManifest.Json) ?? throw new ManifestException("empty manifest"); }
        catch (JsonException e) { throw new ManifestException("manifest JSON: " + e.Message); }

        // Paths become file names under the install and hashes become blob names: both are
        // checked here, once, so nothing later can be pointed outside its folder.
        foreach (var f in manifest.Files)
        {
            if (f is null || !ContentManifest.IsSafePath(f.Path))
                throw new ManifestException("bad content path '" + f?.Path + "'");
            if (f.Size < 0 || f.Sha256 is not { Length: 64 } || f.Sha256.Any(c => !char.IsAsciiHexDigitLower(c)))
                throw new ManifestException("bad size or hash for " + f.Path);
        }
        return manifest;
    }
}
