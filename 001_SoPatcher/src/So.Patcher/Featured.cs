using System.Text.Json;

namespace So.Patcher
{
    /// One item in the launcher's featured row: the id the launcher will ask about, what it costs
    /// now, and when that stops being true. Never the whole store.
    public sealed record FeaturedItem(string ItemId, string Name, long ListCents,
        long PriceCents, string Currency, long Until, long SaleEnds, bool Owned, string? Url);

    public static class FeaturedFeed
    {
        /// The store sells few cosmetics, and the feature changes rarely; four is a page that fits
        /// in the launcher where a generic news overflow card would push Play and Unstuck off-screen.
        public const int MaxItems = 4;

        /// The same Cloudflare Worker, one path beside the news: one setting travels, and the store
        /// URL is never configured on its own. Null when the news URL is not an absolute https one:
        /// fail closed, show nothing, invent nothing.
        public static string? UrlBeside(string? newsUrl)
        {
            // Only an absolute https URL passes. Plain http, a relative path or null all give
            // null, so the featured row stays empty.
            if (!Uri.TryCreate(newsUrl, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
                return null;
            return new Uri(u, "/store/v1/featured").ToString();
        }

        /// Defensive on every field, like News.Parse: the feed is a remote server's word. A link is
        /// only kept when the link policy allows it. Any failure is an empty list.
        public static IReadOnlyList<FeaturedItem> Parse(byte[] json)
        {
            // This 64 KiB cap is tighter than FeedHttp.MaxBytes (256 KiB). A body the fetch
            // accepts can still parse to an empty list here.
            if (json.Length > 65536) return Array.Empty<FeaturedItem>();
            var items = new List<FeaturedItem>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                    !doc.RootElement.TryGetProperty("items", out var arr) ||
                    arr.ValueKind != JsonValueKind.Array)
                    return Array.Empty<FeaturedItem>();
                foreach (var e in arr.EnumerateArray())
                {
                    // Only accepted items count toward the cap, so entries skipped below do not
                    // use up any of the four slots.
                    if (items.Count >= MaxItems) break;
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    var id = NewsFeed.Clean(Str(e, "itemId"), 64, false);
                    var name = NewsFeed.Clean(Str(e, "name"), 80, false);
                    if (id.Length == 0 || name.Length == 0) continue;
                    var url = Str(e, "url");
                    // Negative prices clamp to 0, which Price shows as "Free". Until and SaleEnds
                    // are not clamped, and a missing one reads as 0.
                    items.Add(new FeaturedItem(id, name,
                        Math.Max(0L, Num(e, "listCents")), Math.Max(0L, Num(e, "priceCents")),
                        NewsFeed.Clean(Str(e, "currency"), 3, false),
                        Num(e, "until"), Num(e, "saleEnds"),
                        e.TryGetProperty("owned", out var o) && o.ValueKind == JsonValueKind.True,
                        LinkPolicy.IsAllowed(url) ? url : null));
                }
            }
            catch (JsonException) { return Array.Empty<FeaturedItem>(); }
            return items;
        }

        public static async Task<IReadOnlyList<FeaturedItem>> FetchAsync(
            HttpClient http, string url, string? accessToken, CancellationToken ct)
        {
            var r = await FeedHttp.GetAsync(http, url, ct, accessToken);
            // Body is null only on a 304. No tag is sent here, so that case just parses as an
            // empty list.
            return Parse(r.Body ?? Array.Empty<byte>());
        }

        /// Formatted like an amount: "$9.99" for USD, "9.99 EUR" otherwise, "Free" at zero.
        public static string Price(long cents, string currency)
            => cents == 0 ? "Free" : currency == "USD"
                ? "$" + cents / 100 + "." + (cents % 100).ToString("00")
                : cents / 100 + "." + (cents % 100).ToString("00") + " " + currency;

        private static string Str(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
        /// <summary>
        /// A fraction such as 1.5, or a number outside the long range, fails TryGetInt64 and reads
        /// as 0, the same as an absent field.
        /// </summary>
        private static long Num(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
               && v.TryGetInt64(out var n) ? n : 0L;
    }
}
