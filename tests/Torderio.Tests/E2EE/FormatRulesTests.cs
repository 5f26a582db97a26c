extern alias standin;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Torderio.App.E2EE;
using Owner = standin::Torderio.Stubs.Backend.OwnerE2ee;

namespace Torderio.Tests.E2EE;

public class FormatRulesTests
{
    [Fact]
    public void Jcs_sorts_keys_by_code_unit_escapes_only_what_it_must_and_refuses_fractions()
    {
        // Keys sort by UTF-16 code unit, so "A" comes before "a". é and / stay literal, and only
        // the newline is escaped.
        var node = JsonNode.Parse("{\"b\":[1,true,null],\"a\":\"é/\\n\",\"A\":{}}")!;
        Assert.Equal("{\"A\":{},\"a\":\"é/\\n\",\"b\":[1,true,null]}", Jcs.CanonicalizeToString(node));
        // A fractional number is refused rather than given some canonical form.
        Assert.Throws<InvalidOperationException>(() => Jcs.Canonicalize(JsonNode.Parse("{\"x\":1.5}")!));
    }

    [Fact]
    public void Envelope_opens_with_the_epoch_secret_and_refuses_a_tampered_byte()
    {
        (byte[] seed, byte[] pk) = SodiumEnvelope.EpochKeypair();
        using var device = Sodium.PublicKeyAuth.GenerateKeyPair();
        var aad = new EnvelopeAad { AccountId = "acc", DeviceId = "dev", Epoch = 1, RecordId = "rec", Field = "image" };
        byte[] envelope = SodiumEnvelope.Seal("hello"u8.ToArray(), aad, RecordKey.Create(pk, "acc", "dev", 1, "rec"), device.PrivateKey);

        ParsedEnvelope parsed = SodiumEnvelope.Parse(envelope);
        Assert.True(SodiumEnvelope.Verify(parsed, device.PublicKey));
        Assert.Equal("hello"u8.ToArray(), SodiumEnvelope.Decrypt(parsed, SodiumEnvelope.OpenRecordKey(parsed, seed)));

        // Flipping the last byte must break both the signature and the decryption.
        envelope[^1] ^= 1;
        ParsedEnvelope tampered = SodiumEnvelope.Parse(envelope);
        Assert.False(SodiumEnvelope.Verify(tampered, device.PublicKey));
        Assert.ThrowsAny<CryptographicException>(() => SodiumEnvelope.Decrypt(tampered, SodiumEnvelope.OpenRecordKey(tampered, seed)));
    }

    [Fact]
    public void Chain_verifies_from_genesis_and_refuses_a_fork_or_a_wrong_signer()
    {
        var owner = new Owner("acc");
        // With no trusted head, the chain is checked from genesis, and the head's Seq is the last
        // entry's index.
        Translog.ChainResult chain = Translog.VerifyChain("acc", owner.Log, null);
        Assert.Equal(owner.Log.Count - 1, chain.Head.Seq);

        // A second owner for the same account builds another history, so checking it against the
        // first head reports a fork.
        var otherHistory = new Owner("acc");
        Assert.Contains("FORKED", Assert.Throws<InvalidOperationException>(
            () => Translog.VerifyChain("acc", otherHistory.Log, chain.Head)).Message);

        using var stranger = Sodium.PublicKeyAuth.GenerateKeyPair();
        // The last entry is re-signed with a stranger's key and must be refused as not authentic.
        var core = (JsonObject)owner.Log[^1].DeepClone();
        core.Remove("sig");
        List<JsonObject> forged = [.. owner.Log[..^1], Translog.SignEntry(core, stranger.PrivateKey)];
        Assert.Contains("NOT authentic", Assert.Throws<InvalidOperationException>(
            () => Translog.VerifyChain("acc", forged, null)).Message);
    }
}
