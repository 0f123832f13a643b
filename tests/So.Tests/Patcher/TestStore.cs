using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using So.Patcher;

namespace So.Tests.Patcher;

/// <summary>A temp content store (blobs at &lt;hh&gt;/&lt;sha256&gt;, manifest.signed) and an
/// install folder, with an Ed25519 key pair made for this test only.</summary>
internal sealed class TestStore : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "so-patcher-" + Guid.NewGuid().ToString("N"));
    public string Store => Path.Combine(Root, "store");
    public string Install => Path.Combine(Root, "install");
    public byte[] PublicKey { get; }
    private readonly byte[] _privateKey;

    public TestStore() => (_privateKey, PublicKey) = NewKey();

    public static (byte[] Private, byte[] Public) NewKey()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return (((Ed25519PrivateKeyParameters)pair.Private).GetEncoded(), ((Ed25519PublicKeyParameters)pair.Public).GetEncoded());
    }

    /// <summary>Writes each file's blob and a signed manifest listing them; returns the manifest.</summary>
    public ContentManifest Publish(long serial, string version, IReadOnlyDictionary<string, string> files,
        string minClient = "", byte[]? signWith = null)
    {
        var manifest = new ContentManifest { Serial = serial, Version = version, MinClient = minClient };
        foreach (var (path, text) in files)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
            Directory.CreateDirectory(Path.Combine(Store, sha[..2]));
            File.WriteAllBytes(Path.Combine(Store, sha[..2], sha), bytes);
            manifest.Files.Add(new ContentFile(path, bytes.Length, sha));
        }
        File.WriteAllBytes(Path.Combine(Store, "manifest.signed"), Sign(manifest, signWith ?? _privateKey));
        return manifest;
    }

    public static byte[] Sign(ContentManifest manifest, byte[] privateKey)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, ContentManifest.Json);
        var signer = new Ed25519Signer();
        signer.Init(true, new Ed25519PrivateKeyParameters(privateKey, 0));
        signer.BlockUpdate(payload, 0, payload.Length);
        var line = Encoding.ASCII.GetBytes("SO-MANIFEST-1 " + Convert.ToBase64String(signer.GenerateSignature()) + "\n");
        return [.. line, .. payload];
    }

    public PatchOptions Options(string contentUrl, string clientVersion = "1.0.0", int retries = 2) => new()
    {
        ContentUrl = contentUrl,
        PublicKey = PublicKey,
        ContentDir = Install,
        ClientVersion = clientVersion,
        Retries = retries,
    };

    public string Installed(string path) => File.ReadAllText(InstallState.FullPath(Install, path));

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
