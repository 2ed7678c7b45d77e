/*
 * Creates a borderless, topmost popup with a volume slider and, when seeking is possible, a 2x4
 * grid of playback speed buttons. Playback state is not stored here: volume changes and speed
 * choices are sent out through the callbacks, and the buttons only track which one is highlighted.
 * ShowAt places the popup around a screen point inside that screen's working area, and the popup
 * closes itself as soon as it loses activation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    // 音量スライダーの下に再生速度ボタン（◀1x〜◀4x, 1x▶〜4x▶）を表示する自作ポップアップ。
    // canSeek が false の場合は速度行を隠す。
    internal sealed class VolumePopup : Form
    {
        // 速度ボタンに割り当てる倍率。
        private static readonly float[] SpeedSteps = { 1f, 2f, 3f, 4f };

        private readonly TrackBar _slider;

        public VolumePopup(int initialVolumePct, Action<int> onVolumeChanged,
                           bool canSeek = false, float currentSpeed = 1f, Action<float> onSpeedChanged = null)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(30, 34, 40);

            // 音量行の高さ（46px）に速度行 2 段分の高さを追加する
            int extraHeight = canSeek ? 100 : 0;
            // The form is 260x46 without speed buttons and 260x146 with them.
            Size = new Size(260, 46 + extraHeight);

            // 音量行
            var volPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 46,
                Padding = new Padding(10, 4, 10, 4)
            };
            var label = new Label
            {
                Text = "音量",
                ForeColor = Color.White,
                Dock = DockStyle.Left,
                Width = 34,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 8f)
            };
            // The initial volume is clamped to 0–100, so 150 becomes 100 and -5 becomes 0. The
            // value is set before ValueChanged is hooked up, so it does not trigger the callback.
            _slider = new TrackBar
            {
                Orientation = Orientation.Horizontal,
                Minimum = 0,
                Maximum = 100,
                TickFrequency = 10,
                Value = Math.Max(0, Math.Min(100, initialVolumePct)),
                Dock = DockStyle.Fill
            };
            _slider.ValueChanged += (s, e) => onVolumeChanged?.Invoke(_slider.Value);
            volPanel.Controls.Add(_slider);
            // WinForms docks the most recently added control first, so the label takes the left
            // edge and the slider fills the rest. The same holds for volPanel, which is added
            // after speedPanel so it takes the top and the grid fills below it.
            volPanel.Controls.Add(label);
            if (canSeek)
            {
                // 上段に巻き戻し、下段に早送りの速度ボタンを並べる
                var speedPanel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    RowCount = 2,
                    ColumnCount = 4
                };
                speedPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                speedPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                for (int i = 0; i < 4; i++)
                    speedPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));

                // 現在の速度をハイライト表示するために全ボタンを参照しておく
                var allSpeedButtons = new List<Button>();

                // Column i holds speed SpeedSteps[i], with rewind in row 0 and forward in row 1.
                // Because sp is declared inside the loop, each click handler keeps its own speed.
                for (int i = 0; i < SpeedSteps.Length; i++)
                {
                    float sp = SpeedSteps[i];

                    var rewindBtn = MakeButton($"◀{(int)sp}x");
                    // A rewind button is highlighted when currentSpeed equals the negated step
                    // within 0.01, so a current speed of -2 highlights "◀2x".
                    rewindBtn.BackColor = Math.Abs(currentSpeed - (-sp)) < 0.01f ? Color.FromArgb(70, 110, 160) : Color.FromArgb(45, 50, 58);
                    rewindBtn.Click += (s, e) =>
                    {
                        // Rewind passes the negated speed, for example -3 for "◀3x", and the
                        // highlight moves to this button once the callback returns.
                        onSpeedChanged?.Invoke(-sp);
                        HighlightSpeed(allSpeedButtons, rewindBtn);
                    };
                    allSpeedButtons.Add(rewindBtn);
                    speedPanel.Controls.Add(rewindBtn, i, 0);

                    var forwardBtn = MakeButton($"{(int)sp}x▶");
                    forwardBtn.BackColor = Math.Abs(currentSpeed - sp) < 0.01f ? Color.FromArgb(70, 110, 160) : Color.FromArgb(45, 50, 58);
                    forwardBtn.Click += (s, e) =>
                    {
                        onSpeedChanged?.Invoke(sp);
                        HighlightSpeed(allSpeedButtons, forwardBtn);
                    };
                    allSpeedButtons.Add(forwardBtn);
                    speedPanel.Controls.Add(forwardBtn, i, 1);
                }
                Controls.Add(speedPanel);
            }
            Controls.Add(volPanel);

            // フォーカスを失ったら自分で閉じる
            Deactivate += (s, e) => Close();
        }

        // 指定したボタンだけを青くして、他のボタンを元の色に戻す（どこで押したかの目印）
        private static void HighlightSpeed(List<Button> all, Button chosen)
        {
            // Every speed button is reset to the default color, so only one stays highlighted.
            foreach (var btn in all)
                btn.BackColor = Color.FromArgb(45, 50, 58);
            chosen.BackColor = Color.FromArgb(70, 110, 160);
        }

        private static Button MakeButton(string text, Action onClick = null)
        {
            var btn = new Button
            {
                Text = text,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 8f),
                Margin = new Padding(1),
                BackColor = Color.FromArgb(45, 50, 58),
                ForeColor = Color.White,
                AutoEllipsis = true
            };
            // Removing the flat border leaves the background color as the only visual state.
            btn.FlatAppearance.BorderSize = 0;
            if (onClick != null) btn.Click += (s, e) => onClick();
            return btn;
        }

        public void ShowAt(Point screenPoint)
        {
            // 指定位置が中央にくるよう位置を調整し、画面外にならないようにクランプする
            int x = screenPoint.X - Width / 2;
            int y = screenPoint.Y - Height / 2;
            Rectangle wa = Screen.FromPoint(screenPoint).WorkingArea;
            x = Math.Max(wa.Left, Math.Min(x, wa.Right - Width));
            y = Math.Max(wa.Top, Math.Min(y, wa.Bottom - Height));
            Location = new Point(x, y);
            Show();
            // The form is activated so the Deactivate handler can close it when the user clicks
            // elsewhere.
            this.Activate();
            // スライダーにフォーカスを当てておき、矢印キーで音量を操作できるようにする
            _slider.Focus();
            // Writes the form size and each child's bounds and visibility to the log every time
            // the popup is shown.
            Logger.Log($"VolumePopup.ShowAt: FormSize={Size} ClientSize={ClientSize} childCount={Controls.Count}");
            foreach (Control c in Controls)
                Logger.Log($"VolumePopup child: type={c.GetType().Name} bounds={c.Bounds} visible={c.Visible} childCount={c.Controls.Count}");
        }
    }
}
