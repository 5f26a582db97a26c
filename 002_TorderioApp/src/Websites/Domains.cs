/*
 * Turns loose URL text into a Uri, then reads its path, registrable domain and subdomain, with the
 * host split by PublicSuffix.Parse on the Uri's IdnHost. IsBankUrl flags browser password pages,
 * .gov domains and domains in an embedded bank list. Unparsable input gives null, or false for
 * IsBankUrl, instead of throwing.
 */
using System.Collections.Generic;

namespace Torderio.App.Websites;

public static class Domains
{
    public static System.Uri? GetUrlObject(string url)
    {
        // The dot test runs before trimming, so dotless hosts such as localhost give null here.
        if (string.IsNullOrEmpty(url) || !url.Contains('.'))
            return null;

        var u = url.Trim().ToLowerInvariant();
        var hasScheme = false;
        foreach (var scheme in KnownSchemes)
        {
            if (u.StartsWith(scheme, System.StringComparison.Ordinal))
            {
                hasScheme = true;
                break;
            }
        }
        // Text with no listed scheme prefix is treated as http, so example.com parses as an
        // absolute Uri.
        if (!hasScheme)
            u = "http://" + u;

        return System.Uri.TryCreate(u, System.UriKind.Absolute, out var uri) ? uri : null;
    }

    public static string? GetPath(string url)
    {
        var uri = GetUrlObject(url);
        if (uri is null) return null;
        var path = uri.AbsolutePath.ToLowerInvariant();
        // Only one trailing separator is removed: a bare "/" path becomes empty and so null.
        if (path.EndsWith('/') || path.EndsWith('\\')) path = path[..^1];
        return path.Length == 0 ? null : path;
    }

    public static string? GetSubdomain(string url)
    {
        var parsed = ParseHost(url);
        if (parsed.Domain is null) return null;
        var sub = parsed.Subdomain is null ? parsed.Domain : parsed.Subdomain + "." + parsed.Domain;
        return sub.StartsWith("www.", System.StringComparison.Ordinal) ? sub[4..] : sub;
    }

    public static string? GetDomain(string url) => ParseHost(url).Domain;

    public static bool IsBankUrl(string url)
    {
        if (!string.IsNullOrEmpty(url))
        {
            var u = url.ToLowerInvariant();
            // These browser pages have no dot-bearing domain, so they are matched by prefix before
            // any parsing.
            if (u.StartsWith("chrome://settings/passwords", System.StringComparison.Ordinal))
                return true;
            if (u.StartsWith("about:logins", System.StringComparison.Ordinal))
                return true;
            if (u.StartsWith("edge://settings/passwords", System.StringComparison.Ordinal))
                return true;
        }

        var domain = GetDomain(url);
        // Parse lowercases the host, so the ordinal lookup matches lowercase list entries only.
        return domain is not null && (domain.EndsWith(".gov", System.StringComparison.Ordinal) || Banks.Value.Contains(domain));
    }

    private static PublicSuffix.Parsed ParseHost(string url)
    {
        var uri = GetUrlObject(url);
        if (uri is null) return default;
        try
        {
            return PublicSuffix.Parse(uri.IdnHost);
        }
        catch (System.Exception)
        {
            // A default Parsed has a null Domain, which callers read as no result.
            return default;
        }
    }

    /// <summary>
    /// The set of bank registrable domains, read from the embedded list on first use.
    /// </summary>
    private static readonly System.Lazy<HashSet<string>> Banks =
        new(() => new HashSet<string>(EmbeddedData.ReadLines("banks.txt"), System.StringComparer.Ordinal));

    private static readonly string[] KnownSchemes =
    [
        "http://", "https://", "ftp://", "sftp://"
    ];
}
