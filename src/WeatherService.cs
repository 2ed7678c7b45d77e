/*
 * Turns a Japanese postal code into a weather snapshot, using public web services that need no
 * key. ResolveAddressAsync maps the code to a prefecture and city through zipcloud.
 * ResolveJmaAreaAsync maps those to a JMA office code and an optional class10 area, using
 * area.json cached in static fields for the rest of the process. FetchWeatherAsync reads that
 * office's forecast, builds the three-day list and adds the current AMeDAS temperature. One shared
 * HttpClient serves every request, and values are passed on as the strings the services return.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace DesktopMediaPlayer
{
    /// <summary>Weather data for one JMA forecast region.
    /// WeatherCode is JMA 3-digit and starts with 1=晴 2=曇 3=雨 4=雪 5=雷を伴う雨.</summary>
    sealed class WeatherSnapshot
    {
        /// <summary>
        /// Every value is the string taken from the forecast JSON; null means the field was missing
        /// or empty.
        /// </summary>
        public string? AreaName;
        public string? WeatherText;
        public string? WeatherCode;
        public string? Pop;                   // 降水確率
        public string? TempMin;               // 最低気温
        public string? TempMax;               // 最高気温
        /// <summary>
        /// Local time at which the snapshot was built.
        /// </summary>
        public DateTime FetchedAt;
        public List<DayForecast>? Days;       // forecast strip, one entry per day
        public string? CurrentTemp;           // current observed temperature; null if unavailable
    }

    /// <summary>One day of the forecast strip — label, weather code, min/max temperature.</summary>
    sealed class DayForecast
    {
        public string? Label;
        public string? WeatherCode;
        public string? TempMin;
        public string? TempMax;
    }

    // 日本の公開 API（郵便番号・気象庁）から天気を取得する。
    // API キー不要で、登録しなくても取得できる方式を採用。
    internal static class WeatherService
    {
        /// <summary>
        /// One client for every request, created in the static constructor with a ten-second
        /// timeout.
        /// </summary>
        private static readonly HttpClient Http;

        // Base addresses of the web services, from the appSettings of App.config; today's public
        // hosts when a key is absent.
        internal static readonly string ZipcloudBase = BaseAddress("ZipcloudBaseAddress", "https://zipcloud.ibsnet.co.jp/");
        private static readonly string JmaBase = BaseAddress("JmaBaseAddress", "https://www.jma.go.jp/");

        /// <summary>
        /// A key missing from appSettings yields null and therefore the fallback. URLs are built by
        /// appending paths, so a configured base must end with a slash.
        /// </summary>
        internal static string BaseAddress(string key, string fallback) => ConfigurationManager.AppSettings[key] ?? fallback;

        // 都道府県名 → 気象庁オフィスコード（area.json の offices から作る）
        private static Dictionary<string, string> _prefectureToAreaCode;

        // オフィスコード → class10（一次細分区域）のコードと名前の一覧
        private static Dictionary<string, List<(string Code, string Name)>> _class10sByOffice;

        static WeatherService()
        {
            Http = new HttpClient();
            Http.Timeout = TimeSpan.FromSeconds(10);
            // Adds TLS 1.2 to the process-wide protocol flags without removing the ones already
            // set.
            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
        }

        // 郵便番号から都道府県名・市区町村名を解決する
        // zipcloud の API を使用
        public static async Task<(string Prefecture, string City)> ResolveAddressAsync(string postalCode)
        {
            // Non-digits are dropped, so "123-4567" becomes seven digits. Any other digit count
            // throws ArgumentException before any request is made.
            var digits = new string((postalCode ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length != 7)
            {
                throw new ArgumentException("郵便番号は7桁で指定してください");
            }

            var url = ZipcloudBase + "api/search?zipcode=" + digits;
            var json = await Http.GetStringAsync(url);
            var root = JObject.Parse(json);
            var results = root["results"] as JArray;
            // Missing or empty results throw, and the panel logs the exception.
            if (results == null || results.Count == 0)
            {
                throw new Exception("郵便番号に該当する住所が見つかりませんでした");
            }
            var first = results[0];
            // Only the first result is used; address1 or address2 comes back null when absent.
            var pref = first["address1"]?.ToString();
            var city = first["address2"]?.ToString();
            return (pref, city);
        }

        // 都道府県名 + 市区町村名から、気象庁のオフィスコードと予報区コードを解決する。
        // 市区町村名が与えられた場合、気象庁の class10s（一次細分区域）の名前が
        // 市区町村名に含まれていれば、その区域を採用する。
        public static async Task<(string AreaCode, string MatchedClass10, string AreaName)> ResolveJmaAreaAsync(string prefectureName, string cityName)
        {
            // 都道府県名 → オフィスコード
            if (_prefectureToAreaCode == null || _class10sByOffice == null)
            {
                // area.json is downloaded on the first call and kept for the life of the process;
                // both maps are built from the same response.
                var areaJson = await Http.GetStringAsync(JmaBase + "bosai/common/const/area.json");
                var areaRoot = JObject.Parse(areaJson);
                var offices = areaRoot["offices"] as JObject;
                var map = new Dictionary<string, string>();
                if (offices != null)
                {
                    foreach (var prop in offices.Properties())
                    {
                        var name = prop.Value["name"]?.ToString();
                        // When two offices share a name, the first one seen keeps it.
                        if (!string.IsNullOrEmpty(name) && !map.ContainsKey(name))
                        {
                            map[name] = prop.Name;
                        }
                    }
                }
                _prefectureToAreaCode = map;

                // オフィスコード→class10 一覧 の地図（市区町村名から所属予報区を逆算するのに使う）
                var class10s = areaRoot["class10s"] as JObject;
                var c10Map = new Dictionary<string, List<(string Code, string Name)>>();
                if (class10s != null)
                {
                    foreach (var prop in class10s.Properties())
                    {
                        // Groups class10 entries by their parent office; entries without a parent
                        // or name are skipped.
                        var parent = prop.Value["parent"]?.ToString();
                        var cName = prop.Value["name"]?.ToString();
                        if (!string.IsNullOrEmpty(parent) && !string.IsNullOrEmpty(cName))
                        {
                            if (!c10Map.ContainsKey(parent))
                            {
                                c10Map[parent] = new List<(string Code, string Name)>();
                            }
                            c10Map[parent].Add((prop.Name, cName));
                        }
                    }
                }
                _class10sByOffice = c10Map;
            }

            // 都道府県名が完全一致しない場合は前方一致で探す
            string officeCode;
            // Tries the exact name first, then the first office name starting with the given name,
            // in dictionary order. FirstOrDefault returns a default pair with a null key when
            // nothing matches, and that is what the check detects.
            if (!_prefectureToAreaCode.TryGetValue(prefectureName, out officeCode))
            {
                var hit = _prefectureToAreaCode.FirstOrDefault(kv => kv.Key.StartsWith(prefectureName));
                if (hit.Key == null)
                {
                    throw new Exception("「" + prefectureName + "」に対応する気象庁の地域コードが見つかりませんでした");
                }
                officeCode = hit.Value;
            }

            // 市区町村名が渡されていれば、その名前を含む class10 を特定する
            string areaCode = null;
            string matchedClass10Name = null;
            // Picks the first class10 of the office whose name, with a trailing "地方" removed,
            // appears inside the city name; a name that becomes empty is skipped. With no city, no
            // candidates or no match, the area code stays null.
            if (!string.IsNullOrEmpty(cityName) && _class10sByOffice.TryGetValue(officeCode, out var candidateClass10s))
            {
                foreach (var c10 in candidateClass10s)
                {
                    var cName = c10.Name.EndsWith("地方") ? c10.Name.Substring(0, c10.Name.Length - 2) : c10.Name;
                    if (!string.IsNullOrEmpty(cName) && cityName.Contains(cName))
                    {
                        areaCode = c10.Code;
                        matchedClass10Name = c10.Name;
                        break;
                    }
                }
            }
            // With no class10 match, this returns the office code, a null area code, and the
            // prefecture name as the display name.
            return (officeCode, areaCode, matchedClass10Name ?? prefectureName);
        }

        // 配列の中で最初の空でない値を返す
        private static string FirstNonEmpty(JArray arr)
        {
            // Null arrays and null or empty entries are passed over; null comes back when nothing
            // remains.
            if (arr == null) { return null; }
            foreach (var v in arr)
            {
                var s = v?.ToString();
                if (!string.IsNullOrEmpty(s)) { return s; }
            }
            return null;
        }

        // 気温要素を文字列にする（空なら null）
        private static string AsTemp(JToken t)
        {
            // Empty strings become null, so callers can use ?? defaults.
            var s = t?.ToString();
            if (!string.IsNullOrEmpty(s)) { return s; }
            return null;
        }

        // 都道府県名 → 県庁所在地付近のアメダス観測点
        private static readonly Dictionary<string, string> PrefectureToAmedasStation = new Dictionary<string, string>
        {
            { "北海道", "14163" },
            { "青森県", "31312" },
            { "岩手県", "33431" },
            { "宮城県", "34392" },
            { "秋田県", "32402" },
            { "山形県", "35426" },
            { "福島県", "36127" },
            { "茨城県", "40201" },
            { "栃木県", "41277" },
            { "群馬県", "42251" },
            { "埼玉県", "43056" },
            { "千葉県", "45148" },
            { "東京都", "44132" },
            { "神奈川県", "46106" },
            { "新潟県", "54232" },
            { "富山県", "55102" },
            { "石川県", "56227" },
            { "福井県", "57066" },
            { "山梨県", "49142" },
            { "長野県", "48156" },
            { "岐阜県", "52586" },
            { "静岡県", "50331" },
            { "愛知県", "51106" },
            { "三重県", "53133" },
            { "滋賀県", "60131" },
            { "京都府", "61286" },
            { "大阪府", "62078" },
            { "兵庫県", "63518" },
            { "奈良県", "64036" },
            { "和歌山県", "65042" },
            { "鳥取県", "69122" },
            { "島根県", "68132" },
            { "岡山県", "66408" },
            { "広島県", "67437" },
            { "山口県", "81428" },
            { "徳島県", "71106" },
            { "香川県", "72086" },
            { "愛媛県", "73166" },
            { "高知県", "74182" },
            { "福岡県", "82182" },
            { "佐賀県", "85142" },
            { "長崎県", "84496" },
            { "熊本県", "86141" },
            { "大分県", "83216" },
            { "宮崎県", "87376" },
            { "鹿児島県", "88317" },
            { "沖縄県", "91197" },
        };

        // 都道府県名を元に、アメダスの最新観測時刻のデータから県庁所在地付近の気温を取得する。
        public static async Task<string> FetchCurrentTempAsync(string prefectureName)
        {
            // Only exact prefecture names in the table have a station; any other name returns null
            // without a request.
            if (prefectureName == null || !PrefectureToAmedasStation.TryGetValue(prefectureName, out var station))
            {
                return null;
            }
            try
            {
                var latestTxt = await Http.GetStringAsync(JmaBase + "bosai/amedas/data/latest_time.txt");
                // The map files are named by the JST clock time that the latest-time text gives, so
                // the key is formatted from that time as it stands: 10:00+09:00 gives a key ending
                // in 100000.
                var latest = DateTimeOffset.Parse(latestTxt.Trim());
                var key = latest.ToString("yyyyMMddHHmmss");

                // Two requests: first the latest time, then the map for that time, which holds
                // every station; only this station's "temp" entry is read.
                var mapJson = await Http.GetStringAsync(JmaBase + "bosai/amedas/data/map/" + key + ".json");
                var tempArr = JObject.Parse(mapJson)[station]?["temp"] as JArray;
                if (tempArr == null || tempArr.Count == 0)
                {
                    return null;
                }

                // 先頭要素が数値のときだけ気温として使う
                var first = tempArr[0];
                // Only a numeric first element counts; null, text or other JSON types give no
                // temperature.
                var isNumber = first != null && (first.Type == JTokenType.Float || first.Type == JTokenType.Integer);
                var tempVal = isNumber ? (double?)tempArr[0] : null;
                // Math.Round uses banker's rounding by default, so 12.5 gives 12 and 13.5 gives
                // 14, printed without decimals.
                return tempVal.HasValue ? Math.Round(tempVal.Value).ToString("0") : null;
            }
            catch (Exception ex)
            {
                // The failure is swallowed, so the forecast still returns, only without a current
                // temperature.
                Logger.Log("WeatherService current-temp fetch failed: " + ex.Message);
                return null;
            }
        }

        // 気象庁の予報 forecast/{officeCode}.json を取得して、
        // 今日の天気・降水確率・気温と3日分の予報を WeatherSnapshot に詰め替えて返す。
        // preferredAreaCode が null か見つからない場合は先頭 area を採用する。
        public static async Task<WeatherSnapshot> FetchWeatherAsync(
            string officeCode,
            string preferredAreaCode,
            string displayAreaName,
            string amedasPrefectureName)
        {
            var forecastUrl = JmaBase + "bosai/forecast/data/forecast/" + officeCode + ".json";
            var json = await Http.GetStringAsync(forecastUrl);
            // The forecast is a JSON array: element 0 holds the near-term series, and element 1,
            // the weekly series, is read only when present.
            var arr = JArray.Parse(json);

            string weatherText = null;
            string weatherCode = null;
            string pop = null;
            string tempMin = null;
            string tempMax = null;
            JArray weatherCodes = null;
            JArray tempsMinArr = null;
            JArray tempsMaxArr = null;

            // 第0区分 = 今日～明後日の予報（weathers, weatherCodes, pops）
            var today = arr[0];
            var timeSeries = today["timeSeries"] as JArray;
            if (timeSeries != null)
            {
                foreach (var ts in timeSeries)
                {
                    var areas = ts["areas"] as JArray;
                    // Each time series is searched for the preferred class10; when that code is
                    // null or not found, the series' first area is used.
                    var targetArea = preferredAreaCode != null && areas != null
                        ? areas.FirstOrDefault(a => a["area"]?["code"]?.ToString() == preferredAreaCode)
                        : null;
                    if (targetArea == null) { targetArea = areas?[0]; }
                    var weathers = targetArea?["weathers"] as JArray;
                    // Weather text, its code array and the first code all come from the same area
                    // entry of the first series that has weathers.
                    if (weatherText == null && weathers != null && weathers.Count > 0)
                    {
                        weatherText = weathers[0]?.ToString();
                        weatherCodes = targetArea["weatherCodes"] as JArray;
                        weatherCode = weatherCodes?[0]?.ToString();
                    }
                    var pops = targetArea?["pops"] as JArray;
                    // Pop is the first non-empty value across the series, in order; once found,
                    // later series are not read for it.
                    if (pop == null)
                    {
                        pop = FirstNonEmpty(pops);
                    }
                }
            }

            // 第1区分 = 週間予報の気温（tempsMin/tempsMax）。先頭エリアの値を使う。
            if (arr.Count > 1)
            {
                var weekly = arr[1];
                var tsWeek = weekly["timeSeries"] as JArray;
                if (tsWeek != null)
                {
                    foreach (var ts in tsWeek)
                    {
                        var areas = ts["areas"] as JArray;
                        var tMin = areas?[0]?["tempsMin"] as JArray;
                        var tMax = areas?[0]?["tempsMax"] as JArray;
                        // The per-day temperature arrays come from the last weekly series that has
                        // either array. The headline min and max come from the first non-empty
                        // values. Only the first area of each series is read.
                        if (tMin != null || tMax != null)
                        {
                            tempsMinArr = tMin;
                            tempsMaxArr = tMax;
                        }
                        if (tempMin == null)
                        {
                            tempMin = FirstNonEmpty(tMin);
                        }
                        if (tempMax == null)
                        {
                            tempMax = FirstNonEmpty(tMax);
                        }
                    }
                }
            }

            // 「今日／明日／明後日」の天気と気温
            var days = new List<DayForecast>();
            var labels = new[] { "今日", "明日", "明後日" };
            // Index d reads the same position from weatherCodes and from the weekly temperature
            // arrays. If weatherCodes has only two entries, 明後日 is left out and the list holds two
            // days; a missing temperature stays null.
            for (int d = 0; d < labels.Length; d++)
            {
                // weatherCodes[d] = d日目の天気コード（0=今日, 1=明日, 2=明後日）
                var wc = weatherCodes != null && d < weatherCodes.Count ? weatherCodes[d]?.ToString() : null;
                // 天気コードが取れなかった日はそのラベルを出さない
                if (string.IsNullOrEmpty(wc))
                {
                    continue;
                }
                days.Add(new DayForecast
                {
                    Label = labels[d],
                    WeatherCode = wc,
                    TempMin = tempsMinArr != null && d < tempsMinArr.Count ? AsTemp(tempsMinArr[d]) : null,
                    TempMax = tempsMaxArr != null && d < tempsMaxArr.Count ? AsTemp(tempsMaxArr[d]) : null,
                });
            }

            // 現在の気温（アメダス観測の最新値）
            string currentTemp = await FetchCurrentTempAsync(amedasPrefectureName);

            // With no weather text, a fixed message stands in and WeatherCode stays null;
            // FetchedAt is local time.
            return new WeatherSnapshot
            {
                AreaName = displayAreaName,
                WeatherText = weatherText ?? "取得できませんでした",
                WeatherCode = weatherCode,
                Pop = pop,
                TempMin = tempMin,
                TempMax = tempMax,
                FetchedAt = DateTime.Now,
                Days = days,
                CurrentTemp = currentTemp,
            };
        }
    }
}
