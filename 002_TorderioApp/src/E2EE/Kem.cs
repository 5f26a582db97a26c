/*
 * Binds a small set of native X-Wing KEM functions from the libsodium library and wraps each in a
 * method that checks argument lengths and turns a non-zero native result into an exception. The
 * static constructor runs once, before any member is first used. It initializes the library,
 * requires an exact version string and compares each native size getter with the pinned constants.
 * Only after those checks pass do SeedKeypair, Enc, EncDeterministic and Dec reach native code.
 * Every wrapper allocates its output buffers at the pinned sizes, so the constructor's checks are
 * what keep those buffers the right length for the native writes.
 */
using System.Runtime.InteropServices;

namespace Torderio.App.E2EE;

/// <summary>
/// P/Invoke over libsodium 1.0.22's native X-Wing KEM and nothing else. Interop only: no KEM math,
/// XChaCha20 or ed25519 is implemented here.
/// </summary>
internal static class Kem
{
    private const string Lib = "libsodium";

    // Pinned sizes, checked against the library when the type is first used.
    public const int PublicKeyBytes = 1216;
    /// <summary>
    /// The secret key and the seed share the same 32-byte length, which Dec relies on when it
    /// checks its seed argument against SecretKeyBytes.
    /// </summary>
    public const int SecretKeyBytes = 32;
    public const int SeedBytes = 32;
    public const int CiphertextBytes = 1120;
    public const int SharedSecretBytes = 32;
    /// <summary>
    /// Unlike the other sizes, this length is only enforced by EncDeterministic's argument check;
    /// the constructor does not compare it against a native getter.
    /// </summary>
    public const int EncSeedBytes = 64;

    /// <summary>
    /// Compared by exact string equality in the constructor, so any other loaded version, newer or
    /// older, is rejected.
    /// </summary>
    public const string LibsodiumVersion = "1.0.22";

    /// <summary>
    /// Each import binds by name to the exported C symbol and marshals byte[] arguments as pointers
    /// to their first element, so every buffer must already have the length the native side writes
    /// or reads.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sodium_init();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sodium_version_string();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern UIntPtr crypto_kem_xwing_publickeybytes();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern UIntPtr crypto_kem_xwing_secretkeybytes();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern UIntPtr crypto_kem_xwing_seedbytes();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern UIntPtr crypto_kem_xwing_ciphertextbytes();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern UIntPtr crypto_kem_xwing_sharedsecretbytes();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int crypto_kem_xwing_seed_keypair(byte[] pk, byte[] sk, byte[] seed);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int crypto_kem_xwing_enc(byte[] ct, byte[] ss, byte[] pk);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int crypto_kem_xwing_enc_deterministic(byte[] ct, byte[] ss, byte[] pk, byte[] seed);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int crypto_kem_xwing_dec(byte[] ss, byte[] ct, byte[] sk);

    /// <summary>
    /// If this constructor throws, the runtime caches the failure, and every later use of the type
    /// throws a TypeInitializationException instead of retrying.
    /// </summary>
    static Kem()
    {
        if (sodium_init() < 0)
        {
            throw new InvalidOperationException("sodium_init failed.");
        }

        // A null pointer from the native call becomes "?", which never equals the pinned version
        // and so fails the check below.
        string found = Marshal.PtrToStringAnsi(sodium_version_string()) ?? "?";
        if (found != LibsodiumVersion)
        {
            throw new InvalidOperationException($"libsodium {found} loaded, but the X-Wing binding is for {LibsodiumVersion}.");
        }

        // Every wrapper allocates buffers from these constants, so a mismatch here would otherwise
        // surface later as out-of-bounds native writes.
        CheckSize("crypto_kem_xwing_publickeybytes", crypto_kem_xwing_publickeybytes(), PublicKeyBytes);
        CheckSize("crypto_kem_xwing_secretkeybytes", crypto_kem_xwing_secretkeybytes(), SecretKeyBytes);
        CheckSize("crypto_kem_xwing_seedbytes", crypto_kem_xwing_seedbytes(), SeedBytes);
        CheckSize("crypto_kem_xwing_ciphertextbytes", crypto_kem_xwing_ciphertextbytes(), CiphertextBytes);
        CheckSize("crypto_kem_xwing_sharedsecretbytes", crypto_kem_xwing_sharedsecretbytes(), SharedSecretBytes);
    }

