// Runs the game server stand-in (GameServerStub) as a program of its own:
//   So.Stub.Server [port]      (or SO_SERVER_PORT; 7777 when neither is given)
// The link key pair is kept where a client on this machine looks for the host's public key:
// LinkKeys.DefaultKeyPath with link_key.pub beside it, and the public half also at
// SO_LINK_KEY_PUB when that is set. A dev token is kept in dev_client_token.txt beside them,
// where the game's dev-token path reads it. SO_SSO_KEY, when set, is the sign-in stand-in's
// signing key: connect tokens it signed are accepted. SO_INVITES lists accepted invite codes
// (comma-separated), SO_STAFF the pilot names told they are staff. It runs until Ctrl+C.
using System.Security.Cryptography;
using System.Text;
using So.Link;

namespace So.Stub.Server;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string? port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SO_SERVER_PORT");
        using var key = LinkKeyPair.LoadOrCreate(LinkKeys.DefaultKeyPath);
        if (Environment.GetEnvironmentVariable("SO_LINK_KEY_PUB") is { Length: > 0 } pub)
            File.WriteAllText(pub, key.Public.Text + "\n");
        string tokenPath = Path.Combine(LinkKeys.DataFolder, "dev_client_token.txt");
        if (!File.Exists(tokenPath))
            File.WriteAllText(tokenPath, Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) + "\n");
        string devToken = File.ReadAllText(tokenPath).Trim();
        byte[]? ssoKey = Environment.GetEnvironmentVariable("SO_SSO_KEY") is { Length: > 0 } k ? Encoding.UTF8.GetBytes(k) : null;
        string[] invites = (Environment.GetEnvironmentVariable("SO_INVITES") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string[] staff = (Environment.GetEnvironmentVariable("SO_STAFF") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        using var server = new GameServerStub(port is { Length: > 0 } ? int.Parse(port) : 7777, key, ssoKey, devToken, invites, staff);
        Console.WriteLine($"Game server stand-in on 127.0.0.1:{server.Port}, link key {key.Public.Text}");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }
}
