// Runs the sign-in platform stand-in (SsoStub: the arcade's OAuth service) as a program of its own:
//   So.Stub.Sso [port]      (or SO_SSO_PORT; a free port when neither is given)
// SO_SSO_KEY, when set, is the token signing key a game-server stand-in checks connect tokens with.
// It prints the SO_SSO_BASE to give the game, and runs until Ctrl+C.
using System.Text;

namespace So.Stub.Sso;

public static class Program
{
    public static async Task Main(string[] args)
    {
        string? port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SO_SSO_PORT");
        byte[]? key = Environment.GetEnvironmentVariable("SO_SSO_KEY") is { Length: > 0 } k ? Encoding.UTF8.GetBytes(k) : null;
        using var sso = new SsoStub(port is { Length: > 0 } ? int.Parse(port) : 0, key);
        Console.WriteLine("SO_SSO_BASE=" + sso.Base);
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }
}
