namespace So.ClientCore;

/// <summary>Sign-in tokens: an access token and a refresh token, each with its expiry,
/// and the signed-in name.</summary>
public sealed record PlatformTokens(
    string AccessToken, DateTimeOffset AccessExpires,
    string RefreshToken, DateTimeOffset RefreshExpires,
    string Name = "");

/// <summary>Platform sign-in failed.</summary>
public sealed class PlatformSignInException(string message) : Exception(message);
