/*
 * Shows a clock, the resolved area, today's weather and a three-day forecast strip in a fixed-size
 * panel. The constructor lays out every label and icon once, sized for the panel at that moment.
 * RefreshClock updates the header. FetchWeatherIfDueAsync runs the WeatherService chain at most
 * once per ten minutes and only stores the result. ApplyWeatherDisplay then copies the stored
 * snapshot into the controls, so the display changes only when that method runs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    /// <summary>Clock and weather info panel — pure WinForms.
    /// Weather is fetched at most every 10 minutes.</summary>
    sealed class WeatherPanel : Panel
    {
        static readonly string[] DayNames = { "日", "月", "火", "水", "木", "金", "土" };
        /// <summary>
        /// Measured from the last attempt, not the last success, so a failed fetch also waits the
        /// full ten minutes.
        /// </summary>
        static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);

        Label _headerLabel = null!;
        Label _areaLabel = null!;
        Label _weatherLabel = null!;
        Label _tempLabel = null!;
        WeatherIcon _icon = null!;

        Label[] _dayLabels = null!;
        Label[] _dayTempLabels = null!;
        WeatherIcon[] _dayIcons = null!;

        /// <summary>
        /// The latest successful fetch, kept until a later one succeeds, so a failure leaves the
        /// old data on screen.
        /// </summary>
        WeatherSnapshot? _snapshot;
        DateTime _lastFetchAttempt = DateTime.MinValue;
        /// <summary>
        /// Stops overlapping async calls from starting a second fetch while one is still awaiting.
        /// </summary>
        bool _fetchInFlight;
        /// <summary>
        /// Pixels kept free at the bottom; BuildLayout subtracts them from the height available to
        /// the rows.
        /// </summary>
        readonly int _bottomSafeMargin;

        public WeatherPanel(Size targetSize, int bottomSafeMargin = 0)
        {
            // Size must be set before BuildLayout, which derives every row and font from it; later
            // resizing does not re-run the layout.
            Size = targetSize;
            _bottomSafeMargin = bottomSafeMargin;
            BackColor = Color.FromArgb(14, 16, 20);
            BuildLayout();
        }

        /// <summary>Builds labels and iteratively shrinks each font until it actually fits
        /// inside its assigned row — otherwise tall CJK glyphs visually overlap the next row
        /// (e.g. the city-name row would crash into the clock row above it).</summary>
        void BuildLayout()
        {
            // Width and height are floored at 1 before the divisions and percentages below.
            // Padding is 1/40 of the width, clamped to 12–32 px.
            int width = Math.Max(Width, 1), height = Math.Max(Height, 1);
            int pad = Clamp(width / 40, 12, 32);
            int contentWidth = width - pad * 2;
            int availH = height - pad * 2 - _bottomSafeMargin;
            int rowGap = Clamp(availH / 60, 4, 14);

            // Example for 1920×1080 with no bottom margin: pad = 32, availH = 1016, rowGap = 14,
            // header 101, area 71, weather 223 and temperature 111 px. The forecast gets the rest,
            // 1016 - 562 = 454 px, with 40 px as the floor.
            int headerH = (int)(availH * 0.10f);
            int areaH = (int)(availH * 0.07f);
            int weatherH = (int)(availH * 0.22f);
            int tempH = (int)(availH * 0.11f);
            int forecastH = Math.Max((availH - (headerH + areaH + weatherH + tempH + rowGap * 4)), 40);

            int y = pad;
            // Each font is fitted to a sample string of the widest expected text, so real text of
            // similar length fits the same box.
            var headerFont = FitFontSingleLine("Segoe UI", FontStyle.Bold, contentWidth, headerH, "00:00  00月00日(月)", 26f);
            _headerLabel = new Label
            {
                Location = new Point(pad, y),
                Size = new Size(contentWidth, headerH),
                ForeColor = Color.White,
                Font = headerFont,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_headerLabel);
            y += headerH + rowGap;

            var areaFont = FitFontSingleLine("メイリオ", FontStyle.Bold, contentWidth, areaH, "北海道地方", 18f);
            _areaLabel = new Label
            {
                Location = new Point(pad, y),
                Size = new Size(contentWidth, areaH),
                ForeColor = Color.FromArgb(150, 200, 255),
                Font = areaFont,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_areaLabel);
            y += areaH + rowGap;

            // The icon is a square as tall as the weather row, capped at a third of the content
            // width and 110 px, and centered vertically in that row.
            int iconSide = Math.Min(weatherH, Math.Min(contentWidth / 3, 110));
            _icon = new WeatherIcon
            {
                Location = new Point(pad, y + (weatherH - iconSide) / 2),
                Size = new Size(iconSide, iconSide)
            };
            Controls.Add(_icon);

            // Text starts after the icon plus a gap of width/50, clamped to 8–20 px, and takes the
            // rest of the content width.
            int textX = pad + iconSide + Clamp(width / 50, 8, 20);
            int textW = contentWidth - (textX - pad);

            // Wrapped fitting lets the summary use two lines; AutoEllipsis cuts anything still too
            // long.
            var weatherFont = FitFontWrapped("メイリオ", FontStyle.Regular, textW, weatherH, "くもり時々晴れ一時雨  32°", 22f);
            _weatherLabel = new Label
            {
                Location = new Point(textX, y),
                Size = new Size(textW, weatherH),
                ForeColor = Color.White,
                Font = weatherFont,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            Controls.Add(_weatherLabel);
            y += weatherH + rowGap;

            var tempFont = FitFontWrapped("Consolas", FontStyle.Regular, contentWidth, tempH, "降水00%  最高00° / 最低00°", 20f);
            _tempLabel = new Label
            {
                Location = new Point(pad, y),
                Size = new Size(contentWidth, tempH),
                ForeColor = Color.FromArgb(255, 190, 140),
                Font = tempFont,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            Controls.Add(_tempLabel);
            y += tempH + rowGap;

            BuildForecastStrip(pad, y, contentWidth, forecastH);

            // Initial text matches the no-postal-code state of ApplyWeatherDisplay.
            _areaLabel.Text = "地域未設定";
            _weatherLabel.Text = "設定画面で郵便番号を登録してください";
            _tempLabel.Text = "";
        }

        void BuildForecastStrip(int x, int y, int width, int height)
        {
            // Three equal columns; any remainder of the integer division stays empty at the right.
            // Rows get 22% for the label, 50% for the icon and the rest for the temperature, each
            // at least 1 px.
            int colW = width / 3;
            int dayLabelH = Math.Max((int)(height * 0.22f), 1);
            int iconAreaH = Math.Max((int)(height * 0.5f), 1);
            int tempRowH = Math.Max(height - dayLabelH - iconAreaH, 1);

            // One font for day names and one for temperatures, shared by all three columns;
            // Dispose relies on this sharing.
            var dayFont = FitFontSingleLine("メイリオ", FontStyle.Bold, colW, dayLabelH, "明後日", 14f);
            var dayTempFont = FitFontSingleLine("Consolas", FontStyle.Regular, colW, tempRowH, "00°/00°", 15f);

            // The icon side is capped at the icon area height, 8 px less than the column width,
            // and 64 px.
            int iconSide = Math.Min(iconAreaH, Math.Min(colW - 8, 64));

            _dayLabels = new Label[3];
            _dayIcons = new WeatherIcon[3];
            _dayTempLabels = new Label[3];

            for (int i = 0; i < 3; i++)
            {
                int cx = x + i * colW;
                _dayLabels[i] = new Label
                {
                    Location = new Point(cx, y),
                    Size = new Size(colW, dayLabelH),
                    ForeColor = Color.FromArgb(190, 200, 215),
                    Font = dayFont,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                Controls.Add(_dayLabels[i]);

                _dayIcons[i] = new WeatherIcon
                {
                    Location = new Point(cx + (colW - iconSide) / 2, y + dayLabelH),
                    Size = new Size(iconSide, iconSide)
                };
                Controls.Add(_dayIcons[i]);

                _dayTempLabels[i] = new Label
                {
                    Location = new Point(cx, y + dayLabelH + iconAreaH),
                    Size = new Size(colW, tempRowH),
                    ForeColor = Color.FromArgb(220, 200, 180),
                    Font = dayTempFont,
                    TextAlign = ContentAlignment.MiddleCenter
                };
                Controls.Add(_dayTempLabels[i]);
            }
        }

        public void RefreshClock()
        {
            var now = DateTime.Now;
            // DayNames is indexed by DayOfWeek, where Sunday is 0, so the array starts with
            // Sunday's character. At 9:05 the header starts with "09:05".
            _headerLabel.Text = $"{now:HH:mm}  {now:M月d日}({DayNames[(int)now.DayOfWeek]})";
        }

        public async Task FetchWeatherIfDueAsync(string postalCode, Action<string, string>? onAreaResolved)
        {
            // A blank postal code, a fetch in flight, or an attempt less than ten minutes old
            // makes the call return without doing anything.
            if (string.IsNullOrWhiteSpace(postalCode)) return;
            if (_fetchInFlight) return;
            if (DateTime.Now - _lastFetchAttempt < RefreshInterval) return;

            _fetchInFlight = true;
            // Stamped before the awaits, so calls made during and after a failing fetch still keep
            // to the interval.
            _lastFetchAttempt = DateTime.Now;

            try
            {
                // Three dependent steps: postal code to address, address to JMA office and
                // class10, then the forecast. Any exception from them is logged, and the old
                // snapshot is kept.
                var (prefName, cityName) = await WeatherService.ResolveAddressAsync(postalCode);
                var (officeCode, class10Code, areaName) = await WeatherService.ResolveJmaAreaAsync(prefName, cityName);
                // Reports the office code and display name as soon as they are known, even if the
                // forecast fetch then fails.
                onAreaResolved?.Invoke(officeCode, areaName);

                var snapshot = await WeatherService.FetchWeatherAsync(officeCode, class10Code, areaName, prefName);
                _snapshot = snapshot;
            }
            catch (Exception ex)
            {
                Logger.Log("WeatherPanel fetch failed: " + ex.Message);
            }
            finally
            {
                // Cleared in finally, so one failure never blocks all later fetches.
                _fetchInFlight = false;
            }
        }

        /// <summary>
        /// Three states: with no postal code it shows the setup prompt, with a code but no snapshot
        /// it shows a loading message, and otherwise the snapshot fills every control.
        /// </summary>
        public void ApplyWeatherDisplay(string postalCode)
        {
            if (string.IsNullOrWhiteSpace(postalCode))
            {
                _areaLabel.Text = "地域未設定";
                _weatherLabel.Text = "設定画面で郵便番号を登録してください";
                _tempLabel.Text = "";
                _icon.Code = "";
                _icon.RawText = "";
                ClearForecastStrip();
                return;
            }

            // Read once into a local, so the whole call works on a single snapshot.
            var s = _snapshot;
            if (s == null)
            {
                _areaLabel.Text = "取得中...";
                _weatherLabel.Text = "";
                _tempLabel.Text = "";
                _icon.Code = "";
                _icon.RawText = "";
                ClearForecastStrip();
                return;
            }

            _areaLabel.Text = s.AreaName ?? "";
            var summary = SummarizeWeatherText(s.WeatherText);
            _weatherLabel.Text = s.CurrentTemp != null ? summary + "  " + s.CurrentTemp + "°" : summary;
            // A null code becomes an empty string in the icon's setter, and the icon then draws
            // nothing.
            _icon.Code = s.WeatherCode!;
            _icon.RawText = s.WeatherText ?? "";

            // Example: Pop "30", TempMax "12" and TempMin null give "降水30%  最高12° / 最低--°". With
            // no pop and no temperatures the row is empty.
            var pop = s.Pop != null ? "降水" + s.Pop + "%  " : "";
            var temp = (s.TempMax != null || s.TempMin != null)
                ? "最高" + (s.TempMax ?? "--") + "° / 最低" + (s.TempMin ?? "--") + "°"
                : "";
            _tempLabel.Text = pop + temp;

            var days = s.Days;
            for (int i = 0; i < _dayLabels.Length; i++)
            {
                // Columns beyond the snapshot's day list are blanked. The service skips days
                // without a code, so the first column holds the first day that has one.
                var day = days != null && i < days.Count ? days[i] : null;
                _dayLabels[i].Text = day?.Label ?? "";
                _dayIcons[i].Code = day?.WeatherCode ?? "";
                _dayIcons[i].RawText = "";
                _dayTempLabels[i].Text = day == null ? "" : (day.TempMax ?? "--") + "°/" + (day.TempMin ?? "--") + "°";
            }
        }

        void ClearForecastStrip()
        {
            if (_dayLabels == null) return;
            for (int i = 0; i < _dayLabels.Length; i++)
            {
                _dayLabels[i].Text = "";
                _dayIcons[i].Code = "";
                _dayTempLabels[i].Text = "";
            }
        }

        static string SummarizeWeatherText(string? raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Keeps the part before the first full-width or ASCII space and cuts it to 12
            // characters: a 15-character segment shows its first 12 followed by "…".
            var firstSegment = raw!.Split(new[] { '\u3000', ' ' })[0];
            if (firstSegment.Length <= 12) return firstSegment;
            return firstSegment.Substring(0, 12) + "…";
        }

        /// <summary>Scales down from <paramref name="maxPt"/> until a single-line box fits.</summary>
        static Font FitFontSingleLine(string family, FontStyle style, int boxWidthPx, int boxHeightPx, string sample, float maxPt)
        {
            // Graphics from the zero handle measures against the screen, so the fitted size
            // matches how the labels render there.
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            float size = maxPt;
            // Steps down 0.5 pt at a time until the sample fits both width and height, with 0.75
            // px of slack for rounding. If nothing fits by 6 pt, the loop exits at 5.5 and the
            // size is raised back to 6.
            while (size >= 6f)
            {
                using var test = new Font(family, size, style);
                var measured = graphics.MeasureString(sample, test);
                if (measured.Height <= boxHeightPx + 0.75f && measured.Width <= boxWidthPx + 0.75f) break;
                size -= 0.5f;
            }
            size = Math.Max(size, 6f);
            return new Font(family, size, style);
        }

        /// <summary>Like FitFontSingleLine but allows the text to WordWrap inside a fixed-width
        /// box — used for the weather summary and the temperature row, both of which may need two lines.</summary>
        static Font FitFontWrapped(string family, FontStyle style, int boxWidthPx, int boxHeightPx, string sample, float maxPt)
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            // The width is fixed and the height is left effectively unbounded, so MeasureString
            // wraps the sample and only the resulting height is tested.
            var constrained = new SizeF(Math.Max(boxWidthPx, 1), 10000f);
            float size = maxPt;
            while (size >= 6f)
            {
                using var test = new Font(family, size, style);
                var measured = graphics.MeasureString(sample, test, constrained);
                if (measured.Height <= boxHeightPx + 0.75f) break;
                size -= 0.5f;
            }
            size = Math.Max(size, 6f);
            return new Font(family, size, style);
        }

        static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));

        protected override void Dispose(bool disposing)
        {
            // Labels do not own the fonts they are given, so the six fonts BuildLayout made are
            // released after the labels.
            Font[] fonts = disposing
                ? new[] { _headerLabel.Font, _areaLabel.Font, _weatherLabel.Font, _tempLabel.Font, _dayLabels[0].Font, _dayTempLabels[0].Font }
                : new Font[0];
            base.Dispose(disposing);
            foreach (Font font in fonts) font.Dispose();
        }
    }
}
