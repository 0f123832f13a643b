using System.Collections.Concurrent;
using System.Globalization;
using So.Catalog;
using So.ClientCore;
using So.Patcher;
using So.Sim;

namespace So.Client;

/// <summary>
/// The running game's side of its server's live content. It fetches a newer catalog and
/// its art in the background, and loads the catalog a login is pinned to. It fetches the
/// store skins that are wanted and adds fetched art roots to the game. It also keeps the
/// caches, crash files and logs in bounds. Every way this goes wrong is logged and
/// answered with "the launcher will fetch it next start".
/// </summary>
internal sealed class LiveArt
{
    // What a login's catalog fetch answered with: the server's catalog decoded for the
    // session (null when it could not be fetched or this build cannot read it), and
    // whether the downloaded data proved unreadable here rather than the download failing.
    public sealed record LoginCatalog(CatalogSet? Set, bool Unreadable)
    {
        /// <summary>
        /// A shared answer with no catalog and Unreadable false, which callers read as a failed
        /// download.
        /// </summary>
        public static readonly LoginCatalog NotFetched = new(null, false);
    }

    private LiveContent _live;
    private long _installedSerial;
    /// <summary>
    /// Used as a concurrent set; the byte value is never read. A serial stays here while its fetch
    /// runs or after it succeeds, and is removed only when the fetch fails.
    /// </summary>
    private readonly ConcurrentDictionary<long, byte> _asked = new();

    public LiveArt(LiveContent live, long installedSerial)
    {
        _live = live;
        _installedSerial = installedSerial;
    }

    public LiveContent Content => _live;

    /// <summary>The serials currently asked for - what a prune keeps.</summary>
    public IReadOnlyCollection<long> InUse => System.Linq.Enumerable.ToArray(_asked.Keys);

