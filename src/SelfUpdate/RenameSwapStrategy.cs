using System;
using System.Diagnostics;
using System.IO;
using Perfect_World_Launcher.Interfaces;

namespace Perfect_World_Launcher.SelfUpdate
{
    /// <summary>
    /// Windows lets a running EXE be renamed, even though it cannot be
    /// deleted or overwritten. So:
    ///   1. move current target → target.old (allowed while the process is alive)
    ///   2. move staging → target
    ///   3. spawn the new EXE with --after-update and let go
    ///
    /// The .old file stays on disk; the next launch cleans it up. Removing
    /// it right now would race the still-dying parent process.
    /// </summary>
    internal sealed class RenameSwapStrategy : ILauncherSwapStrategy
    {
        public void ScheduleSwap(string stagingPath, string targetPath)
        {
            if (string.IsNullOrWhiteSpace(stagingPath)) throw new ArgumentException("stagingPath");
            if (string.IsNullOrWhiteSpace(targetPath))  throw new ArgumentException("targetPath");
            if (!File.Exists(stagingPath))              throw new FileNotFoundException("Staging launcher binary not found.", stagingPath);

            string dir = Path.GetDirectoryName(targetPath) ?? AppDomain.CurrentDomain.BaseDirectory;
            string oldPath = targetPath + ".old";

            // Make room for the .old from a previous (uncleaned) swap if needed
            try
            {
                if (File.Exists(oldPath)) File.Delete(oldPath);
            }
            catch
            {
                // Another instance still holds the old file — use a unique
                // name instead so the target slot can still be freed.
                oldPath = targetPath + "." + DateTime.Now.Ticks + ".old";
            }

            // If this rename fails, the exception propagates and nothing has changed on disk yet.
            File.Move(targetPath, oldPath);
            try
            {
                File.Move(stagingPath, targetPath);
            }
            catch
            {
                // Best effort restore so we don't leave the install dir empty
                try { File.Move(oldPath, targetPath); } catch { /* nothing more we can do here */ }
                throw;
            }

            // --after-update tells the new instance that it was started by a swap; the .old file
            // is left on disk for that later launch to handle.
            Process.Start(new ProcessStartInfo(targetPath, "--after-update")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
            });
        }
    }
}
