/*
 * Builds a fixed-size activation dialog whose text and enabled controls depend on license state
 * read from LicenseManager at construction. The entered keyword goes to
 * LicenseManager.TryUnlockAsync. ShowActivation is the entry point: it shows the form modally and
 * turns its DialogResult into a keep-running flag. The keyword box, OK button and purchase button
 * are usable only while the data is not unlocked or belongs to another machine. OnActivateClick
 * closes with OK only on a successful unlock; otherwise it reports the failure and lets the user
 * retry.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// 永年使用に関するライセンス認証フォーム。
    /// ユーザーが解除キーワードを入力して認証する。
    /// </summary>
    internal sealed class LicenseForm : Form
    {
        /// <summary>
        /// 購入ページ（Vector公開ページ）。
        /// </summary>
        private const string PurchaseUrl = "https://www.vector.co.jp/soft/winnt/art/se529431.html";
        /// <summary>
        /// Screen DPI divided by 96, read once in the constructor.
        /// </summary>
        private readonly float _dpiScale;
        private readonly string _dataDir;
        /// <summary>
        /// Affects only ShowActivation's return value and the cancel button's text.
        /// </summary>
        private readonly bool _mandatory;

        private readonly Label _lblStatus;
        private readonly TextBox _txtKeyword;
        private readonly Button _btnOk;
        private readonly Button _btnCancel;

        /// <summary>
        /// Scales a 96-DPI design value; at 144 DPI the scale is 1.5, so _s(420) gives 630.
        /// </summary>
        private int _s(int px) => (int)(px * _dpiScale);

        /// <summary>
        /// ライセンス認証ダイアログを表示する。mandatory でなければ常に true。
        /// mandatory の場合は、認証されない限り false（＝アプリ終了）。
        /// </summary>
        internal static bool ShowActivation(string dataDir, bool mandatory)
        {
            using (var form = new LicenseForm(dataDir, mandatory))
            {
                // Only OnActivateClick sets OK; the cancel button, Escape and the close box all
                // end with Cancel.
                DialogResult r = form.ShowDialog();
                return !mandatory || r == DialogResult.OK;
            }
        }

        private LicenseForm(string dataDir, bool mandatory)
        {
            _dataDir = dataDir;
            _mandatory = mandatory;

            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                _dpiScale = g.DpiX / 96f;

            Text = "デスクトップメディア - ライセンス認証";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            Font = new Font("メイリオ", 9f);

            bool unlocked = LicenseManager.IsUnlocked(_dataDir);
            int daysLeft = LicenseManager.DaysRemaining(_dataDir);
            bool mismatch = LicenseManager.IsMachineMismatch(_dataDir);
            // 入力欄は「未認証 or 機体不一致」のときだけ操作可能
            bool inputEnabled = (!unlocked) || mismatch;
            // With PurchaseUrl a non-empty constant, the purchase button shows exactly when input
            // is enabled; linkH is the height it takes, and every control below the status text is
            // pushed down by it.
            bool showPurchaseLink = inputEnabled && !string.IsNullOrEmpty(PurchaseUrl);
            int linkH = showPurchaseLink ? _s(36) : 0;

            ClientSize = new Size(_s(420), _s(226) + linkH);

            var title = new Label
            {
                Text = "デスクトップメディア（シェアウェア）",
                Font = new Font("メイリオ", 11f, FontStyle.Bold),
                AutoSize = false,
                Location = new Point(_s(16), _s(14)),
                Size = new Size(_s(388), _s(26)),
            };

            string statusText;
            // Mismatch is tested first, so data unlocked on another machine shows the mismatch
            // text, not the unlocked one.
            if (mismatch)
            {
                statusText = "このPCでは未認証です（別のPCで使われていたデータが見つかりました）。\r\n"
                           + "引き続きこのPCでご利用いただくには解除キーワードを入力してください。";
            }
            else if (unlocked)
            {
                statusText = "ライセンス認証済みです。ご購入ありがとうございます。";
            }
            else if (daysLeft > 0)
            {
                statusText = $"試用期間中です（残り {daysLeft} 日）。\r\n"
                           + "解除キーワードを入力すると引き続きご利用いただけます。";
            }
            else
            {
                // The trial length shown is the one daysLeft counts down from.
                statusText = $"試用期間（{LicenseManager.TrialDays}日間）が終了しました。\r\n"
                           + "引き続きご利用いただくには解除キーワードを入力してください。";
            }

            _lblStatus = new Label
            {
                Text = statusText,
                AutoSize = false,
                Location = new Point(_s(16), _s(46)),
                Size = new Size(_s(388), _s(52)),
            };

            var lblKeyword = new Label
            {
                Text = "解除キーワード:",
                AutoSize = false,
                Location = new Point(_s(16), _s(112) + linkH),
                Size = new Size(_s(388), _s(20)),
            };

            // Entered text is upper-cased, so the keyword sent to TryUnlockAsync is upper case.
            _txtKeyword = new TextBox
            {
                Location = new Point(_s(16), _s(134) + linkH),
                Size = new Size(_s(388), _s(26)),
                CharacterCasing = CharacterCasing.Upper,
                Enabled = inputEnabled,
                Font = new Font("Consolas", 10f),
            };
            // Enter in the box starts activation directly; the key press is suppressed so it goes
            // no further.
            _txtKeyword.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    OnActivateClick();
                }
            };

            _btnOk = new Button
            {
                Text = "認証する",
                Location = new Point(_s(228), _s(176) + linkH),
                Size = new Size(_s(88), _s(32)),
                Enabled = inputEnabled,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0x2D, 0x5A, 0x3C),
                ForeColor = Color.White,
            };
            _btnOk.FlatAppearance.BorderSize = 0;
            _btnOk.Click += (s, e) => OnActivateClick();

            _btnCancel = new Button
            {
                Text = !inputEnabled ? "閉じる" : (_mandatory ? "終了" : "閉じる"),
                Location = new Point(_s(320), _s(176) + linkH),
                Size = new Size(_s(84), _s(32)),
                DialogResult = DialogResult.Cancel,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0x50, 0x54, 0x5A),
                ForeColor = Color.White,
            };
            _btnCancel.FlatAppearance.BorderSize = 0;

            Controls.Add(title);
            Controls.Add(_lblStatus);

            if (showPurchaseLink)
            {
                var btnPurchase = new Button
                {
                    Text = "Vectorで購入する",
                    Location = new Point(_s(16), _s(100)),
                    Size = new Size(_s(388), _s(30)),
                };
                btnPurchase.Click += (s, e) =>
                {
                    // Opens the purchase page through the shell's default handler; any failure to
                    // start it is ignored.
                    try { Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true }); } catch { }
                };
                Controls.Add(btnPurchase);
            }

            Controls.Add(lblKeyword);
            Controls.Add(_txtKeyword);
            Controls.Add(_btnOk);
            Controls.Add(_btnCancel);

            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
        }

        private async void OnActivateClick()
        {
            // Every input is disabled while the request is pending so it cannot be sent twice; the
            // finally block re-enables only cancel, so the dialog stays closable.
            _btnOk.Enabled = false;
            _btnCancel.Enabled = false;
            _txtKeyword.Enabled = false;
            Cursor = Cursors.WaitCursor;

            UnlockResult result;
            try
            {
                result = await LicenseManager.TryUnlockAsync(_dataDir, _txtKeyword.Text);
            }
            finally
            {
                Cursor = Cursors.Default;
                _btnCancel.Enabled = true;
            }

            if (result == UnlockResult.Success)
            {
                MessageBox.Show(this, "認証が完了しました。引き続きご利用いただけます。\n" +
                    "ご購入ありがとうございます。", "ライセンス認証", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            string msg;
            switch (result)
            {
                case UnlockResult.UsedOnOtherMachine:
                    msg = "このキーワードは既に別のパソコンで使用されています。\n" +
                          "同じキーワードを複数のパソコンで使うことはできません。";
                    break;
                case UnlockResult.NetworkError:
                    msg = "サーバーに接続できませんでした。インターネット接続をご確認のうえ、もう一度お試しください。";
                    break;
                // Any result other than the named cases is reported as an invalid keyword.
                default: // InvalidKey
                    msg = "キーワードが正しくありません。もう一度ご確認のうえ入力してください。";
                    break;
            }
            MessageBox.Show(this, msg, "ライセンス認証", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _btnOk.Enabled = true;
            _txtKeyword.Enabled = true;
            // Selecting the rejected text lets the user type a new keyword straight over it.
            _txtKeyword.SelectAll();
            _txtKeyword.Focus();
        }
    }
}
