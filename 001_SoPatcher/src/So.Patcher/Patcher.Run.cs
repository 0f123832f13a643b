using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using So.Catalog;

namespace So.Patcher;

/// <summary>
/// Fetches and checks the published content, so the game opens running the
/// latest version rather than whatever was installed. Everything is addressed
/// by content: files the copy on disk already holds are left alone, the rest
/// is taken from the server by its SHA-256, and both are checked against the
/// signed manifest before use.
/// </summary>
public sealed class Patcher
{
    private PatchOptions _options;

    private readonly object _lock = new();
    private string _phase = "Starting";
    private long _total;
    private long _done;
    private int _filesTotal;
    private int _filesDone;
    private readonly ConcurrentDictionary<string, long[]> _active = new();

    private readonly Queue<(double T, long Bytes)> _samples = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _downloaded, _resumed;
    private int _blobs;

    /// <summary>Name of the partial-download folder inside the content directory.</summary>
    public const string StagingName = ".so-staging";

    public Patcher(PatchOptions options) => _options = options;

    /// <summary>Progress so far. Thread-safe; call as often as needed.</summary>
    public PatchSnapshot Snapshot()
    {
        lock (_lock)
        {
            var now = _clock.Elapsed.TotalSeconds;
            var downloaded = Interlocked.Read(ref _downloaded);
            _samples.Enqueue((now, downloaded));
            while (_samples.Count > 1 && now - _samples.Peek().T > 2) _samples.Dequeue();
            var (t0, b0) = _samples.Peek();
            var rate = now - t0 > 0.2 ? (downloaded - b0) / (now - t0) : 0.0;
            var files = _active
                .Select(kv => (kv.Key, Interlocked.Read(ref kv.Value[0]), kv.Value[1]))
                .OrderBy(a => a.Item1).ToList();
            return new PatchSnapshot(_phase, _total, Math.Min(Interlocked.Read(ref _done), _total),
                rate, _filesTotal, _filesDone, files);
        }
    }

    private void Phase(string phase, long total, int files)
    {
        lock (_lock) { _phase = phase; _total = total; _done = 0; _filesTotal = files; _filesDone = 0; }
        _options.Log?.Invoke(phase);
    }

    /// <summary>
    /// One update attempt end to end. Nothing here calls back into the
    /// launcher mid-step, so a thrown exception leaves the previous install
    /// untouched.
    /// </summary>
    public async Task<PatchResult> RunAsync(CancellationToken ct = default)
    {
        var scan = await ScanAsync(ct);
        return scan.Outcome switch
        {
            ScanOutcome.UpToDate or ScanOutcome.UpdateAvailable => await ApplyAsync(scan, ct),
            ScanOutcome.Offline => new PatchResult(PatchOutcome.Offline, scan.Installed, scan.Message, 0, 0, 0, 0, 0),
            ScanOutcome.NeedsClientUpdate => new PatchResult(PatchOutcome.NeedsClientUpdate, scan.Manifest, scan.Message, 0, 0, 0, 0, 0),
            _ => new PatchResult(PatchOutcome.Failed, null, scan.Message, 0, 0, 0, 0, 0),
        };
    }

