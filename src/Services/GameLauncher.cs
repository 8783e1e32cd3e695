using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Perfect_World_Launcher.Diagnostics;
using Perfect_World_Launcher.Models;

namespace Perfect_World_Launcher.Services
{
    /// <summary>Account .bat files of the game folder, the start of the game client and the
    /// console command sent to its windows (Unfreeze).</summary>
    internal static class GameLauncher
    {
        public const string ClientExe = "elementclient.exe";
        public const string ClientExe64 = "elementclient_64.exe";
        private const string ClientDir = "element";
        private const string EmblemTag = "rem emblem:";

        /// <summary>cmd reads a .bat in the OEM code page of the culture (866 for Ukrainian).</summary>
        private static Encoding BatEncoding
        {
            get { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
        }

        /// <summary>The arguments with the client's startbypatcher and console:1 present (the
        /// console is what Unfreeze types into).</summary>
        public static string EnsureClientArgs(string args)
        {
            var tokens = (args ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (!tokens.Any(t => t.Equals("startbypatcher", StringComparison.OrdinalIgnoreCase)))
                tokens.Insert(0, "startbypatcher");
            // Any other console:N is switched to console:1.
            tokens.RemoveAll(t => t.StartsWith("console:", StringComparison.OrdinalIgnoreCase));
            tokens.Add("console:1");
            return string.Join(" ", tokens);
        }

        /// <summary>The accounts: every *.bat of the game folder, by name.</summary>
        public static List<BatInfo> ReadBats(string gameDir)
        {
            var list = new List<BatInfo>();
            if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir)) return list;
            foreach (string path in Directory.GetFiles(gameDir, "*.bat").OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var bat = new BatInfo { Path = path, Name = Path.GetFileNameWithoutExtension(path) };
                foreach (string raw in File.ReadAllLines(path, BatEncoding))
                {
                    string line = raw.Trim();
                    if (line.StartsWith(EmblemTag, StringComparison.OrdinalIgnoreCase))
                        bat.Emblem = line.Substring(EmblemTag.Length).Trim();
                    else if (line.IndexOf("elementclient", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foreach (string token in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string t = token.Trim('"');
                            if (t.StartsWith("user:", StringComparison.OrdinalIgnoreCase)) bat.Login = t.Substring(5);
                            else if (t.StartsWith("pwd:", StringComparison.OrdinalIgnoreCase)) bat.Password = t.Substring(4);
                            else if (t.StartsWith("role:", StringComparison.OrdinalIgnoreCase)) bat.Role = t.Substring(5);
                        }
                    }
                }
                list.Add(bat);
            }
            return list;
        }

        /// <summary>Writes the account's .bat (Name.bat in the game folder) and returns its path;
        /// a renamed account's old file is removed.</summary>
        public static string WriteBat(string gameDir, BatInfo bat, LauncherSettings s)
        {
            string path = Path.Combine(gameDir, bat.FileName);
            var sb = new StringBuilder();
            sb.Append("@echo off\r\n");
            if (!string.IsNullOrWhiteSpace(bat.Emblem)) sb.Append(EmblemTag).Append(' ').Append(bat.Emblem.Trim()).Append("\r\n");
            sb.Append("cd ").Append(ClientDir).Append("\r\n");
            sb.Append("start ").Append(s.Client64 ? ClientExe64 : ClientExe).Append(' ').Append(s.BatArgs);
            if (!string.IsNullOrEmpty(bat.Login)) sb.Append(" user:").Append(bat.Login);
            if (!string.IsNullOrEmpty(bat.Password)) sb.Append(" pwd:").Append(bat.Password);
            if (!string.IsNullOrEmpty(bat.Role)) sb.Append(" role:").Append(bat.Role);
            sb.Append("\r\n");
            File.WriteAllText(path, sb.ToString(), BatEncoding);
            if (!string.IsNullOrEmpty(bat.Path) && !string.Equals(Path.GetFullPath(bat.Path), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                DeleteBat(bat.Path);
            bat.Path = path;
            return path;
        }

        public static void DeleteBat(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>What Play starts: each selected .bat that exists, or with none the client
        /// itself with PlainArgs. A missing folder or client throws with a plain message.</summary>
        public static List<ProcessStartInfo> BuildStarts(string gameDir, LauncherSettings s)
        {
            if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir))
                throw new InvalidOperationException("Теку гри не знайдено: " + gameDir);
            var starts = new List<ProcessStartInfo>();
            foreach (string name in s.SelectedBats)
            {
                string bat = Path.Combine(gameDir, name);
                if (File.Exists(bat))
                    starts.Add(new ProcessStartInfo(bat) { WorkingDirectory = gameDir, UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden });
            }
            if (starts.Count > 0) return starts;

            string dir = Path.Combine(gameDir, ClientDir);
            string exe = Path.Combine(dir, s.Client64 ? ClientExe64 : ClientExe);
            if (!File.Exists(exe)) throw new InvalidOperationException("Клієнт гри не знайдено: " + exe);
            starts.Add(new ProcessStartInfo(exe, s.PlainArgs ?? "") { WorkingDirectory = dir, UseShellExecute = false });
            return starts;
        }

        /// <summary>Starts the game (WindowGap seconds between accounts), then, when Unfreeze is
        /// on, sends the console command after UnfreezeDelay seconds.</summary>
        public static async Task PlayAsync(string gameDir, LauncherSettings s)
        {
            var starts = BuildStarts(gameDir, s);
            for (int i = 0; i < starts.Count; i++)
            {
                if (i > 0) await Task.Delay(TimeSpan.FromSeconds(s.WindowGap));
                using (Process.Start(starts[i])) { }
            }
            if (!s.Unfreeze) return;
            await Task.Delay(TimeSpan.FromSeconds(s.UnfreezeDelay));
            Unfreeze(s.ConsoleKey, s.UnfreezeCommand);
        }

        /// <summary>A Windows Forms Keys text such as "Shift+Oem3".</summary>
        public static Keys ParseKey(string text)
        {
            return (Keys)new KeysConverter().ConvertFromInvariantString(text);
        }

        /// <summary>Every client window gets the console key, the command and Enter, then the
        /// console key again.</summary>
        public static void Unfreeze(string consoleKey, string command)
        {
            Keys key = ParseKey(consoleKey);
            foreach (string name in new[] { GameProcessDetector.ClientProcessName, GameProcessDetector.ClientProcessName64 })
            {
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    using (p)
                    {
                        IntPtr hwnd = p.MainWindowHandle;
                        if (hwnd == IntPtr.Zero) continue;
                        SetForegroundWindow(hwnd);
                        System.Threading.Thread.Sleep(200);
                        PressKey(key);
                        SendKeys.SendWait(EscapeSendKeys(command));
                        SendKeys.SendWait("{ENTER}");
                        PressKey(key);
                    }
                }
            }
        }

        private static string EscapeSendKeys(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if ("+^%~(){}[]".IndexOf(c) >= 0) sb.Append('{').Append(c).Append('}');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static void PressKey(Keys key)
        {
            var mods = new List<byte>();
            if ((key & Keys.Shift) != 0) mods.Add(0x10);
            if ((key & Keys.Control) != 0) mods.Add(0x11);
            if ((key & Keys.Alt) != 0) mods.Add(0x12);
            byte vk = (byte)(key & Keys.KeyCode);
            foreach (byte m in mods) keybd_event(m, 0, 0, UIntPtr.Zero);
            keybd_event(vk, 0, 0, UIntPtr.Zero);
            keybd_event(vk, 0, KeyUp, UIntPtr.Zero);
            for (int i = mods.Count - 1; i >= 0; i--) keybd_event(mods[i], 0, KeyUp, UIntPtr.Zero);
        }

        private const uint KeyUp = 0x0002;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
    }
}
