/*
 * Shows a borderless, always-on-top calendar window with a draggable title bar, month navigation,
 * a 6-by-7 day grid, the chosen day's appointments, and add and delete buttons. Every redraw goes
 * through RefreshMonth, which rebuilds the grid from _displayedMonth and _selectedDate and then
 * calls RefreshEventList to rebuild the list from CalendarStore. Adds and deletes are sent to
 * CalendarStore and are not redrawn here. The popup redraws when the store raises Changed, which
 * it listens to until it closes. The day buttons are built once and only their text, colors and
 * Tag change, while the event rows are rebuilt on each refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    // カレンダーポップアップ。
    // 月ナビ + 日付グリッド + 選択日の予定一覧 + 予定追加/削除。
    internal sealed class CalendarPopup : Form
    {
        // 論理 (100% スケール) でのサイズ。これにコンテンツを押し込んで余白を確保。
        private const int BaseWidth = 380;
        private const int BaseHeight = 640;

        // 実際のスクリーンDPIに合わせてピクセル値に乗算するスケール係数。
        private readonly float _dpiScale;
        /// <summary>
        /// Fixed once in the constructor from the screen DPI. For example, at a scale of 1.25 the
        /// popup is 475 by 800 pixels, and _s truncates, so small values can lose a pixel.
        /// </summary>
        private readonly int PopupWidth;
        private readonly int PopupHeight;

        // 論理座標 → 実ピクセルに変換するヘルパー
        private int _s(int px) => (int)(px * _dpiScale);

        /// <summary>
        /// Always the first day of a month, so AddMonths in the navigation buttons never shifts the
        /// day. It changes apart from _selectedDate, so browsing months keeps the selection.
        /// </summary>
        private DateTime _displayedMonth;
        private DateTime _selectedDate;
        /// <summary>
        /// Id of the highlighted appointment row, or null when none is chosen. Only the delete
        /// button acts on it.
        /// </summary>
        private string _selectedEventId;

        private Label _monthLabel;
        /// <summary>
        /// 42 cells in row-major order: index i sits at row i / 7 and column i % 7, with column 0
        /// as Sunday.
        /// </summary>
        private Button[] _dayButtons;
        private Label _selectedDateLabel;
        private FlowLayoutPanel _eventListPanel;
        private static readonly string[] WeekdayNames = { "日", "月", "火", "水", "木", "金", "土" };

        // ポップアップの移動
        private Point? _dragStart;

        public CalendarPopup()
        {
            _selectedDate = DateTime.Today;
            _displayedMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);

            // 実際のスクリーンDPIから倍率を算出（96 DPI = 100%、120 = 125%、192 = 200%）
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
                _dpiScale = g.DpiX / 96f;

            PopupWidth  = _s(BaseWidth);
            PopupHeight = _s(BaseHeight);

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(20, 24, 30);

            ClientSize = new Size(PopupWidth, PopupHeight);

            // まず Fill のパネルから詰める（最初に追加 = Z 順が最後）
            _eventListPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Color.FromArgb(20, 24, 30),
                Padding = new Padding(_s(8), _s(4), _s(8), _s(4))
            };
            Controls.Add(_eventListPanel);

            _selectedDateLabel = new Label
            {
                Dock = DockStyle.Top,
                Height = _s(32),
                ForeColor = Color.FromArgb(255, 210, 120),
                Font = new Font("メイリオ", 11f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(_s(10), 0, 0, 0)
            };
            // The Top bar added last is docked first and sits highest, so they are added from the
            // bottom up: this order is the bottom-to-top visual order.
            Controls.Add(_selectedDateLabel); // Top [5]
            Controls.Add(BuildDayGrid());      // Top [4]
            Controls.Add(BuildWeekdayRow());   // Top [3]
            Controls.Add(BuildNavBar());       // Top [2]
            Controls.Add(BuildHeaderBar());   // Top [1]
            // The bottom bar is added after all the Top bars, and the Fill panel was added first,
            // so the event list gets only the height left between the date label and this bar.
            Controls.Add(BuildBottomBar());

            // CalendarStore is static and keeps its handlers, so the handler is removed on close;
            // otherwise later store changes would keep calling into a closed form.
            CalendarStore.Changed += OnStoreChanged;
            FormClosed += (s, e) => CalendarStore.Changed -= OnStoreChanged;

            // Fills the grid, the labels and the list once before the form is first shown.
            RefreshMonth();
        }

        // ---- ヘッダー（タイトル + 閉じるボタン + ドラッグ移動） ----
        private Panel BuildHeaderBar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = _s(40),
                BackColor = Color.FromArgb(30, 34, 42)
            };
            var title = new Label
            {
                Text = "カレンダー",
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(150, 200, 255),
                Font = new Font("メイリオ", 12f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(_s(10), 0, 0, 0)
            };
            var closeBtn = new Button
            {
                Text = "×",
                Dock = DockStyle.Right,
                Width = _s(40),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(255, 140, 140),
                BackColor = Color.FromArgb(30, 34, 42),
                Font = new Font("Segoe UI", 12f),
                Cursor = Cursors.Hand
            };
            closeBtn.FlatAppearance.BorderSize = 0;
            closeBtn.Click += (s, e) => Close();

            // ドラッグ移動
            void StartDrag(object s, MouseEventArgs e)
            {
                // e.Location is relative to the control that was clicked, and it is kept as the
                // grab offset.
                if (e.Button == MouseButtons.Left) _dragStart = e.Location;
            }
            void DoDrag(object s, MouseEventArgs e)
            {
                // The form moves by how far the cursor has gone from the grab point, so the
                // grabbed spot stays under the pointer. For example, grabbed at (50,10), a move
                // event at (60,14) shifts the form 10 right and 4 down.
                if (_dragStart.HasValue)
                    Location = new Point(Location.X + e.X - _dragStart.Value.X, Location.Y + e.Y - _dragStart.Value.Y);
            }
            void EndDrag(object s, MouseEventArgs e) { _dragStart = null; }

            bar.Controls.Add(title);
            bar.Controls.Add(closeBtn);
            bar.MouseDown += StartDrag;
            bar.MouseMove += DoDrag;
            bar.MouseUp += EndDrag;
            // The title label fills most of the bar and gets its own mouse events, so the drag
            // handlers are hooked on it as well as on the bar. The close button gets none.
            title.MouseDown += StartDrag;
            title.MouseMove += DoDrag;
            title.MouseUp += EndDrag;

            return bar;
        }

        // ---- 月ナビ ----
        private Panel BuildNavBar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = _s(44),
                BackColor = Color.FromArgb(20, 24, 30)
            };
            // Previous and next change only the month shown; the selected date stays, even when it
            // falls outside the new month.
            var prev = MakeNavButton("◀", DockStyle.Left, _s(40));
            prev.Click += (s, e) => { _displayedMonth = _displayedMonth.AddMonths(-1); RefreshMonth(); };
            var next = MakeNavButton("▶", DockStyle.Right, _s(40));
            next.Click += (s, e) => { _displayedMonth = _displayedMonth.AddMonths(1); RefreshMonth(); };
            var today = MakeNavButton("今日", DockStyle.Right, _s(56));
            today.ForeColor = Color.FromArgb(120, 220, 140);
            today.Click += (s, e) =>
            {
                _displayedMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                _selectedDate = DateTime.Today;
                RefreshMonth();
            };
            _monthLabel = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(255, 100, 130),
                Font = new Font("メイリオ", 14f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // The Fill label is added first, so the side-docked buttons take their edges and the
            // label gets the middle.
            bar.Controls.Add(_monthLabel);
            bar.Controls.Add(prev);
            bar.Controls.Add(next);
            bar.Controls.Add(today);
            return bar;
        }

        private Button MakeNavButton(string text, DockStyle dock, int width)
        {
            return new Button
            {
                Text = text,
                Dock = dock,
                Width = width,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(20, 24, 30),
                ForeColor = Color.White,
                Font = new Font("メイリオ", 11f),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        // ---- 曜日ヘッダー + 日付グリッド ----
        private TableLayoutPanel BuildWeekdayRow()
        {
            var t = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = _s(26),
                ColumnCount = 7,
                RowCount = 1
            };
            for (int i = 0; i < 7; i++)
            {
                // Seven equal percentage columns, matching the day grid below, so each name lines
                // up over its days.
                t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 7));
                var lbl = new Label
                {
                    Text = WeekdayNames[i],
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = i == 0 ? Color.FromArgb(255, 130, 130) : i == 6 ? Color.FromArgb(130, 180, 255) : Color.White,
                    Font = new Font("メイリオ", 9.5f, FontStyle.Bold)
                };
                t.Controls.Add(lbl, i, 0);
            }
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            return t;
        }

        // 6行 × 7列 = 42日分。Dock=Top、Height は PopupHeight に比例して大きく
        private TableLayoutPanel BuildDayGrid()
        {
            // The six rows share a fixed scaled height of 260 logical pixels equally, about 43
            // each at 100%.
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = _s(260),
                ColumnCount = 7,
                RowCount = 6
            };
            for (int c = 0; c < 7; c++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 7));
            for (int r = 0; r < 6; r++)
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 6));

            _dayButtons = new Button[42];
            for (int r = 0; r < 6; r++)
            {
                for (int c = 0; c < 7; c++)
                {
                    int idx = r * 7 + c;
                    var btn = new Button
                    {
                        Dock = DockStyle.Fill,
                        FlatStyle = FlatStyle.Flat,
                        Margin = new Padding(1),
                        Font = new Font("メイリオ", 13f, FontStyle.Bold),
                        Cursor = Cursors.Hand
                    };
                    btn.FlatAppearance.BorderSize = 0;
                    // btn is declared inside the loop, so each handler sees its own button. The
                    // date comes from Tag, which RefreshMonth sets, so a click before the first
                    // refresh does nothing. Picking a greyed day from a neighbouring month selects
                    // it without changing the month shown.
                    btn.Click += (s, e) =>
                    {
                        if (btn.Tag is DateTime d)
                        {
                            _selectedDate = d;
                            RefreshMonth();
                        }
                    };
                    grid.Controls.Add(btn, c, r);
                    _dayButtons[idx] = btn;
                }
            }
            return grid;
        }

        // ---- 下部バー（予定の追加 / 削除） ----
        private Panel BuildBottomBar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = _s(48),
                BackColor = Color.FromArgb(30, 34, 42)
            };
            var deleteBtn = new Button
            {
                Text = "削除",
                Dock = DockStyle.Left,
                Width = _s(100),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(90, 40, 45),
                ForeColor = Color.White,
                Font = new Font("メイリオ", 10f),
                Cursor = Cursors.Hand,
                Margin = new Padding(_s(8))
            };
            deleteBtn.FlatAppearance.BorderSize = 0;
            // Does nothing unless a row is chosen. Nothing is redrawn here: Remove raises Changed,
            // and OnStoreChanged redraws the grid and list.
            deleteBtn.Click += (s, e) =>
            {
                if (_selectedEventId == null) return;
                CalendarStore.Remove(_selectedEventId);
                _selectedEventId = null;
            };

            var addBtn = new Button
            {
                Text = "+ 予定",
                Dock = DockStyle.Right,
                Width = _s(100),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(45, 90, 60),
                ForeColor = Color.White,
                Font = new Font("メイリオ", 10f),
                Cursor = Cursors.Hand,
                Margin = new Padding(_s(8))
            };
            addBtn.FlatAppearance.BorderSize = 0;
            // The dialog is modal and owned by this top-most popup. On OK the appointment is
            // stored under the date that was selected when the dialog opened, and the view updates
            // through Changed.
            addBtn.Click += (s, e) =>
            {
                using (var dlg = new CalendarAddEventDialog(_selectedDate) { Owner = this })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        CalendarStore.Add(_selectedDate, dlg.ResultTime, dlg.ResultText);
                }
            };

            bar.Controls.Add(deleteBtn);
            bar.Controls.Add(addBtn);
            return bar;
        }

        // ---- 表示更新 ----
        private void OnStoreChanged()
        {
            // Skips a change that arrives after the form has been disposed.
            if (IsDisposed) return;
            // Changed may be raised off the UI thread; BeginInvoke queues the redraw on the UI
            // thread instead of touching controls from the raising thread.
            if (InvokeRequired) BeginInvoke((MethodInvoker)RefreshMonth);
            else RefreshMonth();
        }

        private void RefreshMonth()
        {
            _monthLabel.Text = _displayedMonth.ToString("yyyy年 M月");
            // DayOfWeek counts Sunday as 0, so subtracting it steps back to the Sunday on or
            // before the 1st. For example, a month starting on Wednesday (3) starts the grid three
            // days earlier. The 42 cells always pass the month's end, since at most 6 + 31 = 37
            // are needed.
            int firstWeekday = (int)_displayedMonth.DayOfWeek;
            DateTime gridStart = _displayedMonth.AddDays(-firstWeekday);
            // Only dates in the displayed month are returned, so grid days from neighbouring
            // months never get the event mark.
            var datesWithEvents = CalendarStore.DatesWithEventsInMonth(_displayedMonth.Year, _displayedMonth.Month);

            for (int i = 0; i < 42; i++)
            {
                var d = gridStart.AddDays(i);
                bool inMonth = d.Month == _displayedMonth.Month;
                bool isToday = d == DateTime.Today;
                // Both sides hold midnight dates, so the plain comparison matches by day.
                bool isSelected = d == _selectedDate;
                bool hasEvent = datesWithEvents.Contains(d.Date);

                var btn = _dayButtons[i];
                btn.Tag = d;
                // A circle on a second line marks days with at least one appointment.
                btn.Text = hasEvent ? $"{d.Day}\n○" : d.Day.ToString();

                int c = i % 7;
                // Selection wins over today's highlight, which wins over the normal colors. In the
                // normal case the Sunday and Saturday columns are tinted and days outside the
                // month are dimmed.
                if (isSelected)
                {
                    btn.BackColor = Color.FromArgb(200, 45, 90);
                    btn.ForeColor = Color.White;
                }
                else if (isToday)
                {
                    btn.BackColor = Color.FromArgb(45, 60, 85);
                    btn.ForeColor = Color.White;
                }
                else
                {
                    btn.BackColor = Color.FromArgb(20, 24, 30);
                    btn.ForeColor = inMonth
                        ? (c == 0 ? Color.FromArgb(255, 130, 130)
                           : c == 6 ? Color.FromArgb(130, 180, 255)
                           : Color.White)
                        : Color.FromArgb(70, 74, 80);
                }
            }

            _selectedDateLabel.Text = $"📅 {_selectedDate:yyyy年M月d日 (ddd)}";
            RefreshEventList();
        }

        private void RefreshEventList()
        {
            // Layout is suspended while rows are replaced, so the panel lays out once at
            // ResumeLayout.
            _eventListPanel.SuspendLayout();
            // Clear removes the old rows without disposing them, so each row and the font made for
            // it are disposed here.
            var oldRows = new List<Control>(_eventListPanel.Controls.Cast<Control>());
            _eventListPanel.Controls.Clear();
            foreach (Control row in oldRows) { Font font = row.Font; row.Dispose(); font.Dispose(); }
            // Each row is 40 logical pixels narrower than the popup, leaving room for the panel's
            // 8-pixel side padding. With WrapContents off, the rows stack in a single column.
            int innerWidth = PopupWidth - _s(40);
            var items = CalendarStore.ForDate(_selectedDate);
            // A selection that is not in the list shown, after another day is picked or the event
            // is gone, is cleared so delete cannot remove an appointment the user no longer sees.
            if (!items.Exists(ev => ev.Id == _selectedEventId)) _selectedEventId = null;
            // An empty day shows a grey placeholder label instead of rows.
            if (items.Count == 0)
            {
                var none = new Label
                {
                    Text = "予定はありません",
                    Width = innerWidth,
                    Height = _s(28),
                    ForeColor = Color.FromArgb(140, 144, 150),
                    Font = new Font("メイリオ", 9.5f),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                _eventListPanel.Controls.Add(none);
            }
            else
            {
                foreach (var ev in items)
                {
                    // The selection is kept by id, so it survives a rebuild of the list for the
                    // same day.
                    bool selected = ev.Id == _selectedEventId;
                    // hh\:mm formats the TimeSpan as two-digit hours and minutes, for example 9 h
                    // 5 min gives 09:05, followed by the appointment text.
                    var btn = new Button
                    {
                        Text = $"{ev.Time:hh\\:mm}   {ev.Text}",
                        Width = innerWidth,
                        Height = _s(32),
                        FlatStyle = FlatStyle.Flat,
                        TextAlign = ContentAlignment.MiddleLeft,
                        Padding = new Padding(_s(8), 0, 0, 0),
                        Margin = new Padding(0, 0, 0, _s(4)),
                        BackColor = selected ? Color.FromArgb(70, 55, 90) : Color.FromArgb(35, 39, 46),
                        ForeColor = Color.White,
                        Font = new Font("メイリオ", 9.5f),
                        Cursor = Cursors.Hand
                    };
                    btn.FlatAppearance.BorderSize = 0;
                    string id = ev.Id;
                    // A click only records the id and rebuilds the list to move the highlight; the
                    // grid is left as is. The handler captures the local copy of the id.
                    btn.Click += (s, e) => { _selectedEventId = id; RefreshEventList(); };
                    _eventListPanel.Controls.Add(btn);
                }
            }
            _eventListPanel.ResumeLayout();
        }

        // ---- 表示位置（指定座標を中心に、作業領域内に収めて配置） ----
        public void ShowAt(Point screenPoint)
        {
            // The popup is centered on the point, then pulled inside the working area of that
            // point's monitor. For example, with a 0–1920 area, a 475-wide popup and x = 1900, x
            // becomes min(1663, 1445) = 1445. Max is applied last, so a popup larger than the area
            // keeps its left and top edges visible.
            var workingArea = Screen.FromPoint(screenPoint).WorkingArea;
            int x = Math.Max(workingArea.Left, Math.Min(screenPoint.X - Width / 2, workingArea.Right - Width));
            int y = Math.Max(workingArea.Top, Math.Min(screenPoint.Y - Height / 2, workingArea.Bottom - Height));
            Location = new Point(x, y);
            Show();
            Activate();
        }
    }
}
