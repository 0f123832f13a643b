using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace So.ClientCore;

/// <summary>
/// The player's Something Online account as far as the client is concerned.
///
/// There is no password here. Signing in sends the player to the arcade: the game opens the arcade's own sign-in page in their browser, and when
/// they are done their browser comes back to a loopback listener the game is running for exactly that. The code that arrives there is exchanged
/// for tokens with a PKCE verifier.
///
/// The tokens are kept in an <see cref="ITokenVault"/> so the player stays signed in; the rest of the time they live in this process's memory.
///
/// A plain class, not thread-safe, and it never decides for the player. It returns what the arcade said and persists the rotation, and the UI does
/// the rest.
/// </summary>
public sealed class PlatformAccount
{
    /// <summary>Refresh a little ahead of expiry so a request in flight does not land on a token about to die.</summary>
    public static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(2);

    /// <summary>How long the player has to go through the arcade's pages before this gives up.</summary>
    public static readonly TimeSpan BrowserTimeout = TimeSpan.FromMinutes(5);

    /// <summary>The arcade's sign-in endpoints, always ending in a slash.</summary>
    public Uri Base { get; }

    public const string ClientId = "something-online-game";
    public const string DefaultBase = "https://id.arcade.example/connect/";
    private static readonly TimeSpan VaultLookEvery = TimeSpan.FromSeconds(5);
    /// <summary>The <c>prompt</c> sent when the next sign-in has to show the arcade's account picker.</summary>
    public const string ForcedPrompt = "login";

    /// <summary>The <c>max_age</c>, in seconds, sent with a forced sign-in.</summary>
    public const int ForcedMaxAgeSeconds = 30;

    /// <summary>
    /// The file that makes the next sign-in put the account picker up, kept beside the token vault's own file.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static string ChooseFlagPath => Path.Combine(Path.GetDirectoryName(DpapiTokenVault.DefaultPath)!, "arcade_choose_account");

    /// <summary>Whether the next sign-in carries <c>prompt</c> and <c>max_age</c>: set in this process, or by the flag file.</summary>
    public bool ChooseAccountNext => _choose || (_choosePath is not null && File.Exists(_choosePath));
    public const string Scope = "openid profile game offline_access";

    private readonly ITokenVault _vault;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly string? _choosePath;
    PlatformTokens? _tokens;
    bool _choose;
    DateTimeOffset _nextVaultLook;

    public PlatformAccount(Uri baseUri, ITokenVault vault, HttpClient? http = null, TimeProvider? time = null, string? choosePath = null)
    {
        // HTTPS, or plain HTTP only on loopback for a local test stack.
        if (baseUri.Scheme != Uri.UriSchemeHttps && !(baseUri.Scheme == Uri.UriSchemeHttp && baseUri.IsLoopback))
            throw new ArgumentException("The arcade must be reached over HTTPS.", nameof(baseUri));
        Base = baseUri.AbsoluteUri.EndsWith('/') ? baseUri : new Uri(baseUri.AbsoluteUri + '/');
        _vault = vault;
        // The default client gives up after 15 seconds, which surfaces as TaskCanceledException.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _time = time ?? TimeProvider.System;
        _tokens = vault.Load();
        _choosePath = choosePath;
    }

    /// <summary>The real arrangement: the arcade in front of it, tokens in this machine's own keychain.</summary>
    [SupportedOSPlatform("windows")]
    public static PlatformAccount ForThisUser() => new(
        new Uri(Environment.GetEnvironmentVariable("SO_SSO_BASE") is { Length: > 0 } env ? env : DefaultBase),
        new DpapiTokenVault(DpapiTokenVault.DefaultPath),
        choosePath: ChooseFlagPath);

    public bool SignedIn
    {
        get
        {
            // While signed out, the vault is re-read at most every five seconds. A sign-in by
            // another process is then noticed without loading the vault on every call.
            // _nextVaultLook starts at its default, so the first check runs at once.
            if (_tokens is null && _time.GetUtcNow() >= _nextVaultLook)
            {
                _nextVaultLook = _time.GetUtcNow() + VaultLookEvery;
                _tokens = _vault.Load();
            }
            // Signed in means the refresh token is still valid. The access token may already have
            // expired and will be refreshed on demand.
            return _tokens is { RefreshExpires: var r } && r > _time.GetUtcNow();
        }
    }
    /// <summary>Who the arcade says is signed in. For showing the player which account they are in — never for deciding anything with.</summary>
    public string Name => _tokens?.Name ?? "";

