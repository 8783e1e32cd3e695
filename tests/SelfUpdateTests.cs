/*
 * Tests the launcher self-update against a local HTTP server. A helper records the installed
 * launcher version as 1.0, serves chosen bytes, offers version 1.1 with a chosen SHA-256 and
 * returns the updater's result. A recording swap strategy captures where the new file was staged
 * instead of replacing anything.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Perfect_World_Launcher.Interfaces;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.SelfUpdate;
using Perfect_World_Launcher.Storage;
using Xunit;

namespace Launcher.Tests
{
    public class SelfUpdateTests
    {
        /// <summary>
        /// Stores the staging path rather than swapping files, so a test can read the staged bytes;
        /// Staging stays null when no swap was scheduled.
        /// </summary>
        private sealed class RecordingSwap : ILauncherSwapStrategy
        {
            public string Staging;
            public void ScheduleSwap(string stagingPath, string targetPath) { Staging = stagingPath; }
        }

        private static async Task<SelfUpdateResult> Update(string dir, RecordingSwap swap, byte[] served, string sha)
        {
            InstalledVersionStore.WriteLauncher(dir, "1.0");
            using (var server = new LoopbackServer())
            {
                server.Add("Launcher.exe", served);
                // The downloader factory ignores its argument and targets Launcher.exe in the test
                // folder.
                var updater = new LauncherSelfUpdater(new InstalledVersionChecker(dir),
                    target => new HttpLauncherDownloader(Path.Combine(dir, "Launcher.exe")), swap, null, dir);
                var info = new LauncherUpdateInfo { Version = "1.1", Url = server.Url + "Launcher.exe", Sha256 = sha };
                // Awaited inside the using block so the server stays up until the update finishes.
                return await updater.TryUpdateAsync(info, null, CancellationToken.None);
            }
        }

        [Fact]
        public async Task A_new_launcher_is_downloaded_verified_and_swapped()
        {
            string dir = TestFiles.NewDir();
            byte[] exe = Encoding.ASCII.GetBytes("MZ new launcher");
            var swap = new RecordingSwap();
            SelfUpdateResult r = await Update(dir, swap, exe, TestFiles.Sha(exe));

            Assert.True(r.ShouldRestart);
            Assert.Null(r.Error);
            Assert.Equal(exe, File.ReadAllBytes(swap.Staging));
            Assert.Equal("1.1", InstalledVersionStore.Read(dir).Launcher);
        }

        [Fact]
        public async Task A_sha256_mismatch_ends_in_an_error_and_nothing_is_swapped()
        {
            string dir = TestFiles.NewDir();
            var swap = new RecordingSwap();
            // The expected hash is that of a single zero byte, so it differs from the hash of the
            // served bytes.
            SelfUpdateResult r = await Update(dir, swap, Encoding.ASCII.GetBytes("MZ tampered"), TestFiles.Sha(new byte[1]));

            Assert.False(r.ShouldRestart);
            Assert.NotNull(r.Error);
            Assert.Null(swap.Staging);
            // No staged copy may be left behind, and the recorded version must stay 1.0.
            Assert.False(File.Exists(Path.Combine(dir, "Launcher.exe.new")));
            Assert.Equal("1.0", InstalledVersionStore.Read(dir).Launcher);
        }
    }
}
