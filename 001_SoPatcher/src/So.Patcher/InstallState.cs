using System.Security.Cryptography;
using System.Text.Json;

namespace So.Patcher
{
    /// What is actually on disk, per file: size and write time as the quick filter, a hash as the
    /// proof. A launch hashes a file again only when the size or the modified time moved.
    public sealed class InstallState
    {
        public string Version { get; set; } = "";
        /// The authority's declared anti-rollback serial of what is applied here. 0 means a signed
        /// manifest has never been applied.
        public long Serial { get; set; }
        public Dictionary<string, FileStamp> Files { get; set; } = new();
        /// <summary>
        /// WriteTicks is LastWriteTimeUtc.Ticks. Sha256 is lowercase hex, compared as-is with the
        /// manifest's hash.
        /// </summary>
        public sealed record FileStamp(long Size, long WriteTicks, string Sha256);
        public DateTime? LastVerifiedUtc { get; set; }

        public static string MetaDir(string contentDir) => Path.Combine(contentDir, ".so");
        public static string StagingDir(string contentDir) => Path.Combine(MetaDir(contentDir), "staging");
        private static string StatePath(string contentDir) => Path.Combine(MetaDir(contentDir), "state.json");
        public static string InstalledManifestPath(string contentDir)
            => Path.Combine(MetaDir(contentDir), "installed.signed");

        /// <summary>
        /// A missing, unreadable or corrupt state file gives an empty state with Serial 0. With no
        /// stamps, Verify then rehashes every core file.
        /// </summary>
        public static InstallState Load(string contentDir)
        {
            try
            {
                var p = StatePath(contentDir);
                // A file holding the JSON literal null deserializes to null and also falls back to
                // an empty state.
                return File.Exists(p)
                    ? JsonSerializer.Deserialize<InstallState>(File.ReadAllBytes(p), ContentManifest.Json)
                      ?? new InstallState()
                    : new InstallState();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                return new InstallState();
            }
        }

        /// The authority's manifest, stored whole as the authority signed it (so a later launch
        /// re-verifies it rather than trusting our own bookkeeping). Write order: the signed
        /// manifest, then what it adds up to. Every partial state is re-checked on the next
        /// launch's quick verify, and anything that disagrees produces a repair, never a silent pass.
        public void Save(string contentDir, byte[] signedManifest)
        {
            Directory.CreateDirectory(MetaDir(contentDir));
            // The manifest is written first, so a crash between the two writes leaves stamps that
            // disagree with it. The next Verify rehashes those files and does not pass them.
            WriteAtomic(InstalledManifestPath(contentDir), signedManifest);
            WriteAtomic(StatePath(contentDir), JsonSerializer.SerializeToUtf8Bytes(this, ContentManifest.Json));
        }

        /// <summary>
        /// This rewrites only the stamps and leaves installed.signed untouched.
        /// </summary>
        public void SaveState(string contentDir)
        {
            Directory.CreateDirectory(MetaDir(contentDir));
            WriteAtomic(StatePath(contentDir), JsonSerializer.SerializeToUtf8Bytes(this, ContentManifest.Json));
        }

        // ---- latest.signed: what the authority SAID, whether we could install it or not ----
        //
        // installed.signed only ever records a manifest the launcher applied. latest.signed is the
        // manifest the announcement last named, kept across launches even when it could not be
        // installed, so the next launch knows exactly which content it is still behind on.

        public static string LatestManifestPath(string contentDir)
            => Path.Combine(MetaDir(contentDir), "latest.signed");

        public static void RememberLatest(string contentDir, byte[] signedManifest)
        {
            try
            {
                Directory.CreateDirectory(MetaDir(contentDir));
                WriteAtomic(LatestManifestPath(contentDir), signedManifest);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A cache, not a record of anything: losing the write costs one launch its fallback.
            }
        }

        /// Once latest.signed is no newer than what installed.signed holds, it says nothing more —
        /// a completed update, or an announcement the installed content already serves.
        public static void ForgetLatest(string contentDir, long installedSerial, byte[] publicKey)
        {
            var p = LatestManifestPath(contentDir);
            if (!File.Exists(p)) return;
            // A latest.signed is kept only if it verifies and its serial is strictly higher.
            // Equal, lower or unverifiable all delete it.
            try { if (SignedManifest.Verify(File.ReadAllBytes(p), publicKey).Serial > installedSerial) return; }
            catch (ManifestException) { } // unverifiable is worthless either way
            try { File.Delete(p); }
            catch (IOException) { }
        }

