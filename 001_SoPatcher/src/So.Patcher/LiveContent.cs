using System.Security.Cryptography;

namespace So.Patcher;

/// <summary>What one live-content download left for the game (decision 0050).</summary>
public enum LiveReadyKind
{
    Art,
    Skin,
    Sfx,
    Song,
    Plan,
    Faces,
}

/// <summary>
/// An on-demand download that landed. The Sim drains these; each kind is fetched to its
/// final directory through a temp name, so acting on one cannot see half a file.
/// </summary>
public sealed record LiveReady(LiveReadyKind Kind, string Path, long Serial = 0, string Name = "");

/// <summary>
/// Everything the game downloads between shipped builds (decision 0050): catalogs when an
/// EnteredSystem names one, art per catalog, skins and sound by name.
/// </summary>
/// <remarks>
/// Concurrency: the fetch methods are thread-safe and may be called from any task; they
/// are joined per name so two callers share one download.
/// </remarks>
public sealed class LiveContent
{
    /// <summary>catalogs/&lt;serial&gt;/: downloaded catalogs, history and the one in use.</summary>
    public const string CatalogsFolder = "catalogs";

    /// <summary>live/&lt;serial&gt;/: art shipped per catalog, kept after it leaves the system.</summary>
    public const string LiveFolder = "live";

    /// <summary>ondemand/assets/skins/&lt;asset&gt;/: alternate skins, one per name.</summary>
    public const string OnDemandFolder = "ondemand";

    /// <summary>Written into a live-art directory once every file in it has been fetched and verified.</summary>
    public const string CompleteMarker = ".complete";

    /// <summary>
    /// Values are wrapped in Lazy because GetOrAdd may run its factory more than once under a race.
    /// Only the stored Lazy's Value ever starts DownloadCatalog.
    /// </summary>
    readonly System.Collections.Concurrent.ConcurrentDictionary<long, Lazy<Task<(So.Catalog.CatalogFiles files, So.Catalog.CatalogHeader header)>>> _catalogs = new();
    readonly System.Collections.Concurrent.ConcurrentDictionary<long, Task<LiveReady?>> _art = new();
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<string?>> _skins = new(StringComparer.Ordinal);
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<string?>> _songs = new(StringComparer.Ordinal);
    readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<string?>> _plans = new(StringComparer.Ordinal);
    readonly System.Collections.Concurrent.ConcurrentQueue<LiveReady> _ready = new();
    (ContentManifest manifest, DateTime at)? _manifest;
    readonly SemaphoreSlim _manifestLock = new(1, 1);
    Task<string?>? _sfx;
    readonly Lock _sfxLock = new();
    Task<string?>? _faces;
    readonly Lock _facesLock = new();

    /// <summary>The content paths that count as art.</summary>
    public static readonly IReadOnlyList<string> ArtPrefixes = ["assets/ships/", "assets/stations/", "assets/modules/", "assets/art/", "assets/packs/"];

    public LiveContent(LiveContentOptions options) => Options = options;

    public LiveContentOptions Options { get; }

