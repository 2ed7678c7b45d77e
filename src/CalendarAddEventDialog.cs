/*
 * Modal dialog that collects a time of day and a non-empty, trimmed text for one date; the date
 * appears only as a label and is not returned. Every size and position passes through _s, which
 * scales 96-dpi pixel values by the screen DPI. The OK handler copies the picker time and the text
 * into ResultTime and ResultText, which the caller reads after the dialog closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopMediaPlayer;

/// <summary>カレンダーの日マスをクリックした時の「予定を追加」ダイアログ。</summary>
internal sealed class CalendarAddEventDialog : Form
{
    readonly float _dpiScale;
    readonly DateTimePicker _timePicker;
    readonly TextBox _textBox;

    public TimeSpan ResultTime { get; private set; }
    public string ResultText { get; private set; } = "";

    /// <summary>
    /// Truncates toward zero; at 144 dpi _dpiScale is 1.5, so _s(320) gives 480 and _s(25) gives
    /// 37.
    /// </summary>
    int _s(int px) => (int)(px * _dpiScale);

    public CalendarAddEventDialog(DateTime forDate)
    {
        // DpiX of the screen device context is read once; at 96 dpi the scale is 1 and the layout
        // values are used unchanged.
        using (var g = Graphics.FromHwnd(IntPtr.Zero))
            _dpiScale = g.DpiX / 96f;

        Text = "予定を追加";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(_s(320), _s(160));
        BackColor = Color.FromArgb(24, 34, 48);

        var dateLabel = new Label
        {
            Text = forDate.ToString("yyyy年M月d日 (ddd)"),
            ForeColor = Color.White,
            Location = new Point(_s(12), _s(12)),
            Size = new Size(_s(296), _s(20))
        };
        Controls.Add(dateLabel);

        var timeLabel = new Label
        {
            Text = "時刻",
            ForeColor = Color.White,
            Location = new Point(_s(12), _s(44)),
            Size = new Size(_s(40), _s(24)),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // Starts at today's date with the current hour and minute and the seconds dropped; only
        // TimeOfDay is read back, so the date part does not matter.
        _timePicker = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom,
            CustomFormat = "HH:mm",
            ShowUpDown = true,
            Location = new Point(_s(56), _s(42)),
            Size = new Size(_s(100), _s(24)),
            Value = DateTime.Today.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute)
        };
        Controls.Add(timeLabel);
        Controls.Add(_timePicker);

        var contentLabel = new Label
        {
            Text = "内容",
            ForeColor = Color.White,
            Location = new Point(_s(12), _s(78)),
            Size = new Size(_s(296), _s(20))
        };
        _textBox = new TextBox
        {
            Location = new Point(_s(12), _s(100)),
            Size = new Size(_s(296), _s(24))
        };
        Controls.Add(contentLabel);
        Controls.Add(_textBox);

        var okBtn = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(_s(152), _s(132)),
            Size = new Size(_s(70), _s(26)),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(45, 90, 60),
            ForeColor = Color.White
        };
        okBtn.FlatAppearance.BorderSize = 0;
        var cancelBtn = new Button
        {
            Text = "キャンセル",
            DialogResult = DialogResult.Cancel,
            Location = new Point(_s(228), _s(132)),
            Size = new Size(_s(80), _s(26)),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 64, 70),
            ForeColor = Color.White
        };
        cancelBtn.FlatAppearance.BorderSize = 0;

        okBtn.Click += (s, e) =>
        {
            // Results are written before validation, so after an empty submit ResultText holds the
            // empty string until OK succeeds.
            ResultTime = _timePicker.Value.TimeOfDay;
            ResultText = _textBox.Text.Trim();
            if (string.IsNullOrEmpty(ResultText))
            {
                DialogResult = DialogResult.None;  // 空欄なら閉じずに入力を促す
                MessageBox.Show(this, "内容を入力してください。", "予定を追加", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        };

        Controls.Add(okBtn);
        Controls.Add(cancelBtn);
        // Enter runs the same Click handler and validation, and Escape closes with Cancel.
        AcceptButton = okBtn;
        CancelButton = cancelBtn;
    }
}