        /// The signed manifest on disk, or nothing when there is none or its envelope is junk.
        public static bool ReadInstalled(string contentDir, byte[] publicKey, out ContentManifest manifest)
        {
            // A missing file surfaces as FileNotFoundException, an IOException, so it answers
            // false. No core file on disk is examined.
            manifest = null!;
            try { manifest = SignedManifest.Verify(File.ReadAllBytes(InstalledManifestPath(contentDir)), publicKey); return true; }
            catch (Exception ex) when (ex is ManifestException or IOException or UnauthorizedAccessException) { return false; }
        }

        /// Is this exact install already known to be correct on disk? First IsPlayable (the
        /// installed manifest verifies and every core file is present at its size), then a verified
        /// latest.signed with a higher serial declines, then every core file whose recorded stamp
        /// no longer matches its size and write time is hashed against the manifest.
        ///
        /// latest.signed is only ever written from a manifest that already verified; when it is
        /// missing or unreadable, it is ignored.
        ///
        /// The hashing catches what size cannot: an edit that keeps the length or a same-second
        /// same-length swap hashes to a different value and is repaired before Play.
        public static bool Verify(string contentDir, byte[] publicKey, out ContentManifest manifest,
                                  out string why)
        {
            if (!IsPlayable(contentDir, publicKey, out manifest, out why)) return false;
            var latestPath = LatestManifestPath(contentDir);
            if (File.Exists(latestPath))
            {
                try
                {
                    var announced = SignedManifest.Verify(File.ReadAllBytes(latestPath), publicKey);
                    // The comparison is strict: an announcement at the installed serial does not
                    // decline.
                    if (announced.Serial > manifest.Serial)
                    {
                        why = $"content {announced.Version} is out and {manifest.Version} is installed";
                        return false;
                    }
                }
                catch (Exception ex) when (ex is ManifestException or IOException)
                {
                    // An unreadable latest.signed must not wedge a launch that is already
                    // verifiably good.
                }
            }
            // An unreadable state gives an empty one. Every core file is then hashed, which is
            // slower but still correct.
            var state = Load(contentDir);
            foreach (var f in manifest.Files.Where(f => f.IsCore).ToList())
            {
                var full = FullPath(contentDir, f.Path);
                var fi = new FileInfo(full);
                // The stamp must also hold this manifest's hash. A stamp left from an older
                // manifest for the same path forces a rehash even when size and time still match.
                if (state.Files.TryGetValue(f.Path, out var stamp)
                    && stamp.Sha256 == f.Sha256 && stamp.Size == fi.Length
                    && stamp.WriteTicks == fi.LastWriteTimeUtc.Ticks) continue;
                using var s = File.OpenRead(full);
                if (Convert.ToHexStringLower(SHA256.HashData(s)) != f.Sha256)
                {
                    why = f.Path + " does not match the manifest";
                    return false;
                }
            }
            why = "";
            return true;
        }

        public static void WriteAtomic(string path, byte[] bytes)
        {
            // The temp file sits beside the target, so the move is a rename within one directory.
            // A reader sees the old file or the new one, never a partial write.
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, bytes);
            // Overwrite is true. A stale .tmp from an interrupted write is simply overwritten next
            // time.
            File.Move(tmp, path, true);
        }

        public static string FullPath(string contentDir, string relative)
            => Path.Combine(contentDir, relative.Replace('/', Path.DirectorySeparatorChar));

        /// Can this content play, fully offline and with no authority reachable? Proves that the
        /// installed manifest still verifies against the key and that every core file it names
        /// exists at the size that manifest recorded. Structurally valid hostile content passes
        /// this too.
        public static bool IsPlayable(string contentDir, byte[] publicKey, out ContentManifest manifest,
                                      out string why)
        {
            // On every false return the manifest out value is null despite its type.
            manifest = null!;
            var installedPath = InstalledManifestPath(contentDir);
            if (!File.Exists(installedPath))
            {
                why = "no content installed";
                return false;
            }
            try { manifest = SignedManifest.Verify(File.ReadAllBytes(installedPath), publicKey); }
            catch (Exception ex) when (ex is ManifestException or IOException)
            {
                why = "installed manifest rejected: " + ex.Message;
                return false;
            }
            foreach (var f in manifest.Files.Where(f => f.IsCore).ToList())
            {
                var fi = new FileInfo(FullPath(contentDir, f.Path));
                // Size only, with no hashing, so this stays cheap and needs neither network nor
                // authority.
                if (!fi.Exists || fi.Length != f.Size)
                {
                    why = f.Path + " is missing or damaged";
                    return false;
                }
            }
            why = "";
            return true;
        }
    }
}
