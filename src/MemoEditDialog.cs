/*
 * Modal dialog for editing one memo text, laid out in 96-DPI units scaled to the screen DPI.
 * ResultText is set only by the Save click, so it stays null when the dialog is cancelled or
 * closed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    internal sealed class MemoEditDialog : Form
    {
        private readonly float _dpiScale;
        private readonly TextBox _textBox;

        public string ResultText { get; private set; }

        /// <summary>
        /// Scales a 96-DPI pixel size. At 144 DPI the scale is 1.5, so _s(480) gives 720.
        /// </summary>
        private int _s(int px) { return (int)(px * _dpiScale); }

        public MemoEditDialog(string currentText)
        {
            // A zero window handle measures the DPI of the desktop screen.
            using (var g = Graphics.FromHwnd(System.IntPtr.Zero))
                _dpiScale = g.DpiX / 96f;

            Text = "メモを編集";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(_s(480), _s(360));
            BackColor = Color.FromArgb(24, 34, 48);

            var label = new Label
            {
                Text = "内容:", ForeColor = Color.White,
                Location = new Point(_s(12), _s(12)), Size = new Size(_s(456), _s(20))
            };
            Controls.Add(label);

            _textBox = new TextBox
            {
                Text = currentText ?? "",
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true,
                Font = new Font("メイリオ", 11f),
                Location = new Point(_s(12), _s(36)), Size = new Size(_s(456), _s(268))
            };
            Controls.Add(_textBox);

            var ok = new Button
            {
                Text = "保存", DialogResult = DialogResult.OK,
                Location = new Point(_s(228), _s(316)), Size = new Size(_s(100), _s(30)),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(45, 90, 60), ForeColor = Color.White
            };
            ok.FlatAppearance.BorderSize = 0;
            // ResultText is copied on click, before the OK DialogResult closes the dialog.
            ok.Click += (s, e) => ResultText = _textBox.Text;
            var cancel = new Button
            {
                Text = "キャンセル", DialogResult = DialogResult.Cancel,
                Location = new Point(_s(336), _s(316)), Size = new Size(_s(100), _s(30)),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(80, 84, 90), ForeColor = Color.White
            };
            cancel.FlatAppearance.BorderSize = 0;
            Controls.Add(ok);
            Controls.Add(cancel);
            // With no accept button, Enter adds a new line in the multiline box instead of saving;
            // Escape still cancels.
            AcceptButton = null;
            CancelButton = cancel;

            // Puts the caret after the existing text, with nothing selected.
            _textBox.Select(_textBox.Text.Length, 0);
        }
    }
}
