/*
 * Shows a borderless topmost popup listing stores, with one full-width button per store that opens
 * its SearchUrl through the shell. Each button face is a bitmap drawn in advance by
 * RenderRowBitmap. The popup sizes itself from the store count, and ShowAt centers it on a point
 * and keeps it inside that screen's working area. It closes on losing focus, and disposal then
 * frees the title font and the button bitmaps. Clicks within 400 ms of ShowAt are ignored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    // 周辺店舗の一覧ポップアップ。各店舗へのリンクを縦一列のボタンで並べる。
    internal sealed class StoreLinksPopup : Form
    {
        private const int PopupWidth = 360;
        private const int RowHeight = 48;
        private const int HeaderHeight = 32;
        private static readonly TimeSpan ClickGuardWindow = TimeSpan.FromMilliseconds(400);

        private DateTime _shownAt = DateTime.MaxValue;
        private static readonly Color RowColorEven = Color.FromArgb(30, 34, 40);
        private static readonly Color RowColorOdd = Color.FromArgb(40, 45, 53);
        private static readonly Color RowColorHover = Color.FromArgb(55, 75, 100);

        public StoreLinksPopup(List<StoreInfo> stores)
        {
            // 行の背景画像をピクセル指定で描くので、AutoScaleによる自動調整は無効にする。
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(30, 34, 40);

            int rows = stores.Count;
            // Example: 3 stores give a height of 32 + 3 * 48 + 8 = 184. Zero stores give 40, and
            // the row-style loop then never runs, so there is no division by zero.
            Size = new Size(PopupWidth, HeaderHeight + rows * RowHeight + 8);

            // 各ボタンの背景画像はGDI+で先に描いて画像として渡す。
            var titleLabel = new Label
            {
                Text = "周辺のスーパー・ドラッグストア",
                Dock = DockStyle.Top,
                Height = HeaderHeight,
                Padding = new Padding(10, 0, 10, 0),
                ForeColor = Color.FromArgb(150, 200, 255),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = rows,
                ColumnCount = 1,
                Padding = new Padding(0, 4, 0, 4),
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < rows; i++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            }

            for (int i = 0; i < stores.Count; i++)
            {
                var store = stores[i];
                // Copied into a local for each iteration, so each button's handler opens its own
                // store.
                string url = store.SearchUrl;
                Color backColor = i % 2 == 0 ? RowColorEven : RowColorOdd;
                string label = "›  " + store.Name;
                var btn = new Button
                {
                    Dock = DockStyle.Fill,
                    BackColor = backColor,
                    BackgroundImage = RenderRowBitmap(backColor, label, PopupWidth, RowHeight),
                    BackgroundImageLayout = ImageLayout.Stretch,
                    FlatStyle = FlatStyle.Flat,
                    Margin = new Padding(0),
                    Cursor = Cursors.Hand,
                };
                btn.FlatAppearance.BorderSize = 0;
                btn.FlatAppearance.MouseOverBackColor = RowColorHover;
                btn.FlatAppearance.MouseDownBackColor = RowColorHover;
                btn.Click += (_, _) =>
                {
                    // Ignores clicks that arrive within the guard window after the popup appears.
                    if (DateTime.UtcNow - _shownAt < ClickGuardWindow) return;
                    try
                    {
                        // A failed launch is only logged, and the popup stays open.
                        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"StoreLinksPopup open failed: {ex.Message}");
                    }
                };
                layout.Controls.Add(btn, 0, i);
            }

            Controls.Add(layout);
            // The layout is added before the label; docking then gives the Top label the upper
            // strip and the Fill layout the rest.
            Controls.Add(titleLabel);

            // Close on a form shown with Show disposes it, which runs the cleanup below.
            Deactivate += (_, _) => Close();
            // Neither the buttons nor the label own their bitmaps or font, so they go with the popup.
            Disposed += (_, _) =>
            {
                titleLabel.Font.Dispose();
                // Each control in the layout is a store button whose bitmap came from
                // RenderRowBitmap.
                foreach (Control row in layout.Controls) row.BackgroundImage.Dispose();
            };
        }

        private static Bitmap RenderRowBitmap(Color backColor, string text, int width, int height)
        {
            // Math.Max keeps both dimensions at least 1, because Bitmap rejects a zero size.
            var bmp = new Bitmap(Math.Max(width, 1), Math.Max(height, 1));
            using (var g = Graphics.FromImage(bmp))
            using (var bg = new SolidBrush(backColor))
            using (var fg = new SolidBrush(Color.White))
            using (var font = new Font("Segoe UI", 10f, FontStyle.Bold))
            {
                g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                g.FillRectangle(bg, 0, 0, bmp.Width, bmp.Height);
                var measure = g.MeasureString(text, font);
                // Centers the text vertically; for example, a 48-pixel row and 20-pixel text give
                // y = 14.
                g.DrawString(text, font, fg, new PointF(10, (height - measure.Height) / 2));
            }
            return bmp;
        }

        public void ShowAt(Point screenPoint)
        {
            // Centers on the point, then clamps to the working area. For example, point X 10 with
            // width 360 gives -170, which is raised to wa.Left.
            int x = screenPoint.X - Width / 2;
            int y = screenPoint.Y - Height / 2;
            var wa = Screen.FromPoint(screenPoint).WorkingArea;
            x = Math.Max(wa.Left, Math.Min(x, wa.Right - Width));
            y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - Height));
            Location = new Point(x, y);
            // Set before Show so the click guard starts when the popup appears.
            _shownAt = DateTime.UtcNow;
            Show();
            Activate();
            Logger.Log($"StoreLinksPopup.ShowAt: FormSize={Size} ClientSize={ClientSize} childCount={Controls.Count}");
            foreach (Control c in Controls)
                Logger.Log($"StoreLinksPopup child: type={c.GetType().Name} bounds={c.Bounds} visible={c.Visible} text={c.Text}");
        }
    }
}
