using System.Runtime.CompilerServices;

namespace So.Catalog;

/// <summary>The catalog as an immutable value: its files and a cache per
/// catalog part. Changing the active set publishes a new value; a
/// <see cref="Scope"/> binds a set to the current thread.</summary>
public sealed class CatalogSet
{
    private static readonly Lock Gate = new();

    /// <summary>
    /// Dispose puts back whatever was bound before Use, so nested scopes must be disposed in
    /// reverse order. Disposing a default Scope unbinds the thread.
    /// </summary>
    public readonly struct Scope : IDisposable
    {
        private readonly CatalogSet? _previous;

        internal Scope(CatalogSet previous) { _previous = previous; }

        public void Dispose() { t_scope = _previous; }
    }

    /// <summary>
    /// Each thread has its own binding, and it does not follow work onto other threads.
    /// </summary>
    [ThreadStatic] private static CatalogSet? t_scope;
    private static CatalogSet? _active;
    /// <summary>
    /// One slot per registered part, indexed by CatalogPart.Index.
    /// </summary>
    private readonly object?[] _parts = new object?[CatalogPart.MaxParts];

    private CatalogSet(CatalogFiles files)
    {
        Files = files;
    }

    public static CatalogSet From(CatalogFiles files) =>
        new(files ?? throw new ArgumentNullException(nameof(files)));
    public CatalogFiles Files { get; }
    public long Serial => Files.Serial;
    public string Hash => Files.Hash;
    /// <summary>Where this set's files were loaded from.</summary>
    public string Origin => Files.Origin;

    private T Build<T>(CatalogPart<T> part) where T : class
    {
        // Concurrent callers may each parse. CompareExchange keeps whichever result was stored
        // first, so every caller gets the same instance and the other results are dropped.
        var made = part.Make(this);
        return Unsafe.As<T>(
            Interlocked.CompareExchange(ref _parts[part.Index], made, null) ?? made);
    }

    /// <summary>The part parsed from this set's files, parsed on first use.</summary>
    public T Get<T>(CatalogPart<T> part) where T : class =>
        Unsafe.As<T>(Volatile.Read(ref _parts[part.Index])) ?? Build(part);

    public bool Has(CatalogPart part) => Volatile.Read(ref _parts[part.Index]) is not null;

    /// <summary>Construct every registered catalog part now.</summary>
    public CatalogSet Preload()
    {
        foreach (var part in CatalogPart.Registered)
            part.MakeInto(this);
        return this;
    }

    internal void Publish(CatalogPart part, object made) =>
        Interlocked.CompareExchange(ref _parts[part.Index], made, null);

    public override string ToString() => $"catalog {Serial} ({Hash})";

    /// <summary>Unscoped default, loaded on first use and replaced
    /// atomically.</summary>
    public static CatalogSet Active
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Volatile.Read(in _active) ?? First();
    }

    private static CatalogSet First()
    {
        using var _ = Gate.EnterScope();
        // Checked again under the lock so CatalogFiles.Active is wrapped only once.
        return _active ??= From(CatalogFiles.Active);
    }

    public static CatalogSet Current
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => t_scope ?? Active;
    }

    /// <summary>The set bound on this thread by <see cref="Use"/>, if any.</summary>
    public static CatalogSet? Scoped => t_scope;

    public static Scope Use(CatalogSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var previous = t_scope;
        t_scope = set;
        return new Scope(previous);
    }

    /// <summary>Store another catalog set as the unscoped default.</summary>
    public static void SetActive(CatalogSet next)
    {
        ArgumentNullException.ThrowIfNull(next);
        using var _ = Gate.EnterScope();
        if (_active is null) From(CatalogFiles.Active);
        // Readers take _active without the lock, so the write is volatile and they see a fully
        // built set.
        Volatile.Write(ref _active, next);
    }
}

/// <summary>Identity of one per-set catalog cache; at most
/// <see cref="MaxParts"/> are registered.</summary>
public abstract class CatalogPart
{
    public const int MaxParts = 64;

    private static readonly Lock RegistryGate = new();
    private static CatalogPart[] _registered = [];

    protected CatalogPart(string name)
    {
        Name = name;
        using var _ = RegistryGate.EnterScope();
        // Slots are never freed. Each constructed part holds one of the 64 indices for the life of
        // the process.
        if (_registered.Length >= MaxParts)
            throw new InvalidOperationException(
                $"more than {MaxParts} catalog parts");
        Index = _registered.Length;
        // A new array replaces the old one, so Registered readers get a stable snapshot without
        // taking the lock.
        _registered = [.. _registered, this];
    }

    public string Name { get; }
    internal int Index { get; }

    public static IReadOnlyList<CatalogPart> Registered =>
        Volatile.Read(in _registered);

    public override string ToString() => Name;

    internal abstract void MakeInto(CatalogSet set);
}

/// <summary>Typed parser: <c>set → T</c>. Construction only registers the
/// part; parsing happens per set.</summary>
public sealed class CatalogPart<T> : CatalogPart where T : class
{
    private readonly Func<CatalogSet, T> _parse;

    public CatalogPart(string name, Func<CatalogSet, T> parse) : base(name)
    {
        _parse = parse;
    }

    internal T Make(CatalogSet set)
    {
        // The set is bound while parsing, so a parser that reads CatalogSet.Current sees this set
        // and not the active one.
        using var _ = CatalogSet.Use(set);
        var made = _parse(set);
        return made ?? throw new InvalidOperationException(
            "the " + Name + " catalog parsed to nothing");
    }

    internal override void MakeInto(CatalogSet set)
    {
        // If another thread publishes first, Publish keeps that earlier result.
        if (!set.Has(this))
            set.Publish(this, Make(set));
    }
}
