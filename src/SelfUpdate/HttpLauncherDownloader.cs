using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Perfect_World_Launcher.Helpers;
using Perfect_World_Launcher.Interfaces;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Resources;

namespace Perfect_World_Launcher.SelfUpdate
{
    /// <summary>
    /// Streams the launcher EXE to <c>&lt;targetPath&gt;.new</c> with sha256
    /// verification and progress reporting. Uses its own short-lived HttpClient
    /// with a long timeout suited to EXE downloads.
    /// </summary>
    internal sealed class HttpLauncherDownloader : ILauncherDownloader
    {
        private const string StagingSuffix = ".new";
        private const int    IoBuffer      = 1 << 20; // 1 MiB

        private readonly string _targetPath;

        public HttpLauncherDownloader(string targetPath)
        {
            if (string.IsNullOrWhiteSpace(targetPath)) throw new ArgumentException("Target path is required.", "targetPath");
            _targetPath = targetPath;
        }

        /// <summary>
        /// Downloads to the staging file, verifies the SHA-256 and returns the
        /// staging path.
        /// </summary>
        public async Task<string> DownloadAsync(LauncherUpdateInfo info, IProgress<DownloadProgress> progress, CancellationToken token)
        {
            if (info == null) throw new ArgumentNullException("info");
            if (string.IsNullOrWhiteSpace(info.Url)) throw new InvalidOperationException(LogStrings.LauncherUpdateUrlMissing);
            if (string.IsNullOrWhiteSpace(info.Sha256)) throw new InvalidOperationException(LogStrings.LauncherUpdateSha256Missing);

            string staging = _targetPath + StagingSuffix;
            // Defend against a stale .new from a previous failed run — we'd
            // otherwise hash the partial file we just wrote.
            TryDelete(staging);

            // This handler and client live only for one download. The client does not own the
            // handler, so the outer using disposes it after the client.
            HttpClientHandler handler = new HttpClientHandler();
            try
            {
                if (handler.SupportsAutomaticDecompression)
                    handler.AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;
            }
            catch { /* older runtimes */ }

            using (handler)
            using (HttpClient http = new HttpClient(handler, disposeHandler: false))
            {
                // The launcher EXE payload is small (a few MB) — 10 minutes is
                // plenty even on slow links and avoids leaving the user stuck on
                // a partially-applied swap.
                http.Timeout = TimeSpan.FromMinutes(10);

                using (HttpResponseMessage resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    // Falls back to the size from the update info when the server sends no
                    // Content-Length; either may be 0, meaning unknown.
                    long total = resp.Content.Headers.ContentLength ?? info.Size;

                    using (Stream src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream dst = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None, IoBuffer))
                    {
                        await CopyWithProgressAsync(src, dst, total, progress, token).ConfigureAwait(false);
                    }

                    // Force a final UI hit so the bar lands on 100% even when the
                    // throttle window swallowed the last chunk.
                    if (progress != null)
                        progress.Report(new DownloadProgress
                        {
                            TotalBytes = total > 0 ? total : 1,
                            DownloadedBytes = total > 0 ? total : 1,
                            SpeedBytesPerSec = 0,
                            CurrentFile = Path.GetFileName(_targetPath),
                            FilesCompleted = 1,
                            TotalFiles = 1,
                        });
                }
            }

            // The hash is taken from the file on disk after the stream is closed, so it covers
            // exactly the bytes that will be swapped in.
            string actualSha = Sha256Hasher.Compute(staging, token);
            if (!string.Equals(actualSha, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // A mismatched file is never returned, so the swap only ever sees a verified
                // binary.
                TryDelete(staging);
                throw new InvalidOperationException(string.Format(LogStrings.LauncherUpdateSha256MismatchFormat, info.Sha256, actualSha));
            }

            return staging;
        }

        /// <summary>
        /// Stream-copy with throttled progress reports.
        /// </summary>
        private async Task CopyWithProgressAsync(Stream src, Stream dst, long total, IProgress<DownloadProgress> progress, CancellationToken token)
        {
            byte[] buffer = new byte[64 * 1024];
            long downloaded = 0;
            string fileName = Path.GetFileName(_targetPath);
            Stopwatch sw = Stopwatch.StartNew();
            long lastReportedBytes = 0;
            long lastReportedMs = 0;

            int read;
            while ((read = await src.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                downloaded += read;

                long elapsedMs = sw.ElapsedMilliseconds;
                // At most one report per 100 ms; chunks in between are counted but not reported.
                if (elapsedMs - lastReportedMs < 100) continue;

                double speed = 0;
                long window = elapsedMs - lastReportedMs;
                // Speed covers only the last window; for example 655360 bytes over 200 ms gives
                // 3276800 B/s.
                if (window > 0) speed = (downloaded - lastReportedBytes) * 1000.0 / window;

                // total may be unknown if the server didn't send Content-Length
                // and info.Size was 0 — fall back to downloaded so the bar stays
                // visible (it just won't be percentage-accurate).
                long totalForReport = total > 0 ? total : downloaded;
                if (progress != null)
                    progress.Report(new DownloadProgress
                    {
                        TotalBytes = totalForReport,
                        DownloadedBytes = downloaded,
                        SpeedBytesPerSec = speed,
                        CurrentFile = fileName,
                        FilesCompleted = 0,
                        TotalFiles = 1,
                    });
                lastReportedMs = elapsedMs;
                lastReportedBytes = downloaded;
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* nothing to clean up */ }
        }
    }
}
