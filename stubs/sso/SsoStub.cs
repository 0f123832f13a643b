// Stand-in for the arcade's sign-in platform: the OAuth 2 / OpenID service that So.ClientCore's
// PlatformAccount reaches at SO_SSO_BASE (https://id.arcade.example/connect/ in the real game).
// The real service is not part of this project; this answers, on loopback only, exactly the
// endpoints the code calls:
//   GET  authorize  redirects straight back to the game's loopback redirect with a code and the
//                   state (no login page: the player is always the one this stand-in was given);
//   POST token      authorization_code (checking the PKCE verifier against the S256 challenge) and
//                   refresh_token (single use: every refresh rotates it);
//   POST revoke     forgets a refresh token.
// Access tokens are HS256-signed JWTs (sub, name, aud, iat, exp) that a game server holding the
// same key can check offline with PlayerOf (and when it runs out with ExpiresOf); FollowAsync does
// what the player's browser would do.
using System.Buffers.Text;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace So.Stub.Sso;

public sealed class SsoStub : IDisposable
{
    public const string ClientId = "something-online-game";
    public static readonly TimeSpan AccessLife = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan RefreshLife = TimeSpan.FromDays(30);
    static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(1);

    record Grant(string Challenge, string Redirect, DateTimeOffset Expires);
    record Session(DateTimeOffset Expires);

    readonly HttpListener _listener = new();
    readonly byte[] _key;
    readonly TimeProvider _time;
    readonly object _gate = new();
    readonly Dictionary<string, Grant> _codes = new(StringComparer.Ordinal);
    readonly Dictionary<string, Session> _refresh = new(StringComparer.Ordinal);

    /// <summary>The endpoints' base, what SO_SSO_BASE is set to: http://127.0.0.1:port/connect/.</summary>
    public Uri Base { get; }
    /// <summary>Who signs in: the token's subject and name.</summary>
    public string Player { get; }

    /// <param name="port">0 picks a free loopback port.</param>
    /// <param name="key">The signing key a game server checks tokens with; random when not given.</param>
    public SsoStub(int port = 0, byte[]? key = null, string player = "Test Pilot", TimeProvider? time = null)
    {
        _key = key ?? RandomNumberGenerator.GetBytes(32);
        _time = time ?? TimeProvider.System;
        Player = player;
        for (int attempt = 0; ; attempt++)
        {
            int p = port != 0 ? port : FreePort();
            _listener.Prefixes.Add($"http://127.0.0.1:{p}/");
            try
            {
                _listener.Start();
                Base = new Uri($"http://127.0.0.1:{p}/connect/");
                break;
            }
            catch (HttpListenerException) when (port == 0 && attempt < 5)
            {
                // Someone took the free port between looking and listening: look again.
                _listener.Prefixes.Clear();
            }
        }
        _ = Task.Run(ServeAsync);
    }

