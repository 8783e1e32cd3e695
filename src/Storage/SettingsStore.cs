/*
 * Keeps the settings, the cached remote content and the log under a fixed folder in the user's
 * roaming application-data directory. Paths are rebuilt on each access. Loaded settings fall back
 * to defaults and are normalized, saves ignore null, and logging swallows every error.
 */
using System;
using System.IO;
using Perfect_World_Launcher.Helpers;
using Perfect_World_Launcher.Models;

namespace Perfect_World_Launcher.Storage
{
    /// <summary>Persistence of the settings and the remote-content cache in %AppData%\MriyaLauncher.</summary>
    internal static class SettingsStore
    {
        public static string DataDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AldaTix"); }
        }
        private static string SettingsPath { get { return Path.Combine(DataDir, "settings.json"); } }
        private static string ContentCachePath { get { return Path.Combine(DataDir, "content-cache.json"); } }
        public static string LogPath { get { return Path.Combine(DataDir, "launcher.log"); } }

        public static LauncherSettings LoadSettings()
        {
            // When the reader yields null, defaults are used; Normalize runs in both cases.
            LauncherSettings s = Json.ReadFile<LauncherSettings>(SettingsPath) ?? new LauncherSettings();
            s.Normalize();
            return s;
        }

        public static void SaveSettings(LauncherSettings s)
        {
            if (s == null) return;
            Json.WriteFile(SettingsPath, s);
        }

        public static LauncherContent LoadContentCache()
        {
            // Unlike settings, no default is supplied, so null can reach the caller.
            return Json.ReadFile<LauncherContent>(ContentCachePath);
        }

        public static void SaveContentCache(LauncherContent c)
        {
            if (c == null) return;
            Json.WriteFile(ContentCachePath, c);
        }

        public static void AppendLog(string line)
        {
            try
            {
                // The folder is created first because appending fails when it is missing.
                Directory.CreateDirectory(DataDir);
                FileInfo fi = new FileInfo(LogPath);
                // Past 2,097,152 bytes the log is deleted and the next line starts a new file; the
                // size check happens before the append.
                if (fi.Exists && fi.Length > 2 * 1024 * 1024) fi.Delete();
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { /* log never blocks anything */ }
        }
    }
}
