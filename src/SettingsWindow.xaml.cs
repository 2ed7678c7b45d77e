/*
 * Builds a settings dialog with one card per connected screen. Each card has a split selector for
 * 1, 2 or 4 cells and, for each cell, a wallpaper type and a source. The constructor loads the
 * global options and registers a MonitorRow per device name. RebuildCells regenerates a card's
 * cell editors from the stored per-split memory whenever its split changes. BtnApply_Click reads
 * every row back, merges the edits into that memory, keeps or removes each monitor entry, calls
 * the apply callback per monitor and saves once. The type combo's index is cast straight to
 * WallpaperType, so its item order must follow that enum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using WpfButton = System.Windows.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace DesktopMediaPlayer
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Settings object that BtnApply_Click edits in place and then saves.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Called once per monitor on Apply with the newly built MonitorWallpaper, including
        /// monitors whose entry was just removed from settings.
        /// </summary>
        private readonly System.Action<MonitorWallpaper> _onApplyOne;
        /// <summary>
        /// Keyed by Screen.DeviceName and iterated by BtnApply_Click to decide which monitors are
        /// written; a repeated device name replaces the earlier row.
        /// </summary>
        private readonly Dictionary<string, MonitorRow> _rows = new();

        public SettingsWindow(AppSettings settings, System.Action<MonitorWallpaper> onApplyOne)
        {
            InitializeComponent();
            _settings = settings;
            _onApplyOne = onApplyOne;

            // Autostart state is read from and written back through AutostartHelper, not stored in
            // AppSettings.
            ChkAutostart.IsChecked = AutostartHelper.IsEnabled();
            ChkPauseFullscreen.IsChecked = settings.PauseOnFullscreen;
            TxtWeatherPostalCode.Text = settings.WeatherPostalCode ?? "";

            // Rows are built only here, so the screens present when the window opens are the ones
            // that can be edited.
            foreach (var screen in Screen.AllScreens)
                MonitorsPanel.Children.Add(BuildRow(screen));
        }

        private UIElement BuildRow(Screen screen)
        {
            // Null for a monitor that has never been configured; the cells then start with default
            // values.
            var existing = _settings.GetFor(screen.DeviceName);
            var card = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(60, 80, 110)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(10),
                Background = new SolidColorBrush(Color.FromRgb(20, 30, 42))
            };

            var stack = new StackPanel();

            var header = new WpfTextBlock
            {
                Text = $"{screen.DeviceName} ({screen.Bounds.Width}x{screen.Bounds.Height}){(screen.Primary ? "  [メイン]" : "")}",
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6)
            };
            stack.Children.Add(header);

            var splitRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            splitRow.Children.Add(new WpfTextBlock { Text = "分割", Foreground = Brushes.White, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            var splitCombo = new System.Windows.Controls.ComboBox { Width = 110 };
            // Item order gives indices 0, 1 and 2, which SplitCountFromComboIndex and the next
            // lines map to 1, 2 and 4 cells.
            splitCombo.Items.Add("分割なし");
            splitCombo.Items.Add("2分割");
            splitCombo.Items.Add("4分割");
            splitRow.Children.Add(splitCombo);
            stack.Children.Add(splitRow);

            var cellsPanel = new StackPanel();
            stack.Children.Add(cellsPanel);

            var row = new MonitorRow { SplitCombo = splitCombo, CellsPanel = cellsPanel };
            // BtnApply_Click later reads this object, and each RebuildCells refills its CellRows.
            _rows[screen.DeviceName] = row;

            int initialSplit = existing?.SplitMode ?? 1;
            // Inverse of SplitCountFromComboIndex: SplitMode 4 selects index 2, SplitMode 2
            // selects index 1, and any other value selects index 0.
            splitCombo.SelectedIndex = initialSplit == 4 ? 2 : initialSplit == 2 ? 1 : 0;
            splitCombo.SelectionChanged += (s, e) => RebuildCells(row, SplitCountFromComboIndex(splitCombo.SelectedIndex), existing);
            RebuildCells(row, initialSplit, existing);

            card.Child = stack;
            return card;
        }

        /// <summary>
        /// For example, index 2 gives 4, index 1 gives 2, and 0 or -1 (nothing selected) gives 1.
        /// </summary>
        private static int SplitCountFromComboIndex(int index) => index switch { 2 => 4, 1 => 2, _ => 1 };

        // 指定した分割数に対応するセル一覧を取得する。
        // CellsBySplitMode（分割数ごとに記憶）を優先し、なければ分割数が一致する場合に限りCellsを使う。
        private static List<WallpaperCell>? GetCellsForSplit(MonitorWallpaper? existing, int splitCount)
        {
            if (existing == null)
            {
                Logger.Log($"GetCellsForSplit: existing=null splitCount={splitCount}");
                return null;
            }
            Logger.Log($"GetCellsForSplit: splitCount={splitCount} existing.SplitMode={existing.SplitMode} " +
                       $"CellsBySplitMode.Count={existing.CellsBySplitMode?.Count ?? -1} " +
                       $"keys=[{string.Join(",", existing.CellsBySplitMode?.Keys ?? Enumerable.Empty<int>())}] " +
                       $"existing.Cells.Count={existing.Cells.Count}");
            // Example: a monitor with SplitMode 2 whose dictionary holds only key 1, asked for 4
            // cells, fails both checks and returns null.
            if (existing.CellsBySplitMode != null && existing.CellsBySplitMode.TryGetValue(splitCount, out var found))
            {
                Logger.Log($"GetCellsForSplit: found via CellsBySplitMode, count={found.Count}");
                return found;
            }
            // Used when the dictionary is null or lacks the key but the stored Cells were saved
            // for this same split count.
            if (existing.SplitMode == splitCount)
            {
                Logger.Log($"GetCellsForSplit: found via existing.Cells fallback, count={existing.Cells.Count}");
                return existing.Cells;
            }
            Logger.Log($"GetCellsForSplit: returning null");
            return null;
        }

        private void RebuildCells(MonitorRow row, int splitCount, MonitorWallpaper? existing)
        {
            // Both lists are cleared together so CellRows[i] always matches the i-th cell shown;
            // BtnApply_Click pairs them by that index.
            row.CellsPanel.Children.Clear();
            row.CellRows.Clear();

            var cells = GetCellsForSplit(existing, splitCount);

            for (int i = 0; i < splitCount; i++)
            {
                // With 2 stored cells and a split of 4, cells 3 and 4 start at defaults; stored
                // cells beyond the split count are not shown.
                var existingCell = cells != null && i < cells.Count ? cells[i] : null;
                row.CellsPanel.Children.Add(BuildCellRow(splitCount, i, existingCell, row));
            }
        }

        private UIElement BuildCellRow(int splitCount, int index, WallpaperCell? existingCell, MonitorRow row)
        {
            var rowPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

            // A single-cell monitor gets no numbered caption.
            if (splitCount > 1)
            {
                rowPanel.Children.Add(new WpfTextBlock
                {
                    Text = $"壁絵{index + 1}",
                    Foreground = new SolidColorBrush(Color.FromRgb(170, 190, 220)),
                    Margin = new Thickness(0, 0, 0, 3)
                });
            }

            var typeName = new[] { "動画", "画像", "GIF", "Web", "システム情報", "天気", "周辺の特売情報", "IME状態(あ/A)", "NEWS", "カレンダー", "メモ" };
            var inputLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            var typeCombo = new System.Windows.Controls.ComboBox { Width = 100, Margin = new Thickness(0, 0, 8, 0) };
            foreach (var t in typeName) typeCombo.Items.Add(t);
            // A new cell starts at index 0, the first type in the list.
            typeCombo.SelectedIndex = existingCell != null ? (int)existingCell.Type : 0;
            inputLine.Children.Add(typeCombo);

            var sourceBox = new WpfTextBox { Width = 280, Margin = new Thickness(0, 0, 8, 0), Text = existingCell?.Source ?? "" };
            var browseBtn = new WpfButton { Content = "参照...", Width = 70 };
            browseBtn.Click += (s, e) => BrowseFor(typeCombo, sourceBox);
            inputLine.Children.Add(sourceBox);
            inputLine.Children.Add(browseBtn);
            rowPanel.Children.Add(inputLine);

            var clearBtn = new WpfButton { Content = "解除", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 60 };
            // An emptied source is saved as empty, and a monitor whose cells are empty in every
            // remembered split is removed on Apply.
            clearBtn.Click += (s, e) => sourceBox.Text = "";
            rowPanel.Children.Add(clearBtn);

            typeCombo.SelectionChanged += (s, e) =>
            {
                // システム情報・天気などファイル不要の種類では、参照欄を無効にして説明文を表示する
                var t = (WallpaperType)typeCombo.SelectedIndex;
                // The six types that need no file or URL; every other type keeps the source box
                // and browse button enabled.
                bool needsSource = t != WallpaperType.SystemInfo && t != WallpaperType.Weather && t != WallpaperType.Flyer && t != WallpaperType.Ime && t != WallpaperType.Calendar && t != WallpaperType.Memo;
                // A disabled box holds the explanatory text of a no-source type, not a source.
                if (needsSource && !sourceBox.IsEnabled) sourceBox.Text = "";
                sourceBox.IsEnabled = needsSource;
                browseBtn.IsEnabled = needsSource;
                sourceBox.Text = needsSource ? sourceBox.Text : t switch
                {
                    WallpaperType.Memo => "(セルを4分割してメモを表示。ダブルクリックで編集)",
                    WallpaperType.Calendar => "(セル全体にカレンダーを表示。ダブルクリックで予定を編集)",
                    WallpaperType.Ime => "(セル全体に現在のIME変換モード「あ/A」を大きく表示)",
                    WallpaperType.Flyer => "(セル全体に周辺のスーパー・ドラッグストアを表示。郵便番号は上部で設定)",
                    WallpaperType.Weather => "(セル全体に時刻・日付・天気を表示。郵便番号は上部で設定)",
                    _ => "(セル全体にCPU/GPU/メモリ情報を表示)"
                };
            };
            if (typeCombo.SelectedIndex == 4 || typeCombo.SelectedIndex == 5 || typeCombo.SelectedIndex == 6 || typeCombo.SelectedIndex == 7 || typeCombo.SelectedIndex == 9 || typeCombo.SelectedIndex == 10)
            {
                sourceBox.IsEnabled = false;
                browseBtn.IsEnabled = false;
                sourceBox.Text = typeCombo.SelectedIndex == 10 ? "(セルを4分割してメモを表示。ダブルクリックで編集)" : typeCombo.SelectedIndex == 9 ? "(セル全体にカレンダーを表示。ダブルクリックで予定を編集)" : typeCombo.SelectedIndex == 7 ? "(セル全体に現在のIME変換モード「あ/A」を大きく表示)" : typeCombo.SelectedIndex == 6 ? "(セル全体に周辺のスーパー・ドラッグストアを表示。郵便番号は上部で設定)" : typeCombo.SelectedIndex == 5 ? "(セル全体に時刻・日付・天気を表示。郵便番号は上部で設定)" : "(セル全体にCPU/GPU/メモリ情報を表示)";
            }

            // Only type and source are editable here; Muted and Volume are carried over from
            // stored cells in BtnApply_Click.
            row.CellRows.Add(new CellRow { TypeCombo = typeCombo, SourceBox = sourceBox });
            return rowPanel;
        }

        private void BrowseFor(System.Windows.Controls.ComboBox typeCombo, WpfTextBox sourceBox)
        {
            // The choice is made by the display text, so these comparisons depend on the strings
            // in typeName.
            var t = (string)typeCombo.SelectedItem!;
            if (t == "Web")
            {
                var url = InputBox("表示するURLまたはHTMLファイルのパスを入力してください:", sourceBox.Text);
                // Cancel leaves the box unchanged; OK writes the trimmed text, which may be empty.
                if (url != null) sourceBox.Text = url;
                return;
            }

            if (t == "NEWS")
            {
                var previousState = WindowState;
                // Minimizing moves this window out of the way of the browser page and the prompt;
                // the state is restored after the prompt closes.
                WindowState = WindowState.Minimized;
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://news.yahoo.co.jp/rss",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    // A failure to open the page is only logged, and the prompt is still shown.
                    Logger.Log($"NEWS RSS一覧ページを開けませんでした: {ex.Message}");
                }

                // Shown unowned and topmost at the bottom right, because an owned window would be
                // hidden while this window is minimized.
                var url = InputBox("表示されたページからRSSフィードのURLをコピーして入力してください:", sourceBox.Text, positionBottomRight: true);
                WindowState = previousState;
                // Brings the settings window back to the front after it is restored.
                Activate();
                if (url != null) sourceBox.Text = url;
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog();
            // Types without a listed filter keep the dialog's default filter.
            dlg.Filter = t switch
            {
                "動画" => "動画ファイル (*.mp4;*.wmv;*.avi;*.mov;*.mkv)|*.mp4;*.wmv;*.avi;*.mov;*.mkv|すべてのファイル (*.*)|*.*",
                "画像" => "画像ファイル (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp|すべてのファイル (*.*)|*.*",
                "GIF" => "GIFファイル (*.gif)|*.gif|すべてのファイル (*.*)|*.*",
                _ => dlg.Filter
            };
            // ShowDialog returns a nullable bool, and only true copies the chosen path.
            if (dlg.ShowDialog(this) == true)
                sourceBox.Text = dlg.FileName;
        }

        // 簡易入力ダイアログを表示する
        // positionBottomRight=true のときは画面右下（WorkAreaの右下、少し上に浮かせて、最前面）に出す
        private string? InputBox(string prompt, string defaultVal, bool positionBottomRight = false)
        {
            // 小さいダイアログウィンドウをコードで作る
            var dlg = new Window
            {
                Title = "URL / ファイルパス",
                Width = 440,
                Height = 150,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(24, 34, 48))
            };

            if (positionBottomRight)
            {
                dlg.Topmost = true;
                dlg.WindowStartupLocation = WindowStartupLocation.Manual;
                var wa = SystemParameters.WorkArea; // タスクバーを避けた作業領域
                // Example: with a work area ending at 1920 by 1040, Left is 1920 - 440 - 24 = 1456
                // and Top is 1040 - 150 - 24 = 866.
                dlg.Left = wa.Right - dlg.Width - 24;
                dlg.Top = wa.Bottom - dlg.Height - 24; // 画面右下、少し上
            }
            else
            {
                dlg.Owner = this;
                dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            var stack = new StackPanel { Margin = new Thickness(12) };
            stack.Children.Add(new WpfTextBlock
            {
                Text = prompt,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 0, 6),
                TextWrapping = TextWrapping.Wrap
            });
            var box = new WpfTextBox { Text = defaultVal };
            stack.Children.Add(box);

            var btnRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var ok = new WpfButton { Content = "OK", Width = 70, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var cancel = new WpfButton { Content = "キャンセル", Width = 70, IsCancel = true };

            // Set only by OK, so Cancel, Escape (IsCancel) and closing from the title bar all make
            // the method return null.
            bool okClicked = false;
            ok.Click += (s, e) => { okClicked = true; dlg.Close(); };
            cancel.Click += (s, e) => dlg.Close();

            btnRow.Children.Add(ok);
            btnRow.Children.Add(cancel);
            stack.Children.Add(btnRow);

            dlg.Content = stack;
            dlg.ShowDialog();

            // OK with blank input returns an empty string, not null.
            return okClicked ? box.Text.Trim() : null;
        }

        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            _settings.PauseOnFullscreen = ChkPauseFullscreen.IsChecked == true;
            AutostartHelper.SetEnabled(ChkAutostart.IsChecked == true);
            _settings.WeatherPostalCode = TxtWeatherPostalCode.Text.Trim();

            foreach (var kvp in _rows)
            {
                var device = kvp.Key;
                var row = kvp.Value;
                // The count comes from the current combo; row.CellRows has that many entries
                // because each selection change rebuilds it.
                int splitCount = SplitCountFromComboIndex(row.SplitCombo.SelectedIndex);

                // 既存のモニター設定を引き継ぎつつ、分割数とセル設定を上書きする。
                // 分割数ごとの既存の記憶を補ってから、今回の分割数のセル編集内容で更新する。
                var existing = _settings.GetFor(device);
                var newMon = new MonitorWallpaper { DeviceName = device, SplitMode = splitCount };
                var newCells = new List<WallpaperCell>();
                // Used only to carry Muted and Volume over by cell position.
                var existingCellsForThisSplit = GetCellsForSplit(existing, splitCount);
                for (int i = 0; i < row.CellRows.Count; i++)
                {
                    var cr = row.CellRows[i];
                    var t = (WallpaperType)cr.TypeCombo.SelectedIndex;
                    // The no-source types save an empty Source, so the explanatory text in their
                    // disabled box is never saved.
                    var src = (t == WallpaperType.SystemInfo || t == WallpaperType.Weather || t == WallpaperType.Flyer || t == WallpaperType.Ime || t == WallpaperType.Calendar || t == WallpaperType.Memo) ? "" : cr.SourceBox.Text.Trim();
                    var existingCell = existingCellsForThisSplit != null && i < existingCellsForThisSplit.Count ? existingCellsForThisSplit[i] : null;
                    // Cells with no stored counterpart start muted at volume 0.5.
                    newCells.Add(new WallpaperCell { Type = t, Source = src, Muted = existingCell?.Muted ?? true, Volume = existingCell?.Volume ?? 0.5 });
                }
                newMon.Cells = newCells;

                // Copies every remembered split so that switching splits does not lose the cells
                // saved for the others.
                if (existing?.CellsBySplitMode != null)
                {
                    foreach (var kv in existing.CellsBySplitMode)
                        newMon.CellsBySplitMode[kv.Key] = kv.Value;
                }
                // Keeps stored Cells under their old SplitMode when the dictionary lacked that
                // key. Example: SplitMode 2 with 2 cells and no key 2, now set to 4, keeps key 2
                // with the old cells and key 4 with the new ones.
                if (existing != null && !newMon.CellsBySplitMode.ContainsKey(existing.SplitMode) && existing.Cells.Count > 0)
                    newMon.CellsBySplitMode[existing.SplitMode] = existing.Cells;

                // The split being applied always overwrites its own entry with the edited cells.
                newMon.CellsBySplitMode[splitCount] = newCells;

                // ファイル不要の種類のセル、またはソースが1つでも設定されていれば
                // 設定として残す。それ以外は全セルが空なので解除扱い。
                bool anyRealOrSource = false;
                // Checks every remembered split, so a monitor stays configured if any split has a
                // no-source cell or a source.
                foreach (var cellsList in newMon.CellsBySplitMode.Values)
                {
                    if (cellsList.Exists(c => c.Type == WallpaperType.SystemInfo || c.Type == WallpaperType.Weather || c.Type == WallpaperType.Flyer || c.Type == WallpaperType.Ime || c.Type == WallpaperType.Calendar || c.Type == WallpaperType.Memo || !string.IsNullOrEmpty(c.Source)))
                    {
                        anyRealOrSource = true;
                        break;
                    }
                }
                if (!anyRealOrSource)
                {
                    // An empty configuration removes the monitor's entry instead of saving empty
                    // cells.
                    _settings.Monitors.RemoveAll(m => m.DeviceName == device);
                }
                else
                {
                    _settings.SetFor(newMon);
                }

                // 即時反映する
                _onApplyOne?.Invoke(newMon);
            }

            // One save after all monitors are processed.
            _settings.Save();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Holds the controls of one screen's card: its split selector, the panel holding the cell
        /// editors and one CellRow per cell.
        /// </summary>
        private class MonitorRow
        {
            public System.Windows.Controls.ComboBox SplitCombo = null!;
            public StackPanel CellsPanel = null!;
            public List<CellRow> CellRows = new();
        }

        /// <summary>
        /// The two controls BtnApply_Click reads for each cell.
        /// </summary>
        private class CellRow
        {
            public System.Windows.Controls.ComboBox TypeCombo = null!;
            public WpfTextBox SourceBox = null!;
        }
    }
}
