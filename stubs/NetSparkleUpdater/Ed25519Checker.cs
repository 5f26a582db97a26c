// Stand-in for the NetSparkleUpdater package (see SparkleUpdater.cs): checks a download's Ed25519
// signature (base64, detached, over the file's bytes) with libsodium through Sodium.Core.
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Interfaces;
using Sodium;

namespace NetSparkleUpdater.SignatureVerifiers;

public sealed class Ed25519Checker : ISignatureVerifier
{
    /// <summary>Tests only: a base64 public key used instead of the configured one.</summary>
    internal static string? PublicKeyForTesting { get; set; }

    private readonly byte[]? _publicKey;
    private readonly bool _readInChunks;
    private readonly int _chunkSize;

    /// <param name="mode">How much is checked; the one mode here checks every download.</param>
    /// <param name="publicKey">The base64 Ed25519 public key.</param>
    /// <param name="publicKeyFile">A file holding the base64 key (beside the program unless rooted), read
    /// only when <paramref name="publicKey"/> is blank.</param>
    /// <param name="readInChunks">Read the download in pieces of <paramref name="chunkSize"/> bytes rather
    /// than in one call.</param>
    public Ed25519Checker(SecurityMode mode, string? publicKey, string? publicKeyFile = null, bool readInChunks = false, int chunkSize = 4096)
    {
        if (string.IsNullOrWhiteSpace(publicKey) && !string.IsNullOrWhiteSpace(publicKeyFile))
        {
            var file = Path.Combine(AppContext.BaseDirectory, publicKeyFile);
            publicKey = File.Exists(file) ? File.ReadAllText(file) : null;
        }
        _publicKey = string.IsNullOrWhiteSpace(publicKey) ? null : Convert.FromBase64String(publicKey.Trim());
        _readInChunks = readInChunks;
        _chunkSize = chunkSize;
    }

    /// <summary>
    /// False for a missing or wrong signature, or when there is no key to check with; throws for a
    /// signature or key that is not base64 of the right length.
    /// </summary>
    public bool VerifySignatureOfFile(string? signature, string path)
    {
        var key = PublicKeyForTesting is { } testKey ? Convert.FromBase64String(testKey) : _publicKey;
        if (key is null || string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }
        return PublicKeyAuth.VerifyDetached(Convert.FromBase64String(signature.Trim()), ReadFile(path), key);
    }

    private byte[] ReadFile(string path)
    {
        if (!_readInChunks)
        {
            return File.ReadAllBytes(path);
        }
        using var file = File.OpenRead(path);
        using var bytes = new MemoryStream();
        file.CopyTo(bytes, _chunkSize);
        return bytes.ToArray();
    }
}
