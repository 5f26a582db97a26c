// Stands in for the update feed: the appcast (an RSS 2.0 feed, one <item> per release, see
// stubs/NetSparkleUpdater/AppCast.cs) and the releases' downloads. It starts with no release; each
// one published gets an installer-sized payload signed with Ed25519. The stand-in's own key signs
// unless the publisher passes another: nothing here holds the private half of the app's feed key, so
// a release signed by the stand-in fails the app's signature check.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Sodium;

namespace Torderio.Stubs.Backend;

public sealed class Updates
{
    private readonly KeyPair _signingKey = PublicKeyAuth.GenerateKeyPair();
    private readonly List<Release> _releases = new();

    public sealed record Release(string Version, string FileName, byte[] Bytes, string Signature);

    /// <summary>Adds release <paramref name="version"/>, signed with <paramref name="privateKey"/> or the stand-in's own key.</summary>
    public Release Publish(string version, byte[]? privateKey = null)
    {
        if (!Version.TryParse(version, out _)) throw new InvalidOperationException($"'{version}' is not a version");
        byte[] bytes = [.. Encoding.UTF8.GetBytes($"Torderio {version} installer (update feed stand-in)\n"), .. RandomNumberGenerator.GetBytes(64 * 1024)];
        var release = new Release(version, $"Torderio-{version}.msi", bytes,
            Convert.ToBase64String(PublicKeyAuth.SignDetached(bytes, privateKey ?? _signingKey.PrivateKey)));
        lock (_releases)
        {
            _releases.RemoveAll(r => r.Version == version);
            _releases.Add(release);
        }
        return release;
    }

    internal Release? Find(string fileName)
    {
        lock (_releases) return _releases.FirstOrDefault(r => r.FileName == fileName);
    }

    /// <summary>The appcast; download links are relative to it (files/&lt;name&gt;).</summary>
    internal string Appcast()
    {
        lock (_releases)
        {
            return new XDocument(new XElement("rss", new XAttribute("version", "2.0"),
                new XElement("channel",
                    new XElement("title", "Torderio updates (stand-in)"),
                    _releases.Select(r => new XElement("item",
                        new XElement("title", $"Torderio {r.Version}"),
                        new XElement("enclosure",
                            new XAttribute("url", "files/" + Uri.EscapeDataString(r.FileName)),
                            new XAttribute("length", r.Bytes.Length),
                            new XAttribute("type", "application/octet-stream"),
                            new XAttribute("version", r.Version),
                            new XAttribute("signature", r.Signature))))))).ToString();
        }
    }
}
