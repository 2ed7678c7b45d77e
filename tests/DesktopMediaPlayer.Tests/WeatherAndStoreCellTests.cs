using System.Linq;
using System.Windows.Forms;
using WebServicesStandIn;
using Xunit;

namespace DesktopMediaPlayer.Tests
{
    /// <summary>Weather and Flyer cells against the web services stand-in that App.config points at.</summary>
    public class WeatherAndStoreCellTests
    {
        // A field initializer alone may never run, since no test reads the field: the static
        // constructor starts the stand-in before the first test of this class, on the port that
        // App.config names. Its listener thread keeps it alive for the test run.
        static WeatherAndStoreCellTests() => new StandInServer(18089);

        static WallpaperForm Show(string postalCode, params WallpaperType[] types) =>
            Ui.ShowWallpaper(4, null, () => postalCode, types.Select(t => new WallpaperCell { Type = t }).ToArray());

        static string Text(Control panel, string label) => Ui.Run(() => Ui.Field<Label>(panel, label).Text);

        [Theory]
        [InlineData("100-0001", "東京都", "晴れ  12°", "降水10%  最高15° / 最低6°", "15°/6°")]
        [InlineData("8020001", "北九州地方", "くもり  17°", "降水50%  最高18° / 最低10°", "18°/10°")]
        public void WeatherCellShowsForecastAndLatestTemperature(string postalCode, string area, string weather, string temps, string tomorrow)
        {
            var form = Show(postalCode, WallpaperType.Weather);
            try
            {
                var panel = Ui.Content<WeatherPanel>(form, 0);
                Ui.WaitFor(() => Ui.Field<Label>(panel, "_areaLabel").Text == area);
                Assert.Equal(weather, Text(panel, "_weatherLabel"));
                // The weather text beside the icon runs to the same right edge as the rows below it.
                Assert.Equal(Ui.Run(() => Ui.Field<Label>(panel, "_tempLabel").Right), Ui.Run(() => Ui.Field<Label>(panel, "_weatherLabel").Right));
                Assert.Equal(temps, Text(panel, "_tempLabel"));
                Assert.Equal(new[] { "今日", "明日", "明後日" }, Ui.Run(() => Ui.Field<Label[]>(panel, "_dayLabels").Select(l => l.Text).ToArray()));
                Assert.Equal(tomorrow, Ui.Run(() => Ui.Field<Label[]>(panel, "_dayTempLabels")[1].Text));
            }
            finally { Ui.Run(() => form.CloseWallpaper()); }
        }

        [Fact]
        public void FlyerCellListsNearestStoresAndOpensTheirLinks()
        {
            var form = Show("100-0001", WallpaperType.Flyer);
            try
            {
                var panel = Ui.Content<StorePanel>(form, 0);
                Label[] rows = Ui.Field<Label[]>(panel, "_rowLabels");
                Ui.WaitFor(() => rows[0].Text != "");
                Assert.Equal(new[]
                {
                    "スーパー  スピナマート丸の内店  350m",
                    "ドラッグストア  青葉ドラッグ神田店  600m",
                    "スーパー  まるやす食品大手町店  800m",
                    "ホームセンター  大黒屋金物店  950m",
                    "ドラッグストア  くすりのミドリ有楽町店  1.2km",
                    "スーパー  スーパーはなまる神保町店  1.8km",
                    "ホームセンター  ホームセンターカナメ九段店  2.5km",
                    "ドラッグストア  ファミリードラッグ四谷店  3.6km",
                }, Ui.Run(() => rows.Select(l => l.Text).ToArray()));

                Ui.DoubleClick(form, 0, rows[0]);
                var popup = Ui.OpenForm<StoreLinksPopup>();
                // The nine stores found within 6 km, the ninth beyond the panel's eight rows.
                Assert.Equal(9, Ui.Run(() => Ui.AllControls(popup).OfType<Button>().Count()));
                Ui.Run(() => popup.Close());
            }
            finally { Ui.Run(() => form.CloseWallpaper()); }
        }

        [Theory]
        [InlineData("5300001", "大阪府", "周辺のスーパー・ドラッグストア", "周辺に見つかりませんでした")]
        [InlineData("9999999", "取得中...", "取得できませんでした", "")]
        [InlineData("12345", "取得中...", "取得できませんでした", "")]
        public void CellsShowTheirMessagesWhenNothingIsFound(string postalCode, string area, string storeHeader, string firstStoreRow)
        {
            var form = Show(postalCode, WallpaperType.Weather, WallpaperType.Flyer);
            try
            {
                var weather = Ui.Content<WeatherPanel>(form, 0);
                var stores = Ui.Content<StorePanel>(form, 1);
                Ui.WaitFor(() => Ui.Field<Label>(stores, "_headerLabel").Text == storeHeader && Ui.Field<Label>(weather, "_areaLabel").Text == area);
                Assert.Equal(firstStoreRow, Ui.Run(() => Ui.Field<Label[]>(stores, "_rowLabels")[0].Text));
            }
            finally { Ui.Run(() => form.CloseWallpaper()); }
        }
    }
}
