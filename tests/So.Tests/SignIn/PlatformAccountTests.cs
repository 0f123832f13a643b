using System.Net;
using System.Web;
using So.ClientCore;
using So.Stub.Sso;

namespace So.Tests.SignIn;

/// <summary>
/// PlatformAccount's own browser sign-in, renewal and sign-out, against the sign-in platform's stand-in on loopback. The stand-in
/// follows the authorize address where Program.PlatformSignIn would open the player's browser.
/// </summary>
public sealed class PlatformAccountTests : IDisposable
{
    readonly Clock _clock = new();
    readonly MemoryVault _vault = new();
    readonly SsoStub _sso;
    /// <summary>
    /// Bounds every sign-in and browser follow, so a wait that never ends fails the test instead of
    /// hanging it.
    /// </summary>
    readonly CancellationTokenSource _deadline = new(TimeSpan.FromSeconds(20));
    Task<HttpStatusCode>? _browser;

    public PlatformAccountTests() => _sso = new SsoStub(time: _clock);

    public void Dispose()
    {
        _sso.Dispose();
        _deadline.Dispose();
    }

    /// <summary>
    /// Every account shares the stub's clock, so moving _clock.Now moves token expiry for both
    /// sides at once.
    /// </summary>
    PlatformAccount Account(ITokenVault? vault = null) => new(_sso.Base, vault ?? _vault, time: _clock);

    /// <summary>
    /// Starts following without awaiting, so SignInAsync can keep waiting for the callback while
    /// the browser works.
    /// </summary>
    void Browser(Uri url) => _browser = SsoStub.FollowAsync(url, _deadline.Token);

    async Task<PlatformTokens> SignIn(PlatformAccount account)
    {
        var tokens = await account.SignInAsync(Browser, _deadline.Token);
        // The browser task ends only after the callback has answered, and OK means the account
        // accepted it.
        Assert.Equal(HttpStatusCode.OK, await _browser!);
        return tokens;
    }

    /// <summary>
    /// A second vault with its own copy of the tokens, standing for another copy of the game left
    /// holding them.
    /// </summary>
    static MemoryVault Holding(PlatformTokens tokens)
    {
        var vault = new MemoryVault();
        vault.Save(tokens);
        return vault;
    }

    [Fact]
    public async Task SigningInThroughTheBrowserKeepsTheAccessTokenInTheVault()
    {
        var account = Account();
        var tokens = await SignIn(account);

        Assert.Equal(tokens, _vault.Load());
        Assert.True(account.SignedIn);
        Assert.Equal(_sso.Player, account.Name);
        Assert.Equal(_sso.Player, _sso.PlayerOf(tokens.AccessToken));
    }

    [Fact]
    public async Task ACallbackWithoutThisSignInsStateIsTurnedAwayAndTheWaitGoesOn()
    {
        var account = Account();
        HttpStatusCode forged = 0;
        var tokens = await account.SignInAsync(url => _browser = Task.Run(async () =>
        {
            using var http = new HttpClient();
            var redirect = HttpUtility.ParseQueryString(url.Query)["redirect_uri"];
            // A callback whose state the account never issued must get 400 and must not end the
            // wait; the real follow after it still completes the sign-in.
            forged = (await http.GetAsync(redirect + "?code=stolen&state=other", _deadline.Token)).StatusCode;
            return await SsoStub.FollowAsync(url, _deadline.Token);
        }), _deadline.Token);

        Assert.Equal(HttpStatusCode.BadRequest, forged);
        Assert.Equal(HttpStatusCode.OK, await _browser!);
        Assert.Equal(tokens, _vault.Load());
    }

    [Fact]
    public async Task RenewingRotatesTheTokensAndACopyLeftWithTheSpentRefreshTokenIsSignedOut()
    {
        var account = Account();
        var first = await SignIn(account);

        var fresh = await account.RenewAsync(_deadline.Token);

        Assert.NotNull(fresh);
        Assert.NotEqual(first.AccessToken, fresh);
        Assert.Equal(fresh, _vault.Load()!.AccessToken);
        Assert.NotEqual(first.RefreshToken, _vault.Load()!.RefreshToken);
        Assert.Equal(_sso.Player, _sso.PlayerOf(fresh));

        var stale = Holding(first);
        // The renewal spent the old refresh token, so a copy still holding it gets null and has
        // its vault cleared.
        Assert.Null(await Account(stale).RenewAsync(_deadline.Token));
        Assert.Null(stale.Load());
    }

    [Fact]
    public async Task AnAccessTokenNearItsEndIsRenewedBeforeItIsHandedOutAndADeadSessionIsForgotten()
    {
        var account = Account();
        var first = await SignIn(account);
        Assert.Equal(first.AccessToken, await account.AccessTokenAsync(_deadline.Token));

        // Exactly RefreshMargin before expiry already counts as near the end.
        _clock.Now = first.AccessExpires - PlatformAccount.RefreshMargin;
        var next = await account.AccessTokenAsync(_deadline.Token);
        Assert.NotEqual(first.AccessToken, next);
        Assert.Equal(_sso.Player, _sso.PlayerOf(next!));

        // At the refresh token's own expiry the session cannot be renewed.
        _clock.Now = _vault.Load()!.RefreshExpires;
        Assert.Null(await account.AccessTokenAsync(_deadline.Token));
        Assert.Null(_vault.Load());
        Assert.False(account.SignedIn);
    }

    [Fact]
    public async Task SigningOutClearsTheVaultRevokesTheRefreshTokenAndPutsTheAccountPickerUpNextTime()
    {
        var account = Account();
        var tokens = await SignIn(account);

        await account.SignOutAsync(_deadline.Token);

        Assert.Null(_vault.Load());
        Assert.False(account.SignedIn);
        Assert.Null(await Account(Holding(tokens)).RenewAsync(_deadline.Token));

        Uri? asked = null;
        await account.SignInAsync(url => Browser(asked = url), _deadline.Token);
        // The next sign-in after signing out forces the login prompt, and that sign-in uses up
        // ChooseAccountNext.
        Assert.Contains("prompt=login", asked!.Query);
        Assert.Contains("max_age=30", asked.Query);
        Assert.False(account.ChooseAccountNext);
    }

    [Fact]
    public async Task TheConnectTokenIsOneThePlatformVouchesForAndSigningInHappensOnlyWhenAsked()
    {
        var account = Account();
        // With no browser to open, a signed-out account returns null rather than starting a
        // sign-in.
        Assert.Null(await account.ConnectTokenAsync(null, _deadline.Token));

        var token = await account.ConnectTokenAsync(Browser, _deadline.Token);

        Assert.Equal(_sso.Player, _sso.PlayerOf(token!));
        // Once signed in, the same token comes back without a browser.
        Assert.Equal(token, await account.ConnectTokenAsync(null, _deadline.Token));
    }

    sealed class MemoryVault : ITokenVault
    {
        PlatformTokens? _tokens;
        public PlatformTokens? Load() => _tokens;
        public void Save(PlatformTokens tokens) => _tokens = tokens;
        public void Clear() => _tokens = null;
    }

    sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }
}
