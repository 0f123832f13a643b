using System.Globalization;

namespace So.Patcher;

/// <summary>Upkeep of <see cref="LiveContent"/>'s cache: the catalogs/&lt;serial&gt;/ and
/// live/&lt;serial&gt;/ folders are kept while a catalog may still be asked for, and go once the
/// installed content has moved past them.</summary>
public static class ContentCache
{
    /// <summary>Removes every catalog and live-art folder older than the installed catalog,
    /// keeping the installed one, the newer ones and any serial in <paramref name="inUse"/>.
    /// Returns the folders removed; one that cannot be removed now is left for the next pass.</summary>
    public static IReadOnlyList<string> Prune(string cacheRoot, long installedSerial, IReadOnlyCollection<long>? inUse = null)
    {
        var removed = new List<string>();
        foreach (var folder in new[] { LiveContent.CatalogsFolder, LiveContent.LiveFolder })
        {
            var root = Path.Combine(cacheRoot, folder);
            if (!Directory.Exists(root)) continue;
            foreach (var dir in Directory.GetDirectories(root))
            {
                if (!long.TryParse(Path.GetFileName(dir), NumberStyles.None, CultureInfo.InvariantCulture, out var serial)
                    || serial >= installedSerial || inUse?.Contains(serial) == true)
                    continue;
                try { Directory.Delete(dir, true); removed.Add(dir); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        return removed;
    }
}
