namespace Torderio.App.SmokeTest;

using System.Buffers.Binary;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sodium;
using Torderio.App.E2EE;

//
// The offline half of the e2ee commands: the self-test of the E2EE formats through the real classes,
// and test vectors for other implementations. Nothing here reads or writes the key store.
//
public static partial class E2EESmokeTest
{
   private const string VectorsFormat = "torderio-e2ee-vectors/1";

   /// <summary>The time every fixture is stamped with (2026-01-01T00:00:00Z).</summary>
   private const long FixtureTs = 1_767_225_600_000;

   /// <summary>JCS known answers: name, input JSON text, canonical form.</summary>
   private static readonly (string Name, string Input, string Canonical)[] JcsAnswers =
   [
      ("keys sorted by UTF-16 code unit", "{\"\\ufb33\":1,\"\\ud83d\\ude00\":2,\"\\u00f6\":3,\"\\u0080\":4,\"1\":5,\"\\r\":6}",
         "{\"\\r\":6,\"1\":5,\"\u0080\":4,\"\u00f6\":3,\"\ud83d\ude00\":2,\"\ufb33\":1}"),
      ("only quote, backslash and controls escaped", "{\"s\":\"\\u0022\\\\\\/\\u00e9\\u0001\\b\\f\\n\\r\\t\\u007f\"}",
         "{\"s\":\"\\\"\\\\/\u00e9\\u0001\\b\\f\\n\\r\\t\u007f\"}"),
      ("nesting, literals and integers", "{\"z\":[{\"b\":-0,\"a\":9007199254740991,\"c\":-9007199254740991},true,false,null,\"\"],\"a\":{}, \"e\" : [ ]}",
         "{\"a\":{},\"e\":[],\"z\":[{\"a\":9007199254740991,\"b\":0,\"c\":-9007199254740991},true,false,null,\"\"]}"),
   ];

   /// <summary>Numbers JCS refuses in signed material: name, input JSON text.</summary>
   private static readonly (string Name, string Input)[] JcsRefused =
   [
      ("a fraction", "{\"x\":1.5}"),
      ("an integer written as a fraction", "[1.0]"),
      ("an exponent", "[1e3]"),
      ("beyond 2^53-1", "[9007199254740992]"),
   ];

   // ---------------------------------------------------------------------------------------------
   // e2ee: the self-test
   // ---------------------------------------------------------------------------------------------

