using System;

namespace So.Contracts;

/// <summary>
/// Client → server handshake.
/// </summary>
[Message(1)]
public sealed record Hello
{
    /// <summary>
    /// The protocol version.
    /// </summary>
    [Field(1)]
    public uint ProtocolVersion { get; init; }

    /// <summary>
    /// The client binary's build id.
    /// </summary>
    [Field(2, MaxLength = 64)]
    public string ClientBuild { get; init; } = "";

    /// <summary>
    /// This install's guid.
    /// </summary>
    [Field(3)]
    public Guid InstallId { get; init; }

    /// <summary>
    /// The origin slug.
    /// </summary>
    [Field(4, MaxLength = 16)]
    public string Origin { get; init; } = "";

    /// <summary>
    /// The sim build id.
    /// </summary>
    [Field(5, MaxLength = 32)]
    public string SimBuild { get; init; } = "";

    /// <summary>
    /// The content fingerprint.
    /// </summary>
    [Field(6, MaxLength = 64)]
    public string ContentHash { get; init; } = "";

    /// <summary>
    /// The client catalog's persisted serial.
    /// </summary>
    [Field(7)]
    public long CatalogSerial { get; init; }

    /// <summary>
    /// The client's world hash.
    /// </summary>
    [Field(8, MaxLength = 32)]
    public string WorldHash { get; init; } = "";

    /// <summary>
    /// The picked realm start's guid.
    /// </summary>
    [Field(9)]
    public Guid RealmStart { get; init; }
}

/// <summary>
/// Server → client, reply to Hello.
/// </summary>
[Message(2)]
public sealed record Welcome
{
    /// <summary>
    /// The session's id.
    /// </summary>
    [Field(1)]
    public Guid SessionId { get; init; }

    /// <summary>
    /// The server's sim tick.
    /// </summary>
    [Field(2)]
    public long ServerTick { get; init; }

    /// <summary>
    /// The server's tick rate.
    /// </summary>
    [Field(3)]
    public int TickRate { get; init; }

    /// <summary>
    /// The caller's ship.
    /// </summary>
    [Field(4)]
    public uint YourShipId { get; init; }

    /// <summary>
    /// The orbit clock.
    /// </summary>
    [Field(5)]
    public long OrbitClock { get; init; }

    /// <summary>
    /// The session's origin.
    /// </summary>
    [Field(6, MaxLength = 16)]
    public string Origin { get; init; } = "";
}

/// <summary>
/// Client → server.
/// </summary>
[Message(3)]
public sealed record Ping
{
    /// <summary>
    /// The client's time in milliseconds.
    /// </summary>
    [Field(1)]
    public long ClientTimeMs { get; init; }
}

/// <summary>
/// Server → client, the answer to <see cref="Ping"/>.
/// </summary>
[Message(4)]
public sealed record Pong
{
    /// <summary>
    /// The client's time from the ping, echoed.
    /// </summary>
    [Field(1)]
    public long ClientTimeMs { get; init; }

    /// <summary>
    /// Along with the echoed ClientTimeMs, the client gets round trip and server tick from one
    /// reply: sent at 10000 ms, back at 10120 ms, round trip 120 ms.
    /// </summary>
    [Field(2)]
    public long ServerTick { get; init; }
}

/// <summary>
/// Client → server: a fresh access token, or word that the refresh was refused.
/// </summary>
[Message(1250)]
public sealed record SessionRenew
{
    /// <summary>
    /// Up to 4096 characters; a longer token does not fit the field.
    /// </summary>
    [Field(1, MaxLength = 4096)]
    public string AccessToken { get; init; } = "";

    /// <summary>
    /// Lets a refused refresh travel in the same message that would carry the token.
    /// </summary>
    [Field(2)]
    public bool RefreshRefused { get; init; }
}

/// <summary>
/// Server → client: when the session's token runs out, and how a renewal went.
/// </summary>
[Message(1251)]
public sealed record SessionDeadline
{
    /// <summary>
    /// A span rather than a clock time, so the client's clock offset does not change it.
    /// </summary>
    [Field(1)]
    public long ExpiresInMs { get; init; }

    [Field(2)]
    public long GraceMs { get; init; }

    /// <summary>
    /// Reports how the last SessionRenew went.
    /// </summary>
    [Field(3)]
    public SessionRenewOutcome Outcome { get; init; }
}
