using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace DesktopMediaPlayer
{
    /// <summary>One RSS article: its title, link and optional publish time.</summary>
    internal sealed class NewsItem
    {
        public string Title;
        public string Link;
        public DateTimeOffset? Published;
    }

    /// <summary>
    /// Fetches and parses an RSS feed over HTTP. The feed URL comes from the
    /// caller; this service only handles the HTTP transport and RSS/Atom XML
    /// parsing.
    /// </summary>
    internal static class NewsService
    {
        // Shared client: creating one per fetch exhausts sockets over time.
        private static readonly HttpClient Http = new HttpClient();

        static NewsService()
        {
            // Enable TLS 1.2 in addition to the defaults.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("DesktopMediaPlayer/1.0 (RSS reader)");
        }

        // ------------------------------------------------------
        // Fetch + parse
        // ------------------------------------------------------

        /// <summary>
        /// Downloads the feed and returns its items in feed order (most recent
        /// first on well-formed feeds), truncated to maxItems. Descendant
        /// matching on the local name keeps the RSS and Atom paths generic.
        /// </summary>
        public static async Task<List<NewsItem>> FetchAsync(string feedUrl, int maxItems = 20)
        {
            if (string.IsNullOrWhiteSpace(feedUrl))
                throw new ArgumentException("フィードのURLが設定されていません");

            XDocument doc;
            // The raw bytes go to XmlReader so that the XML declaration decides the encoding, not
            // the HTTP headers.
            byte[] raw = await Http.GetByteArrayAsync(feedUrl);
            // DTDs are ignored and no resolver is set, so no external entities or DTDs are fetched
            // while parsing.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
            using (var ms = new MemoryStream(raw))
            using (var reader = XmlReader.Create(ms, settings))
                doc = XDocument.Load(reader);

            XElement root = doc.Root;
            // The exception propagates to the caller; NewsPanel logs it and shows an error only
            // when no items were loaded earlier.
            if (root == null) throw new Exception("フィードを解析できませんでした");

            // Elements are matched by local name only, so namespaced RSS 1.0 and Atom feeds match
            // without namespace handling.
            bool isAtom = root.Name.LocalName == "feed";
            string itemTag  = isAtom ? "entry"     : "item";
            string titleTag = "title";
            string dateTag  = isAtom ? "published" : "pubDate";
            string altDateTag = isAtom ? "updated" : null;

            var items = new List<NewsItem>();
            IEnumerable<XElement> nodes = root.Descendants()
                .Where(e => e.Name.LocalName == itemTag);

            foreach (XElement node in nodes)
            {
                string title = node.Elements()
                    .FirstOrDefault(e => e.Name.LocalName == titleTag)?.Value;
                // Items without a title are skipped and do not count toward maxItems.
                if (string.IsNullOrWhiteSpace(title)) continue;

                // Atom entries fall back to <updated> when <published> is missing; RSS has no
                // fallback.
                string dateStr = node.Elements()
                        .FirstOrDefault(e => e.Name.LocalName == dateTag)?.Value
                    ?? (altDateTag == null
                        ? null
                        : node.Elements()
                            .FirstOrDefault(e => e.Name.LocalName == altDateTag)?.Value);
                DateTimeOffset? published = null;
                if (!string.IsNullOrEmpty(dateStr))
                {
                    // A date that cannot be parsed leaves Published null instead of failing the
                    // whole feed.
                    if (DateTimeOffset.TryParse(dateStr, out DateTimeOffset parsed))
                        published = parsed;
                }

                // RSS: <link>url</link>; Atom: <link href="url" rel="alternate" />
                string link = isAtom
                    ? node.Elements()
                        .FirstOrDefault(e => e.Name.LocalName == "link"
                            && (e.Attribute("rel") == null || e.Attribute("rel").Value == "alternate"))
                        ?.Attribute("href")?.Value
                    : node.Elements()
                        .FirstOrDefault(e => e.Name.LocalName == "link")?.Value;

                items.Add(new NewsItem
                {
                    Title = WebUtility.HtmlDecode(title.Trim()),
                    Link = link?.Trim(),
                    Published = published
                });
                if (items.Count >= maxItems) break;
            }
            return items;
        }
    }
}
