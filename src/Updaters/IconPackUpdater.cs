using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Perfect_World_Launcher.Pck;
using Perfect_World_Launcher.Resources;
using Perfect_World_Launcher.Storage;

namespace Perfect_World_Launcher.Updaters
{
    /// <summary>
    /// Clan-icon pack update. Source of truth: <see cref="BaseUrl"/>/version.txt.
    /// If it differs from what is recorded in <c>installed.version</c>, downloads
    /// the txt and png, converts png -&gt; DDS, and writes both into the
    /// <c>surfaces.pck</c> chunk-store via <see cref="ElyPackage"/> or
    /// <see cref="AngelicaPackageWriter"/> (format from magic byte).
    ///
    /// Thread-safety: mutation of <c>element\surfaces.pck</c> under the install
    /// directory must only run while the game is NOT running. The caller supplies
    /// <paramref name="isGameRunning"/> and a <paramref name="onSkippedDueToGameRunning"/>
    /// hook — when the game is alive the hook is invoked and we return without
    /// touching the archive
    /// </summary>
    internal static class IconPackUpdater
    {
        // Base URL for version.txt, iconlist_guild.txt, iconlist_guild.png
        private static string _baseUrl;
        /// <summary>
        /// Always either null or a trimmed URL ending in "/", so callers can append a file name
        /// directly; an empty or whitespace value disables icon updates.
        /// </summary>
        public static string BaseUrl
        {
            get { return _baseUrl; }
            set
            {
                string v = (value ?? "").Trim();
                if (v.Length > 0 && !v.EndsWith("/")) v += "/";
                _baseUrl = v.Length > 0 ? v : null;
            }
        }

        private const string VersionFile = "version.txt";
        private const string TxtFile = "iconlist_guild.txt";
        private const string PngFile = "iconlist_guild.png";

        // Relative path to surfaces.pck for Ely
        private const string PckRelative = @"element\surfaces.pck";

        // The entries go under this directory in the chunk store
        private const string EntryDir = @"surfaces\iconset";

        // Shared HttpClient (Singleton): removes socket cost per request. Handler with
        // automatic decompression so gzip/deflate responses are handled
        private static readonly HttpClient _http = CreateClient();

