// Stand-in for the NetSparkleUpdater package (see SparkleUpdater.cs): reads an appcast, an RSS 2.0
// feed with one <item> per release whose <enclosure> carries the download:
//
//   <rss version="2.0"><channel>
//     <item><title>Torderio 1.2.0</title>
//       <enclosure url="files/Torderio-1.2.0.msi" length="65536" type="application/octet-stream"
//                  version="1.2.0" signature="(base64 Ed25519 signature of the file)" /></item>
//   </channel></rss>
using System.Globalization;
using System.Xml.Linq;

namespace NetSparkleUpdater.AppCastHandlers;

internal static class AppCast
{
    /// <summary>
    /// The releases in <paramref name="xml"/>, relative download URLs resolved against
    /// <paramref name="appcastUrl"/>. Items without an enclosure are no release and are left out.
    /// Throws <see cref="System.Xml.XmlException"/> for text that is not XML.
    /// </summary>
    internal static List<AppCastItem> Parse(string xml, Uri appcastUrl)
    {
        var items = new List<AppCastItem>();
        foreach (var enclosure in XDocument.Parse(xml).Descendants("item").Select(i => i.Element("enclosure")))
        {
            if (enclosure is null)
            {
                continue;
            }
            var url = (string?)enclosure.Attribute("url");
            items.Add(new AppCastItem
            {
                Version = (string?)enclosure.Attribute("version"),
                DownloadLink = url is null ? null : new Uri(appcastUrl, url).AbsoluteUri,
                DownloadSignature = (string?)enclosure.Attribute("signature"),
                Length = long.TryParse((string?)enclosure.Attribute("length"), NumberStyles.None, CultureInfo.InvariantCulture, out var length) ? length : 0,
            });
        }
        return items;
    }
}
