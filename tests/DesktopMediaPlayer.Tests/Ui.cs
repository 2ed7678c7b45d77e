using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace DesktopMediaPlayer.Tests
{
    /// <summary>
    /// Runs test steps on one UI thread with a message loop, as the program's own thread is, and
    /// reaches into the wallpaper windows it shows.
    /// </summary>
    static class Ui
    {
        static readonly Form Host;

        static Ui()
        {
            TestFolders.Init();
            var ready = new ManualResetEvent(false);
            Form host = null;
            var thread = new Thread(() =>
            {
                host = new Form { ShowInTaskbar = false };
                var handle = host.Handle;
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            Host = host;
        }

        public static T Run<T>(Func<T> step) => (T)Host.Invoke(step);

        public static void Run(Action step) => Host.Invoke(step);

        /// <summary>Waits, with the UI thread running, until the condition holds on it.</summary>
        public static void WaitFor(Func<bool> condition, int timeoutMs = 15000, [System.Runtime.CompilerServices.CallerLineNumber] int line = 0)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException($"condition on line {line} not met");
                Thread.Sleep(50);
            }
        }

        /// <summary>Shows a wallpaper window on the primary screen as TrayManager does, with the given cells.</summary>
        public static WallpaperForm ShowWallpaper(int splitMode, Action onSettingsChanged, Func<string> postalCode, params WallpaperCell[] cells) => Run(() =>
        {
            var form = new WallpaperForm(Screen.PrimaryScreen);
            form.AttachToDesktop();
            form.LoadWallpaper(new MonitorWallpaper { DeviceName = form.DeviceName, SplitMode = splitMode, Cells = cells.ToList() },
                onSettingsChanged, postalCode);
            form.Show();
            return form;
        });

        public static WallpaperForm ShowWallpaper(params WallpaperCell[] cells) => ShowWallpaper(4, null, null, cells);

        public static List<WallpaperCellPlayer> Cells(WallpaperForm form) =>
            (List<WallpaperCellPlayer>)typeof(WallpaperForm).GetField("_cells", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        public static T Content<T>(WallpaperForm form, int cell) where T : Control =>
            Run(() => Cells(form)[cell].Container.Controls.OfType<T>().Single());

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Every text shown under the control, in control order.</summary>
        public static List<string> Texts(Control root) => Run(() => AllControls(root).Select(c => c.Text).ToList());

        public static IEnumerable<Control> AllControls(Control root) =>
            root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));

        public static T OpenForm<T>() where T : Form
        {
            WaitFor(() => Application.OpenForms.OfType<T>().Any(f => f.Visible));
            return Run(() => Application.OpenForms.OfType<T>().First(f => f.Visible));
        }

        /// <summary>Double-clicks the middle of a child control as GlobalMouseHook reports it to the cell.</summary>
        public static void DoubleClick(WallpaperForm form, int cell, Control target) =>
            Run(() => Cells(form)[cell].NotifyDoubleClick(target.PointToScreen(new System.Drawing.Point(target.Width / 2, target.Height / 2))));
    }
}