    public Uri AuthorizeUri(string redirect, string state, string challenge)
    {
        // prompt=login&max_age=30 makes the arcade show its account picker instead of going straight on. Only once the chooser flag says so.
        var pairs = new List<KeyValuePair<string, string>>
        {
            new("response_type", "code"), new("client_id", ClientId),
            new("redirect_uri", redirect), new("state", state),
            new("code_challenge", challenge), new("code_challenge_method", "S256"),
            // `offline_access` is what gets a refresh token issued, which is what sign-out revokes.
            new("scope", Scope),
        };
        if (ChooseAccountNext)
        {
            pairs.Add(new("prompt", ForcedPrompt));
            // Invariant culture, so the value is always "30" whatever the player's locale.
            pairs.Add(new("max_age", ForcedMaxAgeSeconds.ToString(CultureInfo.InvariantCulture)));
        }
        var query = string.Join('&', pairs.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        return new Uri(Base, "authorize?" + query);
    }

    /// <summary>
    /// Sends the player through the arcade's account pages and comes back signed in. <paramref name="openBrowser"/> is given the address to go to and
    /// is not expected to wait for anyone — it opens it and returns, and this method waits for the browser to come back to the listener this is
    /// running. Only a request whose state matches the one that went out is accepted.
    /// </summary>
    public async Task<PlatformTokens> SignInAsync(Action<Uri> openBrowser, CancellationToken ct = default)
    {
        // 32 random bytes give a 43-character verifier. The challenge is the base64url SHA-256 of
        // its ASCII bytes, as S256 requires.
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

        // Port 0, not a fixed port: the OS picks one nobody else is using, so a second copy of the game cannot collide with this.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            // This exact string is sent again with the code exchange, and both must match.
            var redirect = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/callback";
            openBrowser(AuthorizeUri(redirect, state, challenge));

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(BrowserTimeout);
            var code = await WaitForCodeAsync(listener, state, timeout.Token);

            // Only the caller's token applies here. The five-minute browser deadline covers
            // waiting for the callback, not the exchange.
            var issued = await TokenRequestAsync(new()
            {
                ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirect,
                ["client_id"] = ClientId, ["code_verifier"] = verifier,
            }, ct) ?? throw new PlatformSignInException(ClientText.T("The arcade did not accept the sign-in. Try again."));
            // Reached only after a successful exchange. A cancelled, refused or failed sign-in
            // keeps the picker request for the next try.
            Keep(issued);
            // The page read the flag before the file was cleared, in the process that put it up.
            SetChoose(false);
            return issued;
        }
        finally
        {
            // Runs on success, timeout and error alike, so the port is always released.
            listener.Stop();
        }
    }

