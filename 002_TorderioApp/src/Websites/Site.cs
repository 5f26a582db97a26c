using System;
using System.Collections.Generic;

namespace Torderio.App.Websites;

/// <summary>
/// The rating of one website. A null value means the detail has not been filled in yet.
/// </summary>
public sealed class WebsiteRating
{
    public string? Id { get; set; }
    public bool? Risk { get; set; }
    public bool? Screenshot { get; set; }
    public bool? Analyze { get; set; }
    public bool? CheckPath { get; set; }
    public bool? FinancialMedical { get; set; }
    /// <summary>
    /// Entries here allow a per-path risk verdict beneath the site rating.
    /// </summary>
    public List<WebsiteRatingPath>? PathStartsWith { get; set; }
    public bool? Unknown { get; set; }
    /// <summary>
    /// Milliseconds since the Unix epoch, in UTC.
    /// </summary>
    public long Timestamp { get; set; }

    /// <summary>
    /// A row marked unknown, with screenshot and analysis requested and nothing resolved.
    /// </summary>
    public static WebsiteRating MakeUnknown() => new()
    {
        Screenshot = true,
        Analyze = true,
        CheckPath = false,
        Unknown = true,
        Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    };

    /// <summary>
    /// Top-level copy. Nested paths are not cloned.
    /// </summary>
    public WebsiteRating ShallowCopy() => (WebsiteRating)MemberwiseClone();
}

public sealed class WebsiteRatingPath
{
    public string? Path { get; set; }
    /// <summary>
    /// Null means this path's risk is not yet known.
    /// </summary>
    public bool? Risk { get; set; }
}

public sealed class RatingBucketResponse
{
    public string? Key { get; set; }
    /// <summary>
    /// Ratings returned together under one Key.
    /// </summary>
    public List<WebsiteRating>? Ratings { get; set; }
}
