// Stand-in of zipcloud, GSI address search, Overpass and JMA for running and testing the program
// on a machine without internet access. This file holds the small, made-up data set it serves.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace WebServicesStandIn
{
    public sealed class PostalEntry
    {
        public string Zip, Pref, City, Town, Kana1, Kana2, Kana3, PrefCode;
        public double Lat, Lon;
        public string FullAddress => Pref + City + Town;
    }

    public sealed class ShopNode
    {
        public long Id;
        public double Lat, Lon;
        public string Shop, Name; // Name null = node without a name tag
    }

    public sealed class ForecastArea
    {
        public string Code, Name;
        public string[] Weathers, WeatherCodes, Pops;
    }

    public sealed class Office
    {
        public string Code, Name, PublishingOffice;
        public (string Code, string Name)[] Class10s;
        public ForecastArea[] Areas;
        public string StationId, StationName;
        public double StationTemp;
        public string[] TodayTemps; // [0] temps series: min/max of the station
        public string WeekAreaCode, WeekAreaName;
        public string[] WeekCodes, WeekPops, WeekMins, WeekMaxs; // 7 days, [0] = today
    }

    public static class StandInData
    {
        public static readonly PostalEntry[] Postal =
        {
            // Shops are around this one (see Shops).
            new PostalEntry { Zip = "1000001", Pref = "東京都", City = "千代田区", Town = "千代田",
                Kana1 = "ﾄｳｷｮｳﾄ", Kana2 = "ﾁﾖﾀﾞｸ", Kana3 = "ﾁﾖﾀﾞ", PrefCode = "13", Lat = 35.68536, Lon = 139.753634 },
            // No shops around these two.
            new PostalEntry { Zip = "5300001", Pref = "大阪府", City = "大阪市北区", Town = "梅田",
                Kana1 = "ｵｵｻｶﾌ", Kana2 = "ｵｵｻｶｼｷﾀｸ", Kana3 = "ｳﾒﾀﾞ", PrefCode = "27", Lat = 34.702485, Lon = 135.495951 },
            // The city contains "北九州", so class10 400020 北九州地方 matches it.
            new PostalEntry { Zip = "8020001", Pref = "福岡県", City = "北九州市小倉北区", Town = "浅野",
                Kana1 = "ﾌｸｵｶｹﾝ", Kana2 = "ｷﾀｷｭｳｼｭｳｼｺｸﾗｷﾀｸ", Kana3 = "ｱｻﾉ", PrefCode = "40", Lat = 33.886700, Lon = 130.885300 },
        };

        // Around 100-0001 (35.68536, 139.753634); distance in metres from there in the comment.
        public static readonly ShopNode[] Shops =
        {
            new ShopNode { Id = 9100000001, Lat = 35.688508, Lon = 139.753634, Shop = "supermarket", Name = "スピナマート丸の内店" },     //  350
            new ShopNode { Id = 9100000002, Lat = 35.680863, Lon = 139.753634, Shop = "supermarket", Name = null },                  //  500 no name
            new ShopNode { Id = 9100000003, Lat = 35.689175, Lon = 139.758332, Shop = "chemist", Name = "青葉ドラッグ神田店" },         //  600
            new ShopNode { Id = 9100000004, Lat = 35.685360, Lon = 139.762492, Shop = "supermarket", Name = "まるやす食品大手町店" },     //  800
            new ShopNode { Id = 9100000005, Lat = 35.679319, Lon = 139.761071, Shop = "hardware", Name = "大黒屋金物店" },             //  950
            new ShopNode { Id = 9100000006, Lat = 35.674732, Lon = 139.751327, Shop = "chemist", Name = "くすりのミドリ有楽町店" },     // 1200
            new ShopNode { Id = 9100000007, Lat = 35.696806, Lon = 139.739539, Shop = "supermarket", Name = "スーパーはなまる神保町店" }, // 1800
            new ShopNode { Id = 9100000008, Lat = 35.685357, Lon = 139.725953, Shop = "doityourself", Name = "ホームセンターカナメ九段店" }, // 2500
            new ShopNode { Id = 9100000009, Lat = 35.679732, Lon = 139.714382, Shop = "chemist", Name = "ファミリードラッグ四谷店" },   // 3600
            new ShopNode { Id = 9100000010, Lat = 35.660592, Lon = 139.797156, Shop = "doityourself", Name = "DIYプラザ月島店" },      // 4800
            new ShopNode { Id = 9100000011, Lat = 35.630100, Lon = 139.706036, Shop = "supermarket", Name = "スーパーしらかば五反田店" }, // 7500, beyond 6 km
            new ShopNode { Id = 9100000012, Lat = 35.682825, Lon = 139.752498, Shop = "convenience", Name = "ことりマート千代田店" },   //  300, kind not asked for
        };

        public static readonly Office[] Offices =
        {
            new Office
            {
                Code = "130000", Name = "東京都", PublishingOffice = "気象庁",
                Class10s = new[] { ("130010", "東京地方"), ("130020", "伊豆諸島北部"), ("130030", "伊豆諸島南部"), ("130040", "小笠原諸島") },
                Areas = new[]
                {
                    Area("130010", "東京地方", "晴れ　時々　くもり|くもり　時々　晴れ|くもり　一時　雨", "101|201|202", "||10|20|10"),
                    Area("130020", "伊豆諸島北部", "くもり　時々　雨|雨　後　くもり|晴れ", "203|313|100", "||40|50|30"),
                },
                StationId = "44132", StationName = "東京", StationTemp = 12.3, TodayTemps = new[] { "7", "15" },
                WeekAreaCode = "130010", WeekAreaName = "東京地方",
                WeekCodes = S("101|201|202|100|101|200|300"), WeekPops = S("|20|40|10|10|30|60"),
                WeekMins = S("|6|8|5|4|7|9"), WeekMaxs = S("|15|13|16|17|14|12"),
            },
            new Office
            {
                Code = "270000", Name = "大阪府", PublishingOffice = "大阪管区気象台",
                Class10s = new[] { ("270000", "大阪府") },
                Areas = new[] { Area("270000", "大阪府", "くもり　後　晴れ|晴れ|晴れ　時々　くもり", "211|100|101", "||20|10|0") },
                StationId = "62078", StationName = "大阪", StationTemp = 14.8, TodayTemps = new[] { "9", "17" },
                WeekAreaCode = "270000", WeekAreaName = "大阪府",
                WeekCodes = S("211|100|101|200|201|300|100"), WeekPops = S("|10|0|30|20|70|10"),
                WeekMins = S("|8|9|7|6|9|10"), WeekMaxs = S("|17|18|16|15|13|17"),
            },
            new Office
            {
                Code = "400000", Name = "福岡県", PublishingOffice = "福岡管区気象台",
                Class10s = new[] { ("400010", "福岡地方"), ("400020", "北九州地方"), ("400030", "筑豊地方"), ("400040", "筑後地方") },
                Areas = new[]
                {
                    Area("400010", "福岡地方", "雨　後　くもり|くもり|晴れ", "313|200|100", "||70|40|20"),
                    Area("400020", "北九州地方", "くもり　時々　雨|くもり　時々　晴れ|晴れ", "203|201|100", "||50|30|10"),
                },
                StationId = "82182", StationName = "福岡", StationTemp = 16.7, TodayTemps = new[] { "11", "18" },
                WeekAreaCode = "400000", WeekAreaName = "福岡県",
                WeekCodes = S("313|200|100|101|201|202|100"), WeekPops = S("|30|10|10|20|50|10"),
                WeekMins = S("|10|9|8|9|11|10"), WeekMaxs = S("|18|19|20|17|16|19"),
            },
        };

        private static string[] S(string pipeSeparated) => pipeSeparated.Split('|');

        private static ForecastArea Area(string code, string name, string weathers, string codes, string pops) =>
            new ForecastArea { Code = code, Name = name, Weathers = S(weathers), WeatherCodes = S(codes), Pops = S(pops) };

        public static JObject AreaJson()
        {
            var offices = new JObject();
            var class10s = new JObject();
            foreach (var o in Offices)
            {
                // enName and parent are empty for every office, and centers is an empty object. In
                // JMA's area.json, offices carry English names and the code of their parent
                // center.
                offices[o.Code] = new JObject
                {
                    ["name"] = o.Name, ["enName"] = "", ["officeName"] = o.PublishingOffice,
                    ["parent"] = "", ["children"] = new JArray(o.Class10s.Select(c => c.Code)),
                };
                foreach (var c in o.Class10s)
                    class10s[c.Code] = new JObject { ["name"] = c.Name, ["enName"] = "", ["parent"] = o.Code, ["children"] = new JArray() };
            }
            // Only centers, offices and class10s are given here, and class10 children are empty
            // arrays. JMA's area.json also has class15s and class20s, and its class10 children
            // list class15 codes.
            return new JObject { ["centers"] = new JObject(), ["offices"] = offices, ["class10s"] = class10s };
        }

        // JMA-like forecast/{office}.json for the JST date of nowJst.
        public static JArray ForecastJson(Office o, DateTime nowJst)
        {
            DateTime day = nowJst.Date;
            string T(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss") + "+09:00";
            JArray Times(params DateTime[] ts) => new JArray(ts.Select(T));
            JObject AreaRef(string code, string name) => new JObject { ["name"] = name, ["code"] = code };

            // reportDatetime is always 05:00 of the JST date, and 11:00 for the weekly part,
            // whatever the hour. JMA's report time changes with each issue during the day.
            var report = T(day.AddHours(5));
            var near = new JObject
            {
                ["publishingOffice"] = o.PublishingOffice,
                ["reportDatetime"] = report,
                ["timeSeries"] = new JArray
                {
                    new JObject
                    {
                        // Every area gets the same three fixed wind texts, unlike JMA, which gives
                        // winds for each area.
                        ["timeDefines"] = Times(day.AddHours(5), day.AddDays(1), day.AddDays(2)),
                        ["areas"] = new JArray(o.Areas.Select(a => new JObject
                        {
                            ["area"] = AreaRef(a.Code, a.Name),
                            ["weatherCodes"] = new JArray(a.WeatherCodes),
                            ["weathers"] = new JArray(a.Weathers),
                            ["winds"] = new JArray("北の風", "北の風　やや強く", "南の風"),
                        })),
                    },
                    new JObject
                    {
                        ["timeDefines"] = Times(Enumerable.Range(0, 5).Select(i => day.AddHours(6 * i)).ToArray()),
                        ["areas"] = new JArray(o.Areas.Select(a => new JObject { ["area"] = AreaRef(a.Code, a.Name), ["pops"] = new JArray(a.Pops) })),
                    },
                    new JObject
                    {
                        ["timeDefines"] = Times(day.AddHours(9), day.AddHours(0)),
                        ["areas"] = new JArray(new JObject { ["area"] = AreaRef(o.StationId, o.StationName), ["temps"] = new JArray(o.TodayTemps) }),
                    },
                },
            };
            var week = Times(Enumerable.Range(0, 7).Select(i => day.AddDays(i)).ToArray());
            var weekly = new JObject
            {
                ["publishingOffice"] = o.PublishingOffice,
                ["reportDatetime"] = T(day.AddHours(11)),
                ["timeSeries"] = new JArray
                {
                    new JObject
                    {
                        // The reliabilities are the same fixed letters for every office and day,
                        // unlike JMA, where they vary with each forecast.
                        ["timeDefines"] = week,
                        ["areas"] = new JArray(new JObject
                        {
                            ["area"] = AreaRef(o.WeekAreaCode, o.WeekAreaName),
                            ["weatherCodes"] = new JArray(o.WeekCodes),
                            ["pops"] = new JArray(o.WeekPops),
                            ["reliabilities"] = new JArray("", "", "A", "B", "B", "C", "C"),
                        }),
                    },
                    new JObject
                    {
                        ["timeDefines"] = week.DeepClone(),
                        ["areas"] = new JArray(new JObject
                        {
                            ["area"] = AreaRef(o.StationId, o.StationName),
                            ["tempsMin"] = new JArray(o.WeekMins),
                            ["tempsMax"] = new JArray(o.WeekMaxs),
                        }),
                    },
                },
            };
            return new JArray(near, weekly);
        }
    }
}
