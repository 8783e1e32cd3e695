/*
 * Reports whether a game client process is running by looking processes up under either of two
 * names, treating any failed lookup as not running.
 */
using System.Diagnostics;

namespace Perfect_World_Launcher.Diagnostics
{
    internal static class GameProcessDetector
    {
        internal const string ClientProcessName = "elementclient";
        internal const string ClientProcessName64 = "elementclient_64";

        // 32- і 64-бітний клієнт — дві окремі назви процесу.
        public static bool IsGameRunning()
        {
            return IsRunning(ClientProcessName) || IsRunning(ClientProcessName64);
        }

        static bool IsRunning(string name)
        {
            try
            {
                var list = Process.GetProcessesByName(name);
                try { return list.Length > 0; }
                finally
                {
                    // The process handles from the lookup are disposed only after the count has
                    // been read, and a failure disposing one does not stop the others.
                    foreach (var p in list)
                    {
                        try { p.Dispose(); }
                        catch { }
                    }
                }
            }
            catch { return false; }
        }
    }
}
