using System.Text;
using System.Text.Json.Nodes;
using Sodium;

namespace Torderio.App.E2EE;

/// <summary>
/// NC1 encryption envelope (format v3, ML-KEM-768 epoch keys).
///
/// <para>Layout:</para>
/// <code>
///   "NC1" | u32 LE headerLen | header JSON (RFC 8785 bytes) | u32 LE ctLen | kemCt (1120 B) | ciphertext
/// </code>
/// <para>
/// v3 *record* envelopes are authenticated with <c>devSign</c> only — the sender
/// derives the record key K from the epoch KEM shared secret, so it proves
/// nothing about authorisation by itself. Receivers therefore MUST gate accepted
/// inbound records on verified device-list membership + devSign. v3 <b>sealed boxes</b>
/// are RECIPIENT-bound (KEM-sealed, keys derived from the ML-KEM shared secret);
/// <see cref="SealBox(byte[], byte[], JsonObject)"/> and <see cref="OpenBox(byte[], byte[], JsonObject)"/> are
/// its primitives.
/// </para>
/// </summary>
public static class SodiumEnvelope
{
    /// <summary>
    /// Parse rejects any envelope whose header "v" differs from this value, so changing it makes
    /// every previously sealed record unreadable.
    /// </summary>
    public const int FormatVersion = 3;

    public const int RecordKeyBytes = 32;
    public const int KemPublicKeyBytes = 1216;
    public const int KemSeedBytes = 32;
    /// <summary>
    /// Parse requires the KEM section length to equal exactly this value, and OpenBox slices this
    /// many bytes off the front of a sealed box.
    /// </summary>
    public const int KemCiphertextBytes = 1120;

    /// <summary>
    /// Key-derivation domain-separation labels (fixed bytes, NEVER change). Both derive from the ML-KEM shared
    /// secret: the v3 record key K (<see cref="RecordKeyLabel"/>) and the v3 sealed box's key (<see cref="SealedBoxLabel"/>).
    /// </summary>
    public const string RecordKeyLabel = "nc1/v3/record-key";
    public const string SealedBoxLabel = "nc1/v3/sealed-box";

    private const int NonceBytes = 24;
    private const int TagBytes = 16;
    private const int SigBytes = 64;
    private const int HashBytes = 32;
    /// <summary>
    /// Caps the header length read from the wire before it is decoded as UTF-8, so a forged length
    /// field cannot force a huge allocation.
    /// </summary>
    private const int MaxHeaderBytes = 65536;

    private static readonly byte[] Magic = { 0x4E, 0x43, 0x31 }; // "NC1"

    /// <summary>Keyed BLAKE2b over <c>label || 0x00 || context</c>, keyed by the 32-byte KEM shared secret.</summary>
    internal static byte[] DeriveKey(string label, byte[] sharedSecret, byte[] contextBytes)
    {
        // Only a 32-byte secret is accepted because it becomes the BLAKE2b key; any other length
        // fails loudly here rather than yielding a different key.
        if (sharedSecret.Length != Kem.SharedSecretBytes)
            throw new ArgumentException("KEM shared secret has wrong length.", nameof(sharedSecret));
        var labelBytes = Encoding.ASCII.GetBytes(label);
        var buf = new byte[labelBytes.Length + 1 + contextBytes.Length];
        labelBytes.CopyTo(buf, 0);
        // The zero byte separates label from context, so a label that is a prefix of another
        // cannot be extended by shifting bytes into the context.
        buf[labelBytes.Length] = 0x00;
        contextBytes.CopyTo(buf, labelBytes.Length + 1);
        return GenericHash.Hash(buf, sharedSecret, 32);
    }

    /// <summary>Record-key derivation context (JCS-canonical bytes).</summary>
    internal static byte[] RecordKeyContextBytes(string accountId, string deviceId, long epoch, string recordId)
        => Jcs.Canonicalize(new JsonObject
        {
            ["accountId"] = accountId,
            ["deviceId"] = deviceId,
            ["epoch"] = epoch,
            ["recordId"] = recordId,
        });

    /// <summary>
    /// Unkeyed BLAKE2b-256 of the KEM ciphertext, base64-encoded; it ties the AAD to one specific
    /// encapsulation.
    /// </summary>
    internal static string KeyHashOf(byte[] kemCt) =>
        Convert.ToBase64String(GenericHash.Hash(kemCt, null, HashBytes));

