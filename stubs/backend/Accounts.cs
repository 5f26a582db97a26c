// Stands in for the account backend's records and its owner-facing actions: owner accounts with
// their settings and E2EE side, the devices that asked to join each account and the owner's
// approval, removal and encryption reset. No account has a paid subscription ("premium" is 0)
// unless a test's own in-process settings change sets one; the HTTP owner call cannot.
using System.Text.Json.Nodes;

namespace Torderio.Stubs.Backend;

public sealed class Accounts
{
    public sealed class Account
    {
        public required string Email { get; init; }
        internal string AccountId { get; } = Guid.NewGuid().ToString();
        public string AltAccountId { get; } = Guid.NewGuid().ToString("N");
        public OwnerE2ee? E2ee { get; set; }
        internal JsonObject? ResetMarker { get; set; }
        public Dictionary<string, Device> Devices { get; } = new();
        public Support.AccountSupport Support { get; } = new();

        internal JsonObject Settings { get; } = new()
        {
            ["imagesPerMonth"] = 2000,
            ["debug"] = false,
            ["rateScreenshots"] = true,
            ["redactText"] = true,
            ["blurImages"] = 0,
            ["takeSnapshots"] = true,
            ["sensitivity"] = 1,
            ["blockUninstall"] = false,
            ["riskClasses"] = new JsonObject(),
            ["premium"] = 0,
        };
    }

    public sealed class Device
    {
        public required string Uuid { get; init; }
        internal string Name { get; set; } = "";
        internal string DevSignPk { get; set; } = "";
        /// <summary>"pending", "granted" or "removed".</summary>
        internal string Status { get; set; } = "pending";
    }

    /// <summary>Every read and change of the records holds this.</summary>
    public object Gate { get; } = new();

    private readonly Dictionary<string, Account> _byEmail = new(StringComparer.OrdinalIgnoreCase);

    public Account Create(string email, bool withE2ee = true)
    {
        lock (Gate)
        {
            var account = new Account { Email = email };
            if (withE2ee) account.E2ee = new OwnerE2ee(account.AltAccountId);
            _byEmail[email] = account;
            return account;
        }
    }

    public Account? Find(string? email)
    {
        lock (Gate) return email is null ? null : _byEmail.GetValueOrDefault(email);
    }

    /// <summary>The account a device belongs to (asked to join, was let in or was removed).</summary>
    internal (Account Account, Device Device)? FindDevice(string? deviceUuid)
    {
        lock (Gate)
        {
            foreach (Account account in _byEmail.Values)
                if (deviceUuid is not null && account.Devices.TryGetValue(deviceUuid, out Device? device))
                    return (account, device);
            return null;
        }
    }

    /// <summary>The owner lets a device in: on the account and, with its pending admission request,
    /// on a new signed device list.</summary>
    public void Approve(string email, string deviceUuid)
    {
        lock (Gate)
        {
            Account account = Require(email);
            Device device = account.Devices.GetValueOrDefault(deviceUuid) ?? throw new KeyNotFoundException($"no device {deviceUuid} on {email}");
            device.Status = "granted";
            if (account.E2ee?.Requests.GetValueOrDefault(deviceUuid) is { State: "pending" } request)
            {
                account.E2ee.Admit(request.DevSignPk);
                request.State = "approved";
            }
        }
    }

    /// <summary>The owner removes a device: off the account, tombstoned on the device list, new epoch.</summary>
    public void RemoveDevice(string email, string deviceUuid)
    {
        lock (Gate)
        {
            Account account = Require(email);
            Device device = account.Devices.GetValueOrDefault(deviceUuid) ?? throw new KeyNotFoundException($"no device {deviceUuid} on {email}");
            device.Status = "removed";
            account.E2ee?.Revoke(device.DevSignPk);
        }
    }

    /// <summary>The owner resets the account's encryption; the account GET carries the marker from now on.</summary>
    public void ResetEncryption(string email)
    {
        lock (Gate)
        {
            Account account = Require(email);
            OwnerE2ee e2ee = account.E2ee ?? throw new InvalidOperationException($"{email} has no encryption to reset");
            long previous = e2ee.IdentityVersion;
            e2ee.Reset();
            account.ResetMarker = new JsonObject
            {
                ["state"] = "wiping",
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["previousIdentityVersion"] = previous,
                ["identityVersion"] = e2ee.IdentityVersion,
            };
        }
    }

    /// <summary>Overwrites the named settings the account holds (<see cref="Account.Settings"/>); other names are ignored.</summary>
    public void ChangeSettings(string email, JsonObject changes)
    {
        lock (Gate)
        {
            Account account = Require(email);
            foreach (var (name, value) in changes)
                if (account.Settings.ContainsKey(name)) account.Settings[name] = value?.DeepClone();
        }
    }

    /// <summary>The account GET for one device, in the shape AccountSettingsFromServer reads.</summary>
    internal JsonObject SettingsFor(Account account, Device device)
    {
        lock (Gate)
        {
            JsonObject answer = (JsonObject)account.Settings.DeepClone();
            answer.Remove("premium");
            answer["deleted"] = device.Status == "removed";
            answer["logRequest"] = account.Support.Latest?.Mirror();
            var e2ee = new JsonObject { ["identityVersion"] = account.E2ee?.IdentityVersion };
            // A reset removes the account's announce URL.
            if (account.ResetMarker is { } marker)
            {
                e2ee["reset"] = marker.DeepClone();
                e2ee["announceUrl"] = null;
            }
            answer["account"] = new JsonObject
            {
                ["accountId"] = account.AccountId,
                ["altAccountId"] = account.AltAccountId,
                ["accountSettings"] = new JsonObject { ["premium"] = account.Settings["premium"]?.DeepClone() },
                ["e2ee"] = account.E2ee is null ? null : e2ee,
                ["e2eeHead"] = account.E2ee?.Head,
            };
            return answer;
        }
    }

    private Account Require(string email) => Find(email) ?? throw new KeyNotFoundException($"no account {email}");
}
