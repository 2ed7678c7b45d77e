/*
 * Shows one grid cell's content inside the black Container panel. Load picks a control by the
 * cell's type (a libvlc video surface, a picture, a browser or one of several info panels), adds
 * it to Container and starts WinForms timers that keep the panel current. Pause and Resume stop
 * and restart those timers, the video and GIF animation together, and the _paused flag keeps
 * timers created while paused from starting. The constructor registers with GlobalMouseHook, which
 * routes desktop clicks here; double- and middle-click work is queued with BeginInvoke before it
 * hit-tests the panel and opens dialogs or popups. Dispose stops the timers, unsubscribes from the
 * store events, releases the player and unregisters from the hook, and a second call does nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace DesktopMediaPlayer
{
    /// <summary>
    /// One cell of a WallpaperForm grid. Shows a video, picture, GIF, web page or info panel in a
    /// black container, and handles the desktop clicks GlobalMouseHook forwards to it.
    /// </summary>
    sealed class WallpaperCellPlayer : IDisposable
    {
        /// <summary>
        /// Both the rewind timer's interval and the unit of each backward step: a tick moves back
        /// |speed| × 100 ms of video, so speed -2 steps back 200 ms every 100 ms, which rewinds at
        /// twice real time.
        /// </summary>
        const int RewindStepMs = 100;

        /// <summary>One libvlc instance serves every video cell.</summary>
        static LibVLC? _libVlc;

        readonly string _deviceName;
        readonly Action? _onSettingsChanged;
        /// <summary>
        /// Read on every weather and flyer tick through PostalCode, so a changed postal code is
        /// used from the next refresh on.
        /// </summary>
        readonly Func<string>? _getWeatherPostalCode;
        /// <summary>
        /// Every timer Load starts through StartTimer; Pause, Resume and Dispose act on all of them
        /// together.
        /// </summary>
        readonly List<Timer> _timers = new List<Timer>();
        /// <summary>
        /// Kept out of _timers because it may run only while the speed is negative; Resume decides
        /// separately whether to start it.
        /// </summary>
        readonly Timer _rewindTimer = new Timer { Interval = RewindStepMs };

        WallpaperCell? _cell;
        Control? _content;
        MediaPlayer? _player;
        Media? _media;
        /// <summary>
        /// Set by the middle-click popup; a positive value goes to libvlc as its rate, a negative
        /// one is carried out by _rewindTimer.
        /// </summary>
        float _speed = 1f;
        /// <summary>
        /// Stores returned by the last flyer refresh, shown in the popup a double-click on that
        /// panel opens.
        /// </summary>
        List<StoreInfo>? _stores;
        /// <summary>
        /// Last IME mode shown; it is passed back to GetMode and compared so the panel is redrawn
        /// only when the mode changes.
        /// </summary>
        string _imeMode = "";
        /// <summary>
        /// Day picked by a double-click on the calendar; store changes redraw with it, and it is
        /// cleared when the day rolls over.
        /// </summary>
        DateTime? _scheduleDate;
        /// <summary>
        /// Starts as default(DateTime), which never equals Today, so the first calendar tick always
        /// draws.
        /// </summary>
        DateTime _shownDay;
        bool _paused;
        /// <summary>
        /// Set by any mouse-move notification and cleared only by NotifyMouseLeave.
        /// </summary>
        bool _pointerOver;
        bool _disposed;

        /// <summary>
        /// Created with the player and filled by Load; the grid places it, and BottomSafeMargin
        /// reads its Parent and Bottom.
        /// </summary>
        public Control Container { get; } = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };

        public WallpaperCellPlayer(string deviceName, Action? onSettingsChanged, Func<string>? getWeatherPostalCode)
        {
            _deviceName = deviceName;
            _onSettingsChanged = onSettingsChanged;
            _getWeatherPostalCode = getWeatherPostalCode;
            // libvlc has no reverse play, so a negative speed pauses and steps back on this timer.
            _rewindTimer.Tick += (s, e) =>
            {
                // Null unless a video cell loaded. Example: at 5000 ms with speed -1.5 a tick sets
                // 5000 - 150 = 4850; Math.Max holds the position at 0 once the start is reached.
                if (_player != null)
                    _player.Time = Math.Max(0, _player.Time - (long)(Math.Abs(_speed) * RewindStepMs));
            };
            // Registered before any Load, so the hook can reach this instance while it has no
            // content; only Dispose unregisters it.
            GlobalMouseHook.Register(this);
        }

        string PostalCode => _getWeatherPostalCode?.Invoke() ?? "";

        /// <summary>Fills the container by the cell's type. A source that fails to load is logged and the cell stays black.</summary>
        public void Load(WallpaperCell cell)
        {
            // Stored before the switch so ApplyAudio, called from LoadVideo, already sees this
            // cell's mute and volume.
            _cell = cell;
            try
            {
                // Panels are sized from Container.Size and BottomSafeMargin when they are created,
                // so the layout only fits if Container already sits in its laid-out grid when Load
                // runs.
                switch (cell.Type)
                {
                    case WallpaperType.Video:
                        // LoadVideo throws for a missing local file; that lands in the catch below
                        // and leaves the cell black.
                        LoadVideo(cell.Source!);
                        break;
                    case WallpaperType.Image:
                    case WallpaperType.Gif:
                        // PictureBox animates a GIF by itself while it is enabled.
                        var picture = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
                        // The control is added before loading, so a failing source leaves an empty
                        // black picture in place.
                        SetContent(picture);
                        picture.Load(cell.Source);
                        break;
                    case WallpaperType.Web:
                        var browser = new WebBrowser { ScriptErrorsSuppressed = true };
                        SetContent(browser);
                        browser.Navigate(cell.Source);
                        break;
                    case WallpaperType.SystemInfo:
                        SetContent(new SystemInfoPanel(true, Container.Size, BottomSafeMargin()));
                        break;
                    case WallpaperType.Weather:
                        var weather = new WeatherPanel(Container.Size, BottomSafeMargin());
                        SetContent(weather);
                        // The async lambda runs as async void: StartTimer's call returns at the
                        // first await, so the try/catch around the switch covers only the part
                        // before it.
                        StartTimer(1000, async () =>
                        {
                            string postal = PostalCode;
                            weather.RefreshClock();
                            await weather.FetchWeatherIfDueAsync(postal, null);
                            // The panel may have been disposed by Dispose while the fetch was
                            // awaited, so drawing is skipped then.
                            if (!weather.IsDisposed) weather.ApplyWeatherDisplay(postal);
                        });
                        break;
                    case WallpaperType.Flyer:
                        var stores = new StorePanel(Container.Size, BottomSafeMargin());
                        SetContent(stores);
                        StartTimer(1000, async () =>
                        {
                            string postal = PostalCode;
                            await stores.FetchStoresIfDueAsync(postal);
                            // The list kept here feeds the popup that a double-click on the flyer
                            // panel opens.
                            if (!stores.IsDisposed) _stores = stores.ApplyStoreDisplay(postal);
                        });
                        break;
                    case WallpaperType.Ime:
                        var ime = new ImeStatusPanel(Container.Size, BottomSafeMargin());
                        SetContent(ime);
                        StartTimer(200, () =>
                        {
                            Form? form = Container.FindForm();
                            // Until the form has a window handle, IntPtr.Zero is passed along with
                            // the last known mode.
                            string mode = ImeStatusService.GetMode(form != null && form.IsHandleCreated ? form.Handle : IntPtr.Zero, _imeMode);
                            // Polled every 200 ms; returning early keeps the panel from being
                            // redrawn on every poll.
                            if (mode == _imeMode) return;
                            _imeMode = mode;
                            ime.Apply(mode);
                        });
                        break;
                    case WallpaperType.News:
                        var news = new NewsPanel(Container.Size, BottomSafeMargin());
                        SetContent(news);
                        StartTimer(1000, async () =>
                        {
                            await news.FetchIfDueAsync(cell.Source!);
                            if (!news.IsDisposed) news.ApplyDisplay(cell.Source!);
                        });
                        // Titles stop scrolling while the pointer is over the cell, so one can be
                        // double-clicked.
                        StartTimer(30, () => { if (!_pointerOver) news.AdvanceScroll(1); });
                        break;
                    case WallpaperType.Calendar:
                        var calendar = new CalendarPanel(Container.Size, BottomSafeMargin());
                        SetContent(calendar);
                        // A static event: without the matching unsubscribe in Dispose the store
                        // would keep this player alive and keep calling it.
                        CalendarStore.Changed += OnCalendarChanged;
                        StartTimer(1000, () =>
                        {
                            // Checked once a second; on a new day the picked date is dropped and
                            // the panel redrawn for today.
                            if (_shownDay == DateTime.Today) return;
                            _shownDay = DateTime.Today;
                            _scheduleDate = null;
                            calendar.ApplyDisplay();
                        });
                        break;
                    case WallpaperType.Memo:
                        var memo = new MemoPanel(Container.Size, BottomSafeMargin());
                        SetContent(memo);
                        memo.ApplyDisplay();
                        // Memo cells need no timer; they redraw only when MemoStore raises
                        // Changed.
                        MemoStore.Changed += OnMemoChanged;
                        break;
                }
            }
            catch (Exception ex)
            {
                // Anything thrown while building the content is logged with the screen's device
                // name; the cell keeps whatever was added before the throw.
                Logger.Log($"WallpaperCellPlayer load failed [{_deviceName}] {cell.Type} '{cell.Source}': {ex.Message}");
            }
        }

        void LoadVideo(string source)
        {
            // A drive path such as C:\v.mp4 parses as a file URI, so IsFile makes it a path that
            // must exist; an http or rtsp address skips the existence check and is opened as a
            // location.
            bool isUrl = Uri.TryCreate(source, UriKind.Absolute, out Uri? uri) && !uri.IsFile;
            if (!isUrl && !File.Exists(source))
                throw new FileNotFoundException("Video not found", source);

            var surface = new Panel { BackColor = Color.Black };
            SetContent(surface);
            // Made by the first video cell of the process and shared afterwards; Dispose never
            // releases it.
            _libVlc ??= new LibVLC();
            _media = new Media(_libVlc, source, isUrl ? FromType.FromLocation : FromType.FromPath);
            // libvlc's input-repeat option replays the media up to 65535 times, which keeps the
            // wallpaper looping.
            _media.AddOption(":input-repeat=65535");
            // Reading surface.Handle creates the panel's native window, which libvlc then draws
            // into.
            _player = new MediaPlayer(_media) { Hwnd = surface.Handle };
            // Playback errors are only logged; the cell stays on its last frame or black.
            _player.EncounteredError += (s, e) => Logger.Log($"WallpaperCellPlayer video error [{_deviceName}] '{source}'");
            _player.Play();
            // Applied after Play so the cell's saved mute and volume override libvlc's defaults.
            ApplyAudio();
        }

        void SetContent(Control content)
        {
            content.Dock = DockStyle.Fill;
            // Only the last control set is kept as _content, which Pause, OnDoubleClick and
            // Dispose inspect by type.
            _content = content;
            Container.Controls.Add(content);
        }

        void StartTimer(int intervalMs, Action tick)
        {
            var timer = new Timer { Interval = intervalMs };
            timer.Tick += (s, e) => tick();
            _timers.Add(timer);
            // A timer made while paused is only listed; Resume starts it with the rest.
            if (!_paused) timer.Start();
            // The first tick runs at once so the panel is filled without waiting a whole interval.
            tick();
        }

        /// <summary>
        /// The height the taskbar takes off the bottom of this cell's screen when the cell reaches
        /// that bottom (the grid spans the screen), else 0.
        /// </summary>
        int BottomSafeMargin()
        {
            // The screen is found by device name; an unknown name or a Container without a parent
            // gives 0.
            Screen? screen = Screen.AllScreens.FirstOrDefault(s => s.DeviceName == _deviceName);
            Control? grid = Container.Parent;
            // A cell whose bottom is above the grid's client height is not in the bottom row, so
            // nothing of it lies under the taskbar.
            if (screen == null || grid == null || Container.Bottom < grid.ClientSize.Height)
                return 0;
            // Example: bounds bottom 1080 and working area bottom 1040 give a 40-pixel margin; a
            // taskbar at the side or top gives 0.
            return screen.Bounds.Bottom - screen.WorkingArea.Bottom;
        }

        /// <summary>
        /// Redraws with the remembered picked day, or with null when none is picked.
        /// </summary>
        void OnCalendarChanged() => (_content as CalendarPanel)?.ApplyDisplay(_scheduleDate);

        void OnMemoChanged() => (_content as MemoPanel)?.ApplyDisplay();

        void ApplyAudio()
        {
            if (_player == null || _cell == null) return;
            _player.Mute = _cell.Muted;
            // Volume is kept as a fraction: 0.35 becomes 35 for libvlc.
            _player.Volume = (int)Math.Round(_cell.Volume * 100);
        }

        public void SetMuted(bool muted, double volume)
        {
            if (_cell == null) return;
            // Written into the cell object itself, so whatever later saves the settings sees the
            // new values.
            _cell.Muted = muted;
            _cell.Volume = volume;
            ApplyAudio();
        }

        public void Pause()
        {
            // A repeated Pause does nothing, so Resume always undoes exactly one Pause.
            if (_paused) return;
            _paused = true;
            foreach (var timer in _timers) timer.Stop();
            _rewindTimer.Stop();
            _player?.SetPause(true);
            // A disabled PictureBox stops animating its GIF.
            if (_content is PictureBox picture) picture.Enabled = false;
        }

        public void Resume()
        {
            if (!_paused) return;
            _paused = false;
            foreach (var timer in _timers) timer.Start();
            // While rewinding the player stays paused and only the rewind timer restarts;
            // otherwise the player itself resumes.
            if (_speed < 0) _rewindTimer.Start();
            else _player?.SetPause(false);
            if (_content is PictureBox picture) picture.Enabled = true;
        }

        public bool ContainsScreenPoint(Point screenPoint)
        {
            if (_disposed) return false;
            // The hook uses this to route clicks; a disposed cell claims no point.
            return Container.RectangleToScreen(Container.ClientRectangle).Contains(screenPoint);
        }

        /// <summary>
        /// Acts after the hook callback has returned: a dialog opened inside a low-level hook
        /// would hold up every mouse event of the system.
        /// </summary>
        public void NotifyDoubleClick(Point screenPoint)
        {
            // The work is posted to the thread that owns Container, so the hook callback can
            // return before any dialog opens.
            Container.BeginInvoke((Action)(() => OnDoubleClick(screenPoint)));
        }

        void OnDoubleClick(Point screenPoint)
        {
            // The posted call can run after Dispose, hence the check.
            if (_disposed || _content == null) return;
            // The panels hit-test in their own client coordinates.
            Point point = _content.PointToClient(screenPoint);
            switch (_content)
            {
                case MemoPanel memo:
                    int? slot = memo.HitTestSlot(point);
                    if (slot == null) return;
                    using (var dlg = new MemoEditDialog(MemoStore.Slots[slot.Value]))
                    {
                        // The slot changes only when the dialog closes with OK.
                        if (dlg.ShowDialog() == DialogResult.OK)
                            MemoStore.SetSlot(slot.Value, dlg.ResultText);
                    }
                    break;
                case CalendarPanel calendar:
                    DateTime? date = calendar.HitTestDate(point);
                    // A click outside the day cells opens the calendar popup instead of adding an
                    // event.
                    if (date == null)
                    {
                        new CalendarPopup().ShowAt(screenPoint);
                        return;
                    }
                    // Remembered so that redraws after the store changes keep this day selected.
                    _scheduleDate = date;
                    calendar.ApplyDisplay(date);
                    using (var dlg = new CalendarAddEventDialog(date.Value))
                    {
                        if (dlg.ShowDialog() == DialogResult.OK)
                            CalendarStore.Add(date.Value, dlg.ResultTime, dlg.ResultText);
                    }
                    break;
                case StorePanel _:
                    // No popup until a flyer refresh has returned at least one store.
                    if (_stores != null && _stores.Count > 0)
                        new StoreLinksPopup(_stores).ShowAt(screenPoint);
                    break;
                case NewsPanel news:
                    NewsItem item = news.HitTestRow(point);
                    // A click beside every row gives null, and a row without a link is ignored as
                    // well.
                    if (string.IsNullOrEmpty(item?.Link)) return;
                    try
                    {
                        // With UseShellExecute the link opens in the system's default handler; a
                        // failure is only logged.
                        Process.Start(new ProcessStartInfo(item!.Link) { UseShellExecute = true });
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"WallpaperCellPlayer news open failed: {ex.Message}");
                    }
                    break;
            }
        }

        public void NotifyMiddleClick(Point screenPoint)
        {
            Container.BeginInvoke((Action)(() =>
            {
                // Only video cells react; other content types have no player.
                if (_disposed || _player == null || _cell == null) return;
                // A muted cell shows 0 in the popup even though its stored volume is kept.
                int volumePct = _cell.Muted ? 0 : (int)Math.Round(_cell.Volume * 100);
                new VolumePopup(volumePct, OnVolumeChanged, _player.IsSeekable, _speed, OnSpeedChanged).ShowAt(screenPoint);
            }));
        }

        void OnVolumeChanged(int volumePct)
        {
            // 0 from the popup mutes (Volume 0.0); 60 unmutes and sets 0.6. The settings callback
            // then lets the owner save them.
            SetMuted(volumePct == 0, volumePct / 100.0);
            _onSettingsChanged?.Invoke();
        }

        /// <summary>
        /// The speed is stored even while paused, so Resume later picks the rewind timer or the
        /// player by its sign.
        /// </summary>
        void OnSpeedChanged(float speed)
        {
            if (_player == null) return;
            _speed = speed;
            // Stopped first so that moving from a negative to a positive speed ends the stepping.
            _rewindTimer.Stop();
            if (speed > 0)
            {
                _player.SetRate(speed);
                // A paused cell stays paused; the new rate takes effect on Resume.
                if (!_paused) _player.SetPause(false);
            }
            else
            {
                _player.SetPause(true);
                // The player stays paused; only the timer moves the position, and only while the
                // cell is not paused.
                if (!_paused) _rewindTimer.Start();
            }
        }

        public void NotifyMouseMove(Point screenPoint) => _pointerOver = true;

        public void NotifyMouseLeave() => _pointerOver = false;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Timers go first so no tick touches a control that is about to be disposed.
            foreach (var timer in _timers) timer.Dispose();
            _timers.Clear();
            _rewindTimer.Dispose();
            // Unsubscribing a handler that was never added does nothing, so this holds for every
            // cell type.
            CalendarStore.Changed -= OnCalendarChanged;
            MemoStore.Changed -= OnMemoChanged;
            if (_player != null)
            {
                // The player is stopped and disposed before its media.
                _player.Stop();
                _player.Dispose();
            }
            _media?.Dispose();
            (_content as PictureBox)?.Image?.Dispose();
            // Disposing Container also disposes the content control inside it.
            Container.Dispose();
            // Done last, after every resource this player holds has been released.
            GlobalMouseHook.Unregister(this);
        }
    }
}
