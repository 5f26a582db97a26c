using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Backend;
using Torderio.App.Settings;
using Torderio.App.Websites;

namespace Torderio.App.SmokeTest;

/// <summary>
/// Checks of the site classifier: how URLs split into registrable domain, subdomain and path, which
/// count as banks, the rating bucket key and how the rating cache picks a rating. Reported through
/// the caller's output callback, ok/FAIL per check.
/// </summary>
public static class WebsiteSmokeTest
{
    /// <summary>Offline checks; 0 when all pass, otherwise whatever fail returns.</summary>
    public static int RunRules(Action<string> outp, Func<string, int> fail)
    {
        // Every check runs and records its own failure here, so one run prints all failing checks
        // before the count decides the exit code.
        List<string> failures = [];

        // -- Domains and the public suffix list --
        check("plain: www.example.com → example.com, www dropped from the subdomain",
            Domains.GetDomain("https://www.example.com/") == "example.com" && Domains.GetSubdomain("https://www.example.com/") == "example.com");
        check("plain: a bare host gets http and keeps its subdomain",
            Domains.GetDomain("blog.example.com") == "example.com" && Domains.GetSubdomain("blog.example.com") == "blog.example.com");
        check("multi-level suffix: shop.example.co.uk → example.co.uk",
            Domains.GetDomain("https://shop.example.co.uk/cart") == "example.co.uk" && Domains.GetSubdomain("https://shop.example.co.uk/cart") == "shop.example.co.uk");
        check("wildcard *.kawasaki.jp: a.b.kawasaki.jp is registrable, b.kawasaki.jp is a suffix",
            PublicSuffix.Parse("a.b.kawasaki.jp") == new PublicSuffix.Parsed("a.b.kawasaki.jp", null) && PublicSuffix.Parse("b.kawasaki.jp").Domain is null);
        check("exception !city.kawasaki.jp: x.city.kawasaki.jp → city.kawasaki.jp, subdomain x",
            PublicSuffix.Parse("x.city.kawasaki.jp") == new PublicSuffix.Parsed("city.kawasaki.jp", "x"));
        check("Unicode suffix matched in punycode: shop.公司.cn → shop.xn--55qx5d.cn",
            Domains.GetDomain("http://shop.公司.cn/") == "shop.xn--55qx5d.cn");
        check("no registrable domain: a suffix, a .local name, a bad host, a page without a dot",
            PublicSuffix.Parse("co.uk").Domain is null && PublicSuffix.Parse("printer.local").Domain is null
            && PublicSuffix.Parse("bad host.com").Domain is null && Domains.GetDomain("about:blank") is null);
        // The path is also lowercased: /A/b/ is expected as /a/b.
        check("path: one trailing slash dropped, root is null",
            Domains.GetPath("https://example.com/A/b/") == "/a/b" && Domains.GetPath("https://example.com/") is null);

        // -- Banks --
        check("bank: a bank's subdomain, any .gov domain, a browser's password page",
            Domains.IsBankUrl("https://secure.chase.com/login") && Domains.IsBankUrl("https://www.irs.gov/")
            && Domains.IsBankUrl("chrome://settings/passwords"));
        // The second URL only contains a bank's name. Its registrable domain is example.net, so a
        // bank match must go by domain rather than by substring.
        check("not a bank: example.com, chase.com.example.net",
            !Domains.IsBankUrl("https://example.com/") && !Domains.IsBankUrl("https://chase.com.example.net/"));

        // -- Bucket key --
        check("bucket key: first 6 hex of SHA-1(example.com) = 0caaf2", WebsiteRatingCache.BucketKey("example.com") == "0caaf2");

        // -- The cache, over an in-memory bucket source --
        List<string> asked = [];
        // The source records each bucket key it is asked for, in order; the last check compares
        // that list.
        var cache = new WebsiteRatingCache(null, (deviceUuid, key, ct) =>
        {
            asked.Add(key);
            // Only example.org is rated; its bucket also answers for a miss on docs.example.org.
            var ratings = WebsiteRatingCache.BucketKey("example.org") == key
                ? new List<WebsiteRating> { new() { Id = "example.org", Risk = true, PathStartsWith = [new() { Path = "/safe", Risk = false }] } }
                : [];
            return Task.FromResult(new RatingBucketResponse { Key = key, Ratings = ratings });
        }, () => "smoke-device");
        // docs.example.org has no entry of its own. This lookup should ask the subdomain's bucket
        // first and then example.org's, which is why the expected keys come in that order.
        WebsiteRating? sub = cache.GetRatingAsync("https://docs.example.org/news").GetAwaiter().GetResult();
        check("fallback: an unrated subdomain takes its domain's rating", sub is { Risk: true });
        // example.org's bucket was already fetched by the lookup above, so this lookup must not
        // download it again.
        WebsiteRating? safe = cache.GetRatingAsync("https://example.org/safe/page").GetAwaiter().GetResult();
        check("path override: /safe/page takes the /safe entry's risk", safe is { Risk: false });
        // No download is involved here. /other has no path entry, so the cached rating must still
        // carry risk true, showing the /safe override was not written back into it.
        check("the cached rating keeps its base risk", cache.GetFromCache("https://example.org/other") is { Risk: true });
        // SequenceEqual checks both the order and that there are no repeats, so a second fetch of
        // either key fails it.
        check("each key downloaded once", asked.SequenceEqual([WebsiteRatingCache.BucketKey("docs.example.org"), WebsiteRatingCache.BucketKey("example.org")]));

        if (failures.Count > 0)
            return fail($"{failures.Count} website-rules check(s) failed");

        outp("website-rules: all checks passed");
        return 0;

        void check(string name, bool ok)
        {
            outp((ok ? "ok  " : "FAIL") + " " + name);

            if (!ok)
                failures.Add(name);
        }
    }

