using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Perfect_World_Launcher.Interfaces;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Resources;

namespace Perfect_World_Launcher.SelfUpdate
{
    /// <summary>
    /// Default value: no restart and no error, meaning there was nothing to do.
    /// </summary>
    internal struct SelfUpdateResult
    {
        public bool   ShouldRestart; // new launcher has been started — caller should shut down the app
        public string Error;         // non-null when the user should get an explicit message
    }

    /// <summary>
    /// Orchestrates launcher self-update: check → download+sha → swap. Pure
    /// in-process; the caller decides what to do with <see cref="SelfUpdateResult.ShouldRestart"/>
    /// (shut down the UI so the rename can take effect).
    /// </summary>
    internal sealed class LauncherSelfUpdater
    {
        private readonly ILauncherVersionChecker _checker;
        private readonly Func<string, ILauncherDownloader> _downloaderFactory;
        private readonly ILauncherSwapStrategy _swap;
        private readonly Action<string> _log;
        private readonly string _installDir;

        public LauncherSelfUpdater(
            ILauncherVersionChecker checker,
            Func<string, ILauncherDownloader> downloaderFactory,
            ILauncherSwapStrategy swap,
            Action<string> log,
            string installDir)
        {
            _checker = checker ?? throw new ArgumentNullException("checker");
            _downloaderFactory = downloaderFactory ?? throw new ArgumentNullException("downloaderFactory");
            _swap = swap ?? throw new ArgumentNullException("swap");
            _log = log ?? delegate { };
            _installDir = installDir;
        }

        /// <summary>
        /// Default wiring — installed checker, HTTP downloader targeting the
        /// currently-running EXE, RenameSwapStrategy.
        /// Construction is cheap; no network I/O happens until the caller invokes
        /// <see cref="TryUpdateAsync"/>.
        /// </summary>
        public static LauncherSelfUpdater CreateDefault(Action<string> log, string installDir)
        {
            return new LauncherSelfUpdater(
                new InstalledVersionChecker(installDir),
                target => new HttpLauncherDownloader(target),
                new RenameSwapStrategy(),
                log,
                installDir);
        }

        /// <summary>
        /// Version compare — same logic the async path uses
        /// but available to callers that already have a <see cref="LauncherUpdateInfo"/>
        /// and just need the boolean.
        /// </summary>
        public bool NeedsUpdate(LauncherUpdateInfo info)
        {
            return _checker.NeedsUpdate(info);
        }

        public async Task<SelfUpdateResult> TryUpdateAsync(LauncherUpdateInfo info, IProgress<DownloadProgress> progress, CancellationToken token)
        {
            SelfUpdateResult result = new SelfUpdateResult();
            try
            {
                // The checker may write the launcher version as a side effect, even when it
                // reports no update.
                if (!_checker.NeedsUpdate(info)) return result;

                string targetPath = ResolveTargetPath();
                if (string.IsNullOrEmpty(targetPath))
                {
                    result.Error = LogStrings.LauncherUpdateResolveFailed;
                    _log(result.Error);
                    return result;
                }

                _log(string.Format(LogStrings.LauncherUpdateAvailableFormat, info.Version));
                ILauncherDownloader downloader = _downloaderFactory(targetPath);
                // A checksum mismatch or HTTP failure throws here, before anything on disk is
                // swapped.
                string staging = await downloader.DownloadAsync(info, progress, token);

                _log(LogStrings.LauncherUpdateApplying);
                _swap.ScheduleSwap(staging, targetPath);

                // Write the new version into installed.version right after the
                // swap is scheduled, so the next launch's startup check sees
                // installed == server.
                if (!string.IsNullOrEmpty(_installDir))
                {
                    // Failing to write the version still reports ShouldRestart, because the new
                    // EXE is already running.
                    try { Storage.InstalledVersionStore.WriteLauncher(_installDir, info.Version.Trim()); }
                    catch (Exception vex) { _log(string.Format(LogStrings.LauncherUpdatePersistVersionFailedFormat, vex.Message)); }
                }

                result.ShouldRestart = true;
                return result;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                _log(string.Format(LogStrings.LauncherSelfUpdateFailedFormat, ex.Message));
                return result;
            }
        }

        /// <summary>
        /// Prefers the main module path, the actual running EXE. The assembly location is a
        /// fallback when process inspection fails.
        /// </summary>
        private static string ResolveTargetPath()
        {
            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    string main = p.MainModule != null ? p.MainModule.FileName : null;
                    if (!string.IsNullOrEmpty(main)) return main;
                }
            }
            catch { /* ok, fall through to the assembly location */ }

            try
            {
                Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
                string loc = asm != null ? asm.Location : null;
                if (!string.IsNullOrEmpty(loc)) return loc;
            }
            catch { /* nothing to check */ }

            return null;
        }
    }
}
