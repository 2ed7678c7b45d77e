using System;
using System.Threading;
using System.Windows.Forms;

namespace DesktopMediaPlayer.Tests
{
    /// <summary>
    /// Runs test steps on one UI thread with a message loop, as the program's own thread is.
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
        public static void WaitFor(Func<bool> condition, int timeoutMs = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!Run(condition))
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("condition not met");
                Thread.Sleep(50);
            }
        }
    }
}
