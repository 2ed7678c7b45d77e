/*
 * Tests that build WallpaperCell descriptions, show them on a WallpaperForm through
 * Ui.ShowWallpaper, and check what each cell type puts in its container: a VLC MediaPlayer,
 * picture boxes, and the system-info, IME, news, calendar and memo panels. The tests reach private
 * fields by name through Ui.Field and poll with Ui.WaitFor. Renaming one of those fields breaks
 * the test that reads it. CalendarStore and MemoStore are static and shared across tests, so the
 * tests add their own entries and reset the store's cache by reflection where a file is swapped.
 * Each form or popup is closed in a finally block, so a failed assertion does not leave a window
 * behind.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using Xunit;

namespace DesktopMediaPlayer.Tests
{
    /// <summary>Each cell type through WallpaperForm.LoadWallpaper, shown as the program shows it.</summary>
    public class WallpaperCellTests
    {
        /// <summary>
        /// Base64 text that Convert.FromBase64String turns into the bytes of anim.gif for the Gif
        /// cell.
        /// </summary>
        const string AnimatedGif = "R0lGODlhAgACAIAAAP8AAAAA/yH/C05FVFNDQVBFMi4wAwEAAAAh+QQACgAAACwAAAAAAgACAAACAwQABQAh+QQACgAAACwAAAAAAgACAAACA0wSBQA7";

        /// <summary>
        /// Resolved under the test assembly's base directory, so TestData/clip.mp4 has to be copied
        /// to the output folder.
        /// </summary>
        static string Clip => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", "clip.mp4");

        static void Close(WallpaperForm form) => Ui.Run(() => form.CloseWallpaper());

        [Fact]
        public void MediaCellsPlayAndFollowMutePauseAndResume()
        {
            string png = Path.Combine(TestFolders.Root, "still.png");
            using (var bitmap = new Bitmap(8, 6)) bitmap.Save(png, ImageFormat.Png);
            string gif = Path.Combine(TestFolders.Root, "anim.gif");
            File.WriteAllBytes(gif, Convert.FromBase64String(AnimatedGif));

            // Four cells are shown: a muted video at volume 0.3, a still image, a GIF, and a video
            // whose file does not exist. The last is expected to leave its container empty rather
            // than fail the whole form.
            var form = Ui.ShowWallpaper(
                new WallpaperCell { Type = WallpaperType.Video, Source = Clip, Muted = true, Volume = 0.3 },
                new WallpaperCell { Type = WallpaperType.Image, Source = png },
                new WallpaperCell { Type = WallpaperType.Gif, Source = gif },
                new WallpaperCell { Type = WallpaperType.Video, Source = Path.Combine(TestFolders.Root, "missing.mp4") });
            try
            {
                var player = Ui.Field<MediaPlayer>(Ui.Cells(form)[0], "_player");
                Ui.WaitFor(() => player.IsPlaying);
                Assert.True(Ui.Run(() => player.Mute));
                // Cell volume is a 0–1 fraction and the player's volume is 0–100, so 0.3 becomes
                // 30, and 0.8 becomes 80 further down.
                Assert.Equal(30, Ui.Run(() => player.Volume));
                // The 8×6 size matches the bitmap saved above, showing that the file was loaded as
                // it is.
                Assert.Equal(new Size(8, 6), Ui.Run(() => Ui.Content<PictureBox>(form, 1).Image.Size));
                var animation = Ui.Content<PictureBox>(form, 2);
                Assert.Equal(2, Ui.Run(() => animation.Image.GetFrameCount(FrameDimension.Time)));
                Assert.Empty(Ui.Run(() => Ui.Cells(form)[3].Container.Controls.Cast<Control>().ToList()));

                Ui.Run(() => form.SetCellMuted(0, false, 0.8));
                Assert.False(Ui.Run(() => player.Mute));
                Assert.Equal(80, Ui.Run(() => player.Volume));

                // Each call is made twice. If Pause toggled, the second call would undo the first
                // and the Paused wait would time out; the same holds for Resume.
                Ui.Run(() => { form.Pause(); form.Pause(); });
                Ui.WaitFor(() => player.State == VLCState.Paused);
                // The GIF's PictureBox follows pause and resume through its Enabled flag.
                Assert.False(Ui.Run(() => animation.Enabled));
                Ui.Run(() => { form.Resume(); form.Resume(); });
                Ui.WaitFor(() => player.IsPlaying);
                Assert.True(Ui.Run(() => animation.Enabled));
            }
            finally { Close(form); }
        }

        [Fact]
        public void VolumePopupSetsVolumeAndSpeedAndPersists()
        {
            int saved = 0;
            var cell = new WallpaperCell { Type = WallpaperType.Video, Source = Clip, Muted = true, Volume = 0.5 };
            // The first argument is the split mode, as in the theory at the end of this file. The
            // second is a save callback, counted in saved. The weather tests pass a postal-code
            // function in the third place.
            var form = Ui.ShowWallpaper(1, () => saved++, null, cell);
            try
            {
                var player = Ui.Field<MediaPlayer>(Ui.Cells(form)[0], "_player");
                Ui.WaitFor(() => player.IsPlaying && player.IsSeekable);
                // A middle click at a screen point over the cell opens the VolumePopup for that
                // cell.
                Ui.Run(() => Ui.Cells(form)[0].NotifyMiddleClick(form.PointToScreen(new Point(20, 20))));
                var popup = Ui.OpenForm<VolumePopup>();
                var slider = Ui.Run(() => Ui.AllControls(popup).OfType<TrackBar>().Single());
                // The slider starts at 0 although Volume is 0.5, because a muted cell shows as
                // zero.
                Assert.Equal(0, Ui.Run(() => slider.Value));

                // Moving to 60 unmutes and stores 60/100 = 0.6, calling save once. Moving back to
                // 0 mutes and saves again, so the count goes from 1 to 2.
                Ui.Run(() => slider.Value = 60);
                Assert.False(cell.Muted);
                Assert.Equal(0.6, cell.Volume);
                Assert.Equal(1, saved);
                Assert.False(Ui.Run(() => player.Mute));
                Ui.Run(() => slider.Value = 0);
                Assert.True(cell.Muted);
                Assert.Equal(2, saved);

                // Buttons are found by their exact text, arrow characters included, so relabelling
                // a button breaks this lookup.
                Button SpeedButton(string text) => Ui.Run(() => Ui.AllControls(popup).OfType<Button>().Single(b => b.Text == text));
                Ui.Run(() => SpeedButton("2x▶").PerformClick());
                // Rate is a float, so it is compared within 0.01 instead of exactly.
                Ui.WaitFor(() => Math.Abs(player.Rate - 2f) < 0.01f);

                // After more than 1000 ms of play, a rewind of over 200 ms has room. For example,
                // before = 1100 means time must drop below 900.
                Ui.WaitFor(() => player.Time > 1000);
                long before = Ui.Run(() => player.Time);
                Ui.Run(() => SpeedButton("◀2x").PerformClick());
                // Reverse playback is expected to leave the player Paused while its time moves
                // backwards.
                Ui.WaitFor(() => player.State == VLCState.Paused && player.Time < before - 200);
                Ui.Run(() => SpeedButton("1x▶").PerformClick());
                Ui.WaitFor(() => player.IsPlaying);
                Ui.Run(() => popup.Close());
            }
            finally { Close(form); }
        }

        [Fact]
        public void SystemInfoCellShowsThisMachine()
        {
            var form = Ui.ShowWallpaper(new WallpaperCell { Type = WallpaperType.SystemInfo });
            try
            {
                var texts = Ui.Texts(Ui.Content<SystemInfoPanel>(form, 0));
                // The value after the colon on the first "model name" line is the CPU name this
                // machine reports. Reading /proc ties this test to Linux.
                string cpuName = File.ReadLines("/proc/cpuinfo").First(l => l.StartsWith("model name")).Split(':')[1].Trim();
                // The shown text after the five-character "CPU: " prefix may be cut short with a
                // trailing ellipsis, so only a prefix of the real name is required.
                Assert.Contains(texts, t => t.StartsWith("CPU: ") && cpuName.StartsWith(t.Substring(5).TrimEnd('…')));

                // MemTotal in /proc/meminfo is given in kB.
                long totalKb = long.Parse(Regex.Match(File.ReadAllText("/proc/meminfo"), @"MemTotal:\s+(\d+)").Groups[1].Value);
                string memory = texts.Single(t => t.StartsWith("使用量"));
                double shownTotal = double.Parse(Regex.Match(memory, @"/ ([\d.]+) GB").Groups[1].Value);
                // Both values are rounded to one decimal place. For example, 16314368 kB / 1024 /
                // 1024 ≈ 15.56, which must be shown as a total that also rounds to 15.6.
                Assert.Equal(totalKb / 1024.0 / 1024.0, shownTotal, 1);
                // A usage line of the shape "3/15GB (20%)" must also be present.
                Assert.Contains(texts, t => Regex.IsMatch(t, @"\d+/\d+GB \(\d+%\)"));
            }
            finally { Close(form); }
        }

        [Fact]
        public void ImeCellShowsAlphanumericWithoutForegroundWindow()
        {
            var form = Ui.ShowWallpaper(new WallpaperCell { Type = WallpaperType.Ime });
            try
            {
                var panel = Ui.Content<ImeStatusPanel>(form, 0);
                // Colors are compared through ToArgb, because Color equality also compares whether
                // the color is named.
                Ui.WaitFor(() => panel.BackColor.ToArgb() == Color.FromArgb(0xFF, 0xD6, 0xD2).ToArgb());
                Assert.Equal("A", Ui.Texts(panel).Single());
            }
            finally { Close(form); }
        }

        [Fact]
        public void NewsCellScrollsFeedTitlesStopsUnderPointerAndOpensLink()
        {
            // The links are scripts that record their own name, since Mono opens no web browser.
            string opened = Path.Combine(TestFolders.Root, "opened.txt");
            string[] links = { Path.Combine(TestFolders.Root, "link-a"), Path.Combine(TestFolders.Root, "link-b") };
            foreach (string link in links)
            {
                // Each script writes its file name into opened.txt. WaitForExit makes sure chmod
                // has made the script executable before the feed can hand out its path.
                File.WriteAllText(link, $"#!/bin/sh\necho {Path.GetFileName(link)} > {opened}\n");
                System.Diagnostics.Process.Start("chmod", "+x " + link).WaitForExit();
            }
            using var feed = new HttpListener();
            string feedUrl = $"http://127.0.0.1:{FreePort()}/feed.xml";
            // HttpListener prefixes must end in "/", so the file name is cut off and the trailing
            // slash is kept.
            feed.Prefixes.Add(feedUrl.Replace("feed.xml", ""));
            feed.Start();
            // Every request gets the same two-item RSS body. The catch ends the loop once
            // GetContext fails, as it does after feed.Stop in the finally.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                while (feed.IsListening)
                {
                    HttpListenerContext context;
                    try { context = feed.GetContext(); } catch (HttpListenerException) { return; }
                    // The first title is XML-escaped, and the test expects the panel to show the
                    // decoded "&".
                    byte[] body = Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"utf-8\"?><rss><channel>"
                        + $"<item><title>First &amp; foremost</title><link>{links[0]}</link></item>"
                        + $"<item><title>Second</title><link>{links[1]}</link></item></channel></rss>");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            // The second cell gets another free port that nothing listens on, so its fetch fails
            // and it shows the failure text.
            var form = Ui.ShowWallpaper(
                new WallpaperCell { Type = WallpaperType.News, Source = feedUrl },
                new WallpaperCell { Type = WallpaperType.News, Source = $"http://127.0.0.1:{FreePort()}/feed.xml" });
            try
            {
                var news = Ui.Content<NewsPanel>(form, 0);
                Ui.WaitFor(() => Ui.Field<Label[]>(news, "_rowLabels").Length > 0);
                // Rows are prefixed with "・" and appear in feed order.
                Assert.Equal(new[] { "・First & foremost", "・Second" }, Ui.Field<Label[]>(news, "_rowLabels").Select(l => l.Text).Take(2));
                Ui.WaitFor(() => Ui.Texts(Ui.Content<NewsPanel>(form, 1)).Contains("取得できませんでした"));

                var cell = Ui.Cells(form)[0];
                // Pointer movement over the cell stops scrolling. Two samples of _scrollY taken
                // 300 ms apart must then be equal.
                Ui.Run(() => cell.NotifyMouseMove(Point.Empty));
                Thread.Sleep(100);
                double scroll = Ui.Run(() => Ui.Field<double>(news, "_scrollY"));
                Thread.Sleep(300);
                Assert.Equal(scroll, Ui.Run(() => Ui.Field<double>(news, "_scrollY")));

                // Only a row lying wholly inside its parent is double-clicked, and the link
                // expected to open is derived from that row's text.
                var row = Ui.Run(() => Ui.Field<Label[]>(news, "_rowLabels").First(l => l.Top >= 0 && l.Bottom <= l.Parent.Height));
                string expected = Ui.Run(() => row.Text) == "・Second" ? "link-b" : "link-a";
                Ui.DoubleClick(form, 0, row);
                Ui.WaitFor(() => File.Exists(opened));
                Assert.Equal(expected, File.ReadAllText(opened).Trim());

                Ui.Run(() => cell.NotifyMouseLeave());
                // Leaving the cell lets scrolling resume, so _scrollY moves away from the sample
                // taken earlier.
                Ui.WaitFor(() => Ui.Field<double>(news, "_scrollY") != scroll);

                // The ten-minute refresh, when due, rebuilds the rows and releases the old ones.
                Label[] before = Ui.Field<Label[]>(news, "_rowLabels");
                // Pushing the last attempt back to DateTime.MinValue makes the refresh due at once
                // instead of after ten minutes.
                Ui.Run(() => typeof(NewsPanel).GetField("_lastFetchAttempt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(news, DateTime.MinValue));
                Ui.WaitFor(() => Ui.Field<Label[]>(news, "_rowLabels") != before);
                Assert.All(before, l => Assert.True(l.IsDisposed));
            }
            finally
            {
                Close(form);
                feed.Stop();
            }
        }

        [Fact]
        public void CalendarCellShowsStoreAndAddsEventsOnDoubleClick()
        {
            // The event is stored before the form is built, so the panel has to show it from its
            // first draw.
            CalendarStore.Add(DateTime.Today, new TimeSpan(8, 0, 0), "朝会");
            var form = Ui.ShowWallpaper(new WallpaperCell { Type = WallpaperType.Calendar });
            try
            {
                var calendar = Ui.Content<CalendarPanel>(form, 0);
                Label[] schedule = Ui.Field<Label[]>(calendar, "_scheduleRowLabels");
                // Schedule rows read "HH:mm", two spaces, then the text.
                Assert.Equal("08:00  朝会", Ui.Run(() => schedule[0].Text));
                Ui.Run(() => CalendarStore.Add(DateTime.Today, new TimeSpan(7, 30, 0), "ジョギング"));
                // An event added while the panel is shown updates the same labels, sorted by time,
                // so 07:30 comes before 08:00.
                Assert.Equal(new[] { "07:30  ジョギング", "08:00  朝会" }, Ui.Run(() => schedule.Take(2).Select(l => l.Text).ToArray()));

                // Day labels carry their DateTime in Tag. A day in the current month other than
                // today is chosen, so the new event does not mix with today's.
                var day = Ui.Run(() => Ui.Field<Label[]>(calendar, "_dayLabels").First(l => ((DateTime)l.Tag).Month == DateTime.Today.Month && (DateTime)l.Tag != DateTime.Today));
                var date = (DateTime)Ui.Run(() => day.Tag);
                Ui.DoubleClick(form, 0, day);
                var dialog = Ui.OpenForm<CalendarAddEventDialog>();
                // The double-click also selects that day, which the schedule header then names.
                Assert.Equal($"{date:M月d日}の予定", Ui.Run(() => Ui.Field<Label>(calendar, "_scheduleHeaderLabel").Text));
                Ui.Run(() =>
                {
                    // Adding 19 hours to the date sets the picker to 19:00 on that day.
                    Ui.Field<DateTimePicker>(dialog, "_timePicker").Value = date.AddHours(19);
                    Ui.Field<TextBox>(dialog, "_textBox").Text = "歯医者";
                    dialog.AcceptButton.PerformClick();
                });
                Ui.WaitFor(() => schedule[0].Text == "19:00  歯医者");
                Assert.Contains(CalendarStore.ForDate(date), e => e.Text == "歯医者" && e.Time == new TimeSpan(19, 0, 0));
                // A day that has events gets "○" at the end of its text.
                Assert.EndsWith("○", Ui.Run(() => day.Text));

                // Double-clicking the month header opens a CalendarPopup.
                Ui.DoubleClick(form, 0, Ui.Field<Label>(calendar, "_headerLabel"));
                Ui.Run(() => Ui.OpenForm<CalendarPopup>().Close());
            }
            finally { Close(form); }
        }

        [Fact]
        public void CalendarPopupStandsHeaderMonthWeekdaysDaysDateAndListTopDown()
        {
            var popup = Ui.Run(() =>
            {
                var shown = new CalendarPopup();
                shown.ShowAt(Screen.PrimaryScreen.WorkingArea.Location);
                return shown;
            });
            try
            {
                int[] tops = Ui.Run(() => new Control[]
                {
                    Ui.AllControls(popup).Single(c => c.Text == "カレンダー").Parent,
                    Ui.Field<Label>(popup, "_monthLabel").Parent,
                    Ui.AllControls(popup).Single(c => c.Text == "日").Parent,
                    Ui.Field<Button[]>(popup, "_dayButtons")[0].Parent,
                    Ui.Field<Label>(popup, "_selectedDateLabel"),
                    Ui.Field<FlowLayoutPanel>(popup, "_eventListPanel"),
                }.Select(c => c.Top).ToArray());
                Assert.Equal(0, tops[0]);
                // Distinct().OrderBy matches the list only if no two tops are equal and they rise
                // in the order listed, so the parts stand top to bottom without overlapping.
                Assert.Equal(tops.Distinct().OrderBy(t => t), tops);
            }
            finally { Ui.Run(() => popup.Close()); }
        }

        [Fact]
        public void CalendarPopupDeletesOnlyTheSelectedAppointmentOfTheShownDay()
        {
            CalendarStore.Add(DateTime.Today, new TimeSpan(21, 0, 0), "ジム");
            var popup = Ui.Run(() =>
            {
                var shown = new CalendarPopup();
                shown.ShowAt(Screen.PrimaryScreen.WorkingArea.Location);
                return shown;
            });
            try
            {
                Button Delete() => Ui.AllControls(popup).OfType<Button>().Single(b => b.Text == "削除");
                Control[] Rows() => Ui.Field<FlowLayoutPanel>(popup, "_eventListPanel").Controls.Cast<Control>().ToArray();
                // Clicking a row selects that appointment for the Delete button.
                Ui.Run(() => ((Button)Rows().Single(r => r.Text.EndsWith("ジム"))).PerformClick());
                Control[] todayRows = Ui.Run(Rows);

                // Another day shows its own list; the appointment picked on today is no longer
                // selected, and the rows of today's list are released.
                Ui.Run(() => Ui.Field<Button[]>(popup, "_dayButtons").First(b => (DateTime)b.Tag != DateTime.Today).PerformClick());
                // Switching the day rebuilds the list and disposes today's rows.
                Assert.All(todayRows, r => Assert.True(r.IsDisposed));
                Ui.Run(() => Delete().PerformClick());
                // With nothing selected on the other day, Delete leaves today's appointment in the
                // store.
                Assert.Contains(CalendarStore.ForDate(DateTime.Today), e => e.Text == "ジム");

                Ui.Run(() => Ui.AllControls(popup).OfType<Button>().Single(b => b.Text == "今日").PerformClick());
                // Back on today, the appointment must be selected again before Delete removes it.
                Ui.Run(() => ((Button)Rows().Single(r => r.Text.EndsWith("ジム"))).PerformClick());
                Ui.Run(() => Delete().PerformClick());
                Assert.DoesNotContain(CalendarStore.ForDate(DateTime.Today), e => e.Text == "ジム");
            }
            finally { Ui.Run(() => popup.Close()); }
        }

        [Fact]
        public void CalendarStoreKeepsAFileItCannotReadAndReadsItAgain()
        {
            // _events is the store's static cache. Setting it to null makes the next call read
            // calendar.json again.
            var events = typeof(CalendarStore).GetField("_events", BindingFlags.NonPublic | BindingFlags.Static);
            string file = Path.Combine(TestFolders.DataDir, "calendar.json");
            // A fixed past date keeps these events apart from the ones other tests add for today.
            var date = new DateTime(2020, 2, 3);
            CalendarStore.Add(date, new TimeSpan(9, 0, 0), "検診");
            string saved = File.ReadAllText(file);
            try
            {
                // A file with a slip in it, read when the program starts: adding an event must not
                // overwrite it with only that event.
                string broken = saved.Replace("\"Text\":", "\"Text\"");
                File.WriteAllText(file, broken);
                events.SetValue(null, null);
                CalendarStore.Add(date, new TimeSpan(10, 0, 0), "再検査");
                // The file is unchanged byte for byte, so the event added while the file was
                // unreadable was not written over it.
                Assert.Equal(broken, File.ReadAllText(file));

                // Once the file reads again, its events are back.
                File.WriteAllText(file, saved);
                // The cache is not cleared here, so the store itself reads the file again after
                // the failed read. Only "検診" is found, and "再検査" was never kept.
                Assert.Equal(new[] { "検診" }, CalendarStore.ForDate(date).Select(e => e.Text));
            }
            finally
            {
                // Restoring the file and clearing the cache again leaves a readable store for
                // later tests.
                File.WriteAllText(file, saved);
                events.SetValue(null, null);
            }
        }

        [Fact]
        public void MemoCellShowsStoreAndSavesEditedSlot()
        {
            // The slot is set before the form is shown, so the panel has to show it on creation.
            MemoStore.SetSlot(0, "牛乳を買う");
            var form = Ui.ShowWallpaper(new WallpaperCell { Type = WallpaperType.Memo });
            try
            {
                var memo = Ui.Content<MemoPanel>(form, 0);
                Label[] slots = Ui.Field<Label[]>(memo, "_slotLabels");
                Assert.Equal("牛乳を買う", Ui.Run(() => slots[0].Text));
                Ui.Run(() => MemoStore.SetSlot(3, "傘"));
                // Changes made while the panel is shown reach the same label array.
                Assert.Equal("傘", Ui.Run(() => slots[3].Text));

                Ui.DoubleClick(form, 0, slots[1]);
                var dialog = Ui.OpenForm<MemoEditDialog>();
                Ui.Run(() =>
                {
                    Ui.Field<TextBox>(dialog, "_textBox").Text = "15時 打ち合わせ";
                    Ui.AllControls(dialog).OfType<Button>().Single(b => b.Text == "保存").PerformClick();
                });
                Ui.WaitFor(() => slots[1].Text == "15時 打ち合わせ");
                // The edited slot must also reach memo.json in the data folder.
                Assert.Contains("15時 打ち合わせ", File.ReadAllText(Path.Combine(TestFolders.DataDir, "memo.json")));
            }
            finally { Close(form); }
        }

        [Theory]
        [InlineData(1, 1)]
        [InlineData(2, 2)]
        [InlineData(4, 4)]
        public void SplitModeGivesItsCellsAndLeavesUnsavedOnesEmpty(int splitMode, int cells)
        {
            // Two memo cells are always passed. Split mode 1 shows one cell, 2 shows two, and 4
            // shows four, of which only the first two get content: counts are [1,1,0,0].
            var form = Ui.ShowWallpaper(splitMode, null, null,
                new WallpaperCell { Type = WallpaperType.Memo }, new WallpaperCell { Type = WallpaperType.Memo });
            try
            {
                var counts = Ui.Run(() => Ui.Cells(form).Select(c => c.Container.Controls.Count).ToArray());
                Assert.Equal(cells, counts.Length);
                Assert.Equal(Enumerable.Range(0, cells).Select(i => i < 2 ? 1 : 0), counts);
            }
            finally { Close(form); }
        }

        /// <summary>
        /// Port 0 lets the system pick an unused loopback port. The port is read from the bound
        /// endpoint and then released for the caller to use.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
