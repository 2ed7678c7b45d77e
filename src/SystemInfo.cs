/*
 * Lays out a system statistics panel with CPU, GPU and memory sections, each made of a header, a
 * line graph and a text block. Network and disk text columns sit side by side at the bottom.
 * BuildLayout sizes every box from the panel size and the number of fixed drives, then picks one
 * header font and one body font that fit sample texts in all boxes at once. Each refresh takes a
 * SystemSnapshot from the owned SystemMonitor, and ApplySnapshot writes it into the labels and
 * adds one point per graph. With autoRefresh on, a 1.2-second timer drives that refresh; otherwise
 * the caller runs CaptureSnapshot and ApplySnapshot itself.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace DesktopMediaPlayer
{
    // =========================================================================
    // PC 情報サイドバー — CPU/GPU/メモリ/ネットワーク/ディスクの統計パネル。
    // 値は SystemMonitor のスナップショットから取得し、タイマーで定期的に更新する。
    // =========================================================================

    internal sealed class SystemInfoPanel : Panel
    {
        /// <summary>
        /// Created and owned by the panel, and disposed with it.
        /// </summary>
        private readonly SystemMonitor _monitor;
        /// <summary>
        /// Null when autoRefresh is false, which is why Dispose uses a null-conditional call.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer;

        // CPU/GPU/メモリ 各セクション: ヘッダー + グラフ (MiniGraph) + テキスト
        private Label _cpuHeader, _cpuText, _gpuHeader, _gpuText, _memHeader, _memText;
        private Label _netHeader, _netText, _diskHeader, _diskText;
        private MiniGraph _cpuGraph, _gpuGraph, _memGraph;

        // 下端の安全余白。この分をレイアウトに使える高さから差し引く。既定は 0。
        private readonly int _bottomSafeMargin;

        /// <summary>
        /// Size and the bottom margin must be set before BuildLayout, which reads Width and Height
        /// once. The default size is 600x900.
        /// </summary>
        public SystemInfoPanel(bool autoRefresh = true, Size? targetSize = null, int bottomSafeMargin = 0)
        {
            _monitor = new SystemMonitor();

            // targetSize を渡すと親側で計算した矩形にぴったりサイズを合わせられる。
            _bottomSafeMargin = bottomSafeMargin;
            Size = targetSize ?? new Size(600, 900);
            BackColor = Color.FromArgb(14, 16, 20);

            BuildLayout();

            if (autoRefresh)
            {
                _timer = new System.Windows.Forms.Timer { Interval = 1200 };
                _timer.Tick += (s, e) => RefreshStats();
                _timer.Start();
                // Refreshes once immediately, so the labels are filled before the first tick 1.2 s
                // later.
                RefreshStats();
            }
        }

        private void BuildLayout()
        {
            int w = Math.Max(Width, 1);
            int h = Math.Max(Height, 1);

            int outerMargin = Clamp(w / 90, 10, 28);
            int innerWidth = w - outerMargin * 2;
            // Fixed drives are counted once here to size the disk box, and at least one line is
            // reserved even when none are found.
            int diskCount = Math.Max(CountFixedDrives(), 1);

            // 縦: [CPU ヘッダー][グラフ][テキスト][間隔][GPU ヘッダー][グラフ][テキスト]
            //     [間隔][メモリ ヘッダー][グラフ][テキスト][間隔][ネット][ディスク(ドライブ数)]
            float graphUnits = 1.8f + diskCount * 0.18f;
            // CPU, GPU and memory get 3 units each, and the bottom row gets graphUnits, which
            // grows by 0.18 per drive.
            float totalUnits = 9f + graphUnits;
            int spacing = Clamp(h / 140, 6, 24);
            // Three spacings are subtracted, one after each graph section.
            int usableHeight = h - outerMargin * 2 - spacing * 3 - _bottomSafeMargin;
            int cpuH = (int)(usableHeight * 3f / totalUnits);
            int gpuH = (int)(usableHeight * 3f / totalUnits);
            int memH = (int)(usableHeight * 3f / totalUnits);
            // Example: a 600x900 panel with two drives and no bottom margin gives outerMargin 10,
            // spacing 6, usableHeight 900-20-18 = 862, graphUnits 2.16 and totalUnits 11.16. That
            // makes cpuH = gpuH = memH = 231 and bottomH = 166.
            int bottomH = (int)(usableHeight * graphUnits / totalUnits);

            // 各セクションのヘッダー / グラフ / テキスト高さ（16% : 32% : 残り）
            int cpuHeaderH = (int)(cpuH * 0.16f);
            int cpuGraphH = (int)(cpuH * 0.32f);
            // Header and graph heights are truncated down and the text takes the remainder, so the
            // three add up exactly; for cpuH 231 they are 36, 73 and 122.
            int cpuTextH = cpuH - cpuHeaderH - cpuGraphH;
            int gpuHeaderH = (int)(gpuH * 0.16f);
            int gpuGraphH = (int)(gpuH * 0.32f);
            int gpuTextH = gpuH - gpuHeaderH - gpuGraphH;
            int memHeaderH = (int)(memH * 0.16f);
            int memGraphH = (int)(memH * 0.32f);
            int memTextH = memH - memHeaderH - memGraphH;
            int bottomHeaderH = (int)(bottomH * 0.26f);
            // The bottom header takes 26% and the text takes the rest, which is 43 and 123 for
            // bottomH 166.
            int bottomTextH = bottomH - bottomHeaderH;

            int gap = Clamp(w / 60, 10, 30);
            // The network and disk columns split the inner width around one gap. With innerWidth
            // 580 and gap 10, each column is 285.
            int columnWidth = (innerWidth - gap) / 2;

            // The sample is wider than any header ApplySnapshot writes, since names are cut to 30
            // characters plus an ellipsis.
            string cpuSample = "CPU: " + new string('W', 32);
            // One sample line per counted drive, so the body font leaves room for every disk line.
            string diskLines = string.Join("\r\n", Enumerable.Repeat("X: 9999/9999GB (100%)", diskCount));
            // All five headers share one font, so the box that is tightest for its sample decides
            // the size for all of them.
            Font headerFont = FitFontToSamples("メイリオ", FontStyle.Bold,
                (innerWidth, cpuHeaderH, cpuSample),
                (innerWidth, gpuHeaderH, cpuSample),
                (innerWidth, memHeaderH, "メモリ"),
                (columnWidth, bottomHeaderH, "ネットワーク"),
                (columnWidth, bottomHeaderH, "ディスク"));
            // The body font is shared the same way, and each sample has the line count and widest
            // form of the text ApplySnapshot writes into that box.
            Font bodyFont = FitFontToSamples("Consolas", FontStyle.Regular,
                (innerWidth, cpuTextH, "使用率  : 100%\r\n温度    : N/A(要管理者権限)\r\nクロック: 9999 MHz\r\nコア数  : 128"),
                (innerWidth, gpuTextH, "使用率  : 100%\r\n温度    : 100 °C\r\nVRAM    : 24576MB / 24576MB"),
                (innerWidth, memTextH, "使用量  : 999.9 / 999.9 GB\r\n使用率  : 100%"),
                (columnWidth, bottomTextH, "↑ 送信: 999999 KB/s\r\n↓ 受信: 999999 KB/s"),
                (columnWidth, bottomTextH, diskLines));

            int y = outerMargin;

            // CPU セクション
            (_cpuHeader, _cpuGraph, _cpuText) = AddGraphSection("CPU", Color.FromArgb(120, 210, 255),
                outerMargin, ref y, innerWidth, cpuHeaderH, cpuGraphH, cpuTextH, headerFont, bodyFont);
            // y now points just below the CPU text, because AddGraphSection moved it by the
            // section's total height.
            y += spacing;

            // GPU セクション
            (_gpuHeader, _gpuGraph, _gpuText) = AddGraphSection("GPU", Color.FromArgb(255, 170, 100),
                outerMargin, ref y, innerWidth, gpuHeaderH, gpuGraphH, gpuTextH, headerFont, bodyFont);
            y += spacing;

            // RAM セクション
            (_memHeader, _memGraph, _memText) = AddGraphSection("メモリ", Color.FromArgb(150, 230, 150),
                outerMargin, ref y, innerWidth, memHeaderH, memGraphH, memTextH, headerFont, bodyFont);
            y += spacing;

            // 下段
            int colY = y;
            (_netHeader, _netText) = AddTextSection("ネットワーク", outerMargin, ref colY,
                columnWidth, bottomHeaderH, bottomTextH, headerFont, bodyFont);

            // Both bottom columns start at the same y. Each keeps its own running y, so the disk
            // column sits beside the network one, not under it.
            int colY2 = y;
            (_diskHeader, _diskText) = AddTextSection("ディスク", outerMargin + columnWidth + gap, ref colY2,
                columnWidth, bottomHeaderH, bottomTextH, headerFont, bodyFont);
        }

        /// <summary>
        /// Adds header, graph and text stacked at x and advances y by their combined height, which
        /// is how BuildLayout places the next section.
        /// </summary>
        private (Label header, MiniGraph graph, Label text) AddGraphSection(
            string title, Color graphColor, int x, ref int y, int width,
            int headerH, int graphH, int textH, Font headerFont, Font bodyFont)
        {
            var header = new Label
            {
                Text = title,
                Location = new Point(x, y),
                Size = new Size(width, headerH),
                ForeColor = Color.White,
                Font = headerFont
            };
            Controls.Add(header); y += headerH;

            var graph = new MiniGraph(90) { Location = new Point(x, y), Size = new Size(width, graphH), LineColor = graphColor };
            Controls.Add(graph); y += graphH;

            var text = new Label
            {
                Location = new Point(x, y),
                Size = new Size(width, textH),
                ForeColor = Color.FromArgb(210, 225, 240),
                Font = bodyFont
            };
            Controls.Add(text); y += textH;

            return (header, graph, text);
        }

        /// <summary>
        /// Same as AddGraphSection without the graph.
        /// </summary>
        private (Label header, Label text) AddTextSection(
            string title, int x, ref int y, int width,
            int headerH, int textH, Font headerFont, Font bodyFont)
        {
            var header = new Label
            {
                Text = title,
                Location = new Point(x, y),
                Size = new Size(width, headerH),
                ForeColor = Color.White,
                Font = headerFont
            };
            Controls.Add(header); y += headerH;

            var text = new Label
            {
                Location = new Point(x, y),
                Size = new Size(width, textH),
                ForeColor = Color.FromArgb(210, 225, 240),
                Font = bodyFont
            };
            Controls.Add(text); y += textH;

            return (header, text);
        }

        /// <summary>
        /// 指定した複数の「サンプル文字列 + 枠サイズ」すべてに同時に収まる最大フォントサイズを返す。
        /// （1 つのサンプルだけで決めると、行数が多い別項目が枠からはみ出すため）
        /// </summary>
        private static Font FitFontToSamples(
            string family, FontStyle style,
            params (int width, int height, string sample)[] boxes)
        {
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // The search starts at 72pt and steps down by 0.5pt.
                float size = 72f;
                bool found = false;
                for (; size >= 5f; size -= 0.5f)
                {
                    bool fits = true;
                    using (Font f = new Font(family, size, style))
                    {
                        foreach (var (boxW, boxH, sample) in boxes)
                        {
                            SizeF sz = g.MeasureString(sample, f);
                            bool w = sz.Width <= boxW + 0.75f;
                            bool h = sz.Height <= boxH + 0.75f;
                            // A size is rejected as soon as any sample overflows its box in either
                            // direction, allowing 0.75px slack.
                            if (!h || !w) { fits = false; break; }
                        }
                    }
                    if (fits) { found = true; break; }
                }
                // When nothing fits, the loop exits at 4.5pt and this lifts it to the 5pt floor.
                // The chosen font then overflows at least one box, and the per-box sizes are
                // logged below.
                size = Math.Max(size, 5f);
                if (!found)
                {
                    // 下限（5pt）でも収まらなかった: 各枠の必要サイズをログに出す
                    using (Font f = new Font(family, size, style))
                    {
                        foreach (var (boxW, boxH, sample) in boxes)
                        {
                            SizeF sz = g.MeasureString(sample, f);
                            Logger.Log($"FitFontToSamples[{family}] NO-FIT box: " +
                                       $"need=({sz.Width:F0}x{sz.Height:F0}) " +
                                       $"have=({boxW}x{boxH}) sample=\"{sample.Replace("\r\n", "|")}\"");
                        }
                    }
                }
                // Every call logs the chosen point size, its pixel height and whether any size
                // fitted.
                var chosen = new Font(family, size, style);
                Logger.Log($"FitFontToSamples[{family}]: chosenPt={size:F1} font.Height(px)={chosen.Height} everFit={found}");
                return chosen;
            }
        }

        private static int Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }
        private static float Clamp(float v, float min, float max) { return Math.Max(min, Math.Min(max, v)); }

        /// <summary>
        /// Counts drives that report ready and fixed. If enumeration throws, 2 is assumed.
        /// </summary>
        private static int CountFixedDrives()
        {
            try
            {
                int count = 0;
                foreach (var d in System.IO.DriveInfo.GetDrives())
                {
                    if (d.IsReady && d.DriveType == System.IO.DriveType.Fixed) count++;
                }
                return count;
            }
            catch { return 2; }
        }

        /// <summary>
        /// Only reads the monitor and touches no control, unlike ApplySnapshot.
        /// </summary>
        public SystemSnapshot CaptureSnapshot()
        {
            return _monitor.GetSnapshot();
        }

        // ヘッダーに CPU/GPU 名、グラフの下に温度・使用率・クロック数などをテキストで表示する。
        public void ApplySnapshot(SystemSnapshot s)
        {
            _cpuHeader.Text = "CPU: " + Truncate(s.CpuName, 30);
            // A missing load is plotted as 0, so the graph still advances one point per refresh.
            _cpuGraph.AddValue(s.CpuLoadPercent ?? 0);
            // The temperature line shows an admin-rights hint when the CPU temperature is missing.
            // The core count is the length of CpuCoreLoads.
            _cpuText.Text =
                $"使用率  : {Fmt(s.CpuLoadPercent, "F0", "%")}\r\n" +
                $"温度    : {(s.CpuTempC.HasValue ? Fmt(s.CpuTempC, "F0", " °C") : "N/A(要管理者権限)")}\r\n" +
                $"クロック: {Fmt(s.CpuClockMHz, "F0", " MHz")}\r\n" +
                $"コア数  : {s.CpuCoreLoads.Count}";

            _gpuHeader.Text = "GPU: " + Truncate(s.GpuName, 30);
            _gpuGraph.AddValue(s.GpuLoadPercent ?? 0);
            // The VRAM total is appended only when known, so a missing total leaves just the used
            // value.
            _gpuText.Text =
                $"使用率  : {Fmt(s.GpuLoadPercent, "F0", "%")}\r\n" +
                $"温度    : {Fmt(s.GpuTempC, "F0", " °C")}\r\n" +
                $"VRAM    : {Fmt(s.GpuMemoryUsedMB, "F0", "MB")}" +
                (s.GpuMemoryTotalMB.HasValue ? $" / {s.GpuMemoryTotalMB:F0}MB" : "");

            _memHeader.Text = "メモリ";
            // Memory fields are plain doubles, so they are never shown as N/A.
            _memGraph.AddValue((float)s.MemoryUsagePercent);
            _memText.Text =
                $"使用量  : {s.MemoryUsedGB:F1} / {s.MemoryTotalGB:F1} GB\r\n" +
                $"使用率  : {s.MemoryUsagePercent:F0}%";

            _netText.Text =
                $"↑ 送信: {Fmt(s.NetworkUploadKBs, "F0", " KB/s")}\r\n" +
                $"↓ 受信: {Fmt(s.NetworkDownloadKBs, "F0", " KB/s")}";

            var disksSb = new StringBuilder();
            foreach (var d in s.Disks)
            {
                disksSb.AppendLine($"{d.Name} {d.UsedGB:F0}/{d.TotalGB:F0}GB ({d.UsagePercent:F0}%)");
            }
            // AppendLine leaves a trailing line break, and an empty disk list shows the
            // unavailable text instead.
            _diskText.Text = disksSb.Length > 0 ? disksSb.ToString() : "(取得不可)";
        }

        // 最新の測定値を取得して再描画する。
        public void RefreshStats()
        {
            // When called from the timer this runs on the UI thread, because a WinForms timer
            // raises Tick there.
            ApplySnapshot(CaptureSnapshot());
        }

        private static string Fmt(float? v, string format, string suffix)
        {
            if (!v.HasValue) return "N/A";
            // Formats with the current culture.
            return v.Value.ToString(format) + suffix;
        }

        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "-";
            // Longer names keep the first max characters plus an ellipsis, so a 40-character name
            // becomes 31 characters. Null or empty shows a dash.
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        protected override void Dispose(bool disposing)
        {
            // Labels do not own the fonts they are given, so the header and body fonts that every
            // section shares are released after the labels.
            Font[] fonts = disposing ? new[] { _cpuHeader.Font, _cpuText.Font } : new Font[0];
            if (disposing)
            {
                _timer?.Dispose();
                _monitor?.Dispose();
            }
            base.Dispose(disposing);
            // The two fonts are read before base.Dispose disposes the child labels and are
            // released after it. With disposing false, nothing is freed here.
            foreach (Font font in fonts) font.Dispose();
        }
    }

    /// <summary>
    /// One disk line: the name, used and total size in GB with no decimals, and the usage
    /// percentage.
    /// </summary>
    internal sealed class DiskInfo
    {
        public string Name;
        public double UsedGB;
        public double TotalGB;
        public double UsagePercent;
    }

    /// <summary>
    /// ApplySnapshot shows missing nullable values as N/A. Both lists start empty, so a snapshot
    /// without disks shows the unavailable text.
    /// </summary>
    internal sealed class SystemSnapshot
    {
        public string CpuName;
        public float? CpuTempC;
        public float? CpuLoadPercent;
        public float? CpuClockMHz;
        public List<float> CpuCoreLoads = new List<float>();

        public string GpuName;
        public float? GpuTempC;
        public float? GpuLoadPercent;
        public float? GpuMemoryUsedMB;
        public float? GpuMemoryTotalMB;

        public double MemoryTotalGB;
        public double MemoryUsedGB;
        public double MemoryUsagePercent;

        public string MotherboardName;
        public float? MotherboardTempC;

        public float? NetworkUploadKBs;
        public float? NetworkDownloadKBs;

        public List<DiskInfo> Disks = new List<DiskInfo>();
    }
}
