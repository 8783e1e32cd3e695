/*
 * Runs whole DownloadManager jobs against a loopback server, then checks both StartAsync's result
 * and the bytes left on disk. Each test works in its own folder from TestFiles.NewDir. One job
 * mixes a plain file, a gzip-compressed file and entries merged into both pck formats. One uses a
 * server that gives no length on HEAD and breaks a transfer once. One serves bytes that fail the
 * expected hash.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Perfect_World_Launcher.Download;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Pck;
using Perfect_World_Launcher.Storage;
using Xunit;

namespace Launcher.Tests
{
    public class DownloadTests
    {
        [Fact]
        public async Task Downloads_plain_and_gzip_files_and_merges_entries_into_both_pck_formats()
        {
            string game = TestFiles.NewDir();
            string element = Path.Combine(game, "element");
            Directory.CreateDirectory(element);
            // Both archives exist and are empty before the job, so the manager must merge entries
            // into pck files that are already there.
            PckFiles.EmptyAngelica(Path.Combine(element, "models.pck"));
            PckFiles.EmptyEly(Path.Combine(element, "surfaces.pck"));
            byte[] plain = Encoding.UTF8.GetBytes("plain file");
            // The item's size and hash describe these 5000 unpacked bytes, while compressedSize is
            // the gzip length. The file must therefore be unpacked before its hash can match.
            byte[] unpacked = Encoding.UTF8.GetBytes(new string('x', 5000));
            byte[] gz = TestFiles.Gzip(unpacked);
            byte[] angelica = Encoding.UTF8.GetBytes("angelica entry");
            byte[] ely = Encoding.UTF8.GetBytes("ely entry");

            using (var server = new LoopbackServer())
            using (var dm = new DownloadManager())
            {
                server.Add("plain.txt", plain);
                server.Add("unpacked.gz", gz);
                server.Add("a.bin", angelica);
                server.Add("e.bin", ely);
                DownloadProgress last = null;
                // Only the last progress report is kept, to check the final totals.
                dm.ProgressChanged += p => last = p;
                dm.InstallRoot = game;
                // A fresh, empty cache gives the manager no earlier record to rely on for any
                // file.
                dm.VerifyCache = new VerifyCache();
                dm.AddItem(server.Url + "plain.txt", Path.Combine(game, "plain.txt"), plain.Length, TestFiles.Sha(plain));
                dm.AddItem(server.Url + "unpacked.gz", Path.Combine(game, "data", "unpacked.txt"), unpacked.Length,
                    TestFiles.Sha(unpacked), compressedSize: gz.Length);
                // The pck path is relative to InstallRoot, as GameUpdater passes it, and the entry
                // name uses backslashes.
                dm.AddItem(server.Url + "a.bin", Path.Combine(game, "a.bin"), angelica.Length, TestFiles.Sha(angelica),
                    Path.Combine("element", "models.pck"), @"models\a.bin");
                dm.AddItem(server.Url + "e.bin", Path.Combine(game, "e.bin"), ely.Length, TestFiles.Sha(ely),
                    Path.Combine("element", "surfaces.pck"), @"surfaces\e.bin");

                Assert.True(await dm.StartAsync());
                // TotalBytes counts gz.Length, not the 5000 unpacked bytes, so progress measures
                // bytes transferred: 10 + gz.Length + 14 + 9.
                Assert.Equal(plain.Length + gz.Length + angelica.Length + ely.Length, last.TotalBytes);
                Assert.Equal(last.TotalBytes, last.DownloadedBytes);
                // All four items count as completed, including the two that end up inside
                // archives.
                Assert.Equal(4, last.FilesCompleted);
            }

            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(game, "plain.txt")));
            Assert.Equal(unpacked, File.ReadAllBytes(Path.Combine(game, "data", "unpacked.txt")));
            using (var pkg = AngelicaPackage.Open(Path.Combine(element, "models.pck")))
            {
                AngelicaPackage.AngelicaFileEntry entry;
                Assert.True(pkg.TryGetEntry(@"models\a.bin", out entry));
                Assert.Equal(angelica, pkg.ExtractEntry(entry));
            }
            using (var pkg = ElyPackage.Open(Path.Combine(element, "surfaces.pck")))
            {
                ElyPackage.Entry entry;
                Assert.True(pkg.TryGetEntry(@"surfaces\e.bin", out entry));
                Assert.Equal(ely, pkg.Extract(entry));
            }
        }

        [Fact]
        public async Task A_file_without_a_size_comes_whole_and_a_cut_download_without_ranges_starts_over()
        {
            string game = TestFiles.NewDir();
            byte[] small = Encoding.UTF8.GetBytes("no size given anywhere");
            // The file holds 1,572,864 random bytes from a fixed seed, so every run serves the
            // same data, and the server breaks off once after 614,400 bytes.
            var big = new byte[1536 * 1024];
            new System.Random(7).NextBytes(big);
            // The server gives no length on HEAD, and small.txt has no size in its item either,
            // only a hash.
            using (var server = new LoopbackServer { NoLengthOnHead = true })
            using (var dm = new DownloadManager())
            {
                server.Add("small.txt", small);
                server.Add("big.bin", big);
                server.CutOnce("big.bin", 600 * 1024);
                dm.InstallRoot = game;
                dm.AddItem(server.Url + "small.txt", Path.Combine(game, "small.txt"), sha256: TestFiles.Sha(small));
                dm.AddItem(server.Url + "big.bin", Path.Combine(game, "big.bin"), big.Length);
                // The job must succeed even though the big transfer is cut. The final check needs
                // all 1,572,864 bytes, so a partial or duplicated file fails.
                Assert.True(await dm.StartAsync());
            }
            Assert.Equal(small, File.ReadAllBytes(Path.Combine(game, "small.txt")));
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(game, "big.bin")));
        }

        [Fact]
        public async Task A_wrong_sha256_leaves_the_job_unsuccessful()
        {
            string game = TestFiles.NewDir();
            string target = Path.Combine(game, "file.txt");
            using (var server = new LoopbackServer())
            using (var dm = new DownloadManager())
            {
                server.Add("file.txt", "served");
                dm.InstallRoot = game;
                // The expected size 6 matches the served text "served", but the hash belongs to
                // "wanted", which is also six bytes, so only the hash check can reject it.
                dm.AddItem(server.Url + "file.txt", target, 6, TestFiles.Sha(Encoding.UTF8.GetBytes("wanted")));
                Assert.False(await dm.StartAsync());
            }
            // A download that fails verification leaves nothing at the target path.
            Assert.False(File.Exists(target));
        }
    }
}
