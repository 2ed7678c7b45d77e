/*
 * Shows one IME mode glyph filling a colored panel; Apply switches colors and text for the mode
 * strings ImeStatusService returns. BuildLayout creates a single label covering the panel minus a
 * bottom margin, and FitGlyphFont picks the largest bold font that fits that label, refitted on
 * every Apply.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    internal sealed class ImeStatusPanel : Panel
    {
        private static readonly Color BgDefault = Color.FromArgb(0x41, 0x5A, 0x73);
        private static readonly Color BgHiragana = Color.FromArgb(0xD2, 0xE4, 0xFF);
        private static readonly Color BgAlpha = Color.FromArgb(0xFF, 0xD6, 0xD2);

        /// <summary>
        /// Pixels at the bottom of the panel that the label does not cover.
        /// </summary>
        private readonly int _bottomSafeMargin;

        private Label _charLabel;

        public ImeStatusPanel(Size targetSize, int bottomSafeMargin = 0)
        {
            Size = targetSize;
            _bottomSafeMargin = bottomSafeMargin;
            BackColor = BgDefault;
            BuildLayout();
        }

        private void BuildLayout()
        {
            // Example: a 40 px tall panel with a 50 px margin gets a 1 px label instead of a
            // negative height.
            int boxW = Math.Max(Width, 1);
            int boxH = Math.Max(Height - _bottomSafeMargin, 1);
            _charLabel = new Label
            {
                Location = new Point(0, 0),
                Size = new Size(boxW, boxH),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(220, 220, 220),
                // 初期フォント（Apply で FitGlyphFont により上書きされる）
                Font = FitGlyphFont("A", boxW, boxH),
                Text = "A",
            };
            Controls.Add(_charLabel);
        }

        public void Apply(string mode)
        {
            Color fg;
            Color bg;
            // あ and A get their own backgrounds; every other mode keeps the default background and
            // differs only by text color, with grey for unrecognised strings.
            if (mode == "あ")
            {
                fg = Color.FromArgb(0x14, 0x6E, 0xF0);
                bg = BgHiragana;
            }
            else if (mode == "A")
            {
                fg = Color.FromArgb(0xDC, 0x1E, 0x14);
                bg = BgAlpha;
            }
            else
            {
                bg = BgDefault;
                if (mode == "カ")       fg = Color.FromArgb(0x28, 0x8C, 0x5A);
                else if (mode == "ｶﾅ")  fg = Color.FromArgb(0x96, 0x78, 0x00);
                else if (mode == "全")  fg = Color.FromArgb(0xAA, 0x64, 0x14);
                else                     fg = Color.FromArgb(0x5A, 0x5A, 0x5A);
            }

            BackColor = bg;
            _charLabel.BackColor = bg;
            _charLabel.ForeColor = fg;
            _charLabel.Text = mode;
            // The font is refitted on every call because the glyphs differ in width; "ｶﾅ" is two
            // characters and needs a smaller size than "あ". The label keeps its font when the new
            // one is equal, so whichever of the two it does not hold is released.
            Font previous = _charLabel.Font;
            Font fitted = FitGlyphFont(mode, _charLabel.Width, _charLabel.Height);
            _charLabel.Font = fitted;
            (_charLabel.Font == fitted ? previous : fitted).Dispose();
        }

        /// <summary>
        /// 箱の縦幅・横幅の両方に収まる最大のフォントサイズを決める。
        /// </summary>
        private static Font FitGlyphFont(string glyph, int boxWidthPx, int boxHeightPx)
        {
            // Measuring against the screen device context gives sizes in screen pixels, comparable
            // to the label's size.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Sizes are tried from 400 down in steps of 2 until the text fits within 92% of
                // both sides; a 100x80 box allows 92x73.6. If 6 still fails, the loop ends at 4
                // and the size is clamped back to 6.
                float sz = 400f;
                while (sz >= 6f)
                {
                    using (Font f = new Font("メイリオ", sz, FontStyle.Bold))
                    {
                        SizeF m = g.MeasureString(glyph, f);
                        if (m.Height <= boxHeightPx * 0.92f && m.Width <= boxWidthPx * 0.92f)
                            break;
                    }
                    sz -= 2f;
                }
                sz = Math.Max(sz, 6f);
                // Each trial font was disposed by its using block, so a new font is built; the
                // caller owns it.
                return new Font("メイリオ", sz, FontStyle.Bold);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