    static async Task<string?> ReadTargetAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        int read = 0;
        // One request is all this will ever be, and its URL is what is wanted. Read until the header terminator rather than assuming one read had the
        // whole of it, and never past the buffer.
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0)
                break;
            read += n;
            if (buffer.AsSpan(0, read).IndexOf("\r\n\r\n"u8) >= 0)
                break;
        }
        var line = Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0].Split(' ');
        // Only "GET <path> HTTP/x" with a path starting '/' is accepted. Anything else, including
        // a request line cut off by the 8 KB buffer, gives null and a 404.
        return line.Length == 3 && line[0] == "GET" && line[1].StartsWith('/') ? line[1] : null;
    }

    static Dictionary<string, string> ParseQuery(string query)
    {
        var pairs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString((eq < 0 ? pair : pair[..eq]).Replace('+', ' '));
            // TryAdd keeps the first occurrence, so a repeated state or code cannot replace the
            // earlier one. A pair without '=' maps to an empty value.
            pairs.TryAdd(key, eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' ')));
        }
        return pairs;
    }

    static async Task RespondAsync(NetworkStream stream, int status, string message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Something Online</title>"
            + "<body style=\"font:16px system-ui;background:#0d1117;color:#e6edf3;padding:40px\"><p>" + WebUtility.HtmlEncode(message) + "</p>");
        // Content-Length is the UTF-8 byte count, which can exceed the message's character count.
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Error")}\r\nContent-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, ct);
        await stream.WriteAsync(body, ct);
    }

    /// <summary>
    /// Waits until the browser comes back to <paramref name="listener"/> with an answer to this sign-in, and answers it. Anything else that connects
    /// — a scanner poking the port, a request for another path, a request with the wrong state in it — is answered and ignored, which is why the
    /// listener stays up until the state matches instead of being closed after one request.
    /// </summary>
    static async Task<string> WaitForCodeAsync(TcpListener listener, string state, CancellationToken ct)
    {
        while (true)
        {
            using var client = await listener.AcceptTcpClientAsync(ct);
            await using var stream = client.GetStream();

            // A connection that sends nothing must not be able to hold the only place this game listens. The overall deadline catches a slow
            // sign-in; this is for a socket that is open and says nothing at all.
            using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            readTimeout.CancelAfter(TimeSpan.FromSeconds(5));
            string? target;
            try { target = await ReadTargetAsync(stream, readTimeout.Token); }
            // A silent connection cut off here is not a failed sign-in; it gets no answer and the wait goes on.
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { continue; }

            // The path is compared without its query. "/callback?x=1" matches, while "/callback/"
            // and "/callbackx" get a 404.
            if (target is null || target[..(target.IndexOf('?') is >= 0 and var mark ? mark : target.Length)] != "/callback")
            {
                await RespondAsync(stream, 404, ClientText.T("Not found."), ct);
                continue;
            }
            // With no '?', this parses "/callback" itself as a query. It has no state, so the
            // request gets a 400.
            var query = ParseQuery(target[(target.IndexOf('?') + 1)..]);

            // The state is compared in fixed time, on its bytes.
            if (!query.TryGetValue("state", out var got) || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(got), Encoding.ASCII.GetBytes(state)))
            {
                await RespondAsync(stream, 400, ClientText.T("This sign-in did not come from your game. Start again from the game."), ct);
                continue;
            }
            // Checked only after the state matched, so a stray request carrying error= cannot end
            // this sign-in.
            if (query.TryGetValue("error", out var error))
            {
                await RespondAsync(stream, 200, ClientText.T("Sign-in cancelled. You can close this tab."), ct);
                throw new PlatformSignInException(ClientText.T(error == "access_denied" ? "Sign-in was cancelled." : "The arcade refused the sign-in."));
            }
            // A code must be 1 to 512 characters. Anything else is answered and the wait goes on.
            if (!query.TryGetValue("code", out var code) || code.Length is 0 or > 512)
            {
                await RespondAsync(stream, 400, ClientText.T("No sign-in code arrived. Start again from the game."), ct);
                continue;
            }

            await RespondAsync(stream, 200, ClientText.T("Signed in. You can close this tab and return to Something Online."), ct);
            return code;
        }
    }

    /// <summary>A token that is still good for at least a little longer; refreshes and rotates when it needs to. Null when there is no session any more.</summary>
    public async Task<string?> AccessTokenAsync(CancellationToken ct = default)
    {
        var tokens = Synced();
        if (tokens is null) return null;
        var now = _time.GetUtcNow();
        // Example: access expires at 10:00, so it is handed out until 9:58 and refreshed after
        // that.
        if (tokens.AccessExpires - RefreshMargin > now) return tokens.AccessToken;
        if (tokens.RefreshExpires <= now)
        {
            Forget();
            return null;
        }
        return (await RefreshAsync(tokens, ct))?.AccessToken;
    }

    /// <summary>For a server that has just said no to the token <see cref="AccessTokenAsync"/> gave it.</summary>
    public async Task<string?> RenewAsync(CancellationToken ct = default)
    {
        var before = _tokens;
        var tokens = Synced();
        if (tokens is null) return null;
        // Take a newer stored token only if it outlives the one the server just refused and is not
        // inside the refresh margin. Otherwise the refused token could come straight back to the
        // caller without a refresh.
        if (before is not null && !ReferenceEquals(tokens, before) && tokens.AccessExpires > before.AccessExpires
            && tokens.AccessExpires - RefreshMargin > _time.GetUtcNow())
            return tokens.AccessToken;
        if (tokens.RefreshExpires <= _time.GetUtcNow())
        {
            Forget();
            return null;
        }
        return (await RefreshAsync(tokens, ct))?.AccessToken;
    }

    async Task<PlatformTokens?> RefreshAsync(PlatformTokens tokens, CancellationToken ct)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            // Sending the stored refresh token is what rotates it.
            var issued = await TokenRequestAsync(new()
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = tokens.RefreshToken, ["client_id"] = ClientId,
            }, ct);
            if (issued is not null)
            {
                Keep(issued);
                return issued;
            }

            // The first failure checks the vault at once. Later failures wait 250 ms first, giving
            // another sender time to finish saving its rotation.
            if (attempt > 0)
                await Task.Delay(250, ct);

            // Before concluding anything, look at what is actually stored. If another sender rotated the token while this request was in flight,
            // the arcade has refused a token that is now stale, and the player is still signed in with what is on disk.
            if (_vault.Load() is { } fresher && fresher.RefreshToken != tokens.RefreshToken)
            {
                _tokens = fresher;
                if (fresher.AccessExpires - RefreshMargin > _time.GetUtcNow())
                    return fresher;       // another sender already finished the rotation and kept it
                // Up to three attempts in all. A refusal with no newer token in the vault uses one
                // up without changing the token sent, so the same token is tried again.
                tokens = fresher;         // still expired: go round again and rotate what is actually held
                continue;
            }
        }

        // Not signed in any more. The stored tokens are cleared only if they are still the refused ones, so a sign-in that happened in the
        // meantime is not thrown away.
        _tokens = null;
        var onDisk = _vault.Load();
        // Clear the vault only if it is empty or still holds the refused refresh token. A
        // different token there means a newer sign-in that must survive.
        if (onDisk is null || onDisk.RefreshToken == tokens.RefreshToken)
            _vault.Clear();
        return null;
    }

    /// <summary>
    /// The tokens, checked against what the vault holds rather than only against what this instance last kept, so a rotation stored by another
    /// sender is picked up.
    /// </summary>
    PlatformTokens? Synced()
    {
        if (_vault.Load() is { } stored
            && (_tokens is null || (stored.RefreshToken != _tokens.RefreshToken && stored.AccessExpires >= _tokens.AccessExpires)))
            _tokens = stored;
        return _tokens;
    }

    /// <summary>
    /// Signs in first when <paramref name="openBrowser"/> is given, then returns an access token; all of it run off the caller's thread.
    /// </summary>
    public Task<string?> ConnectTokenAsync(Action<Uri>? openBrowser, CancellationToken ct = default)
        => Task.Run(async () =>
        {
            if (openBrowser is not null)
                await SignInAsync(openBrowser, ct);
            return await AccessTokenAsync(ct);
        }, ct);

    /// <summary>
    /// Sign-out is <see cref="SignOutAsync(bool, CancellationToken)"/> with the account picker asked for on the next sign-in.
    /// </summary>
    public Task SignOutAsync(CancellationToken ct = default) => SignOutAsync(true, ct);

    public async Task SignOutAsync(bool chooseAccount, CancellationToken ct = default)
    {
        // Taken before Forget clears it, so the refresh token can still be revoked.
        var tokens = _tokens;
        // Asked before the tokens are forgotten.
        if (chooseAccount)
            SetChoose(true);
        Forget();
        if (tokens is null) return;
        try
        {
            // Best-effort: a sign-out on a machine with no connection is still a sign-out here, with the tokens already forgotten.
            using var response = await _http.PostAsync(new Uri(Base, "revoke"), new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["token"] = tokens.RefreshToken, ["client_id"] = ClientId,
            }), ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    /// <summary>
    /// Puts the chooser up on the next sign-in, or takes it back down, in this process and in the flag file. Best-effort on the file: a game run
    /// from somewhere the file cannot be written still signs in. Not a secret — it holds no token, only whether to show a prompt.
    /// </summary>
    void SetChoose(bool on)
    {
        _choose = on;
        if (_choosePath is null) return;
        try
        {
            if (on)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_choosePath)!);
                // The file is left empty, because its existence is the whole signal.
                File.WriteAllText(_choosePath, "");
            }
            else if (File.Exists(_choosePath))
                File.Delete(_choosePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Memory is set first, so this instance keeps the new tokens even if saving to the vault
    /// throws.
    /// </summary>
    void Keep(PlatformTokens tokens) { _tokens = tokens; _vault.Save(tokens); }
    void Forget() { _tokens = null; _vault.Clear(); }

    async Task<PlatformTokens?> TokenRequestAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        using var response = await _http.PostAsync(new Uri(Base, "token"), new FormUrlEncodedContent(form), ct);
        // A rejected grant — an expired or re-used code or refresh token — comes back as `null`, which means "sign in normally". Any other failure
        // is a real one and is said so.
        if (response.StatusCode == HttpStatusCode.BadRequest)
            return null;
        if (!response.IsSuccessStatusCode)
            throw new PlatformSignInException(ClientText.F("The arcade could not sign you in right now ({0}).", (int)response.StatusCode));

        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(ct));
        var root = document.RootElement;
        var now = _time.GetUtcNow();
        // GetProperty throws if access_token, expires_in or refresh_token is missing from a
        // success response.
        var access = root.GetProperty("access_token").GetString()!;
        return new(
            access,
            now.AddSeconds(root.GetProperty("expires_in").GetInt32()),
            root.GetProperty("refresh_token").GetString()!,
            // The refresh token's remaining life, thirty days when the arcade does not say.
            now.AddSeconds(root.TryGetProperty("refresh_expires_in", out var rx) ? rx.GetInt32() : TimeSpan.FromDays(30).TotalSeconds),
            NameIn(access));
    }

    /// <summary>The <c>name</c> claim of the access token. Display only — nothing the client decides with this.</summary>
    static string NameIn(string jwt)
    {
        try
        {
            // The payload is the second dot-separated segment. A token with no dot throws
            // IndexOutOfRangeException, and it becomes an empty name.
            using var doc = JsonDocument.Parse(Base64Url.DecodeFromChars(jwt.Split('.')[1].AsSpan()));
            return doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()! : "";
        }
        catch (Exception ex) when (ex is FormatException or JsonException or IndexOutOfRangeException)
        {
            return "";
        }
    }
}
