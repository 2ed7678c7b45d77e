using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// Panel that shows NEWS article titles from an RSS feed. Articles scroll
    /// like credits: the list is tiled so roughly 1.5 viewport heights are
    /// covered, then translated upward by AdvanceScroll's translate + wrap
    /// logic. FetchIfDueAsync re-fetches the feed every RefreshInterval.
    /// HitTestRow maps a point onto the article under it.
    /// </summary>
    internal sealed class NewsPanel : Panel
    {
        // Layout sizing
        private const int VisibleRowsForSizing = 8;

        // How often to re-fetch the feed.
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(10);

        private readonly int _bottomSafeMargin;   // space reserved below the content
        private Font _rowFont;     // uniform row font shared by placeholder and rows
        private int _margin, _contentW, _rowH, _gap, _rowsH; // layout metrics shared with AdvanceScroll/PositionRows

        // Children
        private Label _headerLabel;
        private Label _placeholderLabel;
        private Panel _viewport;   // clips the scrolling article rows
        private Label[] _rowLabels = new Label[0];      // duplicated rows that tile the viewport while scrolling
        private NewsItem[] _rowItems = new NewsItem[0]; // backing item for each label, parallel to _rowLabels

        // Scroll state (manual translate + wrap).
        // One pass of the tiled block covers ~1.5 viewport heights so the wrap is never visible;
        // AdvanceScroll advances _scrollY by a pixel step and translates the rows up.
        private double _scrollY;

        // Data
        private List<NewsItem> _items;
        private DateTime _lastFetchAttempt = DateTime.MinValue;
        private bool _fetchInFlight;
        private string _errorText;

        public NewsPanel(Size targetSize, int bottomSafeMargin = 0)
        {
            Size = targetSize;
            _bottomSafeMargin = bottomSafeMargin;
            BackColor = Color.FromArgb(14, 16, 20);
            BuildLayout();
        }

        // Layout is computed once in the constructor; afterwards only the
        // row positions (scroll) change.
        private void BuildLayout()
        {
            // Width and Height are floored at 1 so an unsized panel still yields positive metrics
            // instead of zero or negative divisors below.
            int panelW = Math.Max(Width, 1);
            int panelH = Math.Max(Height, 1);

            // The margin scales at one fortieth of the width but stays within 12..32 px; a 1280 px
            // panel gives 32, an 800 px panel gives 20.
            _margin = Clamp(panelW / 40, 12, 32);
            _contentW = panelW - _margin * 2;
            // The bottom safe margin comes only out of the height budget, so rows end above the
            // reserved strip.
            int availH = panelH - _margin * 2 - _bottomSafeMargin;

            _gap = Clamp(availH / 80, 3, 10);
            int headerH = (int)(availH * 0.10f);
            _rowsH = availH - headerH - _gap;
            // Eight rows and seven gaps must fit in _rowsH; with _rowsH 400 and _gap 5 each row is
            // (400 - 35) / 8 = 45 px, floored at 1.
            _rowH = Math.Max((_rowsH - _gap * (VisibleRowsForSizing - 1)) / VisibleRowsForSizing, 1);

            var headerFont = FitFontSingleLine("メイリオ", FontStyle.Bold, _contentW, headerH, "NEWS", 22);

            _headerLabel = new Label
            {
                Location = new Point(_margin, _margin),
                Size = new Size(_contentW, headerH),
                ForeColor = Color.FromArgb(150, 200, 255),
                Font = headerFont,
                TextAlign = ContentAlignment.MiddleLeft
            };
            Controls.Add(_headerLabel);

            // Fit ONE font against the longest expected row text so every row
            // shares a single uniform size; box height = row height.
            _rowFont = FitFontSingleLine("メイリオ", FontStyle.Regular, _contentW, _rowH, "経済産業省、新たな政策方針を発表\u3000業界に大きな影響か", 17);

            _viewport = new Panel
            {
                Location = new Point(_margin, _margin + headerH + _gap),
                Size = new Size(_contentW, Math.Max(_rowsH, 1)),
                BackColor = BackColor
            };
            Controls.Add(_viewport);

            _placeholderLabel = new Label
            {
                Location = new Point(0, 0),
                Size = new Size(_contentW, _rowH),
                ForeColor = Color.White,
                Font = _rowFont,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true
            };
            _viewport.Controls.Add(_placeholderLabel);

            _headerLabel.Text = "NEWS";
        }

        // ------------------------------------------------------
        // Fetch
        // ------------------------------------------------------

        /// <summary>
        /// Fetches the feed if a refresh is due (every RefreshInterval).
        /// Caller passes the current feed URL.
        /// </summary>
        public async System.Threading.Tasks.Task FetchIfDueAsync(string feedUrl)
        {
            if (string.IsNullOrWhiteSpace(feedUrl)) return;
            if (_fetchInFlight) return;
            // Once items exist, a fetch runs only after RefreshInterval; while _items is null each
            // call retries, because the early return is skipped.
            if (_items != null && DateTime.Now - _lastFetchAttempt < RefreshInterval) return;

            _fetchInFlight = true;
            // The attempt time is stamped before awaiting, so a failed fetch also waits a full
            // interval before the next try once items exist.
            _lastFetchAttempt = DateTime.Now;
            try
            {
                _items = await NewsService.FetchAsync(feedUrl);
                _errorText = null;
            }
            catch (Exception ex)
            {
                Logger.Log("NewsPanel fetch failed: " + ex.Message);
                // A failed refresh keeps the old items and shows no error; the error text appears
                // only when nothing was ever loaded.
                if (_items == null) _errorText = "取得できませんでした";
            }
            finally
            {
                // Reset in finally so an exception cannot leave the panel stuck, with every later
                // call returning early.
                _fetchInFlight = false;
            }
        }

        // ------------------------------------------------------
        // Content + scroll
        // ------------------------------------------------------

        /// <summary>
        /// Renders the current feed state: the article rows in the viewport,
        /// or a placeholder while waiting for (or without) data.
        /// </summary>
        public void ApplyDisplay(string feedUrl)
        {
            if (string.IsNullOrWhiteSpace(feedUrl))
            {
                ShowPlaceholder("設定画面でRSSフィードのURLを登録してください");
                return;
            }
            if (_items == null)
            {
                // With no items, the header shows the error text if there is one, otherwise
                // "NEWS", next to the loading or error placeholder.
                _headerLabel.Text = _errorText ?? "NEWS";
                ShowPlaceholder(_errorText ?? "取得中...");
                return;
            }
            _headerLabel.Text = "NEWS";
            if (_items.Count == 0)
            {
                ShowPlaceholder("記事が見つかりませんでした");
                return;
            }
            _placeholderLabel.Visible = false;
            EnsureRowLabels(_items);
        }

        private void ShowPlaceholder(string text)
        {
            _placeholderLabel.Text = text;
            _placeholderLabel.Visible = true;
            // Row labels are hidden, not removed, so EnsureRowLabels can show them again without
            // rebuilding when the items are unchanged.
            foreach (Label l in _rowLabels) l.Visible = false;
        }

        // Tiling rule: duplication count = ceil(1.5 * viewport height /
        // (itemCount * (rowH + gap))), minimum 1, so the repeated loop always
        // covers ~1.5 viewport heights.
        private void EnsureRowLabels(List<NewsItem> items)
        {
            // At most 20 distinct items are tiled, matching FetchAsync's default maxItems.
            int baseCount = Math.Min(items.Count, 20);
            int slot = _rowH + _gap;
            int feedH = baseCount * slot;
            // Example: _rowsH 400, slot 50 and 3 items give feedH 150, so dup = ceil(600 / 150) =
            // 4 and 12 labels cover 600 px.
            int dup = feedH > 0
                ? Math.Max(1, (int)Math.Ceiling(_rowsH * 1.5 / feedH))
                : 1;
            int total = baseCount * dup;

            bool rebuildNeeded = _rowItems.Length != total || _rowLabels.Length != total
                || Enumerable.Range(0, total).Any(i => _rowItems[i] != items[i % baseCount]);
            if (!rebuildNeeded)
            {
                foreach (Label l in _rowLabels) l.Visible = true;
                return;
            }

            // Old labels are removed from the viewport and disposed, so a rebuild releases the
            // previous set; they share _rowFont, which stays.
            foreach (Label l in _rowLabels) { _viewport.Controls.Remove(l); l.Dispose(); }
            _rowLabels = new Label[total];
            _rowItems = new NewsItem[total];
            for (int i = 0; i < total; i++)
            {
                NewsItem item = items[i % baseCount];
                var label = new Label
                {
                    Size = new Size(_contentW, _rowH),
                    ForeColor = Color.White,
                    Font = _rowFont,
                    TextAlign = ContentAlignment.MiddleLeft,
                    AutoEllipsis = true,
                    Text = "・" + item.Title
                };
                _viewport.Controls.Add(label);
                _rowLabels[i] = label;
                _rowItems[i] = item;
            }
            // New labels start at the current _scrollY, so a rebuild keeps the scroll offset
            // instead of jumping back to the top.
            PositionRows();
        }

        /// <summary>
        /// Advances the credits-style vertical scroll by the given pixel step and
        /// repositions every row. Rows are placed at
        /// row[i] = (i*(rowH+gap) - scrollY) mod total, where total is the height
        /// of one full tiled pass.
        /// </summary>
        public void AdvanceScroll(double stepPx)
        {
            if (_rowLabels.Length == 0) return;
            int slot = _rowH + _gap;
            double total = _rowLabels.Length * slot;
            if (total <= 0) return;

            // _scrollY is kept within [0, total) for positive steps so it does not grow without
            // bound; a negative step can leave it negative, which PositionRows still handles.
            _scrollY = (_scrollY + stepPx) % total;
            PositionRows();
        }

        private void PositionRows()
        {
            int slot = _rowH + _gap;
            double total = _rowLabels.Length * slot;
            if (total <= 0) return;
            for (int i = 0; i < _rowLabels.Length; i++)
            {
                // Adding total before the second modulo brings C#'s negative remainder into [0,
                // total), so rows that scroll above the top wrap to the bottom of the tiled block.
                double y = ((i * slot - _scrollY) % total + total) % total;
                _rowLabels[i].Location = new Point(0, (int)Math.Round(y));
            }
        }

        // ------------------------------------------------------
        // Click hit-testing: maps a panel-client point onto the visible row.
        // ------------------------------------------------------

        /// <summary>
        /// Returns the NewsItem for the visible row at the given panel-client
        /// point, or null when the point is outside the viewport or on a hidden row.
        /// </summary>
        public NewsItem HitTestRow(Point panelPoint)
        {
            if (_rowLabels.Length == 0) return null;

            // Move into viewport coordinates.
            Point vpPt = new Point(
                panelPoint.X - _viewport.Left,
                panelPoint.Y - _viewport.Top);
            // Points outside the viewport are rejected first, because wrapped labels can sit below
            // its clipped bottom edge where they are not visible.
            if (vpPt.X < 0 || vpPt.Y < 0 || vpPt.X >= _viewport.Width || vpPt.Y >= _viewport.Height)
                return null;

            for (int i = 0; i < _rowLabels.Length; i++)
            {
                Label l = _rowLabels[i];
                // Bounds are compared in viewport coordinates, the same space the labels are
                // placed in, so vpPt can be tested directly.
                if (l.Visible && l.Bounds.Contains(vpPt)) return _rowItems[i];
            }
            return null;
        }

        // ------------------------------------------------------
        // Helpers
        // ------------------------------------------------------

        // Measures `sample` with Graphics.MeasureString starting at maxPt and
        // stepping down by 0.5pt until the measured height fits boxHeightPx AND
        // the measured width fits boxWidthPx. If nothing fits, 6pt is returned.
        private static Font FitFontSingleLine(string family, FontStyle style, int boxWidthPx, int boxHeightPx, string sample, float maxPt)
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                float chosen = maxPt;
                for (; chosen >= 6f; chosen -= 0.5f)
                {
                    using (var trial = new Font(family, chosen, style))
                    {
                        SizeF size = g.MeasureString(sample, trial);
                        // The 0.75 px slack stops MeasureString's fractional rounding from
                        // rejecting a size that fits.
                        if (size.Height <= boxHeightPx + 0.75f && size.Width <= boxWidthPx + 0.75f)
                        {
                            break;
                        }
                    }
                }
                // If nothing fits, the loop ends at 5.5, and this raises the result back to the
                // 6pt floor.
                chosen = Math.Max(chosen, 6f);
                return new Font(family, chosen, style);
            }
        }

        private static int Clamp(int v, int min, int max) =>
            Math.Max(min, Math.Min(max, v));

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
