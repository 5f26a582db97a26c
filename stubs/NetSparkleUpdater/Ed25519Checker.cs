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

    /// <param name="mode">How much is checked; the one mode here checks every download.</param>
    /// <param name="publicKey">The base64 Ed25519 public key.</param>
    /// <param name="publicKeyFile">Not read: the app always gives the key itself.</param>
    /// <param name="readInChunks">Not used: the download is read in one call.</param>
    public Ed25519Checker(SecurityMode mode, string? publicKey, string? publicKeyFile, bool readInChunks, int chunkSize)
    {
        _publicKey = string.IsNullOrWhiteSpace(publicKey) ? null : Convert.FromBase64String(publicKey.Trim());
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
        return PublicKeyAuth.VerifyDetached(Convert.FromBase64String(signature.Trim()), File.ReadAllBytes(path), key);
    }
}
