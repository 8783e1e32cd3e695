/*
 * Runs GameUpdater end to end against a loopback server serving the Stubs server folder, and
 * checks IconPackUpdater's version logic. Run gives each update a fresh DownloadManager and
 * disposes it. Anything one run leaves for the next must therefore pass through the game folder:
 * the installed version and the verify cache that RunAsync reads and writes there.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Perfect_World_Launcher.Download;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Pck;
using Perfect_World_Launcher.Storage;
using Perfect_World_Launcher.Updaters;
using Xunit;

namespace Launcher.Tests
{
    public class GameUpdaterTests
    {
        /// <summary>
        /// Because the manager is new each time, only the verify cache read from gameDir carries
        /// over between runs.
        /// </summary>
        private static async Task<bool> Run(Manifest manifest, string url, string game, bool fileCheck)
        {
            using (var dm = new DownloadManager())
                return await GameUpdater.RunAsync(manifest, url, game, dm, fileCheck);
        }

        [Fact]
        public async Task The_manifest_installs_the_stand_in_files_then_is_up_to_date_and_a_file_check_repairs()
        {
            string game = TestFiles.NewDir();
            // The game folder starts from copied files, so the first run updates an existing
            // install rather than an empty folder.
            TestFiles.CopyDir(Path.Combine(TestFiles.Stubs, "game"), game);
            string files = Path.Combine(TestFiles.Stubs, "server", "files");
            string readme = Path.Combine(game, "element", "readme.txt");
            using (var server = new LoopbackServer(Path.Combine(TestFiles.Stubs, "server")))
            {
                string url = server.Url + "manifest.json";
                Manifest manifest = await GameUpdater.FetchManifestAsync(url);
                Assert.True(GameUpdater.NeedsUpdate(manifest, game));

                Assert.True(await Run(manifest, url, game, false));
                Assert.Equal(File.ReadAllBytes(Path.Combine(files, "readme.txt")), File.ReadAllBytes(readme));
                // The config file's hash must equal the manifest's second entry.
                Assert.Equal(manifest.Files[1].Sha256, TestFiles.Sha(File.ReadAllBytes(Path.Combine(game, "element", "userdata", "config.ini"))));
                using (var pck = ElyPackage.Open(Path.Combine(game, "element", "surfaces.pck")))
                {
                    ElyPackage.Entry entry;
                    // The manifest places note.txt inside surfaces.pck as entry surfaces\note.txt,
                    // not as a loose file.
                    Assert.True(pck.TryGetEntry(@"surfaces\note.txt", out entry));
                    Assert.Equal(File.ReadAllBytes(Path.Combine(files, "note.txt")), pck.Extract(entry));
                }
                // The manifest version is written only after a fully successful run, which makes
                // NeedsUpdate false.
                Assert.Equal("1.0.1", InstalledVersionStore.Read(game).Game);
                Assert.False(GameUpdater.NeedsUpdate(manifest, game));

                // A second run hashes the files once and fills the verify cache; a third downloads nothing.
                DateTime time = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // The readme gets a known write time so the changed copy below can be given the
                // same time again.
                File.SetLastWriteTimeUtc(readme, time);
                Assert.True(await Run(manifest, url, game, false));
                // After the second run the cache holds three entries.
                Assert.Equal(3, InstalledVersionStore.ReadVerifyCache(game).Count);
                int gets = server.Gets;
                Assert.True(await Run(manifest, url, game, false));
                // The request count is unchanged, so the third run trusted the cache and fetched
                // nothing.
                Assert.Equal(gets, server.Gets);

                // Same size and time, other bytes: only a file check, which ignores the cache, sees it.
                byte[] changed = File.ReadAllBytes(readme);
                // Flipping one bit in the first byte keeps the size. Restoring the time then makes
                // the size and time match the cached entry.
                changed[0] ^= 0x20;
                File.WriteAllBytes(readme, changed);
                File.SetLastWriteTimeUtc(readme, time);
                Assert.True(await Run(manifest, url, game, false));
                Assert.Equal(changed, File.ReadAllBytes(readme));
                // With fileCheck set, RunAsync sets TrustCache to false, so the readme is hashed
                // again and replaced with the server's copy.
                Assert.True(await Run(manifest, url, game, true));
                Assert.Equal(File.ReadAllBytes(Path.Combine(files, "readme.txt")), File.ReadAllBytes(readme));
            }
        }

        [Fact]
        public async Task Clan_icons_skip_while_the_game_runs_and_are_up_to_date_when_the_versions_match()
        {
            string game = TestFiles.NewDir();
            using (var server = new LoopbackServer(Path.Combine(TestFiles.Stubs, "server")))
            {
                // BaseUrl is static, so this points every later IconPackUpdater call at the
                // server's icons path.
                IconPackUpdater.BaseUrl = server.Url + "icons";
                bool skipped = false;
                // No icon version is installed yet. The first callback returns true and the second
                // records that it ran. The update goes through the skip callback and fails, yet
                // still reports remote version 2.
                IconUpdateResult r = await IconPackUpdater.UpdateAsync(game, null, null, CancellationToken.None, () => true, () => skipped = true);
                Assert.True(skipped);
                Assert.False(r.Success);
                Assert.Equal("2", r.Remote);

                InstalledVersionStore.WriteIcons(game, "2");
                skipped = false;
                // With installed version 2 equal to the remote one, the result is success with no
                // update. The skip callback is not called even though the first callback still
                // returns true.
                r = await IconPackUpdater.UpdateAsync(game, null, null, CancellationToken.None, () => true, () => skipped = true);
                Assert.True(r.Success);
                Assert.False(r.HasUpdate);
                Assert.False(skipped);
            }
        }
    }
}