    /// <summary>
    /// Works out what the server offers and what needs fetching, without
    /// fetching it. The launcher has to know whether an update is worth
    /// snapshotting and how many bytes are involved before it commits to
    /// writing into the live installation, and a caller that wants its own
    /// interface between the two still can: hand the result to
    /// <see cref="ApplyAsync"/>.
    /// </summary>
    public async Task<ScanResult> ScanAsync(CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        var dir = _options.ContentDir;
        Directory.CreateDirectory(dir);
        var state = InstallState.Load(dir);
        var http = _options.Http ?? DefaultHttp;
        _ = InstallState.ReadInstalled(dir, _options.PublicKey, out var installed);

        Phase("Checking for updates", 0, 0);
        byte[] signed;
        try
        {
            // Retry at most once rather than using the caller's retry count:
            // retrying every file of a long download is right, retrying a
            // server that is not there just means waiting over and over for
            // the same answer.
            signed = await WithRetry("manifest", Math.Min(_options.Retries, 1),
                _ => ReadSmall(http, "manifest.signed", ct), ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return await OfflineScan("content server unreachable (" + Short(ex) + ")", state, installed, clock, ct);
        }

        ContentManifest manifest;
        try { manifest = SignedManifest.Verify(signed, _options.PublicKey); }
        catch (ManifestException ex)
        {
            return await OfflineScan("server manifest rejected: " + ex.Message, state, installed, clock, ct);
        }

        // A serial below the one already applied is a replayed old manifest,
        // not news. Playing the files it lists would silently downgrade the
        // install and re-expose whatever the newer serial had fixed.
        if (manifest.Serial < state.Serial)
        {
            return await OfflineScan($"server offers older content ({manifest.Version}) than installed ({state.Version}); keeping the installed set", state, installed, clock, ct);
        }
        if (manifest.Serial > state.Serial) InstallState.RememberLatest(dir, signed);

        if (manifest.MinClient.Length > 0 && _options.ClientVersion.Length > 0
            && Core(_options.ClientVersion) < Core(manifest.MinClient))
        {
            return new ScanResult(ScanOutcome.NeedsClientUpdate, manifest, installed,
                $"content {manifest.Version} needs game {manifest.MinClient} or newer (this is {_options.ClientVersion})",
                Array.Empty<ContentFile>(), Array.Empty<string>(), state.LastVerifiedUtc, clock.Elapsed) { Signed = signed };
        }

        var (needed, stamps, repaired) = await Compare(manifest, state, ct);

        var listed = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var stale = state.Files.Keys.Where(p => !listed.Contains(p) && ContentManifest.IsSafePath(p)
            && File.Exists(InstallState.FullPath(dir, p))).ToList();
        var mustSave = manifest.Serial > state.Serial || installed is null;
        var lastVerified = _options.VerifyAll ? DateTime.UtcNow : state.LastVerifiedUtc;

        if (needed.Count == 0 && stale.Count == 0 && !mustSave)
        {
            new InstallState
            {
                Serial = state.Serial, Version = state.Version,
                Files = new Dictionary<string, InstallState.FileStamp>(stamps), LastVerifiedUtc = lastVerified,
            }.SaveState(dir);
            Phase("Ready", 0, 0);
            return new ScanResult(ScanOutcome.UpToDate, manifest, installed, "content " + manifest.Version + " is up to date",
                Array.Empty<ContentFile>(), Array.Empty<string>(), lastVerified, clock.Elapsed) { Signed = signed, Stamps = stamps, Repaired = repaired };
        }

        Phase("Update available", 0, 0);
        var result = new ScanResult(ScanOutcome.UpdateAvailable, manifest, installed, "", needed, stale,
            state.LastVerifiedUtc, clock.Elapsed) { Signed = signed, Stamps = stamps, Repaired = repaired };
        return result with { Message = $"content {manifest.Version}: {needed.Count} files, {result.NeededBytes / 1048576.0:0.0} MB to download" };
    }

    /// <summary>
    /// <see cref="ScanAsync"/>'s needed list, downloaded into the
    /// content directory and made current in the state file.
    /// </summary>
    public async Task<PatchResult> ApplyAsync(ScanResult scan, CancellationToken ct = default)
    {
        if (scan.Manifest is null || scan.Signed is null || scan.Stamps is null)
        {
            throw new InvalidOperationException("only a scan that reached the server can be applied");
        }
        var manifest = scan.Manifest;
        var dir = _options.ContentDir;

        // Seeds from the scan's stamp dictionary, which already holds the
        // current hash for every file that was right on disk.
        var stamps = new ConcurrentDictionary<string, InstallState.FileStamp>(scan.Stamps);
        Phase("Downloading", scan.NeededBytes, scan.Needed.Select(f => f.Sha256).Distinct().Count());

        var staging = InstallState.StagingDir(dir);
        try
        {
            await DownloadInto(scan.Needed, dir, staging, (f, full) =>
            {
                var info = new FileInfo(full);
                stamps[f.Path] = new InstallState.FileStamp(info.Length, info.LastWriteTimeUtc.Ticks, f.Sha256);
            }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return Offline("download failed (" + Short(ex) + ")");
        }

        var removed = 0;
        foreach (var path in scan.Stale)
        {
            var full = InstallState.FullPath(dir, path);
            if (File.Exists(full)) { File.Delete(full); removed++; }
        }

        RemoveLeftovers(dir, staging, scan.Stale);
        new InstallState
        {
            Serial = manifest.Serial, Version = manifest.Version,
            Files = new Dictionary<string, InstallState.FileStamp>(stamps),
            LastVerifiedUtc = _options.VerifyAll ? DateTime.UtcNow : scan.LastVerified,
        }.Save(dir, scan.Signed);
        // Only a serial that actually installed is dropped from the memo; a
        // newer one stays until the server confirms it too.
        InstallState.ForgetLatest(dir, manifest.Serial, _options.PublicKey);
        Phase("Ready", 0, 0);
        return new PatchResult(PatchOutcome.UpToDate, manifest, "content " + manifest.Version + " is up to date",
            _blobs, _downloaded, _resumed, scan.Repaired, removed);
    }

    /// <summary>
    /// Fetches the named files into <paramref name="destRoot"/> without
    /// touching the installation itself, for a launcher that wants to put the
    /// update somewhere else and switch over once it is complete. The
    /// partial-download folder is removed once nothing is left in it, so a
    /// completed attempt leaves the directory holding only what the manifest
    /// says it should.
    /// </summary>
    public async Task<(int Blobs, long Bytes)> DownloadAsync(IReadOnlyCollection<ContentFile> files, string destRoot, CancellationToken ct = default)
    {
        Phase("Downloading", files.GroupBy(f => f.Sha256).Sum(g => g.First().Size), files.Select(f => f.Sha256).Distinct().Count());
        var staging = Path.Combine(destRoot, StagingName);
        await DownloadInto(files, destRoot, staging, null, ct);
        try
        {
            if (Directory.Exists(staging) && !Directory.EnumerateFileSystemEntries(staging).Any())
                Directory.Delete(staging);
        }
        catch (IOException) { }
        Phase("Ready", 0, 0);
        return (_blobs, Interlocked.Read(ref _downloaded));
    }

    /// <summary>
    /// One small file from the store root, retried like the manifest.
    /// </summary>
    public Task<byte[]> ReadStoreFileAsync(string name, CancellationToken ct = default)
        => WithRetry(name, Math.Min(_options.Retries, 1),
            _ => ReadSmall(_options.Http ?? DefaultHttp, name, ct), ct);

    // --- downloading -------------------------------------------------------

    private async Task DownloadInto(IReadOnlyCollection<ContentFile> files, string dir, string staging,
        Action<ContentFile, string>? placed, CancellationToken ct)
    {
        var http = _options.Http ?? DefaultHttp;

        // One blob per distinct hash: duplicates are free server-side too,
        // but fetching an identical file twice would double the progress bar.
        var blobs = files.GroupBy(f => f.Sha256).ToList();
        if (blobs.Count == 0) return;
        Directory.CreateDirectory(staging);

        await Parallel.ForEachAsync(blobs,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(_options.Parallel, 1, 8), CancellationToken = ct },
            async (group, token) =>
            {
                var first = group.First();
                var part = Path.Combine(staging, first.Sha256 + ".part");

                var name = first.Path;
                var slot = _active[name] = [0, first.Size];
                try
                {
                    await WithRetry(name, _options.Retries, async attempt =>
                    {
                        await FetchBlob(http, first, part, slot, attempt, token);
                        return true;
                    }, token);
                    foreach (var f in group)
                    {
                        var target = InstallState.FullPath(dir, f.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                        // Copy, then move into place: a crash mid-transfer must
                        // never leave a half-written asset where the game reads.
                        var tmp = target + ".so-new";
                        File.Copy(part, tmp, overwrite: true);
                        File.Move(tmp, target, overwrite: true);
                        placed?.Invoke(f, target);
                    }
                    File.Delete(part);
                    Interlocked.Increment(ref _blobs);
                }
                finally
                {
                    _active.TryRemove(name, out _);
                    lock (_lock) _filesDone++;
                }
            });
    }

    /// <summary>
    /// Removes what staging and expiry leave behind. Runs after assets/ is
    /// rebuilt, so a file killed off mid-pass gets its folder cleared as well.
    /// </summary>
    internal static void RemoveLeftovers(string dir, string staging, IEnumerable<string> dropped)
    {
        try
        {
            if (Directory.Exists(staging))
            {
                foreach (var f in Directory.GetFiles(staging)) File.Delete(f);
                if (!Directory.EnumerateFileSystemEntries(staging).Any()) Directory.Delete(staging);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        var root = Path.GetFullPath(Path.Combine(dir, "assets"));
        try
        {
            if (Directory.Exists(root))
                foreach (var f in Directory.EnumerateFiles(root, "*.so-new", SearchOption.AllDirectories).ToList())
                    File.Delete(f);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        // A folder is only ever removed once it is empty, climbing from each
        // dropped file up to the assets root.
        foreach (var path in dropped)
        {
            for (var dirName = Path.GetDirectoryName(Path.GetFullPath(InstallState.FullPath(dir, path)));
                 dirName != null && dirName.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                 dirName = Path.GetDirectoryName(dirName))
            {
                try
                {
                    if (!Directory.Exists(dirName) || Directory.EnumerateFileSystemEntries(dirName).Any()) break;
                    Directory.Delete(dirName);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { break; }
            }
        }
    }

    // --- hashing -----------------------------------------------------------

    /// <summary>
    /// Sorts the manifest into what is already right on disk and what is not.
    /// A file whose size and time have not changed since it was last hashed is
    /// vouched for by its stamp and never read again; everything else is read
    /// and hashed in parallel. Returns the fresh stamp for every core file
    /// that is right on disk, so the state file always points at what is
    /// actually installed.
    /// </summary>
    private async Task<(List<ContentFile> Needed, ConcurrentDictionary<string, InstallState.FileStamp> Stamps, int Repaired)>
        Compare(ContentManifest manifest, InstallState state, CancellationToken ct)
    {
        var dir = _options.ContentDir;
        var tracked = manifest.Files.Where(f => f.IsCore).ToList();
        Phase(_options.VerifyAll ? "Verifying files" : "Comparing files",
            tracked.Sum(f => f.Size), tracked.Count);

        var needed = new ConcurrentBag<ContentFile>();
        var stamps = new ConcurrentDictionary<string, InstallState.FileStamp>();
        var repaired = 0;

        await Parallel.ForEachAsync(tracked, new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8),
            CancellationToken = ct,
        }, async (f, token) =>
        {
            var full = InstallState.FullPath(dir, f.Path);
            var info = new FileInfo(full);
            var sizeOk = info.Exists && info.Length == f.Size;
            var stampOk = sizeOk && !_options.VerifyAll
                && state.Files.TryGetValue(f.Path, out var prior)
                && prior.Size == info.Length && prior.WriteTicks == info.LastWriteTimeUtc.Ticks
                && prior.Sha256 == f.Sha256;

            var ok = stampOk;
            if (sizeOk && !stampOk)
            {
                await using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                ok = Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(stream, token)) == f.Sha256;
            }
            if (ok)
            {
                stamps[f.Path] = new InstallState.FileStamp(info.Length, info.LastWriteTimeUtc.Ticks, f.Sha256);
            }
            else
            {
                needed.Add(f);
                // A file the state vouched for has actually changed since, so
                // bit-rot or tampering was caught; one that was simply absent
                // or new is not the same event and is not counted that way.
                if (info.Exists && state.Files.TryGetValue(f.Path, out var was) && was.Sha256 == f.Sha256)
                    Interlocked.Increment(ref repaired);
            }
            Interlocked.Add(ref _done, f.Size);
            lock (_lock) _filesDone++;
        });

        return (needed.OrderBy(f => f.Path, StringComparer.Ordinal).ToList(), stamps, repaired);
    }

    // --- offline -----------------------------------------------------------

    private async Task<ScanResult> OfflineScan(string why, InstallState state,
        ContentManifest? installed, Stopwatch clock, CancellationToken ct)
    {
        _options.Log?.Invoke(why);
        if (installed is null)
        {
            return new ScanResult(ScanOutcome.Failed, null, null,
                why + "; no content installed", Array.Empty<ContentFile>(), Array.Empty<string>(), state.LastVerifiedUtc, clock.Elapsed);
        }
        var (damaged, stamps, _) = await Compare(installed, state, ct);
        if (damaged.Count > 0)
        {
            return new ScanResult(ScanOutcome.Failed, null, installed,
                $"{why}; {damaged.Count} installed files are missing or damaged",
                damaged, Array.Empty<string>(), state.LastVerifiedUtc, clock.Elapsed);
        }
        var checkedAt = _options.VerifyAll ? DateTime.UtcNow : state.LastVerifiedUtc;
        new InstallState
        {
            Serial = state.Serial, Version = state.Version,
            Files = new Dictionary<string, InstallState.FileStamp>(stamps), LastVerifiedUtc = checkedAt,
        }.SaveState(_options.ContentDir);
        Phase("Ready", 0, 0);
        return new ScanResult(ScanOutcome.Offline, null, installed,
            why + "; playing installed content " + installed.Version,
            Array.Empty<ContentFile>(), Array.Empty<string>(), checkedAt, clock.Elapsed);
    }

    private PatchResult Offline(string why, PatchOutcome otherwise = PatchOutcome.Failed)
    {
        _options.Log?.Invoke(why);
        if (InstallState.IsPlayable(_options.ContentDir, _options.PublicKey, out var manifest, out var reason))
            return new PatchResult(PatchOutcome.Offline, manifest, why + "; playing installed content " + manifest!.Version,
                _blobs, _downloaded, _resumed, 0, 0);
        return new PatchResult(otherwise, null, why + "; " + reason, _blobs, _downloaded, _resumed, 0, 0);
    }

    private async Task FetchBlob(HttpClient http, ContentFile f, string part, long[] slot, int attempt, CancellationToken ct)
    {
        var have = File.Exists(part) ? new FileInfo(part).Length : 0;
        if (have > f.Size) { File.Delete(part); have = 0; } // a part longer than the blob cannot be resumed
        // Only the first attempt's carry-over counts as resumed traffic; a
        // retry's carry is bytes that were downloaded this run already, and
        // folding them in again would push progress past 100%.
        if (attempt == 0 && have > 0)
        {
            Interlocked.Add(ref _resumed, have);
            _options.Log?.Invoke($"resuming {f.Path} at {have} of {f.Size} bytes");
        }
        Interlocked.Exchange(ref slot[0], have);

        if (have < f.Size)
        {
            // Blobs sit in folders named by the first two characters of
            // their hash.
            var url = f.Sha256[..2] + "/" + f.Sha256;
            // A keep-alive connection can be closed by the server just as the
            // range request goes out; retrying on a fresh one is what the
            // caller's attempt loop is for, so nothing is retried here.
            HttpResponseMessage? response = null;
            Stream source;
            if (IsLocal)
            {
                source = new FileStream(Path.Combine(_options.ContentUrl, f.Sha256[..2], f.Sha256),
                    FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
                source.Seek(have, SeekOrigin.Begin);
            }
            else
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, BaseUri + url);
                if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
                using (var headers = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    headers.CancelAfter(_options.IdleTimeout);
                    try { response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headers.Token); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException("no response from content server");
                    }
                }
                if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                {
                    // The server cannot serve from this offset; start this
                    // file again cleanly.
                    response.Dispose();
                    File.Delete(part);
                    throw new IOException("range not satisfiable, restarting");
                }
                response.EnsureSuccessStatusCode();
                // A server that ignores Range answers 200 with the whole blob;
                // appending that to the part file would corrupt it.
                if (have > 0 && response.StatusCode != HttpStatusCode.PartialContent) have = 0;
                source = await response.Content.ReadAsStreamAsync(ct);
            }
            try
            {
                await using var output = new FileStream(part, have > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 1 << 16, useAsync: true);
                var buffer = new byte[128 * 1024];
                while (true)
                {
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    idle.CancelAfter(_options.IdleTimeout);
                    int n;
                    try { n = await source.ReadAsync(buffer, idle.Token); }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        throw new TimeoutException("download stalled");
                    }
                    if (n == 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                    have += n;
                    if (have > f.Size) throw new IOException("server sent more bytes than the manifest lists");
                    Interlocked.Exchange(ref slot[0], have);
                    Interlocked.Add(ref _downloaded, n);
                    Interlocked.Add(ref _done, n);
                }
            }
            finally
            {
                await source.DisposeAsync();
                response?.Dispose();
            }
        }

        await using var check = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        if (check.Length == f.Size
            && Convert.ToHexStringLower(await System.Security.Cryptography.SHA256.HashDataAsync(check, ct)) == f.Sha256)
            return;
        // Bad bytes are discarded rather than resumed. A corrupt range would
        // otherwise fail every retry with no way to fetch it a second time.
        File.Delete(part);
        throw new IOException(f.Path + ": downloaded data does not match its hash");
    }

    private async Task<T> WithRetry<T>(string what, int retries, Func<int, Task<T>> action, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            try { return await action(attempt); }
            catch (Exception ex) when (ex is IOException or HttpRequestException or TimeoutException or SocketException or TaskCanceledException
                                            or OperationCanceledException)
            {
                if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
                if (attempt >= retries) throw;
                _options.Log?.Invoke($"{what}: {Short(ex)} (attempt {attempt + 1} of {retries})");
                await Task.Delay(TimeSpan.FromSeconds(1.5 * (attempt + 1)), ct);
            }
        }
    }

