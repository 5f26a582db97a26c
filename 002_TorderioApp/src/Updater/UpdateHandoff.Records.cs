using System.IO;
using System.Text.Json;

namespace Torderio.App.Updater;

// This file is compiled into both the app and the service (linked by Torderio.Service.csproj), so
// the two sides read and write the handoff files in one format.
public static partial class UpdateHandoff
{
    /// <summary>Folder under ProgramData holding the request, result, staged files and install logs.</summary>
    internal const string UpdateDirectoryName = "update";
    internal const string StagingDirectoryName = "staging";
    internal const string RequestFileName = "request.json";
    internal const string ResultFileName = "result.json";

    /// <summary>
    /// Written by the app when an installer is staged at <c>staging/&lt;Version&gt;/&lt;FileName&gt;</c>;
    /// the service installs it after checking <see cref="Size"/> and <see cref="Sha256"/> (lowercase hex).
    /// </summary>
    public sealed record UpdateRequest(string Version, string FileName, long Size, string Sha256, string RequestedAtUtc, string RequestedBy);

    /// <summary>Written by the service when an install attempt ends; <see cref="CompletedAtUtc"/> is round-trip ("O") UTC.</summary>
    public sealed record UpdateResult(string Version, bool Ok, int ExitCode, string CompletedAtUtc, string Message);

    /// <summary>The request's hash of a file: SHA-256, lowercase hex.</summary>
    internal static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(stream));
    }

    /// <summary>The file's record, or null when it is missing or unreadable.</summary>
    internal static T? ReadJson<T>(string path) where T : class
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : null; }
        catch (Exception) { return null; }
    }

    /// <summary>Writes through a temporary file and a rename, so a reader never sees half a record.</summary>
    internal static void WriteJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value));
        File.Move(tmp, path, overwrite: true);
    }
}
