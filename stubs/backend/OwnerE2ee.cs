// Stands in for the account owner's end-to-end encryption side (their signed-in web app) and the
// E2EE service's storage: the owner's identity key, the account's transparency log, the signed
// device list and the member list carrying the epoch key, all in the formats the app's Translog,
// Jcs and SodiumEnvelope define. Devices join through admission requests the owner approves.
using System.Text.Json.Nodes;
using Sodium;
using Torderio.App.E2EE;

namespace Torderio.Stubs.Backend;

public sealed class OwnerE2ee
{
    /// <summary>One device's request to be put on the device list.</summary>
    internal sealed class Admission
    {
        public string RequestId { get; } = Guid.NewGuid().ToString();
        public required string DevSignPk { get; init; }
        public string State { get; set; } = "pending";
    }

    private readonly string _accountId;
    private KeyPair _identity = null!;
    private long _keyEpoch;

    public OwnerE2ee(string accountId)
    {
        _accountId = accountId;
        Start(identityVersion: 1);
    }

    internal long IdentityVersion { get; private set; }
    public List<JsonObject> Log { get; } = new();
    internal SignedDeviceList? DeviceList { get; private set; }
    internal JsonObject MemberList { get; private set; } = null!;

    /// <summary>Admission requests by device UUID, the latest per device.</summary>
    internal Dictionary<string, Admission> Requests { get; } = new();

    private string OwnerPk => Convert.ToBase64String(_identity.PublicKey);

    internal JsonObject Head => new()
    {
        ["seq"] = Log.Count - 1,
        ["hash"] = Translog.EntryHash(Log[^1]),
        ["signerPk"] = OwnerPk,
    };

    /// <summary>True when the key is on the device list and not revoked.</summary>
    internal bool IsActive(string devSignPk) => DeviceList?.Devices.Any(d => d.DevSignPk == devSignPk && d.RevokedAt is null) == true;

    /// <summary>Puts a device on a new version of the list.</summary>
    public void Admit(string devSignPk)
    {
        if (IsActive(devSignPk)) return;
        var devices = DeviceList?.Devices.ToList() ?? new();
        devices.Add(new DeviceListEntry { DeviceId = Guid.NewGuid().ToString(), DevSignPk = devSignPk, AddedAt = NowMs() });
        Publish(devices);
    }

    /// <summary>The JCS canonical of a device-logs request and the owner's signature over it.</summary>
    internal (string Canonical, string Sig) SignLogRequest(JsonObject value)
    {
        string canonical = Jcs.CanonicalizeToString(value);
        return (canonical, LogRequest.Sign(canonical, _identity.PrivateKey));
    }

    /// <summary>Tombstones a device and moves the account to a new epoch key it never learns.</summary>
    public void Revoke(string devSignPk)
    {
        if (!IsActive(devSignPk)) return;
        Publish(DeviceList!.Devices.Select(d => d.DevSignPk == devSignPk && d.RevokedAt is null
            ? new DeviceListEntry { DeviceId = d.DeviceId, DevSignPk = d.DevSignPk, DevEncPk = d.DevEncPk, AddedAt = d.AddedAt, RevokedAt = NowMs() }
            : d).ToList());
        NewEpoch();
    }

    /// <summary>The owner resets the account's encryption: a new identity and a new log from
    /// genesis, no device list until the owner admits devices again.</summary>
    internal void Reset() => Start(IdentityVersion + 1);

    private void Start(long identityVersion)
    {
        _identity = PublicKeyAuth.GenerateKeyPair();
        IdentityVersion = identityVersion;
        Log.Clear();
        Requests.Clear();
        DeviceList = null;
        MemberList = null!;
        _keyEpoch = 0;
        string idEncPk = Convert.ToBase64String(SodiumEnvelope.EpochKeypair().Pk);
        Append(Translog.KindIdentity, identityVersion, Translog.DocHashIdentity(idEncPk, OwnerPk, identityVersion));
        NewEpoch();
    }

    private void NewEpoch()
    {
        byte[] pk = SodiumEnvelope.EpochKeypair().Pk;
        long version = MemberList is null ? 1 : Translog.GetLong(MemberList["version"]) + 1;
        var memberList = new JsonObject
        {
            ["accountId"] = _accountId,
            ["version"] = version,
            ["keyEpoch"] = ++_keyEpoch,
            ["epochPk"] = Convert.ToBase64String(pk),
            ["members"] = new JsonArray(new JsonObject { ["role"] = "owner", ["idSignPk"] = OwnerPk }),
        };
        memberList["ownerSig"] = Convert.ToBase64String(
            PublicKeyAuth.SignDetached(Translog.MemberListSignedBytes(memberList), _identity.PrivateKey));
        MemberList = memberList;
        Append(Translog.KindMemberList, version, Translog.DocHashMemberList(memberList));
    }

    private void Publish(List<DeviceListEntry> devices)
    {
        var list = new SignedDeviceList { UserId = _accountId, Version = (DeviceList?.Version ?? 0) + 1, Devices = devices };
        list.IdentitySig = Convert.ToBase64String(PublicKeyAuth.SignDetached(list.SignedBytes(), _identity.PrivateKey));
        DeviceList = list;
        Append(Translog.KindDeviceList, list.Version, Translog.DocHashDeviceList(list));
    }

    private void Append(string kind, long docVersion, string docHash)
    {
        var core = new JsonObject
        {
            ["seq"] = (long)Log.Count,
            ["accountId"] = _accountId,
            ["prevHash"] = Log.Count == 0 ? "" : Translog.EntryHash(Log[^1]),
            ["kind"] = kind,
            ["signerPk"] = OwnerPk,
            ["ts"] = NowMs(),
            ["docVersion"] = docVersion,
            ["docHash"] = docHash,
        };
        // Genesis hands custody to the same key it is signed with.
        if (kind == Translog.KindIdentity) core["newSignerPk"] = OwnerPk;
        Log.Add(Translog.SignEntry(core, _identity.PrivateKey, kind == Translog.KindIdentity ? _identity.PrivateKey : null));
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