    /// <summary>
    /// Rates <paramref name="url"/> through <see cref="WebsiteRatingCache.Shared"/> for this registered,
    /// signed-in device, printing the URL's parts and bucket keys first; fails when no rating comes back.
    /// </summary>
    public static async Task<int> RunRatingAsync(string url, Action<string> outp, Func<string, int> fail)
    {
        // Checked first so that an unregistered device fails with the registration hint instead of
        // at the rating lookup.
        if (!await CognitoSession.Shared.TryEnsureSignedInAsync().ConfigureAwait(false))
            return fail("Not signed in and no stored credentials: register this device first.");
        string? deviceUuid = GlobalSettings.GetDeviceUUID();
        if (string.IsNullOrEmpty(deviceUuid)) return fail("Missing deviceUUID");

        string? domain = Domains.GetDomain(url), subdomain = Domains.GetSubdomain(url);
        outp($"url={url} deviceUUID={deviceUuid}");
        outp($"domain={domain ?? "(none)"} subdomain={subdomain ?? "(none)"} path={Domains.GetPath(url) ?? "(none)"} bank={Domains.IsBankUrl(url)}");
        if (subdomain != null) outp($"bucket key: {subdomain} → {WebsiteRatingCache.BucketKey(subdomain)}");
        if (domain != null && domain != subdomain) outp($"bucket key: {domain} → {WebsiteRatingCache.BucketKey(domain)}");
        // Read before GetRatingAsync, which may fill the cache and would make this always true.
        outp($"in the cache before the lookup: {WebsiteRatingCache.Shared.GetFromCache(url) != null} ({WebsiteRatingCache.FilePath})");

        WebsiteRating? rating = await WebsiteRatingCache.Shared.GetRatingAsync(url, CancellationToken.None).ConfigureAwait(false);
        if (rating == null) return fail("no rating for " + url);

        // PathStartsWith can be null; it prints as an empty list.
        string paths = string.Join(", ", (rating.PathStartsWith ?? []).Select(p => $"{p.Path}={p.Risk}"));
        outp($"rating: id={rating.Id} risk={rating.Risk} screenshot={rating.Screenshot} analyze={rating.Analyze} checkPath={rating.CheckPath} " +
             $"financialMedical={rating.FinancialMedical} unknown={rating.Unknown} pathStartsWith=[{paths}]");
        return 0;
    }
}