    private static void CheckSize(string getter, UIntPtr actual, int expected)
    {
        // Both sides are widened to ulong so the unsigned native size and the int constant compare
        // without sign or width problems.
        if ((ulong)actual != (ulong)expected)
        {
            throw new InvalidOperationException($"{getter} = {actual}, expected {expected}.");
        }
    }

    /// <summary>Derives the public key from a seed; the secret key is wiped.</summary>
    public static byte[] SeedKeypair(byte[] seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        if (seed.Length != SeedBytes)
        {
            throw new ArgumentException($"KEM seed must be {SeedBytes} bytes.", nameof(seed));
        }

        // The native call fills pk and sk together, so sk has to be allocated even though only pk
        // is returned.
        var pk = new byte[PublicKeyBytes];
        var sk = new byte[SecretKeyBytes];
        if (crypto_kem_xwing_seed_keypair(pk, sk, seed) != 0)
        {
            throw new InvalidOperationException("crypto_kem_xwing_seed_keypair failed.");
        }

        // Zeroing sk before returning means no copy of the derived secret key outlives this call;
        // only the seed can produce it again.
        Array.Clear(sk);
        return pk;
    }

    /// <summary>Random-coin encapsulation. ct, ss.</summary>
    public static (byte[] Ct, byte[] Ss) Enc(byte[] recipientPk)
    {
        ArgumentNullException.ThrowIfNull(recipientPk);
        if (recipientPk.Length != PublicKeyBytes)
        {
            throw new ArgumentException($"KEM public key must be {PublicKeyBytes} bytes.", nameof(recipientPk));
        }

        var ct = new byte[CiphertextBytes];
        var ss = new byte[SharedSecretBytes];
        // The coins come from inside libsodium, so two calls with the same key give different ct
        // and ss.
        if (crypto_kem_xwing_enc(ct, ss, recipientPk) != 0)
        {
            throw new InvalidOperationException("crypto_kem_xwing_enc failed.");
        }

        return (ct, ss);
    }

    /// <summary>Encapsulation with caller-supplied 64-byte coins. ct, ss.</summary>
    public static (byte[] Ct, byte[] Ss) EncDeterministic(byte[] recipientPk, byte[] encSeed)
    {
        ArgumentNullException.ThrowIfNull(recipientPk);
        ArgumentNullException.ThrowIfNull(encSeed);
        if (recipientPk.Length != PublicKeyBytes)
        {
            throw new ArgumentException($"KEM public key must be {PublicKeyBytes} bytes.", nameof(recipientPk));
        }

        // The same recipientPk and encSeed always yield the same ct and ss, which makes this
        // overload repeatable where Enc is not.
        if (encSeed.Length != EncSeedBytes)
        {
            throw new ArgumentException($"KEM encapsulation seed must be {EncSeedBytes} bytes.", nameof(encSeed));
        }

        var ct = new byte[CiphertextBytes];
        var ss = new byte[SharedSecretBytes];
        if (crypto_kem_xwing_enc_deterministic(ct, ss, recipientPk, encSeed) != 0)
        {
            throw new InvalidOperationException("crypto_kem_xwing_enc_deterministic failed.");
        }

        return (ct, ss);
    }

    /// <summary>The 32-byte shared secret.</summary>
    public static byte[] Dec(byte[] ciphertext, byte[] seed)
    {
        ArgumentNullException.ThrowIfNull(ciphertext);
        ArgumentNullException.ThrowIfNull(seed);
        if (ciphertext.Length != CiphertextBytes)
        {
            throw new ArgumentException($"KEM ciphertext must be {CiphertextBytes} bytes.", nameof(ciphertext));
        }

        // The seed argument is passed in the native secret-key slot, so its length is checked
        // against SecretKeyBytes rather than SeedBytes.
        if (seed.Length != SecretKeyBytes)
        {
            throw new ArgumentException($"KEM secret key must be {SecretKeyBytes} bytes.", nameof(seed));
        }

        var ss = new byte[SharedSecretBytes];
        // A non-zero native result throws, so callers never receive a partially written or zeroed
        // shared secret.
        if (crypto_kem_xwing_dec(ss, ciphertext, seed) != 0)
        {
            throw new InvalidOperationException("crypto_kem_xwing_dec failed.");
        }

        return ss;
    }
}
