/*
 * A single trial test: a data folder with no install date yet reports the full TrialDays and needs
 * no activation. Once an install date 16 days back is written through the private
 * PersistInstallDate by reflection, no days remain and activation is needed. A blank keyword and a
 * key that ends in NetworkError both leave the folder locked.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace DesktopMediaPlayer.Tests
{
    public class LicenseManagerTests
    {
        [Fact]
        public async System.Threading.Tasks.Task TrialRunsFifteenDaysThenStaysLocked()
        {
            TestFolders.Init();
            string dataDir = Path.Combine(TestFolders.Root, "app");

            Assert.Equal(LicenseManager.TrialDays, LicenseManager.DaysRemaining(dataDir));
            Assert.False(LicenseManager.NeedsActivation(dataDir));

            // An install 16 days ago, written where the program keeps it.
            typeof(LicenseManager).GetMethod("PersistInstallDate", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { dataDir, DateTime.Now.AddDays(-16) });
            // 16 days is past the 15-day trial, and the count stops at 0 rather than going
            // negative.
            Assert.Equal(0, LicenseManager.DaysRemaining(dataDir));
            Assert.True(LicenseManager.NeedsActivation(dataDir));

            Assert.Equal(UnlockResult.InvalidKeyword, await LicenseManager.TryUnlockAsync(dataDir, "  "));
            Assert.Equal(UnlockResult.NetworkError, await LicenseManager.TryUnlockAsync(dataDir, "ABCD-1234"));
            Assert.True(LicenseManager.NeedsActivation(dataDir));
            Assert.False(LicenseManager.IsUnlocked(dataDir));
        }
    }
}
