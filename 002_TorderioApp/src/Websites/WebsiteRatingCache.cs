/*
 * Resolves a URL to a website risk rating by looking up its subdomain, then its domain, in an
 * in-memory map guarded by one lock. On a miss, the key is hashed into a six-character bucket and
 * every rating in that bucket is downloaded through the injected delegate. The downloaded ratings
 * are stamped with the download time and cached, and the whole map is written to disk encrypted
 * with Windows DPAPI for the current user. The constructor loads that file once, and Save runs
 * while the lock is held. Path-prefix overrides are applied to a copy, so cached entries stay
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Torderio.App.Backend;
using Torderio.App.Brand;
using Torderio.App.Logging;
using Torderio.App.Settings;

namespace Torderio.App.Websites;

/// <summary>
/// Website risk ratings keyed by subdomain or domain. Misses download the
/// bucket of ratings sharing the key's hash prefix; the map is persisted
/// protected for the current user, and entries older than 31 days are
/// dropped when loading.
/// </summary>
public sealed class WebsiteRatingCache
{
    // 31 days.
    private const long MaxAgeMs = 2_678_400_000L;

    /// <summary>
    /// Names are written in camelCase and read case-insensitively, and nulls are left out when
    /// writing, which keeps the file compact and tolerant of property-name casing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static WebsiteRatingCache Shared { get; } = new WebsiteRatingCache();

    /// <summary>
    /// A developer profile directory, when set, takes precedence over local app data.
    /// </summary>
    public static string FilePath =>
        Path.Combine(BrandSettings.DevProfileDirectory ?? BrandSettings.LocalAppDataDirectory, "ratingresultcache");

    private readonly Func<string, string, CancellationToken, Task<RatingBucketResponse>> _download;
    private readonly Func<string> _deviceUuid;
    private readonly string _filePath;
    private readonly object _gate = new();
    private Dictionary<string, WebsiteRating> _urlMap;

    private WebsiteRatingCache()
        : this(
            FilePath,
            (deviceUuid, key, ct) => AwsCommunicator.Shared.DownloadRatingBucketAsync(deviceUuid, key, ct),
            GlobalSettings.GetDeviceUUID)
    {
    }

    /// <summary>
    /// Lets callers inject the file path, the download function and the device-id source. A null
    /// filePath turns off both loading and saving.
    /// </summary>
    internal WebsiteRatingCache(
        string filePath,
        Func<string, string, CancellationToken, Task<RatingBucketResponse>> download,
        Func<string> deviceUuid)
    {
        _filePath = filePath;
        _deviceUuid = deviceUuid;
        _download = download;
        // Loading here means the map is ready before any lookup, with stale entries and entries
        // without a risk value already filtered out.
        _urlMap = Load();
    }

    /// <summary>
    /// Rating for <paramref name="url"/>: the subdomain's, else the domain's,
    /// with the first matching path-prefix override applied. Returns null
    /// when the lookup fails.
    /// </summary>
    public async Task<WebsiteRating> GetRatingAsync(string url, CancellationToken ct = default)
    {
        try
        {
            var rating = await GetKeyRatingAsync(Domains.GetSubdomain(url), ct).ConfigureAwait(false);
            // A subdomain with no rating yields an Unknown entry, so the lookup widens to the
            // domain.
            if (rating.Unknown.GetValueOrDefault())
            {
                rating = await GetKeyRatingAsync(Domains.GetDomain(url), ct).ConfigureAwait(false);
            }

            var paths = rating.PathStartsWith;
            if (paths != null && paths.Count > 0)
            {
                // Copying before overwriting Risk keeps the path-specific risk out of the shared
                // cached entry, so another URL on the same site still sees the base risk.
                rating = rating.ShallowCopy();
                var path = Domains.GetPath(url);
                if (path != null)
                {
                    // Order matters: the first entry whose Path is an ordinal, case-sensitive
                    // prefix of the URL's path wins. For example, with entries "/a" then "/ab" and
                    // the path "/abc", "/a" is chosen.
                    foreach (var entry in paths)
                    {
                        if (entry.Path != null && path.StartsWith(entry.Path, StringComparison.Ordinal))
                        {
                            rating.Risk = entry.Risk;
                            break;
                        }
                    }
                }
            }

            AppLogger.Debug($"WebsiteRatingCache: site rated → risk={rating.Risk} screenshot={rating.Screenshot} unknown={rating.Unknown}");
            return rating;
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of being turned into a null result.
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Warning("WebsiteRatingCache: rating lookup failed: " + ex.Message);
            // Callers must handle null, which comes from unexpected exceptions here. Download
            // failures already come back as Unknown ratings.
            return null;
        }
    }

    /// <summary>Cached rating for the subdomain, else the domain, without downloading.</summary>
    public WebsiteRating GetFromCache(string url)
    {
        lock (_gate)
        {
            // As in GetRatingAsync, a subdomain cached as Unknown falls back to the domain.
            var key = Domains.GetSubdomain(url);
            // Unknown subdomain entries are skipped so that a cached domain rating can answer
            // instead.
            if (key != null && _urlMap.TryGetValue(key, out var rating) && !rating.Unknown.GetValueOrDefault())
            {
                return rating;
            }

            key = Domains.GetDomain(url);
            if (key != null && _urlMap.TryGetValue(key, out rating))
            {
                return rating;
            }

            return null;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // The ordinal comparer matches the one Load uses, so keys stay case-sensitive.
            _urlMap = new Dictionary<string, WebsiteRating>(StringComparer.Ordinal);
            // Saving the empty map overwrites the file, so cleared entries do not come back on the
            // next load.
            Save();
        }
    }

    private async Task<WebsiteRating> GetKeyRatingAsync(string key, CancellationToken ct)
    {
        if (key == null)
        {
            return WebsiteRating.MakeUnknown();
        }

        // The lock covers only the dictionary read and is not held across the await below, so two
        // concurrent misses for one key may each download the bucket.
        lock (_gate)
        {
            if (_urlMap.TryGetValue(key, out var cached))
            {
                return cached;
            }
        }

        return await DownloadRatingAsync(key, ct).ConfigureAwait(false);
    }

    private async Task<WebsiteRating> DownloadRatingAsync(string key, CancellationToken ct)
    {
        var deviceUuid = _deviceUuid();
        // Without a device id no request is made and the Unknown result is not cached, so a later
        // call tries again.
        if (string.IsNullOrEmpty(deviceUuid))
        {
            return WebsiteRating.MakeUnknown();
        }

        RatingBucketResponse response;
        try
        {
            response = await _download(deviceUuid, BucketKey(key), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Only the HTTP status code or the exception type name is logged, not the exception
            // message.
            var reason = ex is HttpRequestException { StatusCode: { } status }
                ? $"status {(int)status}"
                : ex.GetType().Name;
            AppLogger.Warning("WebsiteRatingCache: rating download failed (" + reason + ")");
            return WebsiteRating.MakeUnknown();
        }

        // Entries are stamped with wall-clock UTC time, and Load measures their age against the
        // same clock.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        lock (_gate)
        {
            WebsiteRating result = null;
            // A null response or a null Ratings list is treated as an empty bucket.
            foreach (var rating in response?.Ratings ?? Enumerable.Empty<WebsiteRating>())
            {
                if (string.IsNullOrEmpty(rating.Id))
                {
                    continue;
                }

                rating.Timestamp = now;
                // Every rating in the bucket is cached under its own Id, not only the requested
                // key. Other keys that share the hash prefix then hit the cache without
                // downloading.
                _urlMap[rating.Id] = rating;
                if (rating.Id == key)
                {
                    result = rating;
                }
            }

            // Caching an Unknown entry for a key missing from its bucket stops repeat downloads
            // for that key while the entry stays in the map.
            if (result == null)
            {
                result = WebsiteRating.MakeUnknown();
                _urlMap[key] = result;
            }

            Save();
            return result;
        }
    }

    /// <summary>First 6 lowercase hex digits of the SHA-1 of <paramref name="domain"/>.</summary>
    public static string BucketKey(string domain)
    {
        // Six hex digits keep 24 bits of the hash, giving 16,777,216 possible buckets. The key is
        // hashed exactly as passed, so the same domain in different casing lands in different
        // buckets.
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(domain))).ToLowerInvariant().Substring(0, 6);
    }

    private Dictionary<string, WebsiteRating> Load()
    {
        var map = new Dictionary<string, WebsiteRating>(StringComparer.Ordinal);
        if (_filePath == null || !File.Exists(_filePath))
        {
            return map;
        }

        try
        {
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(_filePath), null, DataProtectionScope.CurrentUser);
            var stored = JsonSerializer.Deserialize<Dictionary<string, WebsiteRating>>(plain, Json)
                ?? new Dictionary<string, WebsiteRating>();
            // The cutoff is now minus 2,678,400,000 ms: an entry stamped 32 days ago falls below
            // it and is dropped, while one stamped 30 days ago stays.
            var cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - MaxAgeMs;
            foreach (var (key, rating) in stored)
            {
                // Entries without a Risk value are dropped too, whatever their age.
                if (rating != null && rating.Timestamp >= cutoff && rating.Risk.HasValue)
                {
                    map[key] = rating;
                }
            }
        }
        catch (Exception ex)
        {
            // A file that fails to decrypt or parse is deleted and the cache starts empty. A
            // failed delete is ignored.
            AppLogger.Warning("WebsiteRatingCache: discarding unreadable cache file: " + ex.Message);
            try
            {
                File.Delete(_filePath);
            }
            catch
            {
            }
        }

        return map;
    }

    private void Save()
    {
        if (_filePath == null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
            var bytes = JsonSerializer.SerializeToUtf8Bytes(_urlMap, Json);
            // Writing to a temporary file named with the process id, then moving it over the
            // target, avoids leaving a half-written cache file if the write fails. It also keeps
            // two processes from using the same temp name.
            var tempPath = _filePath + "." + Environment.ProcessId + ".tmp";
            File.WriteAllBytes(tempPath, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            File.Move(tempPath, _filePath, true);
        }
        catch (Exception ex)
        {
            // Persist failures are logged and swallowed, and the in-memory map keeps its new
            // entries.
            AppLogger.Warning("WebsiteRatingCache: failed to persist cache: " + ex.Message);
        }
    }
}
