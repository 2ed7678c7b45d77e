/*
 * Always-visible calendar panel. BuildLayout runs once, from the size given at construction, and
 * creates a header, seven weekday labels, 42 day cells in six weeks and five schedule rows.
 * FitFontSingleLine sizes each font so that a sample string fits its box. ApplyDisplay then fills
 * these fixed labels for the current month, marks days that have events from CalendarStore, lists
 * one day's events and stores each cell's date in its Tag. HitTestDate reads those Tags, so it
 * finds cells only after ApplyDisplay has run.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopMediaPlayer;

/// <summary>
/// 常時表示カレンダー。無駄のないレイアウトで、
/// 42日マス + 当日スケジュール欄。下端の空間保持帯（_bottomSafeMargin）には何も描かない。
/// </summary>
internal sealed class CalendarPanel : Panel
{
    private static readonly string[] WeekdayNames = { "日", "月", "火", "水", "木", "金", "土" };
    private const int ScheduleMaxRows = 5;
    /// <summary>
    /// Pixels left empty below the schedule rows; they are subtracted from the usable height before
    /// anything is sized.
    /// </summary>
    private readonly int _bottomSafeMargin;

    private Label _headerLabel = null!;
    private Label[] _weekdayLabels = null!;
    private Label[] _dayLabels = null!;          // 42マス
    private Label _scheduleHeaderLabel = null!;
    private Label[] _scheduleRowLabels = null!;

    /// <summary>当日スケジュール欄の描画範囲（マウスヒットテスト用、パネルローカル座標）。</summary>
    private Rectangle _scheduleAreaBounds;

    public CalendarPanel(Size targetSize, int bottomSafeMargin = 0)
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

        // For a 1100×1000 panel with no safe margin, outerMargin = 1100/55 = 20, innerH = 960, and
        // spacing = 960/110 = 8, clamped to 6.
        int outerMargin = Clamp(w / 55, 8, 22);           // 端のマージン縮小
        int innerW = w - outerMargin * 2;
        int innerH = h - outerMargin * 2 - _bottomSafeMargin;
        int spacing = Clamp(innerH / 110, 2, 6);          // マスと文字の間隔縮小

        // Fixed shares of innerH (7%, 4.5%, 50%, 6%) go to the header, weekday row, grid and
        // schedule header, and the list takes what remains after four spacings; with innerH 960
        // that is 67, 43, 480, 57 and 960-647-24 = 289.
        int headerH = (int)(innerH * 0.07f);
        int weekdayH = (int)(innerH * 0.045f);
        int gridH = (int)(innerH * 0.50f);
        int scheduleHeaderH = (int)(innerH * 0.06f);
        int scheduleListH = Math.Max(innerH - headerH - weekdayH - gridH - scheduleHeaderH - spacing * 4, 1);

        var headerFont = FitFontSingleLine("メイリオ", FontStyle.Bold, innerW, headerH, "カレンダー 2026年 12月", 20f);
        _headerLabel = new Label
        {
            Location = new Point(outerMargin, outerMargin),
            Size = new Size(innerW, headerH),
            ForeColor = Color.FromArgb(150, 200, 255),
            Font = headerFont,
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(_headerLabel);

        // Integer division can leave up to six pixels of innerW unused at the right edge of the
        // grid.
        int gridCellW = innerW / 7;
        var weekdayFont = FitFontSingleLine("メイリオ", FontStyle.Bold, gridCellW, weekdayH, "水", 14f);
        _weekdayLabels = new Label[7];
        int weekdayTop = outerMargin + headerH + spacing;
        for (int d = 0; d < 7; d++)
        {
            var lbl = new Label
            {
                Location = new Point(outerMargin + d * gridCellW, weekdayTop),
                Size = new Size(gridCellW, weekdayH),
                Text = WeekdayNames[d],
                TextAlign = ContentAlignment.MiddleCenter,
                Font = weekdayFont,
                ForeColor = d == 0 ? Color.FromArgb(255, 130, 130) :
                             d == 6 ? Color.FromArgb(130, 180, 255) :
                             Color.White
            };
            _weekdayLabels[d] = lbl;
            Controls.Add(lbl);
        }

        int gridCellH = Math.Max(gridH / 6, 1);
        int dayFontPreferredPt = 48; // マスを広げた分だけ上限を引き上げ（高さで切り下げ）
        string dayFontSample = "30\n○";
        // The two-line sample makes the font fit both the day number and the event-marker line
        // that ApplyDisplay writes, in a box 2 px smaller than the cell.
        var dayFont = FitFontSingleLine("メイリオ", FontStyle.Bold, gridCellW - 2, gridCellH - 2, dayFontSample, dayFontPreferredPt);
        _dayLabels = new Label[42];
        int gridTop = weekdayTop + weekdayH + spacing;
        for (int row = 0; row < 6; row++)
        {
            for (int col = 0; col < 7; col++)
            {
                var cell = new Label
                {
                    Location = new Point(outerMargin + col * gridCellW, gridTop + row * gridCellH),
                    Size = new Size(gridCellW, gridCellH),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = dayFont
                };
                Controls.Add(cell);
                _dayLabels[row * 7 + col] = cell;
            }
        }

        int scheduleTop = gridTop + gridH + spacing;
        var schedHeaderFont = FitFontSingleLine("メイリオ", FontStyle.Bold, innerW, scheduleHeaderH, "8月31日の予定", 16f);
        _scheduleHeaderLabel = new Label
        {
            Location = new Point(outerMargin, scheduleTop),
            Size = new Size(innerW, scheduleHeaderH),
            ForeColor = Color.FromArgb(150, 200, 255),
            Font = schedHeaderFont,
            TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(_scheduleHeaderLabel);

        // Five rows share the list height minus four gaps; with 289 px and spacing 6 each row is
        // (289-24)/5 = 53 px.
        int rowH = Math.Max((scheduleListH - spacing * (ScheduleMaxRows - 1)) / ScheduleMaxRows, 1);
        var rowFont = FitFontSingleLine("メイリオ", FontStyle.Regular, innerW, rowH, "15:10  休憩をとる", 15f);

        _scheduleRowLabels = new Label[ScheduleMaxRows];
        int scheduleRowsTop = scheduleTop + scheduleHeaderH + spacing;
        for (int i = 0; i < ScheduleMaxRows; i++)
        {
            var lbl = new Label
            {
                Location = new Point(outerMargin, scheduleRowsTop),
                Size = new Size(innerW, rowH),
                ForeColor = Color.White,
                Font = rowFont,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            _scheduleRowLabels[i] = lbl;
            Controls.Add(lbl);
            scheduleRowsTop += rowH + spacing;
        }

        // The height ends one spacing past the last row because scheduleRowsTop was advanced after
        // every row, so clicks in that gap still count as the schedule area.
        _scheduleAreaBounds = new Rectangle(outerMargin, scheduleTop, innerW, scheduleRowsTop - scheduleTop);
    }

    /// <summary>現在日時でカレンダー表示を更新。scheduleDate指定時はその日の予定欄。</summary>
    public void ApplyDisplay(DateTime? scheduleDate = null)
    {
        var now = DateTime.Today;
        _headerLabel.Text = $"カレンダー {now:yyyy年 M月}";

        var firstOfMonth = new DateTime(now.Year, now.Month, 1);
        int dayOfWeek = (int)firstOfMonth.DayOfWeek; // 0=日
        // Steps back to the Sunday on or before the 1st; if the 1st is a Wednesday (3), the grid
        // starts three days earlier, and the 42 cells cover six full weeks.
        var firstGridCell = firstOfMonth.AddDays(-dayOfWeek);

        // この月の予定がある日を先にまとめて取得し、マスごとの問い合わせを避ける
        var datesWithEvents = CalendarStore.DatesWithEventsInMonth(now.Year, now.Month);

        for (int i = 0; i < 42; i++)
        {
            var cellDate = firstGridCell.AddDays(i);
            bool isCurrentMonth = cellDate.Month == now.Month;
            bool isToday = cellDate == now;

            var lbl = _dayLabels[i];
            lbl.Tag = cellDate;  // マスのクリック判定用
            bool hasEvent = datesWithEvents.Contains(cellDate.Date);
            // %d is the one-digit custom day format, since a lone d would be the short-date
            // pattern; without an event, the trailing line break keeps the two-line shape so the
            // numbers sit at the same height.
            lbl.Text = hasEvent ? $"{cellDate:%d}\n○" : $"{cellDate:%d}\n";

            if (isToday)
            {
                lbl.BackColor = Color.FromArgb(200, 45, 90);   // 当日強調
                lbl.ForeColor = Color.White;
            }
            else
            {
                lbl.BackColor = BackColor;
                // Column 0 is Sunday and column 6 is Saturday because the grid starts on a Sunday;
                // days outside the month are dimmed before the weekend colours apply.
                int col = i % 7;
                lbl.ForeColor = !isCurrentMonth ? Color.FromArgb(70, 74, 80) :
                                 col == 0 ? Color.FromArgb(255, 130, 130) :
                                 col == 6 ? Color.FromArgb(130, 180, 255) :
                                 Color.White;
            }
        }

        // スケジュール欄：指定日（未指定なら今日）の予定を表示する
        var targetDate = scheduleDate ?? now;
        _scheduleHeaderLabel.Text = targetDate == now ? "今日の予定" : $"{targetDate:M月d日}の予定";

        var events = CalendarStore.ForDate(targetDate);
        // Only the first five events appear and any further ones are not shown; with none, the
        // first row says so and the other rows are cleared.
        for (int i = 0; i < _scheduleRowLabels.Length; i++)
        {
            if (i < events.Count)
            {
                var ev = events[i];
                _scheduleRowLabels[i].Text = $"{ev.Time:hh\\:mm}  {ev.Text}";
            }
            else
            {
                _scheduleRowLabels[i].Text = i == 0 && events.Count == 0 ? "予定はありません" : "";
            }
        }
    }

    /// <summary>パネルローカル座標のクリックが日マスならその日、当日スケジュール欄なら今日を返す。
    /// それ以外はnull。</summary>
    public DateTime? HitTestDate(Point panelPoint)
    {
        foreach (var cell in _dayLabels)
        {
            if (cell.Bounds.Contains(panelPoint) && cell.Tag is DateTime date)
                return date;
        }
        // Returns today whatever date the schedule list currently shows.
        if (_scheduleAreaBounds.Contains(panelPoint))
            return DateTime.Today;
        return null;
    }

    /// <summary>指定サンプル文字列が枠に収まる最大のフォントを返す。</summary>
    private static Font FitFontSingleLine(string family, FontStyle style, int boxWidthPx, int boxHeightPx,
                                           string sample, float maxPt)
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        float pt = maxPt;
        const float minPt = 6f;
        // Tries sizes from maxPt downward in 0.5 pt steps and disposes each trial font; the 0.75
        // px tolerance absorbs rounding in MeasureString. If nothing fits, pt ends at 5.5 and is
        // raised to the 6 pt floor below.
        for (; pt >= minPt; pt -= 0.5f)
        {
            using var test = new Font(family, pt, style);
            var size = g.MeasureString(sample, test);
            if (size.Height <= boxHeightPx + 0.75f && size.Width <= boxWidthPx + 0.75f)
                break;
        }
        pt = Math.Max(pt, minPt);
        return new Font(family, pt, style);
    }

    private static int Clamp(int v, int min, int max) => Math.Max(min, Math.Min(max, v));

    protected override void Dispose(bool disposing)
    {
        // Labels do not own the fonts they are given, so the five fonts BuildLayout made are
        // released after the labels.
        Font[] fonts = disposing
            ? new[] { _headerLabel.Font, _weekdayLabels[0].Font, _dayLabels[0].Font, _scheduleHeaderLabel.Font, _scheduleRowLabels[0].Font }
            : new Font[0];
        base.Dispose(disposing);
        foreach (Font font in fonts) font.Dispose();
    }
}
