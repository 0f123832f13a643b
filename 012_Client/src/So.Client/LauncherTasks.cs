namespace So.Client;

// The launcher's checks and downloads: the newest game build and the content feed. Free of
// graphics; the caller gets plain data back and decides what to draw.
internal static class LauncherTasks
{
    public static async Task<IReadOnlyList<So.Patcher.FeaturedItem>> Featured(
        HttpClient http, ClientCore.PlatformAccount account, string url)
    {
        // Without a token nothing is fetched and the list is empty.
        string? token = await account.AccessTokenAsync();
        return token is null ? [] // no session to ask with: nothing featured
            : await So.Patcher.FeaturedFeed.FetchAsync(http, url, token, CancellationToken.None);
    }

    // Both checks at once: the newest game build and the content feed, each asking only its own question.
    public static async Task<(Updater.GameCheck Game, So.Patcher.ScanResult Content)> Scan(
        string feed, So.Patcher.Patcher patcher)
    {
        // Both tasks start before either is awaited, so the two checks run together.
        Task<Updater.GameCheck> game = Updater.CheckGameAsync(feed);
        Task<So.Patcher.ScanResult> content = patcher.ScanAsync();
        return (await game, await content);
    }

    // Applies the content patch if one is waiting, then the game update if one is waiting.
    public static async Task<So.Patcher.PatchResult> Update(
        So.Patcher.Patcher patcher, Updater.GameCheck game, So.Patcher.ScanResult content,
        string[] args, Action<string> status)
    {
        So.Patcher.PatchResult? result = content.Outcome == So.Patcher.ScanOutcome.UpdateAvailable
            ? await patcher.ApplyAsync(content)
            : null;

        // When the content patch leaves nothing playable, the game update is not attempted.
        if (result is not null && !result.Playable) return result; // the content patch left nothing playable

        if (game.UpdateAvailable) await Updater.ApplyGameAsync(game, args, status);
        // Without a content patch, an UpToDate result with zero counts is built from the scan,
        // even when the game was updated.
        return result ?? new So.Patcher.PatchResult(
            So.Patcher.PatchOutcome.UpToDate, content.Manifest, content.Message, 0, 0, 0, 0, 0);
    }
}
