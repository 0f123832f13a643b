using System;
using System.Linq;
using System.Threading.Tasks;
using So.Contracts;

namespace So.Client;

/// Silent self-update through Velopack (R007). Every entry point it has (the installed app, the launcher,
/// So.Update) reports the same way.
///   downloaded      it has an update and has it on disk now; it needs to be applied
///   not downloaded  there is an update but none is on disk: the feed could not be reached, something
///                   failed, or it is still coming in. The reason is in the log
///   no update       there is nothing newer to have
///   not updatable   this is not a Velopack install (a build run from source, a zip that was unpacked)
public sealed class Updater
{
   private readonly Velopack.UpdateManager _manager;

   /// The version has been downloaded and is waiting for a restart; null while there is none. Read by the game's
   /// main menu.
   public string? ReadyVersion => _ready?.TargetFullRelease.Version.ToString();

   /// <summary>
   /// Written by the background task and read by the menu thread, so it is volatile. It stays null
   /// until a download has fully finished, and also when the check or the download fails.
   /// </summary>
   private volatile Velopack.UpdateInfo? _ready;

   /// The update feed baked into the build at compile time from SO_UPDATE_FEED ([assembly: AssemblyMetadata] in
   /// SharedAssemblyInfo.cs, per build profile: production points to the remote URL, local to localhost) - so a
   /// shipped launcher always knows its server without an env var. Falls back to the production URL for a build
   /// made before this metadata existed (R009).
   public static string BuiltInFeed =>
      typeof(Updater).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "SoUpdateFeed")?.Value is { Length: > 0 } feed
         ? feed
         : "https://updates.example/updates/";

   private static string LogPath => So.ClientCore.UserFolder.PathFor("update.log");

   private Updater(Velopack.UpdateManager manager) => _manager = manager;

   /// Checks and downloads in the background and returns at once, so the menu is up while this happens.
   /// Null when there is nothing to update or to update with, and the game starts.
   public static Updater? StartBackground(string feed)
   {
      try
      {
         // Building the manager can throw. The catch below turns that into a null updater so the
         // game still starts.
         var manager = new Velopack.UpdateManager(feed);
         if (!manager.IsInstalled)
            return null;

         var updater = new Updater(manager);
         // Already downloaded in an earlier session: say so, since CheckAndDownload is what prints the rest.
         if (manager.UpdatePendingRestart is { } pending)
            Log($"update {pending.Version} already downloaded");
         // The task is not awaited. CheckAndDownload catches its own exceptions, so the game's
         // start does not wait on the feed.
         _ = Task.Run(() => updater.CheckAndDownload(feed));
         return updater;
      }
      catch (Exception ex)
      {
         Log("updater not started: " + ex.Message);
         return null;
      }
   }

   private async Task CheckAndDownload(string feed)
   {
      try
      {
         var update = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
         if (update is null)
         {
            Log($"{_manager.CurrentVersion} is current ({feed})");
            return;
         }

         Log($"downloading {update.TargetFullRelease.Version} (running {_manager.CurrentVersion})");
         await _manager.DownloadUpdatesAsync(update).ConfigureAwait(false);
         // Set only after the download has completed, so ApplyAfterExitAndRestart never hands over
         // a partial package. If the download throws, this line is skipped and _ready stays null.
         _ready = update;
         Log($"update {update.TargetFullRelease.Version} ready, waiting for a restart");
      }
      catch (Exception ex)
      {
         Log($"update check against {feed} failed: {ex.GetType().Name}: {ex.Message}");
      }
   }

   /// Quitting already means leaving the game, so the helper that swaps the files in waits for the
   /// process to be gone and starts the new version afterwards.
   public void ApplyAfterExitAndRestart()
   {
      // With no finished download, quitting is an ordinary exit.
      if (_ready is not { } update)
         return;
      Log($"applying {update.TargetFullRelease.Version} and restarting");
      _manager.WaitExitThenApplyUpdates(
         update.TargetFullRelease,
         restart: true,
         silent: true,
         restartArgs: StartArgs.RestartArgs(Environment.GetCommandLineArgs().Skip(1).ToArray()));
   }

   /// The console half of So.Update: contact the feed and download, nothing else. Kept here rather
   /// than in the tool so there is one implementation; it shares no window with the game. Exit ends
   /// 0 when there is an update and it is on disk, 1 when there is nothing to update, 2 when this is
   /// not a Velopack install at all, 3 when the feed could not be reached, 4 when anything else failed.
   /// When <paramref name="apply"/> it also hands the update to the helper that applies it once
   /// this process has ended.
   public static int RunCheckTest(string feed, bool apply)
   {
      try
      {
         var manager = new Velopack.UpdateManager(feed);
         if (!manager.IsInstalled)
         {
            Console.WriteLine("Update test: not installed by Velopack");
            return 2;
         }
         Console.WriteLine($"Update test: installed {manager.CurrentVersion}, feed {feed}");

         Velopack.UpdateInfo? update;
         // This has its own catch so that a feed failure returns 3. A failure in the download
         // below falls to the outer catch and returns 4.
         try { update = manager.CheckForUpdates(); }
         catch (Exception ex) { Console.WriteLine($"Update test: feed unreachable ({ex.GetType().Name}: {ex.Message})"); return 3; }
         if (update is null)
         {
            Console.WriteLine("Update test: no update");
            return 1;
         }

         var start = DateTime.UtcNow;
         manager.DownloadUpdates(update);
         // The time covers only the download, not the check above.
         Console.WriteLine($"Update test: update {update.TargetFullRelease.Version} downloaded in {(DateTime.UtcNow - start).TotalMilliseconds:0} ms");

         if (apply)
            manager.WaitExitThenApplyUpdates(update.TargetFullRelease, true, false);
         return 0;
      }
      catch (Exception ex)
      {
         Console.WriteLine($"Update test: failed: {ex}");
         return 4;
      }
   }

   /// What the launcher needs for game updates (R018). Checking is quick and safe: it never downloads and never
   /// starts anything, so it shows in the launcher's window. From it, the window either offers "Update now" (when
   /// there is one, with its size) or just "Play", so the menu can appear right away. The press that follows is
   /// <see cref="ApplyGameAsync"/>, and that is what the progress bar is for.
   public sealed record GameCheck(bool Installed, bool Reachable, string? Available, long Bytes, string Message)
   {
      /// The manager and the update it found, carried so the press does not check a second time. Not in
      /// printing: they are there or not, and what is on screen is what counts.
      internal Velopack.UpdateManager? Manager { get; init; }
      internal Velopack.UpdateInfo? Info { get; init; }

      public bool UpdateAvailable => Info is not null;
   }

   /// Asks the feed about the game with nothing in the way: so that the launcher's window can say it is checking,
   /// and what it found. "Reachable false" counts as a check that did not run; a copy that is not installed by
   /// Velopack counts as nothing to check.
   public static async Task<GameCheck> CheckGameAsync(string feed)
   {
      // Declared outside the try so the catch can report whether the install was detected before
      // the failure. It is still false if the constructor itself throws.
      var installed = false;
      try
      {
         var manager = new Velopack.UpdateManager(feed);
         installed = manager.IsInstalled;
         if (!installed)
            return new GameCheck(false, true, null, 0, "development copy, no game updates");

         var update = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
         if (update is null)
            return new GameCheck(true, true, null, 0, $"game {manager.CurrentVersion} is current");

         // What is on the wire: the deltas this client would take, or the full release when there is nothing for
         // it to apply (Velopack's word, the download that follows does the deciding).
         var deltas = update.DeltasToTarget ?? Array.Empty<Velopack.VelopackAsset>();
         // Delta sizes are summed, so deltas of 3 MB and 2 MB report 5 MB. With no deltas, the
         // full release size is reported instead.
         var bytes = deltas.Length > 0 ? deltas.Sum(d => d.Size) : update.TargetFullRelease.Size;
         return new GameCheck(
               Installed: true,
               Reachable: true,
               Available: update.TargetFullRelease.Version.ToString(),
               Bytes: bytes,
               $"game {update.TargetFullRelease.Version} is available") { Manager = manager, Info = update };
      }
      catch (Exception ex)
      {
         Log($"launcher: game update check against {feed} failed: {ex.GetType().Name}: {ex.Message}");
         return new GameCheck(installed, false, null, 0, "game update server unreachable");
      }
   }

   /// The press for <see cref="CheckGameAsync"/> having found one: downloads (progress said through Velopack's
   /// progress callback, so the window's bar has something to move) and then swaps and starts over with the same
   /// arguments, so what comes back up is the new game. Takes the things the check already asked for and decided
   /// on, and asks no feed of its own.
   public static async Task ApplyGameAsync(GameCheck check, string[] args, Action<string> status)
   {
      // A null check, or one from a failed or empty check that carries no manager or update, does
      // nothing.
      if (check?.Manager is not { } manager || check.Info is not { } update)
         return;
      var target = update.TargetFullRelease.Version;
      status($"Downloading game update {target}...");
      Log($"launcher: downloading {target} (running {manager.CurrentVersion})");

      await manager.DownloadUpdatesAsync(update, p => status($"Downloading game update {target}... {p}%")).ConfigureAwait(false);

      status($"Installing game update {target}...");
      Log($"launcher: applying {target} and restarting into the launcher");
      // Apply the downloaded package and restart into the launcher with the same arguments.
      manager.ApplyUpdatesAndRestart(update.TargetFullRelease, StartArgs.RestartArgs(args));
   }

   /// The version the installed game reports, straight from Velopack. Mainly for So.Update,
   /// which fetches the game into a directory and has nothing else to ask it with. Without an install to ask,
   /// the assembly's own version, or "0.0.0".
   public static string GameVersion(string feed)
   {
      try
      {
         var manager = new Velopack.UpdateManager(feed);
         if (manager.IsInstalled && manager.CurrentVersion is { } version)
            return version.ToString();
      }
      catch (Exception) { }
      return typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
   }

   // The updater's own record goes to the user folder, where the game's logs go (R014), and is rotated:
   // 1 MB, two old files kept.
   private static void Log(string line)
   {
      // UtcNow with the trailing Z marks every entry as UTC, whatever the machine's time zone.
      var entry = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {line}";
      // Printed before the file append, so the line still reaches the console when the file cannot
      // be written.
      Console.WriteLine("Updater: " + line);
      // Only IO and access errors are ignored, so a locked or read-only log never stops an update.
      // 1024 * 1024 is 1,048,576 bytes.
      try { So.ClientCore.LogFiles.Append(LogPath, entry, 1024 * 1024, 2); }
      catch (System.IO.IOException) { }
      catch (UnauthorizedAccessException) { }
   }
}