    public string CatalogDir(long serial) => Path.Combine(Options.CacheRoot, CatalogsFolder, serial.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public string LiveDir(long serial) => Path.Combine(Options.CacheRoot, LiveFolder, serial.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public string SongRoot => Path.Combine(Options.CacheRoot, OnDemandFolder, "assets", "audio", "songs");

    public string SfxRoot => Path.Combine(Options.CacheRoot, OnDemandFolder, "assets", "audio", "sfx");

    /// <summary>Where the faces land: the directory that carries assets/art/portraits, under the same root SfxRoot shares.</summary>
    public string FacesContentRoot => Path.Combine(Options.CacheRoot, OnDemandFolder);

    /// <summary>True once face files are on disk under FacesContentRoot.</summary>
    public bool HasFaces => Directory.Exists(Path.Combine(FacesContentRoot, "assets", "art", "portraits")) && Directory.EnumerateFiles(Path.Combine(FacesContentRoot, "assets", "art", "portraits"), "face_*").Any();

    public string SkinRoot => Path.Combine(Options.CacheRoot, OnDemandFolder, "assets", "skins");

    /// <summary>
    /// The directory the galaxy plans land in: ondemand/assets/plan under the cache
    /// root, the same shape as SongRoot and SfxRoot.
    /// </summary>
    public string PlanRoot => PlanRootOf(Options.CacheRoot);

    /// <summary>
    /// PlanRoot for a cache root the caller supplies. A game client runs with no cache
    /// root of its own, so it reads the directory a launcher already filled (decision 0056).
    /// </summary>
    public static string PlanRootOf(string cacheRoot) => Path.Combine(cacheRoot, OnDemandFolder, "assets", "plan");

    void Log(string line) => Options.Log?.Invoke(line);

    Patcher NewPatcher() => new(new PatchOptions
    {
        ContentUrl = Options.ContentUrl,
        PublicKey = Options.PublicKey,
        ContentDir = Options.InstallDir,
        Http = Options.Http,
        Log = Options.Log,
        ClientVersion = Options.ClientVersion,
        Parallel = 4,
    });

    /// <summary>The catalog already on disk at a serial, or null. Loading verifies, so a bad or stale folder is refused rather than served.</summary>
    public (So.Catalog.CatalogFiles files, So.Catalog.CatalogHeader header)? Cached(long serial, string? hash = null)
    {
        var dir = CatalogDir(serial);
        if (!File.Exists(Path.Combine(dir, "catalog.signed")))
        {
            return null;
        }
        try
        {
            var loaded = SignedCatalog.LoadWithHeader(dir, Options.PublicKey, Options.SimBuild);
            if (loaded is { } hit && hit.Files.Serial == serial && (hash is null || hit.Files.Hash == hash))
            {
                return hit;
            }
        }
        catch (Exception ex) when (ex is CatalogException or IOException or UnauthorizedAccessException)
        {
            // An older game may not read a newer header (decision 0050): refuse the
            // folder for this game rather than trust it.
            Log($"cached catalog {serial} refused ({ex.Message}); fetching it again");
        }
        return null;
    }

    /// <summary>
    /// The catalog a header names, from the one announced for it. Safe to call from
    /// anywhere: many callers may ask for the same serial and share one download.
    /// </summary>
    public Task<(So.Catalog.CatalogFiles files, So.Catalog.CatalogHeader header)> FetchCatalogAsync(long serial, string hash, CancellationToken ct = default)
    {
        // The first caller's hash and token drive the shared download. Cancelling that token
        // cancels it for every waiter.
        var gate = _catalogs.GetOrAdd(serial, s => new(() => DownloadCatalog(s, hash, ct)));
        var task = gate.Value;
        // A failed or cancelled download is removed so the next call retries. The pair form
        // removes only this gate, never a newer one.
        _ = task.ContinueWith(
            t => { if (!t.IsCompletedSuccessfully) { _catalogs.TryRemove(KeyValuePair.Create(serial, gate)); } },
            TaskScheduler.Default);
        // Each caller gets its own continuation. GetResult rethrows the original exception rather
        // than an AggregateException.
        return task.ContinueWith(
            t =>
            {
                var loaded = t.GetAwaiter().GetResult();
                // A caller who joined a download started for a different hash gets this exception,
                // even though the download itself succeeded.
                if (loaded.files.Hash != hash)
                {
                    throw new CatalogException($"catalog {serial} is {loaded.files.Hash}, not the announced {hash}");
                }
                return loaded;
            },
            ct,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
    }

    async Task<(So.Catalog.CatalogFiles files, So.Catalog.CatalogHeader header)> DownloadCatalog(long serial, string hash, CancellationToken ct)
    {
        if (Cached(serial, hash) is { } cached)
        {
            return cached;
        }
        // Any key length other than 32 means this build cannot verify content, so nothing is
        // fetched.
        if (Options.PublicKey.Length != 32)
        {
            throw new CatalogException("this build has no content key");
        }
        var patcher = NewPatcher();
        var signed = await patcher.ReadStoreFileAsync($"catalogs/{serial}.signed", ct);
        var header = SignedCatalog.Verify(signed, Options.PublicKey);
        // The store's path is chosen by whoever asked for the catalog, so the name in
        // it must be the one asked for before a single file is downloaded.
        if (header.Serial != serial)
        {
            throw new CatalogException($"the store's catalogs/{serial}.signed carries catalog {header.Serial}");
        }
        if (header.Hash != hash)
        {
            throw new CatalogException($"catalog {serial} in the store is {header.Hash}, not the announced {hash}");
        }
        if (!header.SimBuild.Contains(Options.SimBuild, StringComparer.Ordinal))
        {
            throw new CatalogException($"catalog {serial} passed the build gate for Sim build {string.Join(", ", header.SimBuild)}, not this build's {Options.SimBuild}");
        }
        var final = CatalogDir(serial);
        // Eight hex characters of a fresh Guid keep concurrent downloads of the same serial out of
        // each other's temp directories.
        var tmp = final + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            var files = header.Files.Select(kv => new ContentFile(kv.Key, kv.Value.Size, kv.Value.Sha256)).ToList();
            await patcher.DownloadAsync(files, tmp, ct);
            // The signed catalog goes in last, and the load below verifies the whole set as it
            // will sit in the final folder.
            File.WriteAllBytes(Path.Combine(tmp, "catalog.signed"), signed);
            var reloaded = SignedCatalog.LoadWithHeader(tmp, Options.PublicKey, Options.SimBuild);
            if (reloaded is not { } loaded)
            {
                throw new CatalogException($"catalog {serial} did not load after download");
            }
            // Delete then move is two steps. A crash between them leaves no folder, which Cached
            // treats as absent, so the catalog is fetched again.
            if (Directory.Exists(final))
            {
                Directory.Delete(final, true);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            Directory.Move(tmp, final);
            Log($"catalog {serial} ({hash}) fetched from the content store: {files.Count} files, {files.Sum(f => f.Size) / 1024.0:0} KB");
            // Rebuilt rather than reused: loaded references the temp directory, which is
            // gone. Names and bytes are served from memory, so a later decode cannot
            // resolve a file against a cache folder that has since changed underneath it.
            return (So.Catalog.CatalogFiles.Create(serial, final,
                loaded.Files.Names.Select(n => new KeyValuePair<string, byte[]>(n, loaded.Files.Bytes(n).ToArray()))),
                loaded.Header);
        }
        finally
        {
            // After a successful move the temp path no longer exists, and this does nothing.
            TryDelete(tmp);
        }
    }

    async Task<ContentManifest> Manifest(CancellationToken ct)
    {
        await _manifestLock.WaitAsync(ct);
        try
        {
            // The manifest is reused for one minute. The semaphore makes concurrent callers wait
            // for one fetch instead of each reading the store.
            if (_manifest is { } hit && DateTime.UtcNow - hit.at < TimeSpan.FromMinutes(1))
            {
                return hit.manifest;
            }
            // A failed read or verify throws and leaves the old entry in place. That entry is
            // already past its minute, so the next call tries again.
            var manifest = SignedManifest.Verify(await NewPatcher().ReadStoreFileAsync("manifest.signed", ct), Options.PublicKey);
            _manifest = (manifest, DateTime.UtcNow);
            return manifest;
        }
        finally
        {
            _manifestLock.Release();
        }
    }

    /// <summary>Whether a file path is covered by the art a catalog lists.</summary>
    public static bool Listed(string file, IReadOnlyCollection<string> art)
        => art.Any(a => file == $"assets/{a}" || file.StartsWith($"assets/{a}/", StringComparison.Ordinal));

    /// <summary>
    /// The art a catalog lists, from the store, into live/&lt;serial&gt;/. Returns what
    /// became available, or null when nothing did.
    /// </summary>
    public Task<LiveReady?> FetchArtAsync(long serial, So.Catalog.CatalogHeader header, CancellationToken ct = default)
    {
        // This is cached per serial, and the header from the first caller is the one used.
        var task = _art.GetOrAdd(serial, s => Task.Run(() => DownloadArt(s, header, ct), ct));
        _ = task.ContinueWith(
            t => { if (!t.IsCompletedSuccessfully) { _art.TryRemove(KeyValuePair.Create(serial, task)); } },
            TaskScheduler.Default);
        return task;
    }

    async Task<LiveReady?> DownloadArt(long serial, So.Catalog.CatalogHeader header, CancellationToken ct)
    {
        var root = LiveDir(serial);
        // A live/ folder carrying the marker is finished and is reused whole.
        if (File.Exists(Path.Combine(root, CompleteMarker)))
        {
            return Enqueue(new LiveReady(LiveReadyKind.Art, root, serial, $"catalog {serial}"));
        }
        if (Options.PublicKey.Length != 32)
        {
            return null;
        }
        // The catalog's art is in the content set (decision 0050); it comes down from
        // whichever content set currently carries that catalog, and is kept after the
        // catalog leaves the system.
        var manifest = await Manifest(ct);
        // An empty MinClient or ClientVersion skips the gate. An unparseable version reads as 0.0
        // (see Core).
        if (manifest.MinClient.Length > 0 && Options.ClientVersion.Length > 0 && Core(Options.ClientVersion) < Core(manifest.MinClient))
        {
            Log($"content {manifest.Version} needs game {manifest.MinClient}: its art waits for the update");
            return null;
        }
        var listed = header.Art ?? [];
        // The install's state is read where it is, without copying it; without one,
        // each file is checked on disk.
        var installed = InstallState.ReadInstalled(Options.InstallDir, Options.PublicKey, out var current) && current is not null
            ? current.Files.ToDictionary(f => f.Path, f => f.Sha256, StringComparer.Ordinal)
            : null;
        // Core art the install does not already have: what the catalog lists first,
        // then the rest up to the in-game cap.
        var missingArt = manifest.Files.Where(f => f.IsCore && ArtPrefixes.Any(p => f.Path.StartsWith(p, StringComparison.Ordinal))).Where(f => !Have(f, installed)).ToList();
        var all = missingArt.Where(f => Listed(f.Path, listed)).ToList();
        var extra = new List<ContentFile>();
        var taken = 0L;
        // The path order makes the cap choose the same files every time. Listed art is never
        // capped. The loop stops at the first file that does not fit and does not try smaller ones
        // after it.
        foreach (var file in missingArt.Except(all).OrderBy(f => f.Path, StringComparer.Ordinal))
        {
            if (taken + file.Size > Options.MaxExtraArtBytes)
            {
                Log($"in-game art capped at {Options.MaxExtraArtBytes >> 20} MB: the rest of content {manifest.Version} comes with the launcher at the next start");
                break;
            }
            extra.Add(file);
            taken += file.Size;
        }
        // A catalog that lists art the content set does not have leaves that hull
        // ungenerated; the rest still generates.
        foreach (var named in listed.Where(a => !manifest.Files.Any(f => f.Path == $"assets/{a}" || f.Path.StartsWith($"assets/{a}/", StringComparison.Ordinal))))
        {
            Log($"catalog {serial} lists art {named}, which content {manifest.Version} does not carry");
        }
        all = all.Concat(extra).ToList();
        if (all.Count == 0)
        {
            return null;
        }
        Directory.CreateDirectory(root);
        // A file already verified here is kept; one that another catalog's live folder
        // holds with the same hash is copied from there; only the rest is downloaded.
        var fetch = new List<ContentFile>();
        foreach (var file in all)
        {
            var target = InstallState.FullPath(root, file.Path);
            // Each candidate is rehashed, so a file damaged since the last attempt is fetched
            // again.
            if (File.Exists(target) && Matches(target, file))
            {
                continue;
            }
            var copy = OtherLiveCopies(serial, file).FirstOrDefault();
            if (copy is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The source already matched size and hash in OtherLiveCopies, so the copy is not
                // re-checked.
                File.Copy(copy, target, true);
            }
            else
            {
                fetch.Add(file);
            }
        }
        var patcher = NewPatcher();
        // Listed art is fetched first. If the extras then fail, the listed files are already in
        // place and pass the Matches check on the retry.
        await patcher.DownloadAsync(fetch.Where(f => Listed(f.Path, listed)).ToList(), root, ct);
        await patcher.DownloadAsync(fetch.Where(f => !Listed(f.Path, listed)).ToList(), root, ct);
        // The marker is written only after both downloads succeed. From then on the folder is
        // reused whole without rechecking any file.
        File.WriteAllText(Path.Combine(root, CompleteMarker), $"{manifest.Version} {manifest.Serial} {all.Count}");
        Log($"art for catalog {serial}: {all.Count} files ({all.Sum(f => f.Size) / (double)0x100000:0.0} MB, {fetch.Count} downloaded) from content {manifest.Version}");
        return Enqueue(new LiveReady(LiveReadyKind.Art, root, serial, $"catalog {serial}"));
    }

    bool Have(ContentFile f, Dictionary<string, string>? installed)
    {
        if (installed is not null)
        {
            return installed.TryGetValue(f.Path, out var hash) && hash == f.Sha256;
        }
        var full = InstallState.FullPath(Options.InstallDir, f.Path);
        return File.Exists(full) && Matches(full, f);
    }

    static bool Matches(string full, ContentFile f)
    {
        var info = new FileInfo(full);
        if (!info.Exists || info.Length != f.Size)
        {
            return false;
        }
        using var fs = File.OpenRead(full);
        return Convert.ToHexStringLower(SHA256.HashData(fs)) == f.Sha256;
    }

    IEnumerable<string> OtherLiveCopies(long serial, ContentFile f)
    {
        var root = Path.Combine(Options.CacheRoot, LiveFolder);
        if (!Directory.Exists(root))
        {
            yield break;
        }
        foreach (var dir in Directory.GetDirectories(root))
        {
            // The folder being filled is skipped, so a file is never counted as a copy of itself.
            if (Path.GetFileName(dir) == serial.ToString(System.Globalization.CultureInfo.InvariantCulture))
            {
                continue;
            }
            var full = InstallState.FullPath(dir, f.Path);
            if (File.Exists(full) && Matches(full, f))
            {
                yield return full;
            }
        }
    }

    /// <summary>Live-art directories already on disk from earlier sessions, newest first.</summary>
    public IReadOnlyList<LiveReady> ExistingArt()
    {
        var root = Path.Combine(Options.CacheRoot, LiveFolder);
        if (!Directory.Exists(root))
        {
            return [];
        }
        var found = new List<LiveReady>();
        // NumberStyles.None rejects signs and spaces, so folders such as "-1" or " 5" are skipped.
        // So are serial 0 and any folder without the marker.
        foreach (var d in Directory.GetDirectories(root).Select(d => (dir: d, serial: long.TryParse(Path.GetFileName(d), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : -1L)).Where(x => x.serial > 0 && File.Exists(Path.Combine(x.dir, CompleteMarker))).OrderByDescending(x => x.serial))
        {
            found.Add(new LiveReady(LiveReadyKind.Art, d.dir, d.serial, $"catalog {d.serial}"));
        }
        return found;
    }

    /// <summary>
    /// The store's alternate skin for one asset name, downloaded into ondemand/ as the
    /// whole `assets/skins/&lt;asset&gt;/` tree it lives in (the name is the directory).
    /// Null when the content set has no skins of that name or the store is unreachable.
    /// </summary>
    public Task<string?> EnsureSkinAsync(string asset, CancellationToken ct = default)
    {
        // The name becomes a directory under ondemand/: only the asset-name character
        // set passes, so it cannot traverse or create a directory outside its one.
        if (asset.Length is > 64 or 0 || !asset.All(static c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '.' or '_') || asset.Contains(".."))
        {
            return Task.FromResult<string?>(null);
        }
        // A failure is removed and retried on the next call. A null answer (no such skin) stays
        // cached for the life of this object.
        var task = _skins.GetOrAdd(asset, a => Task.Run(() => DownloadSkin(a, ct), ct));
        _ = task.ContinueWith(
            t => { if (!t.IsCompletedSuccessfully) { _skins.TryRemove(KeyValuePair.Create(asset, task)); } },
            TaskScheduler.Default);
        return task;
    }

    async Task<string?> DownloadSkin(string asset, CancellationToken ct)
    {
        if (Options.PublicKey.Length != 32)
        {
            return null;
        }
        var manifest = await Manifest(ct);
        var group = ContentFile.SkinGroup(asset);
        var files = manifest.Files.Where(f => ContentFile.GroupOf(f.Path) == group).ToList();
        if (files.Count == 0)
        {
            return null;
        }
        var root = Path.Combine(Options.CacheRoot, OnDemandFolder);
        var dir = Path.Combine(SkinRoot, asset);
        // The whole tree verified on disk is the on-disk state: the game re-reads it
        // every load, so a second session downloads nothing.
        if (files.All(f => Matches(InstallState.FullPath(root, f.Path), f)))
        {
            // This enqueues again even when the skin is already on disk, so the Sim hears of it
            // once per process per asset.
            return Enqueue(new LiveReady(LiveReadyKind.Skin, dir, 0, asset)).Path;
        }
        // Finished in a temp directory and renamed in: the directory either is the
        // whole skin or is absent, never a download in progress.
        var tmp = Path.Combine(root, ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            await NewPatcher().DownloadAsync(files, tmp, ct);
            // Delete then move is two steps. A crash between them leaves no skin folder, and the
            // next call downloads it again.
            TryDelete(dir);
            Directory.CreateDirectory(SkinRoot);
            // Only the asset's own subtree is moved out of the temp tree. The rest of the temp
            // directory is removed in the finally block.
            Directory.Move(Path.Combine(tmp, "assets", "skins", asset), dir);
        }
        finally
        {
            TryDelete(tmp);
        }
        Log($"store skin {asset}: {files.Count} files downloaded");
        Enqueue(new LiveReady(LiveReadyKind.Skin, dir, 0, asset));
        return dir;
    }

    /// <summary>
    /// The store's menu theme or battle track by file name, downloaded into ondemand/
    /// (decision 0054): null unless the content set names a music file at that
    /// assets/audio/songs path, and only then fetched, verified, installed.
    /// </summary>
    public Task<string?> EnsureSongAsync(string file, CancellationToken ct = default)
    {
        var path = $"assets/audio/songs/{file}";
        if (file.Length > 200 || file.Length == 0 || !ContentManifest.IsSafePath(path))
        {
            return Task.FromResult<string?>(null);
        }
        var task = _songs.GetOrAdd(file, f => Task.Run(() => DownloadSong(f, path, ct), ct));
        _ = task.ContinueWith(
            t => { if (!t.IsCompletedSuccessfully || t.Result is null) { _songs.TryRemove(KeyValuePair.Create(file, task)); } },
            TaskScheduler.Default);
        return task;
    }

    public string? SongOnDisk(string file)
    {
        var path = $"assets/audio/songs/{file}";
        if (file.Length > 200 || file.Length == 0 || !ContentManifest.IsSafePath(path))
        {
            return null;
        }
        var full = InstallState.FullPath(Path.Combine(Options.CacheRoot, OnDemandFolder), path);
        return File.Exists(full) ? full : null;
    }

    async Task<string?> DownloadSong(string file, string path, CancellationToken ct)
    {
        if (Options.PublicKey.Length != 32)
        {
            return null;
        }
        var manifest = await Manifest(ct);
        var entry = manifest.Files.FirstOrDefault(f => f.Path == path && f.Group is { } g && ContentFile.IsMusicGroup(g));
        if (entry is null)
        {
            return null; // not named in the content set: a request cannot download anything
        }
        var root = Path.Combine(Options.CacheRoot, OnDemandFolder);
        var dest = InstallState.FullPath(root, path);
        // Matches is false for a missing file, so this covers both an absent song and a damaged
        // one.
        if (Matches(dest, entry))
        {
            return dest;
        }
        var tmp = Path.Combine(root, ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            await NewPatcher().DownloadAsync([entry], tmp, ct);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Move(InstallState.FullPath(tmp, path), dest, true);
        }
        finally
        {
            TryDelete(tmp);
        }
        // The file is re-verified where it landed. A mismatch is deleted and answers null rather
        // than leaving a bad file to be served.
        if (!Matches(dest, entry))
        {
            try { File.Delete(dest); } catch (IOException) { }
            return null;
        }
        Log($"song {file}: {entry.Size / (double)0x100000:0.0} MB downloaded");
        return dest;
    }

    /// <summary>
    /// The store's alternate sound files, downloaded into ondemand/ (decision 0050):
    /// null when the content set ships none or the store is unreachable, so sound keeps
    /// its built-in path.
    /// </summary>
    public Task<string?> EnsureSfxAsync(CancellationToken ct = default)
    {
        // Gate under the lock: two first callers must share one download, not each
        // start their own.
        lock (_sfxLock)
        {
            // A failed attempt is cleared so it can be retried. A successful null stays, so a
            // content set without sound is not asked again this session.
            if (_sfx is { IsCompleted: true } finished && !finished.IsCompletedSuccessfully)
            {
                _sfx = null; // a failed attempt may be retried
            }
            return _sfx ??= Task.Run(() => DownloadSfx(ct), ct);
        }
    }

    Task<string?> DownloadSfx(CancellationToken ct) => DownloadGroup("sfx", "assets/audio/sfx/", SfxRoot, "sound files", ct);

    /// <summary>
    /// The cockpit faces a game carries none of (decision 0057), downloaded into ondemand/:
    /// null when the content set ships none or the store is unreachable, so the roster keeps
    /// marking those faces missing.
    /// </summary>
    public Task<string?> EnsureFacesAsync(CancellationToken ct = default)
    {
        lock (_facesLock)
        {
            if (_faces is { IsCompleted: true } finished && !finished.IsCompletedSuccessfully)
            {
                _faces = null; // a failed attempt may be retried
            }
            return _faces ??= Task.Run(() => DownloadGroup("faces", "assets/art/portraits/face_", FacesContentRoot, "faces", ct), ct);
        }
    }

    async Task<string?> DownloadGroup(string group, string prefix, string answer, string what, CancellationToken ct)
    {
        if (Options.PublicKey.Length != 32)
        {
            return null;
        }
        var manifest = await Manifest(ct);
        var files = manifest.Files.Where(f => f.Group == group && f.Path.StartsWith(prefix, StringComparison.Ordinal)).ToList();
        if (files.Count == 0)
        {
            return null;
        }
        var root = Path.Combine(Options.CacheRoot, OnDemandFolder);
        // Only files that are missing or fail their hash are downloaded. The root is returned even
        // when nothing was needed.
        var missing = files.Where(f => !Matches(InstallState.FullPath(root, f.Path), f)).ToList();
        if (missing.Count == 0)
        {
            return answer;
        }
        var tmp = Path.Combine(root, ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            await NewPatcher().DownloadAsync(missing, tmp, ct);
            foreach (var f in missing)
            {
                var dest = InstallState.FullPath(root, f.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Files are moved one at a time. A failure part-way leaves the moved ones in
                // place, and the next call's Matches keeps them.
                File.Move(InstallState.FullPath(tmp, f.Path), dest, true);
            }
        }
        finally
        {
            TryDelete(tmp);
        }
        Log($"{what}: {missing.Count} of {files.Count} downloaded ({missing.Sum(f => f.Size) / (double)0x100000:0.0} MB)");
        return answer;
    }

    /// <summary>
    /// The galaxy plan behind a hash a system view announced (decision 0051):
    /// fetched, verified and installed into ondemand/, and the file returned.
    /// Null when the content set does not carry one for this hash, or the store is
    /// unreachable; the caller keeps the placeholder already on screen.
    /// </summary>
    public Task<string?> EnsurePlanAsync(string hash, CancellationToken ct = default)
    {
        if (!ContentFile.IsPlanHash(hash))
        {
            return Task.FromResult<string?>(null);
        }
        var task = _plans.GetOrAdd(hash, h => Task.Run(() => DownloadPlan(h, ct), ct));
        _ = task.ContinueWith(
            t => { if (!t.IsCompletedSuccessfully || t.Result is null) { _plans.TryRemove(KeyValuePair.Create(hash, task)); } },
            TaskScheduler.Default);
        return task;
    }

    /// <summary>A plan already on disk under the named hash's path; no signing key, no network.</summary>
    public string? PlanOnDisk(string hash) => PlanOnDiskUnder(Options.CacheRoot, hash);

    /// <summary>
    /// PlanOnDisk against a cache root given by the caller. A game client runs under Steam
    /// with no cache root of its own (decision 0056), so it points this at the per-data-dir
    /// directory a launcher already filled.
    /// </summary>
    public static string? PlanOnDiskUnder(string cacheRoot, string hash)
    {
        if (!ContentFile.IsPlanHash(hash))
        {
            return null;
        }
        var full = InstallState.FullPath(Path.Combine(cacheRoot, OnDemandFolder), ContentFile.PlanPath(hash));
        return File.Exists(full) ? full : null;
    }

    async Task<string?> DownloadPlan(string hash, CancellationToken ct)
    {
        if (Options.PublicKey.Length != 32)
        {
            return null;
        }
        var manifest = await Manifest(ct);
        var path = ContentFile.PlanPath(hash);
        var entry = manifest.Files.FirstOrDefault(f => f.Path == path && f.Group == "plan");
        if (entry is null)
        {
            return null; // the content set does not back this hash
        }
        var root = Path.Combine(Options.CacheRoot, OnDemandFolder);
        var dest = InstallState.FullPath(root, path);
        if (Matches(dest, entry))
        {
            return dest; // on disk already, verified
        }
        var tmp = Path.Combine(root, ".tmp-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            await NewPatcher().DownloadAsync([entry], tmp, ct);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Move(InstallState.FullPath(tmp, path), dest, true);
        }
        finally
        {
            TryDelete(tmp);
        }
        if (!Matches(dest, entry))
        {
            try { File.Delete(dest); } catch (IOException) { }
            return null;
        }
        Log($"galaxy plan {hash}: {entry.Size / (double)0x100000:0.0} MB downloaded");
        return dest;
    }

    LiveReady Enqueue(LiveReady ready)
    {
        _ready.Enqueue(ready);
        return ready;
    }

    /// <summary>Everything that landed since the last call; the Sim drains this.</summary>
    public IReadOnlyList<LiveReady> TakeReady()
    {
        // This shortcut avoids allocating a list on the common empty poll. Items enqueued during
        // the drain may be included in it.
        if (_ready.IsEmpty)
        {
            return [];
        }
        var drained = new List<LiveReady>();
        while (_ready.TryDequeue(out var ready))
        {
            drained.Add(ready);
        }
        return drained;
    }

    /// <summary>
    /// Pre-release and build suffixes are dropped, so "1.2.0-beta+5" becomes 1.2.0. Anything
    /// unparseable becomes 0.0.
    /// </summary>
    static Version Core(string v) => Version.TryParse(v.Split('-', '+')[0], out var parsed) ? parsed : new Version(0, 0);

    /// <summary>
    /// Cleanup failures are swallowed so that they never replace the exception of the step that
    /// failed.
    /// </summary>
    internal static void TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
