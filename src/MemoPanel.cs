/*
 * Builds one label per memo slot in a two-column grid from the size given to the constructor.
 * ApplyDisplay refreshes the labels from MemoStore and shrinks each font until the wrapped text
 * fits its slot. HitTestSlot maps a panel point to a slot index using the same rectangles the
 * labels were placed with.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// 4メモスロットの表示パネル。文字量に応じてフォントを縮小する。
    /// </summary>
    internal sealed class MemoPanel : Panel
    {
        private const int SlotInset = 8;

        // 下端に確保する余白（px）。スロット領域の高さからこの分を差し引く。
        private readonly int _bottomSafeMargin;

        private Label[] _slotLabels;
        private Rectangle[] _slotBounds;   // panel 座標系

        public MemoPanel(Size targetSize, int bottomSafeMargin = 0)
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

            // 底エッジから少し離す
            int bottomRef = h - _bottomSafeMargin;

            // Spacing scales with width but is clamped. For width 600, inset = 10 and gap = 7, so
            // slotW = (600 - 20 - 7) / 2 = 286.
            int inset = Clamp(w / 60, 6, 18);
            int gap = Clamp(w / 80, 4, 14);

            int slotW = (w - inset * 2 - gap) / 2;
            // For height 400 with a 20 px margin, bottomRef = 380, so slotH = (380 - 20 - 7) / 2 =
            // 176.
            int slotH = (bottomRef - inset * 2 - gap) / 2;   // 上余白inset・セル間gap・底余白insetで3つの隙間を等間隔に

            _slotLabels = new Label[MemoStore.SlotCount];
            _slotBounds = new Rectangle[MemoStore.SlotCount];

            for (int i = 0; i < MemoStore.SlotCount; i++)
            {
                // Even indices go in the left column, and i / 2 picks the row, so slots 0 and 1
                // form the top row.
                int col = i % 2;
                int row = i / 2;
                int x = inset + col * (slotW + gap);
                int y = inset + row * (slotH + gap);

                _slotBounds[i] = new Rectangle(x, y, slotW, slotH);

                var lbl = new Label
                {
                    Location = new Point(x, y),
                    Size = new Size(slotW, slotH),
                    Padding = new Padding(SlotInset),
                    ForeColor = Color.White,
                    TextAlign = ContentAlignment.TopLeft,
                    BackColor = Color.FromArgb(26, 29, 35)
                };
                Controls.Add(lbl);
                _slotLabels[i] = lbl;
            }
        }

        /// <summary>slots から再描画する。</summary>
        public void ApplyDisplay()
        {
            var slots = MemoStore.Slots;
            for (int i = 0; i < _slotLabels.Length; i++)
            {
                var lbl = _slotLabels[i];
                Rectangle r = _slotBounds[i];
                string text = slots[i];
                bool empty = string.IsNullOrWhiteSpace(text);

                // 空なら入力を促す案内文を表示
                lbl.Text = empty ? "(ダブルクリックで入力)" : text;
                lbl.ForeColor = empty
                    ? Color.FromArgb(120, 124, 130)
                    : Color.White;
                Font previous = lbl.Font;
                // The fitting box is the slot minus the label padding on both sides.
                Font fitted = empty ? new Font("メイリオ", 5.5f) : FitFontWrapped("メイリオ", r.Width - SlotInset * 2, r.Height - SlotInset * 2, text, 11f);
                lbl.Font = fitted;
                // The label keeps its font when the new one is equal, so whichever of the two it
                // does not hold is released, but never the font it first inherits from this panel.
                Font unused = lbl.Font == fitted ? previous : fitted;
                if (unused != Font) unused.Dispose();
            }
        }

        /// <summary>
        /// クリック座標(このパネル内の座標)からどのスロットか判定する。スロット外ならnull。
        /// </summary>
        public int? HitTestSlot(Point panelPoint)
        {
            // Points in the gaps or margins between slots match no rectangle and return null.
            for (int i = 0; i < _slotBounds.Length; i++)
                if (_slotBounds[i].Contains(panelPoint)) return i;
            return null;
        }

        /// <summary>
        /// box に折り返し表示したとき収まるフォントを maxPt から 0.5pt 刻みで探して返す（下限5pt）。
        /// </summary>
        private static Font FitFontWrapped(string family, int boxWidthPx, int boxHeightPx, string text, float maxPt)
        {
            // Height is unbounded, so the measured height is the full height of the wrapped text
            // at this width.
            var boxSize = new Size(Math.Max(boxWidthPx, 1), int.MaxValue);
            float pt = maxPt;
            // Sizes are tried from maxPt down in 0.5 pt steps. From 11 that is 11, 10.5, and so on
            // to 5, which is 13 sizes.
            while (pt >= 5f)
            {
                using (var f = new Font(family, pt))
                {
                    var measured = TextRenderer.MeasureText(text, f, boxSize, TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                    if (measured.Height <= boxHeightPx) break;
                }
                pt -= 0.5f;
            }
            // If no size fits, the loop ends at 4.5, and this raises it back to 5.
            pt = Math.Max(pt, 5f);
            return new Font(family, pt);
        }

        private static int Clamp(int v, int min, int max)
        {
            return Math.Max(min, Math.Min(max, v));
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }
    }
}
