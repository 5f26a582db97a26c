using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;

namespace Torderio.App.Websites;

/// <summary>
/// Splits a hostname into its registrable domain and subdomain using the embedded
/// public suffix list.
///
/// A hostname cannot be split at its last dot - <c>blog.example.co.uk</c> ends in
/// <c>.uk</c>, but the registrable domain is <c>example.co.uk</c> under the
/// <c>co.uk</c> suffix, so a naive last-dot split gives the wrong answer.
///
/// This is the algorithm from https://publicsuffix.org/list/, including the rules for
/// wildcards and exceptions, over the list's ASCII (punycode) form.
/// </summary>
public static class PublicSuffix
{
    /// <summary>Loaded on first use.</summary>
    private static readonly System.Lazy<Dictionary<string, Rule>> Rules = new(LoadRules);

    private static Dictionary<string, Rule> LoadRules()
    {
        var dict = new Dictionary<string, Rule>(System.StringComparer.Ordinal);
        foreach (var line in EmbeddedData.ReadLines("public_suffix_rules.txt"))
        {
            // A "*." rule and a "!" rule are stored under the bare suffix, so the lookup needs no
            // extra wildcard keys.
            var wildcard = line.StartsWith("*.", System.StringComparison.Ordinal);
            var exception = line.StartsWith('!');
            var suffix = wildcard ? line[2..] : exception ? line[1..] : line;
            // A later line with the same suffix replaces an earlier one.
            dict[suffix] = new Rule(suffix, wildcard, exception);
        }
        return dict;
    }

    /// <summary>
    /// Parses a hostname. <c>Domain</c> is the registrable domain, <c>Subdomain</c> is
    /// everything to the left of it, or null when there is none. Both are null when the
    /// input is not a usable ASCII hostname.
    /// </summary>
    [Pure]
    public static Parsed Parse(string host)
    {
        if (string.IsNullOrEmpty(host))
            return default;

        var ascii = host.ToLowerInvariant();
        if (ascii.EndsWith('.'))
            ascii = ascii[..^1];

        if (!IsValid(ascii))
            return default;

        var labels = new List<string>(ascii.Split('.'));

        // mDNS names like printer.local have no registrable domain and no subdomain.
        if (labels[^1] == "local")
            return default;

        Rule? matched = null;
        // Keys are tried from the longest tail to the shortest, so the first hit is the most
        // specific rule. A wildcard rule needs a label in front of its suffix, so it does not
        // match the whole host.
        for (var i = 0; i < labels.Count; i++)
        {
            if (Rules.Value.TryGetValue(string.Join('.', labels.GetRange(i, labels.Count - i)), out var rule) && !(rule.Wildcard && i == 0))
            {
                matched = rule;
                break;
            }
        }

        if (matched is not { } m)
        {
            // The default rule: every public suffix is one label long, so the registrable
            // domain is the last two labels.
            if (labels.Count < 2)
                return default;
            // For a.b.example.com this gives domain example.com and subdomain a.b.
            return new Parsed(labels[^2] + "." + labels[^1], labels.Count > 2 ? string.Join('.', labels.GetRange(0, labels.Count - 2)) : null);
        }

        var suffixLabels = new List<string>(m.Suffix.Split('.'));
        // Labels left of the matched suffix; for blog.example.co.uk under co.uk this is blog,
        // example.
        var beyond = labels.GetRange(0, labels.Count - suffixLabels.Count);

        if (m.Exception)
        {
            // An exception rule says the suffix is one label shorter than what the rule
            // names, and that the name is registrable.
            beyond.Add(suffixLabels[0]);
            suffixLabels.RemoveAt(0);
        }

        // A host that is itself a public suffix has no registrable domain.
        if (beyond.Count == 0)
            return default;

        if (m.Wildcard)
        {
            // A wildcard rule makes the label in front of the named suffix a part of the
            // suffix itself.
            suffixLabels.Insert(0, beyond[^1]);
            beyond.RemoveAt(beyond.Count - 1);
        }

        // The wildcard took the only remaining label, so the host is a suffix.
        if (beyond.Count == 0)
            return default;

        var domain = beyond[^1];
        beyond.RemoveAt(beyond.Count - 1);
        return new Parsed(domain + "." + string.Join('.', suffixLabels), beyond.Count > 0 ? string.Join('.', beyond) : null);
    }

    /// <summary>
    /// RFC 1035 preferred name syntax: 63 characters per label, 255 in total. Underscores
    /// are accepted as well.
    /// </summary>
    private static bool IsValid(string ascii)
    {
        if (ascii.Length < 1 || ascii.Length > 255)
            return false;

        foreach (var label in ascii.Split('.'))
        {
            if (label.Length is < 1 or > 63)
                return false;
            // A label may not start or end with a hyphen, but may contain one.
            if (label[0] == '-' || label[^1] == '-')
                return false;
            foreach (var c in label)
            {
                if (!(c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_'))
                    return false;
            }
        }
        return true;
    }

    public readonly record struct Parsed(string Domain, string? Subdomain);

    private readonly record struct Rule(string Suffix, bool Wildcard, bool Exception);
}
