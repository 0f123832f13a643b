using So.Patcher;

namespace So.Tests.Patcher;

public class FeedTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "so-feeds-" + Guid.NewGuid().ToString("N"));
    private readonly LoopbackServer _server;
    private readonly HttpClient _http = new();

    public FeedTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "store", "v1"));
        _server = new LoopbackServer(_root);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
        Directory.Delete(_root, true);
    }

    [Fact]
    public async Task NewsFeedParsesAndKeepsOnlyAllowedLinks()
    {
        File.WriteAllText(Path.Combine(_root, "news.json"), """
            {"items":[
              {"title":"Patch 2\tis out","date":"2026-12-01","body":"line one\r\nline two\u0007","image":"https://cdn.portal.example/a.png","link":"https://portal.example/news/2"},
              {"title":"Lookalike","image":"http://portal.example/i.png","link":"https://portal.example.evil.test/x"},
              {"body":"an entry without a title is skipped"},
              {"title":42}
            ]}
            """);
        var news = await NewsFeed.FetchAsync(_http, _server.Url + "news.json", CancellationToken.None);

        Assert.Equal(2, news.Count);
        Assert.Equal(new NewsItem("Patch 2 is out", "2026-12-01", "line one\nline two",
            "https://cdn.portal.example/a.png", "https://portal.example/news/2"), news[0]);
        Assert.Equal(new NewsItem("Lookalike", "", "", null, null), news[1]);
        Assert.Empty(NewsFeed.Parse("not json"u8.ToArray()));
    }

    [Fact]
    public async Task FeaturedFeedAsksWithTheTokenAndKeepsOnlyAllowedLinks()
    {
        File.WriteAllText(Path.Combine(_root, "store", "v1", "featured"), """
            {"items":[
              {"itemId":"skin.red","name":"Red Paint","listCents":999,"priceCents":499,"currency":"USD","owned":true,"url":"https://store.portal.example/red"},
              {"itemId":"skin.blue","name":"Blue Paint","priceCents":-5,"currency":"EURO","url":"https://elsewhere.example/blue"},
              {"itemId":"","name":"no id"},
              {"itemId":"a","name":"A"},{"itemId":"b","name":"B"},{"itemId":"c","name":"C"}
            ]}
            """);
        var items = await FeaturedFeed.FetchAsync(_http, _server.Url + "store/v1/featured", "tok123", CancellationToken.None);

        Assert.Contains(_server.Requests, r => r.EndsWith("auth=Bearer tok123"));
        Assert.Equal(["skin.red", "skin.blue", "a", "b"], items.Select(i => i.ItemId));   // at most four
        Assert.Equal(new FeaturedItem("skin.red", "Red Paint", 999, 499, "USD", 0, 0, true, "https://store.portal.example/red"), items[0]);
        Assert.Equal((0L, "EUR", (string?)null), (items[1].PriceCents, items[1].Currency, items[1].Url));
        Assert.Equal(["$4.99", "4.99 EUR", "Free"], [FeaturedFeed.Price(499, "USD"), FeaturedFeed.Price(499, "EUR"), FeaturedFeed.Price(0, "USD")]);
    }

    [Theory]
    [InlineData("https://portal.example/news", true)]
    [InlineData("https://Shop.PORTAL.example./x", true)]
    [InlineData("http://portal.example/news", false)]
    [InlineData("https://evilportal.example/", false)]
    [InlineData("/relative/link", false)]
    public void LinkPolicyAllowsHttpsOnTheSiteDomainOnly(string link, bool allowed)
        => Assert.Equal(allowed, LinkPolicy.IsAllowed(link));

    [Fact]
    public void FeaturedFeedSitsBesideAnHttpsNewsUrlOnly()
    {
        Assert.Equal("https://news.portal.example/store/v1/featured", FeaturedFeed.UrlBeside("https://news.portal.example/launcher/news.json"));
        Assert.Null(FeaturedFeed.UrlBeside("http://news.portal.example/launcher/news.json"));
    }
}