    /// <summary>
    /// A catalog newer than the installed one is live: fetch it and its art in the background,
    /// then prune the content cache. A failure is logged and the serial may be asked for again.
    /// </summary>
    public void Announced(long serial, string hash)
    {
        // Catalogs at or below the installed serial are never fetched. TryAdd lets only one call
        // per serial start a fetch, however often the serial is announced.
        if (serial <= _installedSerial || !_asked.TryAdd(serial, 0)) return;

        // Not awaited: Announced returns at once, and the task reports its own problems.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // Item2 is the header the art fetch needs; the catalog files in Item1 are not used
                // here.
                var header = (await _live.FetchCatalogAsync(serial, hash)).Item2;
                await _live.FetchArtAsync(serial, header);
                // The cache keeps the installed catalog and the ones asked for, and removes the rest.
                var removed = ContentCache.Prune(_live.Options.CacheRoot, _installedSerial, InUse);
                // Each removed path is logged as its parent folder name plus its file name.
                foreach (var path in removed)
                    Console.WriteLine($"Content cache: removed {Path.GetFileName(Path.GetDirectoryName(path))}/{Path.GetFileName(path)} (older than the live catalogs need)");
            }
            catch (Exception e) when (
                e is CatalogException or ManifestException or IOException
                    or HttpRequestException or TimeoutException or TaskCanceledException or UnauthorizedAccessException)
            {
                Console.WriteLine($"Content: catalog {serial}'s art could not be fetched in game ({e.Message}); the launcher brings it at the next start.");
                // Forgetting the serial lets a later announcement of it try again.
                _asked.TryRemove(serial, out _);
            }
        });
    }

    /// <summary>
    /// The catalog a login was refused for: the reason carries it as
    /// "catalog_required &lt;serial&gt; &lt;hash&gt;". Its art is asked for like any live catalog's,
    /// and the catalog itself is fetched and decoded in the background. A reason without that
    /// shape answers <see cref="LoginCatalog.NotFetched"/>.
    /// </summary>
    public Task<LoginCatalog> FetchForLogin(string reason)
    {
        // The marker may sit anywhere in the reason, and only the text from it onwards is split.
        // For "refused: catalog_required 42 ab12" the tokens are catalog_required, 42 and ab12,
        // giving serial 42.
        var marker = reason.IndexOf("catalog_required", StringComparison.Ordinal);
        var tokens = marker < 0 ? [] : reason[marker..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None accepts digits only, so "-5", "+5" or "4,2" fall through to
        // NotFetched.
        if (tokens.Length < 3
            || !long.TryParse(tokens[1], NumberStyles.None, CultureInfo.InvariantCulture, out var serial))
            return Task.FromResult(LoginCatalog.NotFetched);
        var hash = tokens[2];
        // If the serial is at or below the installed one, or already asked for, this does nothing
        // and only the catalog below is fetched.
        Announced(serial, hash);   // the art follows, as every live catalog's does
        // Run off the caller's thread so that both the download and the decode stay in the
        // background.
        return Task.Run(() => LoadForLogin(serial,
            async () => (await _live.FetchCatalogAsync(serial, hash)).Item1));
    }

    /// <summary>
    /// FetchForLogin's download-and-decode, over a download seam a test can answer, so its
    /// three answers (readable, unreadable, not fetched) are exercised without a network.
    /// </summary>
    internal static async Task<LoginCatalog> LoadForLogin(long serial, Func<Task<CatalogFiles>> fetch)
    {
        CatalogFiles files;
        try
        {
            // Any exception counts as not fetched here, not only the kinds Announced filters.
            files = await fetch();
        }
        catch (Exception e)
        {
            Console.WriteLine($"Content: catalog {serial} could not be fetched for the login ({e.GetType().Name}: {e.Message}).");
            return LoginCatalog.NotFetched;
        }

        try
        {
            // A failure from this point on means the bytes arrived but could not be read, so
            // Unreadable is true.
            return new LoginCatalog(SimCatalogs.Load(CatalogSet.From(files)), false);
        }
        catch (Exception e)
        {
            Console.WriteLine($"Content: catalog {serial} was downloaded but this build cannot read it ({e.GetType().Name}: {e.Message}); the game keeps its own catalog.");
            return new LoginCatalog(null, true);
        }
    }

    /// <summary>
    /// What to do once a login's catalog fetch has answered. Readable, it becomes the active
    /// catalog and the message says to try again. Unreadable, the message says to restart
    /// for an update. Otherwise the fetch failed, and the message says how to retry.
    /// </summary>
    internal static string ApplyLoginCatalog(Task<LoginCatalog> fetched)
    {
        // A faulted, cancelled or still-running task counts as not fetched. Checking
        // IsCompletedSuccessfully first means Result never blocks or throws.
        var (set, unreadable) = fetched.IsCompletedSuccessfully ? fetched.Result : LoginCatalog.NotFetched;
        if (set is not null)
        {
            try
            {
                // If activation throws, the player gets the same out-of-date message as for an
                // unreadable catalog.
                CatalogSet.SetActive(set);
                return $"The server's game data (catalog {set.Serial}) is downloaded. Try again to play.";
            }
            catch (Exception e)
            {
                Console.WriteLine($"Content: catalog {set.Serial} could not be made active ({e.GetType().Name}: {e.Message}); the game keeps its own catalog.");
                return "This version of the game is out of date for the server. Restart it so the launcher can update it.";
            }
        }

        return unreadable
            ? "This version of the game is out of date for the server. Restart it so the launcher can update it."
            : "Couldn't download the server's game data just now. Try again, or restart the game so the launcher can fetch it.";
    }

    /// <summary>
    /// A store skin's picture is wanted: fetch it in the background. A failure is logged and
    /// the default paint shows.
    /// </summary>
    public void SkinWanted(string asset)
    {
        // The continuation runs on the thread pool whatever the outcome. Only a faulted task logs;
        // a cancelled one has no Exception and stays silent.
        _ = _live.EnsureSkinAsync(asset).ContinueWith(t =>
        {
            if (t.Exception is { } problem)
                Console.WriteLine($"Content: store skin {asset} could not be fetched ({problem.GetBaseException().Message}); the default paint shows.");
        }, TaskScheduler.Default);
    }

    public static void Apply(
        LiveReady ready,
        ShipCatalogue ships,
        ShipCatalogue kitArt,
        FitModels fits,
        ArtPackStore packs,
        List<string> roots)
    {
        // A store skin arrives as a single file. Its folder becomes a skin root, and none of the
        // pack handling below applies.
        if (ready.Kind == LiveReadyKind.Art)
        {
            ships.AddSkinRoot(Path.GetDirectoryName(ready.Path)!);
            return;
        }

        // Otherwise ready.Path is a content root whose art sits under "assets".
        var assets = Path.Combine(ready.Path, "assets");
        var newShips = ships.AddRoot(Path.Combine(assets, "ships"));
        var newKits = kitArt.AddRoot(Path.Combine(assets, "modules"));
        var kitsPath = Path.Combine(assets, "modules", "kits.json");
        ModuleKits? kits = null;
        // A missing kits.json leaves kits null, and the installed kit table stays.
        if (File.Exists(kitsPath))
        {
            try { kits = ModuleKits.Load(kitsPath); }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
            {
                Console.WriteLine($"Content: the fetched kits.json is unreadable ({e.Message}); the installed kit table stays.");
            }
        }
        // Faction looks may come with a fetched pack too.
        var looksPath = Path.Combine(assets, "faction_looks.json");
        if (File.Exists(looksPath))
        {
            try { FactionLooks.Current = FactionLooks.Parse(File.ReadAllText(looksPath)); }
            catch (Exception e) when (e is IOException or System.Text.Json.JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
            {
                Console.WriteLine($"Content: the fetched faction_looks.json is unreadable ({e.Message}); the installed table stays.");
            }
        }

        // Fits are refreshed only when new kit models or a new kit table arrived.
        if (newKits > 0 || kits is not null)
            fits.RefreshKits(kits, kitArt);
        GameArt.AddContentRoot(ready.Path);
        // An image that could not be resolved earlier may resolve now: its miss must not stick.
        ArtImages.ForgetMisses();
        // The serial, formatted in the invariant culture, is the key the packs are registered
        // under.
        packs.AddPacks(assets, ready.Serial.ToString(CultureInfo.InvariantCulture));
        // A case-insensitive check keeps a root applied twice from being listed twice.
        if (!roots.Contains(assets, StringComparer.OrdinalIgnoreCase))
            roots.Add(assets);

        Console.WriteLine($"Content: art for {ready.Name} is in the game ({newShips} new ships, {newKits} new kit models{(kits is not null ? ", a new kit table" : "")}).");
    }

    /// <summary>
    /// One upkeep pass for the running client, shared with the tests: the content cache
    /// prunes old catalog and art folders, unused art-pack folders go, old crash files are
    /// removed and the logs are rolled. Returns a line describing what was done.
    /// </summary>
    public static string Hygiene(
        string cacheRoot,
        long installedSerial,
        IReadOnlyCollection<string> installedPacks,
        string crashFolder,
        string logFolder)
    {
        // Unlike the prune in Announced, no serials in use are passed here.
        var removedCatalogs = ContentCache.Prune(cacheRoot, installedSerial);
        // Folder names under "live" are read as serials. Non-numeric, zero or negative names are
        // dropped through the -1 marker.
        var atServers = Directory.Exists(Path.Combine(cacheRoot, "live"))
            ? Directory.GetDirectories(Path.Combine(cacheRoot, "live"))
                .Select(d => long.TryParse(Path.GetFileName(d), out var s) ? s : -1)
                .Where(s => s > 0).ToList()
            : [];
        var removedPacks = ArtPackStore.Prune(Path.Combine(cacheRoot, "art"), installedPacks, atServers);
        var removedCrashes = CrashReports.PruneOld(crashFolder);
        var logs = LogFiles.RollAll(logFolder, 1024 * 1024, 2);
        var line = $"Cache hygiene: {removedCatalogs.Count} old catalog and art folders, "
            + $"{removedPacks.Count} unused art-pack folders and {removedCrashes} crash files over 30 days removed; {logs} logs rolled.";
        return line;
    }
}
