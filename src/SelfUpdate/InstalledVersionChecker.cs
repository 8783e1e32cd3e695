/*
 * Decides whether the launcher should update itself by comparing the server's published launcher
 * version with the launcher line in installed.version under the install directory. A missing
 * version, URL or SHA-256, or no install directory, means no update. A missing local record is
 * seeded with the server version instead of starting a download.
 */
using System;
using Perfect_World_Launcher.Interfaces;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Storage;

namespace Perfect_World_Launcher.SelfUpdate
{
    internal sealed class InstalledVersionChecker : ILauncherVersionChecker
    {
        private readonly string _installDir;

        public InstalledVersionChecker(string installDir)
        {
            _installDir = installDir;
        }

        public bool NeedsUpdate(LauncherUpdateInfo info)
        {
            if (info == null) return false;
            if (string.IsNullOrWhiteSpace(info.Version)) return false;
            if (string.IsNullOrWhiteSpace(info.Url)) return false; // server hasn't published the launcher section yet
            if (string.IsNullOrWhiteSpace(info.Sha256)) return false; // we won't ship without a SHA; nothing to compare
            if (string.IsNullOrEmpty(_installDir)) return false;

            // Read yields empty fields for a missing or unreadable file, so Launcher is null there
            // and the seeding branch runs.
            string installed = InstalledVersionStore.Read(_installDir).Launcher;
            // First launch after upgrade — populate record, don't re-download
            if (string.IsNullOrWhiteSpace(installed))
            {
                // A failed write is ignored and still returns false, so seeding is simply retried
                // on the next check.
                try { InstalledVersionStore.WriteLauncher(_installDir, info.Version.Trim()); } catch { /* ok */ }
                return false;
            }

            // Only equality is tested, not ordering: installed "1.1" against server "1.0" still
            // returns true; "1.2.0 " against "1.2.0" returns false after trimming.
            return !string.Equals(installed.Trim(), info.Version.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
