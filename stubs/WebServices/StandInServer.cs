// Stand-in of zipcloud, GSI address search, Overpass and JMA for running and testing the program
// on a machine without internet access. One HttpListener on http://127.0.0.1:{port}/ answers the
// path families of all four services; the program's base addresses are pointed at it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebServicesStandIn
{
    public sealed class StandInServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        public int Port { get; }
        public string BaseAddress => "http://127.0.0.1:" + Port + "/";

        // Starts listening on 127.0.0.1:port and serves on a background thread.
        public StandInServer(int port)
        {
            Port = port;
            _listener.Prefixes.Add(BaseAddress);
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "WebServicesStandIn" };
            _thread.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        }

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8089;
            using (var server = new StandInServer(port))
            {
                Console.WriteLine("Web services stand-in listening on " + server.BaseAddress);
                if (Console.IsInputRedirected) Thread.Sleep(Timeout.Infinite);
                Console.WriteLine("Press Enter to stop.");
                Console.ReadLine();
            }
            return 0;
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception) { return; } // stopped
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            try
            {
                var (status, type, body) = Route(ctx.Request);
                var bytes = new UTF8Encoding(false).GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("WebServicesStandIn: " + ex);
                try { ctx.Response.StatusCode = 500; } catch { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }

        private const string Json = "application/json; charset=utf-8";
        private static readonly (int, string, string) NotFound = (404, "text/plain; charset=utf-8", "Not Found");

        private static (int, string, string) Ok(JToken token) => (200, Json, token.ToString(Formatting.None));

        private (int, string, string) Route(HttpListenerRequest req)
        {
            string path = req.Url.AbsolutePath;
            var query = ParseForm(req.Url.Query.TrimStart('?'));
            bool get = req.HttpMethod == "GET";

            if (get && path == "/api/search") return Ok(Zipcloud(query.TryGetValue("zipcode", out var z) ? z : null));
            if (get && path == "/address-search/AddressSearch") return Ok(Gsi(query.TryGetValue("q", out var q) ? q : ""));
            // The interpreter is answered only for a POST form here, while the public Overpass
            // interpreter also accepts GET with a data parameter.
            if (req.HttpMethod == "POST" && path == "/api/interpreter")
            {
                string form;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) form = reader.ReadToEnd();
                if (!ParseForm(form).TryGetValue("data", out var data)) return (400, "text/plain; charset=utf-8", "no data parameter");
                return Ok(Overpass(data));
            }
            if (!get) return NotFound;
            if (path == "/bosai/common/const/area.json") return Ok(StandInData.AreaJson());

            var m = Regex.Match(path, @"^/bosai/forecast/data/forecast/(\d+)\.json$");
            if (m.Success)
            {
                var office = StandInData.Offices.FirstOrDefault(o => o.Code == m.Groups[1].Value);
                return office == null ? NotFound : Ok(StandInData.ForecastJson(office, Jst()));
            }
            DateTime latest = LatestAmedasTime();
            if (path == "/bosai/amedas/data/latest_time.txt")
                return (200, "text/plain; charset=utf-8", latest.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) + "+09:00");
            if (path == "/bosai/amedas/data/map/" + latest.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + ".json")
                return Ok(AmedasMap());
            return NotFound;
        }

        // JST clock time, whatever the machine's zone.
        private static DateTime Jst() => DateTime.SpecifyKind(DateTime.UtcNow.AddHours(9), DateTimeKind.Unspecified);

        private static DateTime LatestAmedasTime()
        {
            var t = Jst();
            return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute / 10 * 10, 0);
        }

        // Parses a=b&c=d (query string or form body) with UTF-8 decoding and '+' as space.
        private static Dictionary<string, string> ParseForm(string s)
        {
            var result = new Dictionary<string, string>();
            foreach (var pair in s.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq));
                if (!result.ContainsKey(key)) result[key] = eq < 0 ? "" : WebUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return result;
        }

        private static JObject Zipcloud(string zipcode)
        {
            if (zipcode == null || !Regex.IsMatch(zipcode, @"^\d{7}$"))
                return new JObject { ["message"] = "パラメータ「郵便番号」の桁数が不正です。", ["results"] = null, ["status"] = 400 };
            var hits = StandInData.Postal.Where(p => p.Zip == zipcode).Select(p => new JObject
            {
                ["address1"] = p.Pref, ["address2"] = p.City, ["address3"] = p.Town,
                ["kana1"] = p.Kana1, ["kana2"] = p.Kana2, ["kana3"] = p.Kana3,
                ["prefcode"] = p.PrefCode, ["zipcode"] = p.Zip,
            }).ToList();
            return new JObject { ["message"] = null, ["results"] = hits.Count == 0 ? null : new JArray(hits), ["status"] = 200 };
        }

        /// <summary>
        /// Only an exact match of the trimmed full address gives a hit, and addressCode is always
        /// empty. GSI's search also answers partial addresses with candidate matches.
        /// </summary>
        private static JArray Gsi(string address)
        {
            return new JArray(StandInData.Postal.Where(p => p.FullAddress == address.Trim()).Select(p => new JObject
            {
                ["geometry"] = new JObject { ["coordinates"] = new JArray(p.Lon, p.Lat), ["type"] = "Point" },
                ["type"] = "Feature",
                ["properties"] = new JObject { ["addressCode"] = "", ["title"] = p.FullAddress },
            }));
        }

        // Each clause node["shop"="X"](around:R,LAT,LON) selects the nodes of kind X within R metres.
        private static JObject Overpass(string query)
        {
            // Only clauses of the shape above are read. Every other part of the query, such as
            // other filters, output statements and settings, is ignored, unlike Overpass, which
            // runs the whole query.
            var picked = new SortedDictionary<long, ShopNode>();
            var clause = new Regex(@"node\[""shop""=""([^""]+)""\]\(around:([\d.]+),(-?[\d.]+),(-?[\d.]+)\)");
            foreach (Match m in clause.Matches(query))
            {
                double r = D(m.Groups[2].Value), lat = D(m.Groups[3].Value), lon = D(m.Groups[4].Value);
                foreach (var n in StandInData.Shops)
                    if (n.Shop == m.Groups[1].Value && HaversineMeters(lat, lon, n.Lat, n.Lon) <= r) picked[n.Id] = n;
            }
            var elements = new JArray(picked.Values.Select(n =>
            {
                var tags = new JObject();
                if (n.Name != null) tags["name"] = n.Name;
                tags["shop"] = n.Shop;
                return new JObject { ["type"] = "node", ["id"] = n.Id, ["lat"] = n.Lat, ["lon"] = n.Lon, ["tags"] = tags };
            }));
            return new JObject { ["version"] = 0.6, ["generator"] = "web services stand-in", ["elements"] = elements };
        }

        private JObject AmedasMap()
        {
            // Only the stations of the three offices appear, each with a fixed humidity of 55.
            // JMA's map lists all AMeDAS stations with their measured values.
            var map = new JObject();
            foreach (var o in StandInData.Offices)
                map[o.StationId] = new JObject { ["temp"] = new JArray(o.StationTemp, 0), ["humidity"] = new JArray(55, 0) };
            return map;
        }

        private static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        private static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
        {
            const double R = 6371000.0;
            double dLat = (lat2 - lat1) * Math.PI / 180.0, dLon = (lon2 - lon1) * Math.PI / 180.0;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 2 * R * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }
    }
}
