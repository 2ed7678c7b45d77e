using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DesktopMediaPlayer.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void SystemInfoCellShows()
        {
            var form = Ui.Run(() =>
            {
                var f = new WallpaperForm(Screen.PrimaryScreen);
                f.LoadWallpaper(new MonitorWallpaper { DeviceName = f.DeviceName, SplitMode = 1, Cells = { new WallpaperCell { Type = WallpaperType.SystemInfo } } });
                f.Show();
                return f;
            });
            string text = Ui.Run(() => string.Join("|", form.Controls[0].Controls[0].Controls[0].Controls.Cast<Control>().Select(c => c.Text)));
            System.Console.WriteLine(text);
            Ui.Run(() => form.CloseWallpaper());
        }
    }
}
