namespace So.Patcher
{
    /// Settings for fetching and installing the content package the authority serves.
    public sealed class LiveContentOptions
    {
        /// Where the signed content feed lives.
        public required string ContentUrl { get; init; }
        /// <summary>
        /// This must be 32 bytes. Any other length makes every live-content fetch answer null, or
        /// throw for catalogs.
        /// </summary>
        public required byte[] PublicKey { get; init; }
        public required string InstallDir { get; init; }
        public required string CacheRoot { get; init; }
        /// The content family this install is for: the launcher's build.
        public required string SimBuild { get; init; }
        /// <summary>
        /// When empty, the manifest's MinClient gate on in-game art is skipped.
        /// </summary>
        public string ClientVersion { get; init; } = "";
        /// <summary>
        /// 512 MiB (536,870,912 bytes). This caps only art the catalog does not list, never the
        /// listed art.
        /// </summary>
        public long MaxExtraArtBytes { get; init; } = 512L * 1024 * 1024;
        public HttpClient? Http { get; init; }
        public Action<string>? Log { get; init; }
    }
}
