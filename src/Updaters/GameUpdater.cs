using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Perfect_World_Launcher.Download;
using Perfect_World_Launcher.Helpers;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Storage;

namespace Perfect_World_Launcher.Updaters
{
    /// <summary>
    /// Game update and file check from the manifest at <c>ManifestUrl</c>: every manifest file
    /// goes through the given <see cref="DownloadManager"/>, the verify cache lives in
    /// <c>installed.version</c>, and the game version is written there after a full success.
    /// </summary>
    internal static class GameUpdater
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>The manifest, or null when there is no address; a failed request throws.</summary>
        public static async Task<Manifest> FetchManifestAsync(string manifestUrl)
        {
            if (string.IsNullOrWhiteSpace(manifestUrl)) return null;
            string sep = manifestUrl.Contains("?") ? "&" : "?";
            return Json.Parse<Manifest>(await _http.GetStringAsync(manifestUrl.Trim() + sep + "t=" + DateTime.UtcNow.Ticks).ConfigureAwait(false));
        }

        /// <summary>True when the manifest's version is not the installed one.</summary>
        public static bool NeedsUpdate(Manifest manifest, string gameDir)
        {
            return manifest != null && !string.IsNullOrWhiteSpace(manifest.Version)
                && !string.Equals(InstalledVersionStore.Read(gameDir).Game, manifest.Version.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Brings the game folder to the manifest. A file check re-hashes every file instead of
        /// trusting the verify cache. Returns true when every file is in place.
        /// </summary>
        public static async Task<bool> RunAsync(Manifest manifest, string manifestUrl, string gameDir, DownloadManager dm, bool fileCheck)
        {
            if (manifest == null || manifest.Files == null) return false;
            dm.InstallRoot = gameDir;
            dm.VerifyCache = InstalledVersionStore.ReadVerifyCache(gameDir);
            dm.TrustCache = !fileCheck;
            dm.ClearItems();

            // File urls are resolved against BaseUrl, itself relative to the manifest's address.
            string baseUrl = string.IsNullOrWhiteSpace(manifest.BaseUrl) ? "./" : manifest.BaseUrl.Trim();
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            Uri baseUri = new Uri(new Uri(manifestUrl), baseUrl);
            foreach (ManifestFile f in manifest.Files)
            {
                if (f == null || string.IsNullOrWhiteSpace(f.Path)) continue;
                dm.AddItem(new Uri(baseUri, f.Url ?? f.Path.Replace('\\', '/')).AbsoluteUri,
                    Path.Combine(gameDir, LocalPath(f.Path)),
                    f.Size, f.Sha256,
                    string.IsNullOrWhiteSpace(f.Pck) ? null : LocalPath(f.Pck), f.PckEntry,
                    f.CompressedSize);
            }

            bool ok = await dm.StartAsync().ConfigureAwait(false);
            InstalledVersionStore.WriteVerifyCache(gameDir, dm.VerifyCache);
            if (ok && !string.IsNullOrWhiteSpace(manifest.Version))
                InstalledVersionStore.WriteGame(gameDir, manifest.Version.Trim());
            return ok;
        }

        /// <summary>Manifest paths use backslashes; the folder separator of this system is used on disk.</summary>
        private static string LocalPath(string manifestPath)
        {
            return manifestPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        }
    }
}