    /// <summary>Generate a fresh epoch keypair (d-only seed convention): returns <c>(seed, pk)</c>. The
    /// seed (<see cref="KemSeedBytes"/>) is the secret; <c>pk</c> is <see cref="KemPublicKeyBytes"/>.</summary>
    public static (byte[] Seed, byte[] Pk) EpochKeypair()
    {
        var seed = SodiumCore.GetRandomBytes(KemSeedBytes);
        return (seed, Kem.SeedKeypair(seed));
    }

    /// <summary>The encPk for an existing epoch seed (regenerating a seed's pk without storing it).</summary>
    public static byte[] EpochPkFromSeed(byte[] seed) => Kem.SeedKeypair(seed);

    /// <summary>
    /// Seal a record under its derived record key (device epoch-encPk) and sign
    /// it with the device's Ed25519 key. The KEM section is bundled so the peer
    /// can open without separately fetching it.
    /// </summary>
    public static byte[] Seal(byte[] plaintext, EnvelopeAad aad, RecordKey recordKey, byte[] devSignSk)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(aad);
        ArgumentNullException.ThrowIfNull(recordKey);
        ArgumentNullException.ThrowIfNull(devSignSk);
        // Rejects a record key derived for different account, device, epoch or record fields than
        // this AAD carries.
        recordKey.AssertFor(aad);

        // Stamp the key binding into the AAD and sign THAT view.
        var aadWithKeyHash = new EnvelopeAad
        {
            AccountId = aad.AccountId,
            RecordId = aad.RecordId,
            DeviceId = aad.DeviceId,
            Epoch = aad.Epoch,
            Field = aad.Field,
            KeyHash = recordKey.KeyHash,
        };
        // These AAD bytes feed both the AEAD and the signature, so Verify and Decrypt must rebuild
        // byte-identical canonical AAD from the parsed header.
        var aadBytes = aadWithKeyHash.CanonicalBytes();

        // A random 24-byte XChaCha nonce is stored in the header; the record key may be reused, so
        // the nonce must never be fixed here.
        var nonce = SodiumCore.GetRandomBytes(NonceBytes);
        var ciphertext = SecretAeadXChaCha20Poly1305.Encrypt(plaintext, nonce, recordKey.K, aadBytes);
        var kemCt = recordKey.KemCt;

        // The signature covers the KEM ciphertext, the AEAD ciphertext and the AAD, so swapping
        // any one section invalidates it.
        var digest = SigningDigest(kemCt, ciphertext, aadBytes);
        var sig = PublicKeyAuth.SignDetached(digest, devSignSk);

        var headerJson = new JsonObject
        {
            ["v"] = FormatVersion,
            ["aad"] = aadWithKeyHash.ToJsonNode(),
            ["nonce"] = Convert.ToBase64String(nonce),
            ["sig"] = Convert.ToBase64String(sig),
        };
        var headerBytes = Jcs.Canonicalize(headerJson);