        /// <summary>
        /// One client serves every icon request for the process lifetime; the 20-second timeout
        /// covers each whole request, including reading the body.
        /// </summary>
        private static HttpClient CreateClient()
        {
            var c = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            });
            c.Timeout = TimeSpan.FromSeconds(20);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("PerfectWorldLauncher/1.0");
            return c;
        }

        /// <summary>Main check + update. Logs and returns without changes if version.txt can't be reached.</summary>
        public static async Task<IconUpdateResult> UpdateAsync(
            string installDir, Action<string> info, Action<string> pckLog,
            CancellationToken token = default(CancellationToken),
            Func<bool> isGameRunning = null, Action onSkippedDueToGameRunning = null)
        {
            var result = new IconUpdateResult();
            // No server configured counts as success with nothing to do; a missing install
            // directory is a plain failure.
            if (string.IsNullOrEmpty(BaseUrl)) { result.Success = true; return result; }
            if (string.IsNullOrEmpty(installDir)) return result;

            Action<string> sayInfo = info ?? delegate { };
            Action<string> sayPck = pckLog ?? delegate { };

            // 1. Read remote version.txt
            string remote;
            // Any network or HTTP error here leaves the archive and the recorded version
            // untouched.
            try
            {
                string raw = await _http.GetStringAsync(BaseUrl + VersionFile).ConfigureAwait(false);
                remote = raw.Trim();
            }
            catch (Exception ex)
            {
                sayInfo(string.Format(LogStrings.IconsCheckFailedFormat, ex.Message));
                return result;
            }

            // An empty version string is treated as unreachable, never as a version to install.
            if (string.IsNullOrEmpty(remote))
            {
                sayInfo(LogStrings.IconsCheckFailed);
                return result;
            }
            result.Remote = remote;

            // 2. Short-circuit: already synced?
            var installed = InstalledVersionStore.Read(installDir);
            // Ordinal, case-sensitive match: "1.2" and "1.2 " differ only before the trim, but
            // "V1" and "v1" count as different versions.
            if (string.Equals(installed.Icons, remote, StringComparison.Ordinal))
            {
                sayInfo(LogStrings.IconsUpToDate);
                result.Success = true;
                return result;
            }

            // 2b. Anti-race: touching surfaces.pck while the game has it open =
            // archive index corruption. Abort here —
            // nothing has been downloaded yet, nothing lost.
            if (isGameRunning != null && isGameRunning())
            {
                if (onSkippedDueToGameRunning != null) onSkippedDueToGameRunning();
                return result;
            }
            result.HasUpdate = true;
            sayInfo(string.Format(LogStrings.IconsVersionFetchingFormat, remote));

            // 3. Download txt + png (in parallel). We don't touch the pck unless both downloads succeed
            byte[] txtBytes, pngBytes;
            // If either download fails, WhenAll throws and both results are discarded, so the txt
            // and png are never written out of step.
            try
            {
                Task<byte[]> txtTask = _http.GetByteArrayAsync(BaseUrl + TxtFile);
                Task<byte[]> pngTask = _http.GetByteArrayAsync(BaseUrl + PngFile);
                await Task.WhenAll(txtTask, pngTask).ConfigureAwait(false);
                // Both tasks have finished here, so .Result does not block.
                txtBytes = txtTask.Result;
                pngBytes = pngTask.Result;
            }
            catch (Exception ex)
            {
                sayInfo(string.Format(LogStrings.IconsDownloadErrorFormat, ex.Message));
                return result;
            }

            // 4. png -> uncompressed DDS for the pck
            byte[] ddsBytes;
            // Conversion happens before the archive is opened, so a corrupt image cannot leave the
            // pck half updated.
            try
            {
                ddsBytes = ConvertPngToDds(pngBytes);
            }
            catch (Exception ex)
            {
                sayInfo(string.Format(LogStrings.PngToDdsErrorFormat, ex.Message));
                return result;
            }

            // 5. Locate surfaces.pck
            string pckPath = Path.Combine(installDir, PckRelative);
            if (!File.Exists(pckPath))
            {
                sayInfo(string.Format(LogStrings.SurfacesPckNotFoundFormat, pckPath));
                return result;
            }

            // 6. Write both into the chunk store (ElyPackage/AngelicaPackageWriter
            //    preserve the format)
            var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
            {
                { EntryDir + "\\iconlist_guild.txt", txtBytes },
                { EntryDir + "\\iconlist_guild.dds", ddsBytes },
            };

            try
            {
                // Archive I/O runs on the thread pool; the token only prevents the start and does
                // not interrupt a write already in progress.
                await Task.Run(() =>
                {
                    // Pick the writer by the archive format
                    if (ElyPackage.IsEly(pckPath)) ElyPackage.WriteOrReplaceEntries(pckPath, entries, sayPck);
                    else AngelicaPackageWriter.WriteOrReplaceEntries(pckPath, entries, sayPck);
                }, token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                sayInfo(string.Format(LogStrings.IconsUpdateErrorFormat, ex.Message));
                return result;
            }

            // 7. Record success
            try { InstalledVersionStore.WriteIcons(installDir, remote); }
            catch { /* ok */ }

            result.Success = true;
            return result;
        }

        /// <summary>
        /// Converts PNG bytes (any WIC-decodable format) to uncompressed DDS
        /// with 32-bit BGRA pixels, which is what the game reads.
        /// </summary>
        private static byte[] ConvertPngToDds(byte[] png)
        {
            // Only the first frame is used. OnLoad decodes fully inside the using block, so the
            // stream can be disposed afterwards.
            BitmapSource src;
            using (var ms = new MemoryStream(png, writable: false))
            {
                var decoder = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                src = decoder.Frames[0];
            }

            // Any source format is normalised to 32-bit BGRA so the byte order matches the channel
            // masks written below.
            if (src.Format != PixelFormats.Bgra32)
                src = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);

            int w = src.PixelWidth;
            int h = src.PixelHeight;
            // Four bytes per pixel with no row padding; for example 256x256 gives a stride of 1024
            // and 262144 pixel bytes.
            int stride = w * 4;
            byte[] pixels = new byte[stride * h];
            src.CopyPixels(pixels, stride, 0);

            // DDS: "DDS " + DDS_HEADER (124 bytes) + pixel data
            byte[] dds = new byte[128 + pixels.Length];
            // Magic "DDS "
            dds[0] = 0x44; dds[1] = 0x44; dds[2] = 0x53; dds[3] = 0x20;

            // Little-endian writer that advances offset
            int offset = 4;
            Action<uint> WriteDword = v =>
            {
                dds[offset++] = (byte)(v);
                dds[offset++] = (byte)(v >> 8);
                dds[offset++] = (byte)(v >> 16);
                dds[offset++] = (byte)(v >> 24);
            };

            WriteDword(124);                      // dwSize
            // Flags: CAPS=1, HEIGHT=2, WIDTH=4, PIXELFORMAT=0x1000, LINEARSIZE=0x80000
            WriteDword(0x000001 | 0x000002 | 0x000004 | 0x001000 | 0x080000);
            WriteDword((uint)h);                  // dwHeight
            WriteDword((uint)w);                  // dwWidth
            WriteDword((uint)(stride * h));       // dwPitchOrLinearSize
            WriteDword(0);                        // dwDepth
            WriteDword(0);                        // dwMipMapCount
            // dwReserved1[11]; after it offset is 76, where DDS_PIXELFORMAT begins.
            for (int i = 0; i < 11; i++) WriteDword(0);

            // DDS_PIXELFORMAT (32 bytes)
            WriteDword(32);           // dwSize
            WriteDword(0x00000041);   // DDPF_RGB | DDPF_ALPHAPIXELS
            WriteDword(0);            // FourCC (none, it's uncompressed RGB)
            WriteDword(32);           // RGBBitCount
            // These masks describe B,G,R,A byte order in memory when read as a little-endian
            // dword, which is the layout of Bgra32.
            WriteDword(0x00FF0000);   // R mask
            WriteDword(0x0000FF00);   // G mask
            WriteDword(0x000000FF);   // B mask
            WriteDword(0xFF000000);   // A mask

            WriteDword(0x00001000);   // dwCaps = DDSCAPS_TEXTURE
            WriteDword(0);            // dwCaps2
            WriteDword(0);            // dwCaps3
            WriteDword(0);            // dwCaps4
            WriteDword(0);            // dwReserved2

            // By this point offset must be exactly 128; adding or removing a header dword shifts
            // every pixel.
            Buffer.BlockCopy(pixels, 0, dds, 128, pixels.Length);
            return dds;
        }
    }
}
