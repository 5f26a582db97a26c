using Torderio.App.Backend;
using Torderio.App.Settings;
using Torderio.App.Websites;
using Torderio.Tests.Backend;

namespace Torderio.Tests.Websites;

public class DomainsTests
{
    /// <summary>
    /// The wildcard rule makes b.kawasaki.jp a suffix, so the domain keeps one more label. The
    /// exception rule makes city.kawasaki.jp registrable itself.
    /// </summary>
    [Theory]
    [InlineData("https://www.example.com/a", "example.com", "example.com")]                // plain, www dropped
    [InlineData("shop.example.co.uk", "example.co.uk", "shop.example.co.uk")]             // multi-level suffix
    [InlineData("http://a.b.kawasaki.jp/", "a.b.kawasaki.jp", "a.b.kawasaki.jp")]         // *.kawasaki.jp
    [InlineData("http://foo.city.kawasaki.jp/", "city.kawasaki.jp", "foo.city.kawasaki.jp")] // !city.kawasaki.jp
    [InlineData("http://co.uk/", null, null)]                                              // a suffix itself
    public void Domain_and_subdomain_follow_the_public_suffix_list(string url, string? domain, string? subdomain)
    {
        Assert.Equal(domain, Domains.GetDomain(url));
        Assert.Equal(subdomain, Domains.GetSubdomain(url));
    }

    [Fact]
    public void Bank_urls_are_listed_domains_gov_or_password_pages()
    {
        Assert.True(Domains.IsBankUrl("https://secure.chase.com/login"));
        Assert.True(Domains.IsBankUrl("https://www.irs.gov/"));
        Assert.True(Domains.IsBankUrl("about:logins"));
        // A listed name counts only as the real domain, not as leading labels; this host belongs
        // to example.net.
        Assert.False(Domains.IsBankUrl("https://chase.com.example.net/"));
    }
}

[Collection("global")]
public class RatingTests
{
    [Fact]
    public async Task A_rating_comes_from_the_stand_in_then_from_the_saved_cache()
    {
        await using var standIn = await StandIn.StartAsync();
        await standIn.RegisterAsync("ratings@example.com");
        string file = Path.Combine(TestEnvironment.Root, "ratingresultcache");
        int downloads = 0;
        // Counts calls so the test can show the rating bucket is downloaded only once.
        var cache = new WebsiteRatingCache(file, (uuid, key, ct) =>
        {
            downloads++;
            return AwsCommunicator.Shared.DownloadRatingBucketAsync(uuid, key, ct);
        }, GlobalSettings.GetDeviceUUID);

        WebsiteRating rating = await cache.GetRatingAsync("https://www.example.org/pricing");
        Assert.Equal(("example.org", true, false), (rating.Id, rating.Risk, rating.FinancialMedical));
        Assert.Equal(1, downloads);
        // An unrated subdomain takes its domain's rating, and that result is cached.
        Assert.True((await cache.GetRatingAsync("https://shop.example.org/")).Risk);   // shop.example.org is unrated
        Assert.Equal(true, cache.GetFromCache("https://shop.example.org/")?.Risk);

        // The throwing downloader proves the new cache answers only from the file the first cache
        // saved.
        var reloaded = new WebsiteRatingCache(file, (_, _, _) => throw new InvalidOperationException("no download expected"), GlobalSettings.GetDeviceUUID);
        Assert.Equal(false, (await reloaded.GetRatingAsync("https://example.org/docs/setup")).Risk); // the /docs override
        Assert.Equal(true, reloaded.GetFromCache("https://example.org/")?.Risk);
    }
}
