/*
 * Shows up to eight shops near a postal code in a fixed grid of labels. StorePanel keeps the last
 * list, its error text and the fetch timing. FetchStoresIfDueAsync only updates that state, so the
 * caller has to call ApplyStoreDisplay afterwards to put it on screen. StoreService does the
 * lookup in three HTTP steps: postal code to address through zipcloud, address to coordinates
 * through the GSI address search, then an Overpass query for shop nodes around that point. It
 * turns the result into StoreInfo items sorted by straight-line distance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace DesktopMediaPlayer
{
    // =========================================================================
    // 周辺店舗パネル — 設定済み郵便番号の周辺にある
    // スーパー・ドラッグストア・ホームセンターの一覧。
    //
    // 仕組み（外部サイトの認証は不要——使っているのは公開されている情報の読み取りだけ）:
    //   1. 郵便番号 → 住所（zipcloud）→ 座標（国土地理院の住所検索）
    //   2. その座標の周辺を OpenStreetMap (Overpass) で店舗検索（shop=supermarket /
    //      chemist / doityourself / hardware）
    //   3. 距離順に最大 8 件まで表示
    // =========================================================================

    internal sealed class StorePanel : Panel
    {
        /// <summary>
        /// Pixels kept free at the bottom; BuildLayout subtracts them from the height that the
        /// header and rows share.
        /// </summary>
        private readonly int _bottomSafeMargin;
        private Label _headerLabel;
        private Label[] _rowLabels;

        // 8 件までを固定の行ラベルに表示する（足りない分は空行）。
        private const int MaxRows = 8;

        /// <summary>
        /// Null until a fetch succeeds, and ApplyStoreDisplay treats null as still searching or
        /// failed. A later failed fetch leaves an earlier list in place.
        /// </summary>
        private List<StoreInfo> _stores;
        private bool _fetchInFlight;
        /// <summary>
        /// Set when an attempt starts, whether it then succeeds or fails, so the 60-minute wait
        /// counts from the start of the last attempt.
        /// </summary>
        private DateTime _lastFetchAttempt = DateTime.MinValue;
        /// <summary>
        /// Only set when a fetch fails and no list exists yet, and a successful fetch clears it.
        /// While the list is null, ApplyStoreDisplay shows it in the header instead of the
        /// searching text.
        /// </summary>
        private string _errorText;

        // 取得は 1 時間に 1 回まで（外部サービスへの負荷を抑える）
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(60);

        /// <summary>
        /// The whole layout is computed once from targetSize inside BuildLayout, so Size has to be
        /// assigned before that call.
        /// </summary>
        public StorePanel(Size targetSize, int bottomSafeMargin = 0)
        {
            Size = targetSize;
            _bottomSafeMargin = bottomSafeMargin;
            BackColor = Color.FromArgb(14, 16, 20);
            BuildLayout();
        }

        private void BuildLayout()
        {
            int w = Math.Max(Width, 1);
            int h = Math.Max(Height, 1);

            int outerMargin = Clamp(w / 40, 12, 32);
            int innerWidth = w - outerMargin * 2;
            int usableHeight = h - outerMargin * 2 - _bottomSafeMargin;

            int spacing = Clamp(usableHeight / 80, 3, 10);
            int headerH = (int)(usableHeight * 0.12f);
            // Rows share what is left after the header, the gap below it and the seven gaps
            // between the eight rows. Example: a 600x800 panel with no bottom margin gives
            // outerMargin 15, usableHeight 770, spacing 9, headerH 92 and rowH (770-92-9-63)/8 =
            // 75.
            int rowH = Math.Max((usableHeight - headerH - spacing - spacing * (MaxRows - 1)) / MaxRows, 1);

            // The header font is the largest size up to 20pt at which the full header title fits
            // on one line in the header box.
            Font headerFont = FitFontSingleLine("メイリオ", FontStyle.Bold, innerWidth, headerH, "周辺のスーパー・ドラッグストア", 20f);
            _headerLabel = new Label
            {
                Location = new Point(outerMargin, outerMargin),
                Size = new Size(innerWidth, headerH),
                ForeColor = Color.FromArgb(150, 200, 255),
                Font = headerFont,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_headerLabel);

            // The row font is sized on one representative long row. Rows longer than that are cut
            // with an ellipsis by AutoEllipsis rather than shrinking the font.
            Font rowFont = FitFontSingleLine("メイリオ", FontStyle.Regular, innerWidth, rowH, "ドラッグストア  スピナマート八幡店  1200m", 17f);
            _rowLabels = new Label[MaxRows];
            // The first row starts one spacing below the header, and each row advances y by its
            // height plus one spacing.
            int y = outerMargin + headerH + spacing;
            for (int i = 0; i < MaxRows; i++)
            {
                _rowLabels[i] = new Label
                {
                    Location = new Point(outerMargin, y),
                    Size = new Size(innerWidth, rowH),
                    ForeColor = Color.White,
                    Font = rowFont,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true
                };
                Controls.Add(_rowLabels[i]);
                y += rowH + spacing;
            }

            // Placeholder until ApplyStoreDisplay is first called.
            _headerLabel.Text = "地域未設定";
        }

        // まだ実行中の取得があれば何もせず即 return（前回の取得から 60 分経つまでは再取得しない）。
        public async Task FetchStoresIfDueAsync(string postalCode)
        {
            // A blank code never triggers a request; ApplyStoreDisplay shows the registration hint
            // instead.
            if (string.IsNullOrWhiteSpace(postalCode)) return;
            if (_fetchInFlight) return; // 取得中に Tick が重なって起動しない
            // Once a list exists, a new request is made only after RefreshInterval has passed
            // since the last attempt. While _stores is still null, because nothing was fetched yet
            // or every attempt failed, each call tries again.
            if (_stores != null && DateTime.Now - _lastFetchAttempt < RefreshInterval) return;

            // The flag and timestamp are set before the first await, so an overlapping call
            // returns at the in-flight check.
            _fetchInFlight = true;
            _lastFetchAttempt = DateTime.Now;
            try
            {
                _stores = await StoreService.FindNearbyStoresAsync(postalCode);
                _errorText = null;
            }
            catch (Exception ex)
            {
                // Any exception from the three lookup steps ends here; it is logged and never
                // rethrown to the caller.
                Logger.Log("StorePanel fetch failed: " + ex.Message);
                if (_stores == null) _errorText = "取得できませんでした";
            }
            finally { _fetchInFlight = false; }
        }

        // 取得済みの店舗リスト（または「地域未設定」「検索中」の文言）を一覧ラベルに反映する。
        public List<StoreInfo> ApplyStoreDisplay(string postalCode)
        {
            // Returns null both for a missing postal code and for a list not yet available, and
            // otherwise the list itself, which may be empty.
            if (string.IsNullOrWhiteSpace(postalCode))
            {
                _headerLabel.Text = "地域未設定";
                ClearRows("設定画面で郵便番号を登録してください");
                return null;
            }
            if (_stores == null)
            {
                // While no list exists, the header shows the failure text if the last attempt
                // failed with nothing cached, and otherwise the searching text.
                _headerLabel.Text = _errorText != null ? _errorText : "検索中...";
                ClearRows("");
                return null;
            }

            _headerLabel.Text = "周辺のスーパー・ドラッグストア";
            if (_stores.Count == 0) { ClearRows("周辺に見つかりませんでした"); return _stores; }

            // The service may return up to ten entries. Only the first MaxRows closest ones are
            // shown, and unused rows are blanked.
            for (int i = 0; i < MaxRows; i++)
            {
                if (i < _stores.Count)
                {
                    var s = _stores[i];
                    _rowLabels[i].Text = $"{s.Category}  {s.Name}  {FormatDistance(s.DistanceMeters)}";
                }
                else _rowLabels[i].Text = "";
            }
            return _stores;
        }

        private void ClearRows(string firstRowText)
        {
            // The message goes in the first row and every other row is emptied.
            for (int i = 0; i < MaxRows; i++) _rowLabels[i].Text = (i == 0) ? firstRowText : "";
        }

        private static string FormatDistance(double meters)
        {
            // At 1000 m or more it shows kilometres with one decimal (1234 gives "1.2km"). Below
            // that it rounds to the nearest 10 m (347 gives 34.7, then 35, then "350m").
            return meters >= 1000 ? $"{meters / 1000:0.0}km" : $"{(int)(Math.Round(meters / 10.0) * 10)}m";
        }

        // 指定した枠に１行で収まる最大フォントサイズを返す。
        private static Font FitFontSingleLine(string family, FontStyle style, int boxWidthPx, int boxHeightPx, string sample, float maxPt)
        {
            // A screen Graphics from the desktop window handle lets text be measured before the
            // panel has its own handle.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                float size = maxPt;
                // Steps down from maxPt by 0.5pt and stops at the first size whose measured text
                // fits both width and height, allowing 0.75px slack.
                for (; size >= 6f; size -= 0.5f)
                {
                    using (Font f = new Font(family, size, style))
                    {
                        SizeF sz = g.MeasureString(sample, f);
                        if (sz.Height <= boxHeightPx + 0.75f && sz.Width <= boxWidthPx + 0.75f) break;
                    }
                }
                // If nothing fits, the loop exits at 5.5pt and this raises it back to the 6pt
                // floor, so the text can then overflow its box.
                size = Math.Max(size, 6f);
                return new Font(family, size, style);
            }
        }

        private static int Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// One shop result; DistanceMeters is the great-circle distance from the geocoded postal-code
    /// point.
    /// </summary>
    internal sealed class StoreInfo
    {
        public string Name;
        public string Category; // 表示用: 「スーパー」「ドラッグストア」「ホームセンター」
        public double DistanceMeters;
        public string SearchUrl; // Google 検索 URL（店名 + チラシサイト指定 + 市区町村）
    }

    // =========================================================================
    // 周辺店舗検索 — 郵便番号 → 住所（zipcloud）→ 座標（国土地理院）→ 周辺のスーパー/ドラッグストア
    // (OpenStreetMap の Overpass API)。
    // どれも公開されている情報を使う。
    // =========================================================================
    internal static class StoreService
    {
        /// <summary>
        /// One client is shared by every request, with a 15-second timeout for each call and a
        /// fixed User-Agent header sent to all three services.
        /// </summary>
        private static readonly HttpClient Http;

        /// <summary>
        /// Both bases are resolved through WeatherService.BaseAddress with a key and a default.
        /// Request paths are appended directly, so a base must end with a slash.
        /// </summary>
        private static readonly string GsiBase = WeatherService.BaseAddress("GsiBaseAddress", "https://msearch.gsi.go.jp/");
        private static readonly string OverpassBase = WeatherService.BaseAddress("OverpassBaseAddress", "https://overpass-api.de/");

        static StoreService()
        {
            Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("DesktopMediaPlayer/1.0");
            // This adds TLS 1.2 to the process-wide protocol setting, so it affects every other
            // connection in the process too.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12;
        }

        // 郵便番号（7 桁の数字）→ 住所（zipcloud API）。
        // 戻り値は都道府県 + 市区町村 + 町域の住所と、市区町村（address2）。
        static async Task<(string FullAddress, string PrefCity)> ResolveFullAddressAsync(string postalCode)
        {
            // Non-digits are dropped first, so "123-4567" becomes "1234567". Anything that does
            // not leave exactly seven digits is rejected before any request is made.
            string digits = new string((postalCode ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length != 7) throw new ArgumentException("郵便番号は7桁で指定してください");
            var json = JObject.Parse(await Http.GetStringAsync(
                WeatherService.ZipcloudBase + "api/search?zipcode=" + digits));
            var results = json["results"] as JArray;
            if (results == null || results.Count == 0)
                throw new Exception("郵便番号に該当する住所が見つかりませんでした");
            // Only the first match is used when a code maps to several addresses.
            var r = results[0];
            string area = r["address2"]?.ToString();
            // address1, address2 and address3 are concatenated for geocoding, and a missing part
            // formats as an empty string. address2 alone is returned as the second value.
            return (
                string.Format("{0}{1}{2}", r["address1"], r["address2"], r["address3"]),
                area);
        }

        // 住所 → 座標 (国土地理院の住所検索API  msearch.gsi.go.jp/address-search/AddressSearch?q=)。
        static async Task<(double Lat, double Lon)> GeocodeAsync(string address)
        {
            string url = GsiBase + "address-search/AddressSearch?q=" + Uri.EscapeDataString(address);
            JArray arr = JArray.Parse(await Http.GetStringAsync(url));
            if (arr.Count == 0) throw new Exception("「" + address + "」の位置情報が見つかりませんでした");
            // Takes the first hit only. Its coordinates are in GeoJSON order, longitude then
            // latitude, which is why they are swapped on return.
            JArray c = arr[0]["geometry"]?["coordinates"] as JArray;
            if (c == null || c.Count < 2) throw new Exception("位置情報の形式が不正です");
            return (c[1].Value<double>(), c[0].Value<double>());
        }

        public static async Task<List<StoreInfo>> FindNearbyStoresAsync(string postalCode, int maxCount = 10)
        {
            // 郵便番号 → 住所 → 緯度経度（国土地理院）→ その地点から約 6km を
            // OSM の Overpass（キー不要）で検索する。
            var (fullAddress, prefCity) = await ResolveFullAddressAsync(postalCode);
            var (lat, lon) = await GeocodeAsync(fullAddress);
            {
                // Invariant culture keeps the decimal point a period, so a locale that writes a
                // comma decimal cannot break the around filter.
                string center = lat.ToString(CultureInfo.InvariantCulture) + "," + lon.ToString(CultureInfo.InvariantCulture);
                int radius = 6000; // m
                // Four node filters within 6000 m of the point are unioned. Only nodes are
                // matched, so shops mapped as ways or areas are not returned.
                string query = "[out:json][timeout:25];(" +
                    $"node[\"shop\"=\"supermarket\"](around:{radius},{center});" +
                    $"node[\"shop\"=\"chemist\"](around:{radius},{center});" +
                    $"node[\"shop\"=\"doityourself\"](around:{radius},{center});" +
                    $"node[\"shop\"=\"hardware\"](around:{radius},{center});" +
                    ");out body;";
                // The query goes in the form field named data of the POST body.
                var content = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("data", query) });
                var resp = await Http.PostAsync(OverpassBase + "api/interpreter", content);
                // A non-success status throws here, which the panel catches and logs.
                resp.EnsureSuccessStatusCode();
                JObject json = JObject.Parse(await resp.Content.ReadAsStringAsync());
                JArray elements = json["elements"] as JArray ?? new JArray();

                var results = new List<StoreInfo>();
                foreach (var el in elements)
                {
                    string name = el["tags"]?["name"]?.ToString();
                    // Elements without a name tag are skipped.
                    if (string.IsNullOrEmpty(name)) continue;
                    string shop = el["tags"]?["shop"]?.ToString();
                    // A missing coordinate falls back to the search centre's value, which shortens
                    // that shop's distance and makes it zero when both are missing.
                    double slat = el["lat"] != null ? el["lat"].Value<double>() : lat;
                    double slon = el["lon"] != null ? el["lon"].Value<double>() : lon;
                    // chemist maps to the drugstore label, doityourself and hardware map to the
                    // home-centre label, and any other tag value maps to the supermarket label.
                    string category = shop == "chemist" ? "ドラッグストア"
                                    : shop == "doityourself" || shop == "hardware" ? "ホームセンター"
                                    : "スーパー";
                    results.Add(new StoreInfo
                    {
                        Name = name,
                        Category = category,
                        DistanceMeters = HaversineMeters(lat, lon, slat, slon),
                        // 「店名（＋このエリアの市区町村）」をチラシサイト指定で Google 検索する URL。
                        SearchUrl = "https://www.google.com/search?q=" +
                          Uri.EscapeDataString("site:tokubai.co.jp OR site:shufoo.net " + name +
                            (string.IsNullOrEmpty(prefCity) ? "" : " " + prefCity))
                    });
                }
                // Results are sorted nearest first and cut to maxCount (10 by default). Names are
                // not deduplicated, so same-named entries appear separately.
                return results.OrderBy(s => s.DistanceMeters).Take(maxCount).ToList();
            }
        }

        private static double HaversineMeters(double lat1, double lon1, double lat2, double lon2)
        {
            // Haversine formula on a sphere with a mean Earth radius of 6,371,000 m. Example:
            // points one degree of latitude apart give 6371000 × π/180 ≈ 111,195 m.
            double R = 6371000.0;
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(lat1 * Math.PI / 180.0) * Math.Cos(lat2 * Math.PI / 180.0) *
                       Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return R * c;
        }
    }
}