    /// <summary>
    /// Reads one small file fully into memory. Local stores are read straight
    /// off disk; remote ones use a cache-busting query because the static base
    /// may be a CDN, and a stale manifest would look like a served manifest.
    /// </summary>
    private async Task<byte[]> ReadSmall(HttpClient http, string name, CancellationToken ct)
    {
        if (IsLocal) return await File.ReadAllBytesAsync(Path.Combine(_options.ContentUrl, name), ct);
        // A connection that accepts and then goes silent would otherwise hold
        // the caller indefinitely, since the client has no overall timeout.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var response = await http.GetAsync($"{BaseUri}{name}?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}", timeout.Token);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength > 64 * 1024 * 1024) throw new IOException("manifest too large");
        return await response.Content.ReadAsByteArrayAsync(timeout.Token);
    }

    private bool IsLocal => !_options.ContentUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
        && !_options.ContentUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private string BaseUri => _options.ContentUrl.EndsWith('/') ? _options.ContentUrl : _options.ContentUrl + "/";

    /// <summary>
    /// The x.y.z of a version, ignoring pre-release and build tags, so
    /// 0.3.0-beta.1 compares as 0.3.0. Anything unparsable counts as 0.0.
    /// </summary>
    private static Version Core(string v) =>
        Version.TryParse(v.Split('-', '+')[0], out var c) ? c : new Version(0, 0);

    private static string Short(Exception ex)
    {
        var inner = ex is AggregateException ag ? ag.InnerException ?? ex : ex;
        return inner.GetType().Name + ": " + inner.Message;
    }

    private static readonly HttpClient DefaultHttp = CreateDefaultHttp();

    private static HttpClient CreateDefaultHttp()
    {
        // IdleTimeout is enforced by the stream read and ReadSmall caps its
        // own requests, so the client itself has no overall timeout.
        var http = new HttpClient(new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            MaxConnectionsPerServer = 8,
        }) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.Add("User-Agent", "SomethingOnline-Launcher");
        return http;
    }
}
