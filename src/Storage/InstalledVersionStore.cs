/*
 * Reads and rewrites installed.version, a line-based file in the install directory holding game,
 * icons and launcher versions as key=value lines, followed by verification-cache lines. Each
 * Write* method reads the current versions and cache, changes one piece and rewrites the whole
 * file, which is how the other lines survive.
 */
using System;
using System.IO;
using System.Text;
using Perfect_World_Launcher.Models;

namespace Perfect_World_Launcher.Storage
{
    internal static class InstalledVersionStore
    {
        /// <summary>
        /// A null field means the key was absent or had an empty value.
        /// </summary>
        public sealed class Versions
        {
            public string Game;
            public string Icons;
            public string Launcher;
        }

        private const string FileName = "installed.version";

        /// <summary>
        /// Version lines are read here too, but LoadFromLines keeps only "c=" lines; a missing or
        /// unreadable file gives an empty cache.
        /// </summary>
        public static VerifyCache ReadVerifyCache(string installDir)
        {
            VerifyCache c = new VerifyCache();
            try
            {
                string p = Path.Combine(installDir, FileName);
                if (!File.Exists(p)) return c;
                c.LoadFromLines(File.ReadAllLines(p));
            }
            catch { /* corrupt? empty */ }
            return c;
        }

        public static void WriteVerifyCache(string installDir, VerifyCache cache)
        {
            // Read the stored versions and write back
            Versions v = Read(installDir);
            // The caller's cache replaces every stored cache line, while the versions are carried
            // over unchanged.
            Write(installDir, v, cache);
        }

        public static Versions Read(string installDir)
        {
            var v = new Versions();
            try
            {
                string path = Path.Combine(installDir, FileName);
                if (!File.Exists(path)) return v;

                // A file holding only "1.4.6" is taken as Game = "1.4.6"; it becomes key=value
                // form only on the next Write.
                string[] lines = File.ReadAllLines(path);
                // Legacy: single file with only the game version line → migrate on read
                // without touching the disk here to avoid side effects in read-only paths
                if (lines.Length == 1 && lines[0].IndexOf('=') < 0)
                {
                    string s = lines[0].Trim();
                    if (s.Length > 0) v.Game = s;
                    return v;
                }
                foreach (var raw in lines)
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    int eq = line.IndexOf('=');
                    // Lines with no key, such as "=x", are skipped; cache lines have key "c" and
                    // match no branch below.
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string value = line.Substring(eq + 1).Trim();
                    // Empty values become null, mirroring Write, which writes null as an empty
                    // value.
                    if (string.Equals(key, "game", StringComparison.OrdinalIgnoreCase)) v.Game = value.Length == 0 ? null : value;
                    else if (string.Equals(key, "icons", StringComparison.OrdinalIgnoreCase)) v.Icons = value.Length == 0 ? null : value;
                    else if (string.Equals(key, "launcher", StringComparison.OrdinalIgnoreCase)) v.Launcher = value.Length == 0 ? null : value;
                }
            }
            catch { /* corrupt? empty */ }
            // On an exception midway, fields already parsed are kept.
            return v;
        }

        /// <summary>Updates only the "game" line preserving the others.</summary>
        public static void WriteGame(string installDir, string game)
        {
            Versions v = Read(installDir);
            v.Game = game;
            // The cache is re-read so the rewrite keeps its lines.
            Write(installDir, v, ReadVerifyCache(installDir));
        }

        /// <summary>Updates only the "icons" line preserving the others.</summary>
        public static void WriteIcons(string installDir, string icons)
        {
            Versions v = Read(installDir);
            v.Icons = icons;
            Write(installDir, v, ReadVerifyCache(installDir));
        }

        /// <summary>
        /// Installed launcher version — set on startup when missing, rewritten
        /// on a successful self-update so the next launch sees it as current.
        /// </summary>
        public static void WriteLauncher(string installDir, string launcher)
        {
            Versions v = Read(installDir);
            v.Launcher = launcher;
            Write(installDir, v, ReadVerifyCache(installDir));
        }

        private static void Write(string installDir, Versions v, VerifyCache cache)
        {
            // Creating the directory lets the first write into a fresh install directory succeed.
            Directory.CreateDirectory(installDir);
            StringBuilder sb = new StringBuilder();
            // All three version lines are always written in this order, even when null, with cache
            // lines after them.
            sb.Append("game=").Append(v.Game ?? string.Empty).Append('\n');
            sb.Append("icons=").Append(v.Icons ?? string.Empty).Append('\n');
            sb.Append("launcher=").Append(v.Launcher ?? string.Empty).Append('\n');
            if (cache != null) cache.AppendTo(sb);
            // The file is replaced entirely, so anything not captured in v or cache is dropped.
            File.WriteAllText(Path.Combine(installDir, FileName), sb.ToString());
        }
    }
}