        var output = new byte[Magic.Length + 4 + headerBytes.Length + 4 + kemCt.Length + ciphertext.Length];
        var offset = 0;
        Magic.CopyTo(output, offset); offset += Magic.Length;
        // Lengths are written with BitConverter, which follows host byte order; the layout
        // documents little-endian, matching Parse's ToUInt32 on the same kind of host.
        BitConverter.TryWriteBytes(output.AsSpan(offset, 4), (uint)headerBytes.Length); offset += 4;
        headerBytes.CopyTo(output, offset); offset += headerBytes.Length;
        BitConverter.TryWriteBytes(output.AsSpan(offset, 4), (uint)kemCt.Length); offset += 4;
        kemCt.CopyTo(output, offset); offset += kemCt.Length;
        ciphertext.CopyTo(output, offset);
        return output;
    }

    public static string SealString(string plaintext, EnvelopeAad aad, RecordKey recordKey, byte[] devSignSk) =>
        Convert.ToBase64String(Seal(Encoding.UTF8.GetBytes(plaintext), aad, recordKey, devSignSk));

    /// <summary>Parse the envelope wire format. The signature is NOT verified here.</summary>
    public static ParsedEnvelope Parse(byte[] envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (envelope.Length < Magic.Length + 4)
            throw new FormatException("Envelope too short.");
        if (envelope[0] != Magic[0] || envelope[1] != Magic[1] || envelope[2] != Magic[2])
            throw new FormatException("Envelope magic mismatch — not an NC1 envelope.");

        var headerLen = BitConverter.ToUInt32(envelope, Magic.Length);
        // The length is widened to long before adding, so a value near uint.MaxValue cannot wrap
        // and pass the bounds check.
        if (headerLen > MaxHeaderBytes || Magic.Length + 4 + (long)headerLen > envelope.Length)
            throw new FormatException("Envelope header length out of range.");

        var headerText = Encoding.UTF8.GetString(envelope, Magic.Length + 4, (int)headerLen);
        if (JsonNode.Parse(headerText) is not JsonObject header)
            throw new FormatException("Envelope header is not a JSON object.");

        var version = (header["v"] ?? throw new FormatException("Envelope header missing 'v'.")).GetValue<int>();
        if (version != FormatVersion)
            throw new FormatException($"Unsupported envelope version {version}.");

        var aadObj = header["aad"] as JsonObject ?? throw new FormatException("Envelope header missing 'aad'.");
        var nonce = Convert.FromBase64String((header["nonce"] ?? throw new FormatException("Envelope header missing 'nonce'.")).GetValue<string>());
        var sig = Convert.FromBase64String((header["sig"] ?? throw new FormatException("Envelope header missing 'sig'.")).GetValue<string>());
        if (nonce.Length != NonceBytes) throw new FormatException("Envelope nonce has wrong length.");
        if (sig.Length != SigBytes) throw new FormatException("Envelope signature has wrong length.");

        var aad = EnvelopeAad.FromJsonNode(aadObj);
        // Only the length is checked here; whether the hash matches the KEM ciphertext is enforced
        // in OpenRecordKey.
        if (Convert.FromBase64String(aad.KeyHash).Length != HashBytes)
            throw new FormatException("Envelope keyHash has wrong length.");

        var kemSectionOffset = Magic.Length + 4 + (int)headerLen;
        if (kemSectionOffset + 4 > envelope.Length)
            throw new FormatException("Envelope too short (no KEM section).");
        var kemLen = BitConverter.ToUInt32(envelope, kemSectionOffset);
        if (kemLen != KemCiphertextBytes)
            throw new FormatException($"Envelope KEM ciphertext length {kemLen} is not {KemCiphertextBytes}.");
        var kemStart = kemSectionOffset + 4;
        // Besides the KEM ciphertext, at least a 16-byte AEAD tag must follow, so an
        // empty-plaintext record is the shortest valid envelope.
        if (kemStart + (int)kemLen + TagBytes > envelope.Length)
            throw new FormatException("Envelope too short (KEM ciphertext / AEAD tag).");

        var kemCt = new byte[kemLen];
        Array.Copy(envelope, kemStart, kemCt, 0, kemCt.Length);
        var ctStart = kemStart + (int)kemLen;
        // Everything after the KEM section is ciphertext plus tag; no trailing length field
        // exists.
        var ciphertext = new byte[envelope.Length - ctStart];
        Array.Copy(envelope, ctStart, ciphertext, 0, ciphertext.Length);

        return new ParsedEnvelope
        {
            Version = version,
            Aad = aad,
            Nonce = nonce,
            Signature = sig,
            KemCt = kemCt,
            Ciphertext = ciphertext,
        };
    }

    public static ParsedEnvelope ParseString(string envelopeB64) => Parse(Convert.FromBase64String(envelopeB64));

    /// <summary>Verify the device signature on a parsed envelope.</summary>
    public static bool Verify(ParsedEnvelope parsed, byte[] devSignPk)
    {
        // The AAD is re-canonicalised from the parsed object, so the signature only verifies if
        // the canonical form round-trips exactly.
        var digest = SigningDigest(parsed.KemCt, parsed.Ciphertext, parsed.Aad.CanonicalBytes());
        return PublicKeyAuth.VerifyDetached(parsed.Signature, digest, devSignPk);
    }

    /// <summary>
    /// Recompute the record key from parsed envelope metadata + the CURRENT
    /// epoch seed (receiver side). The caller decides whether the current or a
    /// grace-window previous seed is required.
    /// </summary>
    public static byte[] OpenRecordKey(ParsedEnvelope parsed, byte[] epochSeed)
    {
        // Checked before decapsulation so a KEM ciphertext swapped from another envelope is
        // rejected even though it would decapsulate.
        if (KeyHashOf(parsed.KemCt) != parsed.Aad.KeyHash)
            throw new InvalidOperationException("Envelope keyHash does not match its KEM ciphertext (swapped record key).");

        var kemSS = Kem.Dec(parsed.KemCt, epochSeed);
        var recordKey = DeriveKey(RecordKeyLabel, kemSS, RecordKeyContextBytes(
            parsed.Aad.AccountId, parsed.Aad.DeviceId, parsed.Aad.Epoch, parsed.Aad.RecordId));
        // The shared secret is wiped once the record key is derived; the returned key is the
        // caller's to clear.
        Array.Clear(kemSS);
        return recordKey;
    }

    public static byte[] Decrypt(ParsedEnvelope parsed, byte[] recordKey) =>
        SecretAeadXChaCha20Poly1305.Decrypt(parsed.Ciphertext, parsed.Nonce, recordKey, parsed.Aad.CanonicalBytes());

    private static byte[] SigningDigest(byte[] kemCt, byte[] ciphertext, byte[] aadBytes)
    {
        var buf = new byte[kemCt.Length + ciphertext.Length + aadBytes.Length];
        kemCt.CopyTo(buf, 0);
        ciphertext.CopyTo(buf, kemCt.Length);
        aadBytes.CopyTo(buf, kemCt.Length + ciphertext.Length);
        // A fixed-size 32-byte digest is signed instead of the whole envelope, so signing cost
        // does not grow with payload size.
        return GenericHash.Hash(buf, null, HashBytes);
    }

    /// <summary>
    /// Seal a payload to a recipient's long-term <b>KEM</b> public key
    /// (v3): encapsulate a fresh ML-KEM shared secret, derive the key
    /// with the canonical <paramref name="context"/> as domain
    /// separation, wrap with XChaCha20-Poly1305. Output is
    /// <c>kemCt (1120 B) || AEAD(…)</c>.
    /// </summary>
    public static byte[] SealBox(byte[] plaintext, byte[] recipientPk, JsonObject context)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        ArgumentNullException.ThrowIfNull(context);
        var contextBytes = Jcs.Canonicalize(context);
        var (kemCt, kemSS) = Kem.Enc(recipientPk);
        var sealKey = DeriveKey(SealedBoxLabel, kemSS, contextBytes);
        Array.Clear(kemSS);
        // An all-zero nonce is acceptable only because every call encapsulates afresh and derives
        // a new key; reusing a sealKey would repeat nonce and key.
        var nonce = new byte[NonceBytes]; // zero nonce: the key is fresh per KEM encapsulation
        // The canonical context is both key-derivation input and AAD, so opening with a differing
        // context fails authentication.
        var encrypted = SecretAeadXChaCha20Poly1305.Encrypt(plaintext, nonce, sealKey, contextBytes);
        Array.Clear(sealKey);
        var output = new byte[kemCt.Length + encrypted.Length];
        kemCt.CopyTo(output, 0);
        encrypted.CopyTo(output, kemCt.Length);
        return output;
    }

    /// <summary>Open a <see cref="SealBox"/> output with the recipient's ML-KEM seed (recipient side).
    /// Throws if the ciphertext was sealed to a different identity or the context does not match.</summary>
    public static byte[] OpenBox(byte[] sealedBox, byte[] recipientSeed, JsonObject context)
    {
        ArgumentNullException.ThrowIfNull(sealedBox);
        ArgumentNullException.ThrowIfNull(context);
        // The minimum is the KEM ciphertext plus the AEAD tag; an empty plaintext seals to exactly
        // this length.
        if (sealedBox.Length < KemCiphertextBytes + TagBytes)
            throw new InvalidOperationException("Sealed box too short.");
        var contextBytes = Jcs.Canonicalize(context);
        var kemCt = ((ReadOnlySpan<byte>)sealedBox)[..KemCiphertextBytes].ToArray();
        var kemSS = Kem.Dec(kemCt, recipientSeed);
        var sealKey = DeriveKey(SealedBoxLabel, kemSS, contextBytes);
        Array.Clear(kemSS);
        var nonce = new byte[NonceBytes];
        try
        {
            return SecretAeadXChaCha20Poly1305.Decrypt(((ReadOnlySpan<byte>)sealedBox)[KemCiphertextBytes..].ToArray(), nonce, sealKey, contextBytes);
        }
        catch (Exception ex)
        {
            // Wrong recipient, wrong context and tampering all surface as this one exception type.
            throw new InvalidOperationException("Sealed box is not sealed to this identity (or was tampered with).", ex);
        }
        finally
        {
            // The derived key is cleared on success and failure alike.
            Array.Clear(sealKey);
        }
    }
}
