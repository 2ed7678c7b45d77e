/*
 * Builds one borderless desktop window per monitor and fills it with a grid of cell players. The
 * constructor finds the desktop parent window once. AttachToDesktop must then run to create the
 * handle, reparent it under that window and position it. LoadWallpaper may run any number of
 * times; each time it disposes the previous grid before building a new one from the saved
 * MonitorWallpaper. Pause, Resume and SetCellMuted act on the players of the current grid, and
 * CloseWallpaper tears down the players before the window itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// One borderless full-screen form attached to a specific monitor's desktop layer.
    /// Owns a grid of 1, 2 or 4 cells (even split), each hosting its own player.
    /// </summary>
    sealed class WallpaperForm : Form
    {
        /// <summary>
        /// Flags for the SetWindowPos call in AttachToDesktop: keep the current z-order, don't
        /// activate the window, and make Windows recompute the frame after the reparent.
        /// </summary>
        const uint SWP_NOZORDER = 0x0004;
        const uint SWP_NOACTIVATE = 0x0010;
        const uint SWP_FRAMECHANGED = 0x0020;
        const int SW_SHOW = 5;

        /// <summary>
        /// Fixed for the form's life: the target screen, the desktop windows found in the
        /// constructor, and the chosen parent handle, which is zero when none was found.
        /// </summary>
        readonly Screen _screen;
        readonly WorkerWAttacher.DesktopInfo _desktop;
        readonly IntPtr _parentHwnd;

        public string DeviceName => _screen.DeviceName;
        public bool IsAttached { get; private set; }

        /// <summary>
        /// Players in row-major grid order, so an index here matches an index in the saved Cells
        /// list and in SetCellMuted.
        /// </summary>
        readonly List<WallpaperCellPlayer> _cells = new List<WallpaperCellPlayer>();
        TableLayoutPanel? _grid;

        public WallpaperForm(Screen screen)
        {
            _screen = screen;

            // Discover the desktop parent once at construction; used by AttachToDesktop.
            _desktop = WorkerWAttacher.Discover();
            // Progman becomes the parent only when discovery reports the raised-desktop layout;
            // otherwise WorkerW is used. Either may be zero, which leaves the form unattached.
            _parentHwnd = _desktop.IsRaisedDesktopWithLayeredShellView
                ? _desktop.Progman
                : _desktop.WorkerW;

            // Hands the shell view handle from this discovery to the mouse hook; each new form
            // repeats this with its own discovery.
            GlobalMouseHook.SetDesktopShellView(_desktop.ShellDllDefView);

            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // These are screen coordinates and hold only while the form is top-level;
            // AttachToDesktop re-places the window once it is parented.
            Bounds = screen.Bounds;
            BackColor = Color.Black;
        }

        public void AttachToDesktop()
        {
            // Reading Handle creates the native window, which the reparent and SetWindowPos calls
            // below need.
            IntPtr ownHwnd = Handle; // force handle creation
            // With no parent found, the reparent and offset are skipped and the form is simply
            // shown at the Bounds set in the constructor.
            IsAttached = _parentHwnd != IntPtr.Zero;

            if (IsAttached)
            {
                WorkerWAttacher.Attach(_desktop, ownHwnd);

                // Parenting makes coordinates parent-client-relative; since the desktop
                // parent (Progman/WorkerW) spans the entire virtual screen, shift so our window covers
                // only this monitor's bounds.
                Win32.GetWindowRect(_parentHwnd, out Win32.RECT parentRect);
                // Example: with a monitor left of the primary, the parent rect may start at X =
                // -1920; for the primary at X = 0 the offset is 0 - (-1920) = 1920 client pixels.
                int offsetX = _screen.Bounds.X - parentRect.Left;
                int offsetY = _screen.Bounds.Y - parentRect.Top;

                Win32.SetWindowPos(ownHwnd, IntPtr.Zero, offsetX, offsetY,
                    _screen.Bounds.Width, _screen.Bounds.Height,
                    SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            }
            Win32.ShowWindow(ownHwnd, SW_SHOW);

            Win32.GetWindowRect(ownHwnd, out Win32.RECT actual);
            Logger.Log($"WallpaperForm attach [{DeviceName}]: attached={IsAttached} " +
                $"hwnd=0x{ownHwnd.ToInt64():X} actualRect=({actual.Left},{actual.Top},{actual.Right},{actual.Bottom})");
        }

        /// <summary>Rebuilds the cell grid for the wallpaper's split mode, loading each cell's saved source (if any).</summary>
        public void LoadWallpaper(MonitorWallpaper wallpaper,
                                   Action? onSettingsChanged = null,
                                   Func<string>? getWeatherPostalCode = null)
        {
            ClearGrid();

            // Zero or negative split modes count as one cell. 4 gives 2×2, 1 gives 1×1, and any
            // other value, such as 2 or 3, gives one row of two columns.
            int splitMode = wallpaper.SplitMode <= 0 ? 1 : wallpaper.SplitMode;
            int rows = splitMode == 4 ? 2 : 1;
            int columns = splitMode == 1 ? 1 : 2;

            _grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = rows,
                ColumnCount = columns,
                BackColor = Color.Black,
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // Equal percentage rows and columns give each cell the same share: 2×2 gives 50% by
            // 50%.
            for (int i = 0; i < rows; i++)
                _grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            for (int i = 0; i < columns; i++)
                _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            Controls.Add(_grid);

            int count = rows * columns;
            for (int i = 0; i < count; i++)
            {
                var player = new WallpaperCellPlayer(DeviceName, onSettingsChanged, getWeatherPostalCode);
                player.Container.Margin = Padding.Empty;
                // Row-major placement: with two columns, index 3 goes to column 1, row 1.
                _grid.Controls.Add(player.Container, i % columns, i / columns);
                _cells.Add(player);

                // Saved cells beyond the grid's count are ignored, and grid cells past the end of
                // the saved list stay as empty players.
                if (i < wallpaper.Cells.Count)
                {
                    var cellData = wallpaper.Cells[i];
                    // These types load with no source. Any other type loads only when Source is
                    // non-empty, so a cell without a source stays blank.
                    bool shouldLoad = cellData.Type == WallpaperType.SystemInfo
                        || cellData.Type == WallpaperType.Weather
                        || cellData.Type == WallpaperType.Flyer
                        || cellData.Type == WallpaperType.Ime
                        || cellData.Type == WallpaperType.Calendar
                        || cellData.Type == WallpaperType.Memo
                        || !string.IsNullOrEmpty(cellData.Source);
                    if (shouldLoad)
                        player.Load(cellData);
                }
            }
        }

        /// <summary>Applies per-cell mute to a single cell. No-op for an out-of-range cell.</summary>
        public void SetCellMuted(int cellIndex, bool muted, double volume)
        {
            if (cellIndex >= 0 && cellIndex < _cells.Count)
                _cells[cellIndex].SetMuted(muted, volume);
        }

        /// <summary>Disposes every cell and removes the grid.</summary>
        public void Clear()
        {
            ClearGrid();
        }

        /// <summary>
        /// Disposes the players before the grid, so repeated LoadWallpaper calls never stack grids;
        /// with nothing loaded it does nothing.
        /// </summary>
        void ClearGrid()
        {
            foreach (var player in _cells)
                player.Dispose();
            _cells.Clear();

            if (_grid != null)
            {
                Controls.Remove(_grid);
                _grid.Dispose();
                _grid = null;
            }
        }

        public void Pause()
        {
            foreach (var cell in _cells)
                cell.Pause();
        }

        public void Resume()
        {
            foreach (var cell in _cells)
                cell.Resume();
        }

        /// <summary>Stops every cell and destroys this desktop window.</summary>
        public void CloseWallpaper()
        {
            // Players are disposed while the window still exists, and only then is the form closed
            // and disposed.
            ClearGrid();
            Close();
            Dispose();
        }
    }
}
