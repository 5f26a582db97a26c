using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Torderio.App.ObjectDetection;

/// <summary>
/// Seals model bytes with AES-256-GCM before they rest in the app's data dir. The cipher is obfuscation — the key ships inside the
/// app — so this stops a trivial read of the model files, not a determined reverse engineer. AES-GCM's tag makes tampering a hard
/// decrypt failure rather than a corrupt model.
/// </summary>
public static class ModelCipher
{
    /// <summary>Appended to the destination filename (model.onnx → model.onnx.enc).</summary>
    public const string EncryptedExtension = ".enc";

    /// <summary>
    /// 12-byte nonce and 16-byte tag set the blob layout; changing either makes existing .enc files
    /// unreadable.
    /// </summary>
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    /// <summary>
    /// Returns a new array on each access; AesGcm needs exactly 32 bytes here for AES-256.
    /// </summary>
    private static ReadOnlySpan<byte> Key => new byte[]
    {
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    };

    /// <summary>
    /// Case-insensitive, so "MODEL.ONNX.ENC" also counts as encrypted.
    /// </summary>
    public static bool IsEncryptedPath(string path) =>
        path.EndsWith(EncryptedExtension, StringComparison.OrdinalIgnoreCase);

    /// <summary>nonce ‖ ciphertext ‖ tag, fresh nonce per call — identical plaintext seals differently each time.</summary>
    public static byte[] Encrypt(ReadOnlySpan<byte> plaintext)
    {
        // Layout is nonce, ciphertext, tag; a 1000-byte model seals to 12 + 1000 + 16 = 1028
        // bytes.
        var blob = new byte[NonceBytes + plaintext.Length + TagBytes];
        var nonce = blob.AsSpan(0, NonceBytes);
        var ciphertext = blob.AsSpan(NonceBytes, plaintext.Length);
        var tag = blob.AsSpan(NonceBytes + plaintext.Length, TagBytes);

        // A random nonce per call means the same key never seals two blobs with the same nonce,
        // except by chance.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key, TagBytes);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);
        return blob;
    }

    /// <summary>Throws CryptographicException (tag mismatch — tampered/corrupt/foreign blob) or InvalidDataException (shorter than nonce + tag).</summary>
    public static byte[] Decrypt(ReadOnlySpan<byte> blob)
    {
        // Exactly 28 bytes passes and decrypts to an empty array.
        if (blob.Length < NonceBytes + TagBytes)
        {
            throw new InvalidDataException($"encrypted model is {blob.Length} bytes — shorter than nonce + tag");
        }

        var nonce = blob[..NonceBytes];
        // The slices follow the same layout Encrypt writes; the middle is the plaintext length.
        var ciphertext = blob[NonceBytes..^TagBytes];
        var tag = blob[^TagBytes..];

        // Pinned so the GC cannot move it and leave unscrubbed copies; uninitialized is fine
        // because Decrypt overwrites all of it or it gets zeroed.
        var plaintext = GC.AllocateUninitializedArray<byte>(ciphertext.Length, pinned: true);
        using var aes = new AesGcm(Key, TagBytes);
        try
        {
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
        }
        catch
        {
            // Scrub a partial-write leak — the buffer can't be handed back to the caller on failure.
            CryptographicOperations.ZeroMemory(plaintext);
            // Rethrows the original exception, so a tag mismatch still reaches the caller as a
            // CryptographicException.
            throw;
        }
        return plaintext;
    }
}