    static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// The browser's part: goes to <paramref name="authorize"/> and then to where it redirects (the game's loopback listener), and
    /// returns the status of that last page.
    /// </summary>
    public static async Task<HttpStatusCode> FollowAsync(Uri authorize, CancellationToken ct = default)
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var first = await browser.GetAsync(authorize, ct);
        if (first.Headers.Location is not { } back)
            return first.StatusCode;
        using var last = await browser.GetAsync(back, ct);
        return last.StatusCode;
    }

    /// <summary>The player a connect (access) token was issued to, or null when it is not one this stand-in signed or has expired.</summary>
    public string? PlayerOf(string token) => PlayerOf(token, _key, _time.GetUtcNow());

    /// <summary>The check a game server holding the key makes, without asking the platform.</summary>
    public static string? PlayerOf(string token, byte[] key, DateTimeOffset now)
    {
        var parts = token.Split('.');
        if (parts.Length != 3)
            return null;
        try
        {
            var signature = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(signature, Base64Url.DecodeFromChars(parts[2])))
                return null;
            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var root = payload.RootElement;
            if (root.GetProperty("aud").GetString() != ClientId || root.GetProperty("exp").GetInt64() <= now.ToUnixTimeSeconds())
                return null;
            return root.GetProperty("sub").GetString();
        }
        catch (Exception ex) when (ex is FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>When a token <see cref="PlayerOf(string, byte[], DateTimeOffset)"/> accepted runs out.</summary>
    public static DateTimeOffset ExpiresOf(string token)
    {
        using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(token.Split('.')[1]));
        return DateTimeOffset.FromUnixTimeSeconds(payload.RootElement.GetProperty("exp").GetInt64());
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var request = context.Request;
            string path = request.Url!.AbsolutePath;
            (int status, string body) = (request.HttpMethod, path) switch
            {
                ("GET", "/connect/authorize") => Authorize(request.QueryString, response),
                ("POST", "/connect/token") => Token(ReadForm(request)),
                ("POST", "/connect/revoke") => Revoke(ReadForm(request)),
                _ => (404, ""),
            };
            response.StatusCode = status;
            response.ContentType = body.StartsWith('{') ? "application/json" : "text/plain";
            response.Headers["Cache-Control"] = "no-store";
            var bytes = Encoding.UTF8.GetBytes(body);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        finally
        {
            response.Close();
        }
    }

    static NameValueCollection ReadForm(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return HttpUtility.ParseQueryString(reader.ReadToEnd());
    }

    (int, string) Authorize(NameValueCollection query, HttpListenerResponse response)
    {
        string? redirect = query["redirect_uri"];
        // Only ever back to the game's own loopback listener, and only for a code with an S256 challenge.
        if (query["client_id"] != ClientId || !Uri.TryCreate(redirect, UriKind.Absolute, out var back)
            || back.Scheme != Uri.UriSchemeHttp || !back.IsLoopback || query["response_type"] != "code"
            || query["code_challenge_method"] != "S256" || query["code_challenge"] is not { Length: > 0 } challenge)
            return (400, "invalid_request");
        string code = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
        lock (_gate)
            _codes[code] = new Grant(challenge, redirect!, _time.GetUtcNow() + CodeLife);
        response.RedirectLocation = redirect + "?code=" + code + "&state=" + Uri.EscapeDataString(query["state"] ?? "");
        return (302, "");
    }

    (int, string) Token(NameValueCollection form)
    {
        if (form["client_id"] != ClientId)
            return Refused("invalid_client");
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            switch (form["grant_type"])
            {
                case "authorization_code":
                    // A code is good once, for the redirect it was issued to, and only with the verifier behind its challenge.
                    if (form["code"] is not { } code || !_codes.Remove(code, out var grant) || grant.Expires <= now
                        || form["redirect_uri"] != grant.Redirect || form["code_verifier"] is not { } verifier
                        || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != grant.Challenge)
                        return Refused("invalid_grant");
                    return Issue(now);
                case "refresh_token":
                    // Rotation: the refresh token sent is spent whatever happens next.
                    if (form["refresh_token"] is not { } refresh || !_refresh.Remove(refresh, out var session) || session.Expires <= now)
                        return Refused("invalid_grant");
                    return Issue(now);
                default:
                    return Refused("unsupported_grant_type");
            }
        }
    }

    (int, string) Revoke(NameValueCollection form)
    {
        // As RFC 7009 has it: 200 whether or not the token was known.
        if (form["token"] is { } token)
            lock (_gate)
                _refresh.Remove(token);
        return (200, "");
    }

    static (int, string) Refused(string error) => (400, JsonSerializer.Serialize(new { error }));

    (int, string) Issue(DateTimeOffset now)
    {
        string refresh = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        _refresh[refresh] = new Session(now + RefreshLife);
        return (200, JsonSerializer.Serialize(new
        {
            access_token = Sign(now),
            token_type = "Bearer",
            expires_in = (int)AccessLife.TotalSeconds,
            refresh_token = refresh,
            refresh_expires_in = (int)RefreshLife.TotalSeconds,
        }));
    }

    string Sign(DateTimeOffset now)
    {
        string head = Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8);
        string body = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            sub = Player, name = Player, aud = ClientId,
            jti = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(9)),
            iat = now.ToUnixTimeSeconds(), exp = (now + AccessLife).ToUnixTimeSeconds(),
        }));
        return head + "." + body + "." + Base64Url.EncodeToString(HMACSHA256.HashData(_key, Encoding.ASCII.GetBytes(head + "." + body)));
    }
}
