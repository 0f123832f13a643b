using System.Net;
using System.Net.Http.Headers;

namespace So.Patcher
{
    /// What a feed fetch looked like. `Body` is null exactly when the server said the copy on
    /// disk is still current (304). ETag reports what the server currently holds, falling back to
    /// the tag that was sent when a 304 carries none.
    public sealed record FeedResponse(bool NotModified, byte[]? Body, string? ETag);

    /// Conditional bounded GET for the launcher's public feeds. Shared by the feeds because the
    /// rules are identical. HttpCompletionOption.ResponseHeadersRead keeps the ten seconds below
    /// in force during the body read on a dead connection.
    public static class FeedHttp
    {
        public const int MaxBytes = 262144;

        public static async Task<FeedResponse> GetAsync(
            HttpClient http, string url, CancellationToken ct,
            string? bearer = null, string? ifNoneMatch = null, int maxBytes = MaxBytes)
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source carries both the caller's cancellation and the ten seconds. Both
            // apply to the headers and the body read.
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (bearer is not null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            // A tag that does not parse is not sent, and the request goes out unconditional.
            if (ifNoneMatch is not null && EntityTagHeaderValue.TryParse(ifNoneMatch, out var tag))
                req.Headers.IfNoneMatch.Add(tag);
            using var r = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // The tag is read before the status check, so a 304 keeps the server's tag when it
            // sends one.
            var etag = r.Headers.ETag?.ToString();
            if (r.StatusCode == HttpStatusCode.NotModified)
                return new FeedResponse(true, null, etag ?? ifNoneMatch);
            // Any other non-success status throws HttpRequestException, so callers see one
            // exception type for bad status and for oversize.
            r.EnsureSuccessStatusCode();
            // ContentLength is null when the header is absent, and the comparison is then false.
            // Such a body is read whole and checked afterwards.
            if (r.Content.Headers.ContentLength > maxBytes)
                throw new HttpRequestException("feed too large");
            var bytes = await r.Content.ReadAsByteArrayAsync(timeout.Token);
            if (bytes.Length > maxBytes) throw new HttpRequestException("feed too large");
            return new FeedResponse(false, bytes, etag);
        }
    }
}