   public static int Run(Action<string> outp, Func<string, int> fail)
   {
      List<string> failures = [];
      outp("E2EE self-test — formats through the real classes, offline; the key store is not touched");

      //
      // -- JCS --
      //
      foreach ((string name, string input, string canonical) in JcsAnswers)
         check($"JCS: {name}", Jcs.CanonicalizeToString(JsonNode.Parse(input)!) == canonical);
      foreach ((string name, string input) in JcsRefused)
         check($"JCS: refuses {name}", Throws(() => Jcs.Canonicalize(JsonNode.Parse(input)!)));

      //
      // -- Ed25519 (RFC 8032 test 1) --
      //
      using (KeyPair rfc = PublicKeyAuth.GenerateKeyPair(Convert.FromHexString("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60")))
      {
         byte[] sig = PublicKeyAuth.SignDetached([], rfc.PrivateKey);
         check("Ed25519: RFC 8032 public key", Convert.ToHexStringLower(rfc.PublicKey) == "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
         check("Ed25519: RFC 8032 signature", Convert.ToHexStringLower(sig) == "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
         check("Ed25519: verifies, and not over another message", PublicKeyAuth.VerifyDetached(sig, [], rfc.PublicKey) && !PublicKeyAuth.VerifyDetached(sig, [0], rfc.PublicKey));
      }

      //
      // -- X-Wing --
      //
      byte[] kemSeed = FixtureSeed("kem"), otherSeed = FixtureSeed("kem-other"), coins = FixtureSeed("coins", 64);
      byte[] kemPk = Kem.SeedKeypair(kemSeed);
      (byte[] kemCt, byte[] kemSs) = Kem.Enc(kemPk);
      check("X-Wing: a seed gives the same 1216-byte public key each time", kemPk.Length == Kem.PublicKeyBytes && Same(kemPk, Kem.SeedKeypair(kemSeed)));
      check("X-Wing: decapsulation gives the encapsulated secret", kemCt.Length == Kem.CiphertextBytes && Same(Kem.Dec(kemCt, kemSeed), kemSs));
      check("X-Wing: another secret key gives another secret", !Same(Kem.Dec(kemCt, otherSeed), kemSs));
      check("X-Wing: the same coins encapsulate the same way", Same(Kem.EncDeterministic(kemPk, coins).Ct, Kem.EncDeterministic(kemPk, coins).Ct)
         && !Same(Kem.EncDeterministic(kemPk, coins).Ct, Kem.EncDeterministic(kemPk, FixtureSeed("coins-other", 64)).Ct));
      check("X-Wing: a key of the wrong size is refused", Throws(() => Kem.Enc(new byte[Kem.PublicKeyBytes - 1])));

      //
      // -- The record envelope --
      //
      AccountFixture account = AccountFixture.Default();
      string acc = account.AccountId, dev = account.DeviceId;
      byte[] pt = "screenshot bytes"u8.ToArray();
      var aad = new EnvelopeAad { AccountId = acc, DeviceId = dev, Epoch = 1, RecordId = "rec-1", Field = "image" };
      byte[] envelope = SodiumEnvelope.Seal(pt, aad, RecordKey.Create(account.EpochPk, acc, dev, 1, "rec-1"), account.Device.PrivateKey);
      ParsedEnvelope parsed = SodiumEnvelope.Parse(envelope);
      check("envelope: Parse reads back the AAD bound to its KEM ciphertext", parsed.Version == 3 && parsed.Aad.RecordId == "rec-1" && parsed.Aad.Field == "image"
         && parsed.Aad.Epoch == 1 && parsed.Aad.KeyHash == SodiumEnvelope.KeyHashOf(parsed.KemCt));
      check("envelope: verifies under the sealing device's key", SodiumEnvelope.Verify(parsed, account.Device.PublicKey));
      check("envelope: opens with the epoch secret", Same(SodiumEnvelope.Decrypt(parsed, SodiumEnvelope.OpenRecordKey(parsed, account.EpochSeed)), pt));
      ParsedEnvelope text = SodiumEnvelope.ParseString(SodiumEnvelope.SealString("app name", aad, RecordKey.Create(account.EpochPk, acc, dev, 1, "rec-1"), account.Device.PrivateKey));
      check("envelope: SealString and ParseString", Encoding.UTF8.GetString(SodiumEnvelope.Decrypt(text, SodiumEnvelope.OpenRecordKey(text, account.EpochSeed))) == "app name");
      ParsedEnvelope built = SodiumEnvelope.Parse(SealDeterministic(pt, aad, account.EpochPk, coins, FixtureSeed("nonce", 24), account.Device.PrivateKey));
      check("envelope: the vectors' fixed-nonce build opens like a sealed one", SodiumEnvelope.Verify(built, account.Device.PublicKey)
         && Same(SodiumEnvelope.Decrypt(built, SodiumEnvelope.OpenRecordKey(built, account.EpochSeed)), pt));

      byte[] flipped = (byte[])envelope.Clone();
      flipped[^1] ^= 1;
      ParsedEnvelope tampered = SodiumEnvelope.Parse(flipped);
      check("tamper: a flipped ciphertext byte fails the signature and the AEAD", !SodiumEnvelope.Verify(tampered, account.Device.PublicKey)
         && Throws(() => SodiumEnvelope.Decrypt(tampered, SodiumEnvelope.OpenRecordKey(tampered, account.EpochSeed))));
      using (KeyPair otherDevice = PublicKeyAuth.GenerateKeyPair(FixtureSeed("other-device")))
         check("tamper: another device's key does not verify it", !SodiumEnvelope.Verify(parsed, otherDevice.PublicKey));
      ParsedEnvelope moved = With(parsed, aad: new EnvelopeAad { AccountId = acc, DeviceId = dev, Epoch = 1, RecordId = "rec-2", Field = "image", KeyHash = parsed.Aad.KeyHash });
      check("tamper: an AAD moved to another record fails the signature and the AEAD", !SodiumEnvelope.Verify(moved, account.Device.PublicKey)
         && Throws(() => SodiumEnvelope.Decrypt(moved, SodiumEnvelope.OpenRecordKey(moved, account.EpochSeed))));
      ParsedEnvelope swapped = With(parsed, kemCt: SodiumEnvelope.Parse(SodiumEnvelope.Seal(pt, aad, RecordKey.Create(account.EpochPk, acc, dev, 1, "rec-1"), account.Device.PrivateKey)).KemCt);
      check("tamper: a KEM ciphertext from another envelope is refused", Throws(() => SodiumEnvelope.OpenRecordKey(swapped, account.EpochSeed), "keyHash"));
      check("tamper: another epoch's secret does not open it", Throws(() => SodiumEnvelope.Decrypt(parsed, SodiumEnvelope.OpenRecordKey(parsed, otherSeed))));
      byte[] badMagic = (byte[])envelope.Clone();
      badMagic[0] = (byte)'X';
      byte[] version2 = (byte[])envelope.Clone();
      version2[3 + 4 + (int)BinaryPrimitives.ReadUInt32LittleEndian(envelope.AsSpan(3)) - 2] = (byte)'2';   // the header ends in "v":3}
      check("format: a wrong magic, another version or a cut envelope is refused", Throws(() => SodiumEnvelope.Parse(badMagic), "magic")
         && Throws(() => SodiumEnvelope.Parse(version2), "version 2") && Throws(() => SodiumEnvelope.Parse(envelope[..^1200])));
      check("seal: a record key derived for another record is refused", Throws(() => SodiumEnvelope.Seal(pt, aad, RecordKey.Create(account.EpochPk, acc, dev, 1, "rec-2"), account.Device.PrivateKey)));

      //
      // -- The sealed box --
      //
      var context = new JsonObject { ["accountId"] = acc, ["purpose"] = "smoke" };
      byte[] box = SodiumEnvelope.SealBox(pt, kemPk, context);
      check("sealed box: opens with the recipient's secret and the same context", Same(SodiumEnvelope.OpenBox(box, kemSeed, context), pt));
      check("sealed box: another context or another recipient does not open it", Throws(() => SodiumEnvelope.OpenBox(box, kemSeed, new JsonObject { ["accountId"] = acc, ["purpose"] = "other" }))
         && Throws(() => SodiumEnvelope.OpenBox(box, otherSeed, context)));
      check("sealed box: the vectors' deterministic build opens", Same(SodiumEnvelope.OpenBox(SealBoxDeterministic(pt, kemPk, context, coins), kemSeed, context), pt));

      //
      // -- The transparency log --
      //
      List<JsonObject> log = account.Log;
      Translog.ChainResult chain = Translog.VerifyChain(acc, log, null);
      string ownerPk = B64(account.Owner.PublicKey);
      check("chain: verifies from genesis to its head", chain.Head.Seq == 2 && chain.Head.Hash == Translog.EntryHash(log[^1]) && chain.Head.SignerPk == ownerPk);
      List<JsonObject> longer = [.. log];
      AppendEntry(longer, acc, Translog.KindDeviceList, 2, "next-list", account.Owner);
      Translog.ChainResult extended = Translog.ExtendChain(acc, chain.Head, log, longer[2..]);
      check("chain: extends the pinned head with newer entries", extended.Head.Seq == 3 && extended.Verified.Count == 1 && extended.LatestDeviceList == longer[3]);
      AppendEntry(longer, acc, Translog.KindDeviceList, 3, "list-after-next", account.Owner);
      check("chain: a gap after the pinned head is refused", Throws(() => Translog.ExtendChain(acc, chain.Head, log, [longer[4]]), "gap"));
      AccountFixture otherOwner = new(acc, dev, FixtureSeed("other-owner"), FixtureSeed("identity-enc"), FixtureSeed("device"), FixtureSeed("epoch"));
      check("chain: a fork of the pinned head is refused", Throws(() => Translog.VerifyChain(acc, otherOwner.Log, chain.Head), "FORKED")
         && Throws(() => Translog.ExtendChain(acc, chain.Head, log, otherOwner.Log[2..]), "FORKED"));
      check("chain: a log shorter than the pinned head is refused", Throws(() => Translog.VerifyChain(acc, log[..2], chain.Head), "REGRESSED"));
      check("chain: another account's log is refused", Throws(() => Translog.VerifyChain("another-account", log, null), "wrong accountId"));
      using (KeyPair stranger = PublicKeyAuth.GenerateKeyPair(FixtureSeed("stranger")))
      {
         List<JsonObject> byStranger = [.. log];
         AppendEntry(byStranger, acc, Translog.KindDeviceList, 2, "next-list", stranger);
         var core = (JsonObject)log[^1].DeepClone();
         core.Remove("sig");
         check("chain: an entry by another key, or signed by one in the owner's name, is refused", Throws(() => Translog.VerifyChain(acc, byStranger, null), "signer is not")
            && Throws(() => Translog.VerifyChain(acc, [.. log[..^1], Translog.SignEntry(core, stranger.PrivateKey)], null), "NOT authentic"));

         using KeyPair nextOwner = PublicKeyAuth.GenerateKeyPair(FixtureSeed("next-owner"));
         List<JsonObject> handedOver = [.. log];
         AppendEntry(handedOver, acc, Translog.KindIdentity, 2, "identity-2", account.Owner, nextOwner);
         List<JsonObject> oldKeyAfter = [.. handedOver];
         AppendEntry(handedOver, acc, Translog.KindDeviceList, 2, "next-list", nextOwner);
         AppendEntry(oldKeyAfter, acc, Translog.KindDeviceList, 2, "next-list", account.Owner);
         Translog.ChainResult rotated = Translog.VerifyChain(acc, handedOver, null);
         check("chain: an identity entry hands custody to the new key", rotated.Head.SignerPk == B64(nextOwner.PublicKey) && rotated.LatestIdentity == handedOver[3]);
         check("chain: the old key is refused after the handover", Throws(() => Translog.VerifyChain(acc, oldKeyAfter, null), "signer is not"));
         var unproven = (JsonObject)handedOver[3].DeepClone();
         unproven.Remove("sig");
         unproven.Remove("newSignerSig");
         check("chain: a handover the new key did not sign is refused",
            Throws(() => Translog.VerifyChain(acc, [.. log, Translog.SignEntry(unproven, account.Owner.PrivateKey, stranger.PrivateKey)], null), "possession"));
      }

      //
      // -- The documents the chain commits --
      //
      SignedDeviceList list = account.DeviceList;
      byte[] custodyPk = Convert.FromBase64String(chain.Head.SignerPk);
      check("device list: committed in the chain and signed under its custody key", !Throws(() => Translog.AssertDocCommitted(Translog.KindDeviceList, chain.LatestDeviceList, list.Version, Translog.DocHashDeviceList(list)))
         && PublicKeyAuth.VerifyDetached(Convert.FromBase64String(list.IdentitySig), list.SignedBytes(), custodyPk));
      var changedList = new SignedDeviceList { UserId = list.UserId, Version = list.Version, Devices = [.. list.Devices, new DeviceListEntry { DeviceId = "intruder", DevSignPk = ownerPk, AddedAt = FixtureTs }] };
      check("device list: other content under the committed version is refused", Throws(() => Translog.AssertDocCommitted(Translog.KindDeviceList, chain.LatestDeviceList, list.Version, Translog.DocHashDeviceList(changedList)), "substitution")
         && !PublicKeyAuth.VerifyDetached(Convert.FromBase64String(list.IdentitySig), changedList.SignedBytes(), custodyPk));
      check("device list: a newer uncommitted or an older version is refused", Throws(() => Translog.AssertDocCommitted(Translog.KindDeviceList, chain.LatestDeviceList, 2, Translog.DocHashDeviceList(list)), "uncommitted")
         && Throws(() => Translog.AssertDocCommitted(Translog.KindDeviceList, chain.LatestDeviceList, 0, Translog.DocHashDeviceList(list)), "ROLLBACK"));

      JsonObject members = account.MemberList;
      MemberListInfo info = MemberListInfo.From(members);
      check("member list: epoch, epoch key and owner read back", info.KeyEpoch == 1 && info.EpochPk == B64(account.EpochPk) && info.OwnerIdSignPk == chain.Head.SignerPk);
      check("member list: committed in the chain and signed by the owner", !Throws(() => Translog.AssertDocCommitted(Translog.KindMemberList, chain.LatestMemberList, info.Version, Translog.DocHashMemberList(members)))
         && PublicKeyAuth.VerifyDetached(Convert.FromBase64String(info.OwnerSig), Translog.MemberListSignedBytes(members), custodyPk));
      var withOrigin = (JsonObject)members.DeepClone();
      withOrigin["epochOrigin"] = "rotation";
      var bumped = (JsonObject)members.DeepClone();
      bumped["keyEpoch"] = 2;
      check("member list: epochOrigin is outside the signed bytes, keyEpoch inside", Translog.DocHashMemberList(withOrigin) == Translog.DocHashMemberList(members)
         && Throws(() => Translog.AssertDocCommitted(Translog.KindMemberList, chain.LatestMemberList, info.Version, Translog.DocHashMemberList(bumped)), "substitution"));
      var notXWing = (JsonObject)members.DeepClone();
      notXWing["epochPk"] = B64(new byte[32]);
      check("member list: an epoch key that is not X-Wing is refused", Throws(() => MemberListInfo.From(notXWing), "X-Wing"));

      //
      // -- Owner-signed log requests and the device's signed replies --
      //
      long now = FixtureTs + 60_000;
      check("log request: the owner's request for this device is accepted", verdict(LogRequestMirror(account)) is { Disposition: LogRequest.Disposition.Accept });
      using (KeyPair stranger = PublicKeyAuth.GenerateKeyPair(FixtureSeed("stranger")))
         check("log request: signed by another key is rejected (bad-signature)", verdict(LogRequestMirror(account, signer: stranger)) is { Disposition: LogRequest.Disposition.Reject, RejectReason: LogRequest.ReasonBadSignature });
      check("log request: for another account or another device is ignored", verdict(LogRequestMirror(account, accountId: "another-account")) is { Disposition: LogRequest.Disposition.Ignore }
         && verdict(LogRequestMirror(account, deviceId: "another-device")) is { Disposition: LogRequest.Disposition.Ignore });
      check("log request: expired, or signed over 5 min ahead, is rejected (stale)", verdict(LogRequestMirror(account), nowMs: FixtureTs + LogRequest.MaxValidityMs) is { RejectReason: LogRequest.ReasonStale }
         && verdict(LogRequestMirror(account, requestedAt: now + LogRequest.FutureSkewMs + 1)) is { RejectReason: LogRequest.ReasonStale });
      check("log request: valid over 7 days, or of another kind, is rejected (unsupported)", verdict(LogRequestMirror(account, expiresAt: FixtureTs + LogRequest.MaxValidityMs + 1)) is { RejectReason: LogRequest.ReasonUnsupported }
         && verdict(LogRequestMirror(account, kind: "something-else")) is { RejectReason: LogRequest.ReasonUnsupported });
      check("log request: one already done, or signed before the owner's reset, is ignored", verdict(LogRequestMirror(account), done: ["req-1"]) is { Disposition: LogRequest.Disposition.Ignore }
         && verdict(LogRequestMirror(account), lastResetAt: FixtureTs + 1) is { Disposition: LogRequest.Disposition.Ignore });
      string sha = LogRequest.Sha256Hex("report"u8.ToArray());
      byte[] sk = account.Device.PrivateKey;
      string devicePk = B64(account.Device.PublicKey);
      check("log request: the device's upload, complete and reject replies verify under its key",
         LogRequest.VerifySignature(LogRequest.UploadCanonical(acc, "req-1", 6, now), LogRequest.UploadBody("T-1", "req-1", acc, 6, now, sk)["devSig"]!.GetValue<string>(), devicePk)
         && LogRequest.VerifySignature(LogRequest.CompleteCanonical(acc, "req-1", sha, 6, now), LogRequest.CompleteBody("T-1", "req-1", acc, sha, 6, now, sk)["devSig"]!.GetValue<string>(), devicePk)
         && LogRequest.VerifySignature(LogRequest.RejectCanonical(acc, "req-1", LogRequest.ReasonTooLarge, now), LogRequest.RejectBody("T-1", "req-1", acc, LogRequest.ReasonTooLarge, now, sk)["devSig"]!.GetValue<string>(), devicePk));
      check("log request: the report's attestation verifies, and not for another account",
         LogRequest.Attestation(acc, dev, sha, 6, now, sk)["devSig"]!.GetValue<string>() is { } attest
         && LogRequest.VerifySignature(LogRequest.AttestCanonical(acc, dev, sha, 6, now), attest, devicePk)
         && !LogRequest.VerifySignature(LogRequest.AttestCanonical("another-account", dev, sha, 6, now), attest, devicePk));

      if (failures.Count > 0)
         return fail($"{failures.Count} e2ee check(s) failed");

      outp("e2ee: all checks passed");
      return 0;

      LogRequest.Verdict verdict(JsonObject mirror, long? nowMs = null, long? lastResetAt = null, string[]? done = null)
         => LogRequest.Parse(mirror)!.Check(ownerPk, acc, dev, nowMs ?? now, lastResetAt, done);

      void check(string name, bool ok)
      {
         outp((ok ? "ok  " : "FAIL") + " " + name);

         if (!ok)
            failures.Add(name);
      }
   }

   // ---------------------------------------------------------------------------------------------
   // e2ee-vectors-write / e2ee-vectors-check
   // ---------------------------------------------------------------------------------------------

   //
   // Writes the vectors: every key from a fixed seed, every nonce and KEM coin fixed, so the file is
   // the same on every run and any implementation can recompute it.
   //
   public static int WriteVectors(string path, Action<string> outp, Func<string, int> fail)
   {
      AccountFixture a = AccountFixture.Default();
      string acc = a.AccountId, dev = a.DeviceId;

      var jcs = new JsonArray();
      foreach ((string name, string input, string canonical) in JcsAnswers)
         jcs.Add(new JsonObject { ["name"] = name, ["input"] = input, ["canonical"] = canonical });
      foreach ((string name, string input) in JcsRefused)
         jcs.Add(new JsonObject { ["name"] = "refuses " + name, ["input"] = input, ["refused"] = true });

      byte[] ss = FixtureSeed("shared-secret");
      var recordFields = new JsonObject { ["accountId"] = acc, ["deviceId"] = dev, ["epoch"] = 1, ["recordId"] = "rec-1" };
      byte[] recordContext = SodiumEnvelope.RecordKeyContextBytes(acc, dev, 1, "rec-1");
      byte[] boxContext = Jcs.Canonicalize(new JsonObject { ["accountId"] = acc, ["purpose"] = "vectors" });

      byte[] kemSeed = FixtureSeed("kem"), coins = FixtureSeed("coins", 64);
      byte[] kemPk = Kem.SeedKeypair(kemSeed);
      (byte[] kemCt, byte[] kemSs) = Kem.EncDeterministic(kemPk, coins);

      var envelopes = new JsonArray();
      foreach ((string name, string recordId, string field, byte[] plaintext) in new[] { ("image record", "rec-1", "image", "screenshot bytes"u8.ToArray()), ("empty record", "rec-2", "appName", Array.Empty<byte>()) })
      {
         byte[] envCoins = FixtureSeed("coins/" + recordId, 64), nonce = FixtureSeed("nonce/" + recordId, 24);
         var aad = new EnvelopeAad { AccountId = acc, DeviceId = dev, Epoch = 1, RecordId = recordId, Field = field };
         envelopes.Add(new JsonObject
         {
            ["name"] = name, ["epoch"] = 1, ["recordId"] = recordId, ["field"] = field, ["plaintext"] = B64(plaintext),
            ["coins"] = B64(envCoins), ["nonce"] = B64(nonce),
            ["envelope"] = B64(SealDeterministic(plaintext, aad, a.EpochPk, envCoins, nonce, a.Device.PrivateKey)),
         });
      }

      var boxObject = new JsonObject { ["accountId"] = acc, ["purpose"] = "sealed-box vector" };
      long ts = FixtureTs + 60_000;
      string sha = LogRequest.Sha256Hex("report"u8.ToArray());
      var replies = new JsonArray();
      foreach ((string action, string canonical) in new[]
      {
         ("upload", LogRequest.UploadCanonical(acc, "req-1", 6, ts)),
         ("complete", LogRequest.CompleteCanonical(acc, "req-1", sha, 6, ts)),
         ("reject", LogRequest.RejectCanonical(acc, "req-1", LogRequest.ReasonTooLarge, ts)),
         ("attest", LogRequest.AttestCanonical(acc, dev, sha, 6, ts)),
      })
      {
         replies.Add(new JsonObject
         {
            ["action"] = action, ["requestId"] = "req-1", ["size"] = 6, ["ts"] = ts, ["sha256"] = sha, ["reason"] = LogRequest.ReasonTooLarge,
            ["canonical"] = canonical, ["devSig"] = LogRequest.Sign(canonical, a.Device.PrivateKey),
         });
      }

      var vectors = new JsonObject
      {
         ["format"] = VectorsFormat,
         ["account"] = new JsonObject
         {
            ["accountId"] = acc, ["deviceId"] = dev, ["ownerSeed"] = B64(a.OwnerSeed), ["identityEncSeed"] = B64(a.IdentityEncSeed),
            ["devSignSeed"] = B64(a.DevSignSeed), ["epochSeed"] = B64(a.EpochSeed),
         },
         ["jcs"] = jcs,
         ["deriveKey"] = new JsonArray(
            new JsonObject
            {
               ["name"] = "record key", ["label"] = SodiumEnvelope.RecordKeyLabel, ["ss"] = B64(ss), ["record"] = recordFields,
               ["context"] = B64(recordContext), ["key"] = B64(SodiumEnvelope.DeriveKey(SodiumEnvelope.RecordKeyLabel, ss, recordContext)),
            },
            new JsonObject
            {
               ["name"] = "sealed-box key", ["label"] = SodiumEnvelope.SealedBoxLabel, ["ss"] = B64(ss),
               ["context"] = B64(boxContext), ["key"] = B64(SodiumEnvelope.DeriveKey(SodiumEnvelope.SealedBoxLabel, ss, boxContext)),
            }),
         ["kem"] = new JsonArray(new JsonObject
         {
            ["name"] = "seed keypair and encapsulation with fixed coins", ["seed"] = B64(kemSeed), ["pk"] = B64(kemPk),
            ["coins"] = B64(coins), ["ct"] = B64(kemCt), ["ss"] = B64(kemSs),
         }),
         ["envelope"] = envelopes,
         ["sealedBox"] = new JsonArray(new JsonObject
         {
            ["name"] = "to the epoch key", ["coins"] = B64(coins), ["context"] = boxObject, ["plaintext"] = B64("sealed-box payload"u8.ToArray()),
            ["box"] = B64(SealBoxDeterministic("sealed-box payload"u8.ToArray(), a.EpochPk, boxObject, coins)),
         }),
         ["chain"] = new JsonObject
         {
            ["entries"] = new JsonArray([.. a.Log.Select(e => e.DeepClone())]),
            ["head"] = JsonSerializer.SerializeToNode(Translog.VerifyChain(acc, a.Log, null).Head),
         },
         ["documents"] = new JsonObject
         {
            ["deviceList"] = JsonSerializer.SerializeToNode(a.DeviceList),
            ["deviceListHash"] = Translog.DocHashDeviceList(a.DeviceList),
            ["memberList"] = a.MemberList.DeepClone(),
            ["memberListHash"] = Translog.DocHashMemberList(a.MemberList),
         },
         ["logRequest"] = new JsonObject
         {
            ["request"] = LogRequestMirror(a),
            ["nowMs"] = ts,
            ["verdict"] = nameof(LogRequest.Disposition.Accept),
            ["replies"] = replies,
         },
      };

      File.WriteAllText(path, vectors.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
      outp($"wrote the e2ee vectors ({VectorsFormat}) to {path}");
      return 0;
   }

   //
   // Recomputes every vector in the file from its inputs and checks it through the real classes,
   // one line per item.
   //
   public static int CheckVectors(string path, Action<string> outp, Func<string, int> fail)
   {
      JsonObject v;
      try
      {
         v = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? throw new JsonException("not a JSON object");
      }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
      {
         return fail($"cannot read {path}: {e.Message}");
      }
      if (v["format"]?.GetValue<string>() != VectorsFormat)
         return fail($"{path} is not a {VectorsFormat} file");

      // Every item below is recomputed from the account's ids and seeds.
      AccountFixture a;
      try
      {
         JsonNode acc = v["account"]!;
         a = new AccountFixture(Str(acc["accountId"]), Str(acc["deviceId"]), Bytes(acc["ownerSeed"]), Bytes(acc["identityEncSeed"]), Bytes(acc["devSignSeed"]), Bytes(acc["epochSeed"]));
      }
      catch (Exception e)
      {
         return fail($"the vectors' account is unreadable: {e.Message}");
      }

      List<string> failures = [];
      int total = 0;

      foreach (JsonNode x in section("jcs"))
      {
         item("jcs: " + Str(x["name"]), () => x["refused"]?.GetValue<bool>() == true
            ? Throws(() => Jcs.Canonicalize(JsonNode.Parse(Str(x["input"]))!))
            : Jcs.CanonicalizeToString(JsonNode.Parse(Str(x["input"]))!) == Str(x["canonical"]));
      }
      foreach (JsonNode x in section("deriveKey"))
      {
         item("deriveKey: " + Str(x["name"]), () =>
            (x["record"] is not JsonObject r || Same(SodiumEnvelope.RecordKeyContextBytes(Str(r["accountId"]), Str(r["deviceId"]), r["epoch"]!.GetValue<long>(), Str(r["recordId"])), Bytes(x["context"])))
            && Same(SodiumEnvelope.DeriveKey(Str(x["label"]), Bytes(x["ss"]), Bytes(x["context"])), Bytes(x["key"])));
      }
      foreach (JsonNode x in section("kem"))
      {
         string name = Str(x["name"]);
         item($"kem: {name}: public key", () => Same(Kem.SeedKeypair(Bytes(x["seed"])), Bytes(x["pk"])));
         item($"kem: {name}: encapsulation", () => Kem.EncDeterministic(Bytes(x["pk"]), Bytes(x["coins"])) is var (ct, ss) && Same(ct, Bytes(x["ct"])) && Same(ss, Bytes(x["ss"])));
         item($"kem: {name}: decapsulation", () => Same(Kem.Dec(Bytes(x["ct"]), Bytes(x["seed"])), Bytes(x["ss"])));
      }
      foreach (JsonNode x in section("envelope"))
      {
         string name = Str(x["name"]);
         byte[] plaintext = Bytes(x["plaintext"]);
         item($"envelope: {name}: rebuilds byte for byte", () => Same(Bytes(x["envelope"]), SealDeterministic(plaintext,
            new EnvelopeAad { AccountId = a.AccountId, DeviceId = a.DeviceId, Epoch = x["epoch"]!.GetValue<long>(), RecordId = Str(x["recordId"]), Field = Str(x["field"]) },
            a.EpochPk, Bytes(x["coins"]), Bytes(x["nonce"]), a.Device.PrivateKey)));
         item($"envelope: {name}: parses, verifies and opens", () => SodiumEnvelope.Parse(Bytes(x["envelope"])) is var p
            && p.Aad.RecordId == Str(x["recordId"]) && p.Aad.Field == Str(x["field"]) && SodiumEnvelope.Verify(p, a.Device.PublicKey)
            && Same(SodiumEnvelope.Decrypt(p, SodiumEnvelope.OpenRecordKey(p, a.EpochSeed)), plaintext));
      }
      foreach (JsonNode x in section("sealedBox"))
      {
         string name = Str(x["name"]);
         var context = (JsonObject)x["context"]!;
         item($"sealedBox: {name}: rebuilds byte for byte", () => Same(Bytes(x["box"]), SealBoxDeterministic(Bytes(x["plaintext"]), a.EpochPk, context, Bytes(x["coins"]))));
         item($"sealedBox: {name}: opens", () => Same(SodiumEnvelope.OpenBox(Bytes(x["box"]), a.EpochSeed, context), Bytes(x["plaintext"])));
      }

      List<JsonObject> entries = [.. section("chain", "entries").Select(e => (JsonObject)e)];
      for (int i = 0; i < entries.Count; i++)
      {
         JsonObject entry = entries[i];
         item($"chain: entry {i} ({Str(entry["kind"])}) rebuilds", () => i < a.Log.Count && Jcs.CanonicalizeToString(entry) == Jcs.CanonicalizeToString(a.Log[i]));
      }
      Translog.ChainResult? chain = null;
      item("chain: verifies from genesis to the recorded head", () =>
      {
         chain = Translog.VerifyChain(a.AccountId, entries, null);
         TranslogHead head = v["chain"]!["head"].Deserialize<TranslogHead>()!;
         return entries.Count == a.Log.Count && chain.Head.Seq == head.Seq && chain.Head.Hash == head.Hash && chain.Head.SignerPk == head.SignerPk;
      });

      // The documents are checked against the chain the file itself carries.
      JsonNode? docs = v["documents"];
      item("documents: the device list rebuilds, hashes and is committed under chain custody", () =>
      {
         JsonNode node = docs?["deviceList"] ?? throw new FormatException("documents.deviceList is missing");
         Translog.ChainResult c = chain ?? throw new InvalidOperationException("the chain did not verify");
         SignedDeviceList list = node.Deserialize<SignedDeviceList>()!;
         Translog.AssertDocCommitted(Translog.KindDeviceList, c.LatestDeviceList, list.Version, Translog.DocHashDeviceList(list));
         return Jcs.CanonicalizeToString(node) == Jcs.CanonicalizeToString(JsonSerializer.SerializeToNode(a.DeviceList)!)
            && Translog.DocHashDeviceList(list) == Str(docs["deviceListHash"])
            && PublicKeyAuth.VerifyDetached(Convert.FromBase64String(list.IdentitySig), list.SignedBytes(), Convert.FromBase64String(c.Head.SignerPk));
      });
      item("documents: the member list rebuilds, hashes and is committed under chain custody", () =>
      {
         var members = docs?["memberList"] as JsonObject ?? throw new FormatException("documents.memberList is missing");
         Translog.ChainResult c = chain ?? throw new InvalidOperationException("the chain did not verify");
         MemberListInfo info = MemberListInfo.From(members);
         Translog.AssertDocCommitted(Translog.KindMemberList, c.LatestMemberList, info.Version, Translog.DocHashMemberList(members));
         return Jcs.CanonicalizeToString(members) == Jcs.CanonicalizeToString(a.MemberList)
            && Translog.DocHashMemberList(members) == Str(docs!["memberListHash"]) && info.OwnerIdSignPk == c.Head.SignerPk
            && PublicKeyAuth.VerifyDetached(Convert.FromBase64String(info.OwnerSig), Translog.MemberListSignedBytes(members), Convert.FromBase64String(info.OwnerIdSignPk));
      });

      JsonNode? requests = v["logRequest"];
      item("logRequest: the owner's request rebuilds and gets its verdict", () =>
      {
         var mirror = requests?["request"] as JsonObject ?? throw new FormatException("logRequest.request is missing");
         LogRequest.Verdict verdict = LogRequest.Parse(mirror)!.Check(B64(a.Owner.PublicKey), a.AccountId, a.DeviceId, requests!["nowMs"]!.GetValue<long>(), null, null);
         return Jcs.CanonicalizeToString(mirror) == Jcs.CanonicalizeToString(LogRequestMirror(a)) && verdict.Disposition.ToString() == Str(requests["verdict"]);
      });
      foreach (JsonNode x in section("logRequest", "replies"))
      {
         item($"logRequest: the {Str(x["action"])} reply rebuilds and verifies", () =>
         {
            string requestId = Str(x["requestId"]), sha = Str(x["sha256"]);
            long size = x["size"]!.GetValue<long>(), ts = x["ts"]!.GetValue<long>();
            string canonical = Str(x["action"]) switch
            {
               "upload" => LogRequest.UploadCanonical(a.AccountId, requestId, size, ts),
               "complete" => LogRequest.CompleteCanonical(a.AccountId, requestId, sha, size, ts),
               "reject" => LogRequest.RejectCanonical(a.AccountId, requestId, Str(x["reason"]), ts),
               "attest" => LogRequest.AttestCanonical(a.AccountId, a.DeviceId, sha, size, ts),
               var other => throw new FormatException("unknown action " + other),
            };
            return canonical == Str(x["canonical"]) && LogRequest.Sign(canonical, a.Device.PrivateKey) == Str(x["devSig"])
               && LogRequest.VerifySignature(canonical, Str(x["devSig"]), B64(a.Device.PublicKey));
         });
      }

      if (failures.Count > 0)
         return fail($"{failures.Count} of {total} e2ee vector(s) did not verify");

      outp($"e2ee vectors: all {total} verified");
      return 0;

      // A missing section counts as one failed item, so a cut file never passes.
      IEnumerable<JsonNode> section(params string[] names)
      {
         JsonNode? node = v;
         foreach (string name in names)
            node = node?[name];
         if (node is JsonArray items)
            return items.OfType<JsonNode>();
         item(string.Join('.', names) + ": present", () => false);
         return [];
      }

      // Failures are collected rather than thrown, so every item runs and reports.
      void item(string name, Func<bool> verify)
      {
         total++;
         string? error = null;
         bool ok;
         try { ok = verify(); }
         catch (Exception e) { ok = false; error = e.Message; }
         outp((ok ? "ok  " : "FAIL") + " " + name + (error is null ? "" : " — " + error));

         if (!ok)
            failures.Add(name);
      }
   }

   // ---------------------------------------------------------------------------------------------
   // Fixtures
   // ---------------------------------------------------------------------------------------------

   /// <summary>
   /// A small account as its owner publishes it, all from fixed seeds: the owner identity, the chain
   /// (genesis, member list, device list), the member list with the epoch key and the signed device
   /// list with this one device.
   /// </summary>
   private sealed class AccountFixture
   {
      public AccountFixture(string accountId, string deviceId, byte[] ownerSeed, byte[] identityEncSeed, byte[] devSignSeed, byte[] epochSeed)
      {
         (AccountId, DeviceId, OwnerSeed, IdentityEncSeed, DevSignSeed, EpochSeed) = (accountId, deviceId, ownerSeed, identityEncSeed, devSignSeed, epochSeed);
         Owner = PublicKeyAuth.GenerateKeyPair(ownerSeed);
         Device = PublicKeyAuth.GenerateKeyPair(devSignSeed);
         EpochPk = Kem.SeedKeypair(epochSeed);
         string ownerPk = B64(Owner.PublicKey);

         AppendEntry(Log, accountId, Translog.KindIdentity, 1, Translog.DocHashIdentity(B64(Kem.SeedKeypair(identityEncSeed)), ownerPk, 1), Owner, Owner);
         MemberList = new JsonObject
         {
            ["accountId"] = accountId,
            ["version"] = 1,
            ["keyEpoch"] = 1,
            ["epochPk"] = B64(EpochPk),
            ["members"] = new JsonArray(new JsonObject { ["role"] = "owner", ["idSignPk"] = ownerPk }),
         };
         MemberList["ownerSig"] = B64(PublicKeyAuth.SignDetached(Translog.MemberListSignedBytes(MemberList), Owner.PrivateKey));
         AppendEntry(Log, accountId, Translog.KindMemberList, 1, Translog.DocHashMemberList(MemberList), Owner);
         DeviceList = new SignedDeviceList
         {
            UserId = accountId,
            Version = 1,
            Devices = [new DeviceListEntry { DeviceId = deviceId, DevSignPk = B64(Device.PublicKey), AddedAt = FixtureTs }],
         };
         DeviceList.IdentitySig = B64(PublicKeyAuth.SignDetached(DeviceList.SignedBytes(), Owner.PrivateKey));
         AppendEntry(Log, accountId, Translog.KindDeviceList, 1, Translog.DocHashDeviceList(DeviceList), Owner);
      }

      public static AccountFixture Default() => new("5f1c3a9e0b7d4e2a8c6f1b3d5e7a9c0f", "3C9A6E1F-7B2D-4C8E-9F0A-1D2E3F4A5B6C",
         FixtureSeed("owner"), FixtureSeed("identity-enc"), FixtureSeed("device"), FixtureSeed("epoch"));

      public string AccountId { get; }
      public string DeviceId { get; }
      public byte[] OwnerSeed { get; }
      public byte[] IdentityEncSeed { get; }
      public byte[] DevSignSeed { get; }
      public byte[] EpochSeed { get; }
      public KeyPair Owner { get; }
      public KeyPair Device { get; }
      public byte[] EpochPk { get; }
      public List<JsonObject> Log { get; } = [];
      public JsonObject MemberList { get; }
      public SignedDeviceList DeviceList { get; }
   }

   /// <summary>
   /// Signs the next entry of <paramref name="log"/> with <paramref name="signer"/>; an identity entry
   /// hands custody to <paramref name="newSigner"/>.
   /// </summary>
   private static void AppendEntry(List<JsonObject> log, string accountId, string kind, long docVersion, string docHash, KeyPair signer, KeyPair? newSigner = null)
   {
      var core = new JsonObject
      {
         ["seq"] = log.Count,
         ["accountId"] = accountId,
         ["prevHash"] = log.Count == 0 ? "" : Translog.EntryHash(log[^1]),
         ["kind"] = kind,
         ["signerPk"] = B64(signer.PublicKey),
         ["ts"] = FixtureTs + log.Count * 60_000L,
         ["docVersion"] = docVersion,
         ["docHash"] = docHash,
      };
      if (newSigner is not null)
         core["newSignerPk"] = B64(newSigner.PublicKey);
      log.Add(Translog.SignEntry(core, signer.PrivateKey, newSigner?.PrivateKey));
   }

   /// <summary>The owner's signed device-logs request for the fixture's device, as the account GET mirrors it.</summary>
   private static JsonObject LogRequestMirror(AccountFixture a, KeyPair? signer = null, string? accountId = null, string? deviceId = null,
      string kind = LogRequest.Kind, long requestedAt = FixtureTs, long expiresAt = FixtureTs + 24 * 3600 * 1000)
   {
      string canonical = Jcs.CanonicalizeToString(new JsonObject
      {
         ["kind"] = kind,
         ["accountId"] = accountId ?? a.AccountId,
         ["deviceId"] = deviceId ?? a.DeviceId,
         ["requestId"] = "req-1",
         ["requestedAt"] = requestedAt,
         ["expiresAt"] = expiresAt,
         ["ticket"] = "T-1",
      });
      return new JsonObject
      {
         ["requestId"] = "req-1",
         ["canonical"] = canonical,
         ["sig"] = LogRequest.Sign(canonical, (signer ?? a.Owner).PrivateKey),
         ["state"] = LogRequest.StateRequested,
      };
   }

   /// <summary>
   /// The record envelope exactly as <see cref="SodiumEnvelope.Seal"/> lays it out, with the KEM coins
   /// and the nonce given instead of drawn, so a vector can be recomputed.
   /// </summary>
   private static byte[] SealDeterministic(byte[] plaintext, EnvelopeAad aad, byte[] epochPk, byte[] coins, byte[] nonce, byte[] devSignSk)
   {
      (byte[] kemCt, byte[] ss) = Kem.EncDeterministic(epochPk, coins);
      byte[] key = SodiumEnvelope.DeriveKey(SodiumEnvelope.RecordKeyLabel, ss, SodiumEnvelope.RecordKeyContextBytes(aad.AccountId, aad.DeviceId, aad.Epoch, aad.RecordId));
      var bound = new EnvelopeAad { AccountId = aad.AccountId, RecordId = aad.RecordId, DeviceId = aad.DeviceId, Epoch = aad.Epoch, Field = aad.Field, KeyHash = SodiumEnvelope.KeyHashOf(kemCt) };
      byte[] aadBytes = bound.CanonicalBytes();
      byte[] ciphertext = SecretAeadXChaCha20Poly1305.Encrypt(plaintext, nonce, key, aadBytes);
      byte[] sig = PublicKeyAuth.SignDetached(GenericHash.Hash([.. kemCt, .. ciphertext, .. aadBytes], null, 32), devSignSk);
      byte[] header = Jcs.Canonicalize(new JsonObject { ["v"] = SodiumEnvelope.FormatVersion, ["aad"] = bound.ToJsonNode(), ["nonce"] = B64(nonce), ["sig"] = B64(sig) });
      return [.. "NC1"u8, .. U32(header.Length), .. header, .. U32(kemCt.Length), .. kemCt, .. ciphertext];
   }

   /// <summary>The sealed box as <see cref="SodiumEnvelope.SealBox"/> builds it, with the KEM coins given.</summary>
   private static byte[] SealBoxDeterministic(byte[] plaintext, byte[] recipientPk, JsonObject context, byte[] coins)
   {
      byte[] contextBytes = Jcs.Canonicalize(context);
      (byte[] kemCt, byte[] ss) = Kem.EncDeterministic(recipientPk, coins);
      byte[] key = SodiumEnvelope.DeriveKey(SodiumEnvelope.SealedBoxLabel, ss, contextBytes);
      return [.. kemCt, .. SecretAeadXChaCha20Poly1305.Encrypt(plaintext, new byte[24], key, contextBytes)];
   }

   private static ParsedEnvelope With(ParsedEnvelope p, EnvelopeAad? aad = null, byte[]? kemCt = null) => new()
   {
      Version = p.Version, Aad = aad ?? p.Aad, Nonce = p.Nonce, Signature = p.Signature, KemCt = kemCt ?? p.KemCt, Ciphertext = p.Ciphertext,
   };

   /// <summary>A fixed seed per label (BLAKE2b of the label), so fixtures are the same on every run.</summary>
   private static byte[] FixtureSeed(string label, int length = 32)
      => GenericHash.Hash(Encoding.UTF8.GetBytes("torderio/e2ee-smoke/" + label), null, length);

   private static byte[] U32(int n)
   {
      byte[] b = new byte[4];
      BinaryPrimitives.WriteUInt32LittleEndian(b, (uint)n);
      return b;
   }

   private static string B64(byte[] b) => Convert.ToBase64String(b);
   private static byte[] Bytes(JsonNode? n) => Convert.FromBase64String(Str(n));
   private static string Str(JsonNode? n) => n?.GetValue<string>() ?? throw new FormatException("missing value");
   private static bool Same(byte[] a, byte[] b) => a.AsSpan().SequenceEqual(b);

   /// <summary>True when <paramref name="act"/> throws, and its message holds <paramref name="containing"/> if given.</summary>
   private static bool Throws(Action act, string? containing = null)
   {
      try { act(); return false; }
      catch (Exception e) { return containing is null || e.Message.Contains(containing, StringComparison.Ordinal); }
   }

}
