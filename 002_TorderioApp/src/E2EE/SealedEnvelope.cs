using System;
using System.Buffers.Binary;
using System.Text.Json.Nodes;

namespace Torderio.App.E2EE
{
    /// <summary>
    /// The envelope's associated data. <see cref="ToJsonNode"/> produces the
    /// canonical (JCS) object that the inner signature also commits to and
    /// that rides in the envelope's own "aad" member.
    /// </summary>
    public sealed class EnvelopeAad
    {
        public string AccountId { get; init; } = "";
        public string RecordId { get; init; } = "";
        public string DeviceId { get; init; } = "";
        public long Epoch { get; init; }
        public string Field { get; init; } = "";
        public string KeyHash { get; init; } = "";

        /// <summary>
        /// The member names here are the signed bytes; renaming one or changing a type makes
        /// existing signatures and AAD checks fail.
        /// </summary>
        public JsonObject ToJsonNode()
        {
            return new JsonObject
            {
                ["accountId"] = AccountId,
                ["recordId"] = RecordId,
                ["deviceId"] = DeviceId,
                ["epoch"] = Epoch,
                ["field"] = Field,
                ["keyHash"] = KeyHash,
            };
        }

        public static EnvelopeAad FromJsonNode(JsonObject obj)
        {
            return new EnvelopeAad
            {
                AccountId = obj["accountId"]?.GetValue<string>() ?? throw MissingField("accountId"),
                RecordId = obj["recordId"]?.GetValue<string>() ?? throw MissingField("recordId"),
                DeviceId = obj["deviceId"]?.GetValue<string>() ?? throw MissingField("deviceId"),
                Epoch = (obj["epoch"] ?? throw MissingField("epoch")).GetValue<long>(),
                Field = obj["field"]?.GetValue<string>() ?? throw MissingField("field"),
                KeyHash = obj["keyHash"]?.GetValue<string>() ?? throw MissingField("keyHash"),
            };
        }

        /// <summary>The signed bytes: canonical (JCS) UTF-8 of <see cref="ToJsonNode"/>.</summary>
        public byte[] CanonicalBytes() => Jcs.Canonicalize(ToJsonNode());

        private static InvalidOperationException MissingField(string name)
            => new InvalidOperationException($"Envelope AAD is missing '{name}'.");
    }

    /// <summary>
    /// One record key with its KEM ciphertext. AccountId/DeviceId/Epoch/RecordId
    /// are carried so the AAD can be checked without touching key material.
    /// </summary>
    public sealed class RecordKey
    {
        /// <summary>
        /// K is the derived record key itself and is kept here, unlike ss, which is cleared after
        /// derivation.
        /// </summary>
        public byte[] K { get; }
        public byte[] KemCt { get; }
        public string KeyHash { get; }
        public string AccountId { get; }
        public string DeviceId { get; }
        public long Epoch { get; }
        public string RecordId { get; }

        private RecordKey(byte[] k, byte[] kemCt, string keyHash, string accountId,
            string deviceId, long epoch, string recordId)
        {
            K = k;
            KemCt = kemCt;
            KeyHash = keyHash;
            AccountId = accountId;
            DeviceId = deviceId;
            Epoch = epoch;
            RecordId = recordId;
        }

        /// <summary>
        /// Encapsulates to the epoch public key and derives the record key
        /// from the shared secret, bound to the record's context.
        /// </summary>
        /// <param name="epochPk">The 1216-byte X-Wing public key of the epoch.</param>
        /// <param name="accountId">The account id.</param>
        /// <param name="deviceId">The device id.</param>
        /// <param name="epoch">The epoch number.</param>
        /// <param name="recordId">The record id.</param>
        public static RecordKey Create(byte[] epochPk, string accountId, string deviceId,
            long epoch, string recordId)
        {
            if (epochPk is null) throw new ArgumentNullException(nameof(epochPk));
            if (accountId is null) throw new ArgumentNullException(nameof(accountId));
            if (deviceId is null) throw new ArgumentNullException(nameof(deviceId));
            if (recordId is null) throw new ArgumentNullException(nameof(recordId));
            // The length is checked before encapsulation so a wrong-sized key fails as an argument
            // error and never reaches Kem.Enc.
            if (epochPk.Length != Kem.PublicKeyBytes)
                throw new ArgumentException("Epoch public key must be 1216 bytes (X-Wing).", nameof(epochPk));

            // The context binds account, device, epoch and record into the derivation, so a key
            // copied to another record derives differently and also fails AssertFor.
            var context = SodiumEnvelope.RecordKeyContextBytes(accountId, deviceId, epoch, recordId);

            var (kemCt, ss) = Kem.Enc(epochPk);
            var wrapKey = SodiumEnvelope.DeriveKey("nc1/v3/record-key", ss, context);
            // The shared secret is zeroed once the key is derived; only the wrapped key and the
            // KEM ciphertext leave this method.
            System.Array.Clear(ss);

            // KeyHash is derived from the KEM ciphertext and not from the key, so it can go in the
            // AAD without revealing key material.
            return new RecordKey(wrapKey, kemCt, SodiumEnvelope.KeyHashOf(kemCt),
                accountId, deviceId, epoch, recordId);
        }

        /// <summary>
        /// Asserts the key was derived for the same record as
        /// <paramref name="aad"/>.
        /// </summary>
        internal void AssertFor(EnvelopeAad aad)
        {
            // KeyHash and Field are not compared here; only the four ids that went into the
            // derivation context are checked.
            var idsMatch = AccountId == aad.AccountId
                && DeviceId == aad.DeviceId
                && Epoch == aad.Epoch
                && RecordId == aad.RecordId;
            if (!idsMatch)
                throw new InvalidOperationException(
                    "This record key was derived for a different record (accountId/deviceId/epoch/recordId).");
        }
    }

    /// <summary>A parsed record envelope.</summary>
    public sealed class ParsedEnvelope
    {
        public int Version { get; init; }
        public EnvelopeAad Aad { get; init; } = new EnvelopeAad();
        public byte[] Nonce { get; init; } = Array.Empty<byte>();
        public byte[] Signature { get; init; } = Array.Empty<byte>();
        public byte[] KemCt { get; init; } = Array.Empty<byte>();
        public byte[] Ciphertext { get; init; } = Array.Empty<byte>();
    }
}
