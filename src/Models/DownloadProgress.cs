/*
 * Mutable progress snapshot whose Percent is derived from the byte counts.
 */
namespace Perfect_World_Launcher.Models
{
    public class DownloadProgress
    {
        public long TotalBytes;
        public long DownloadedBytes;
        public double SpeedBytesPerSec;
        public string CurrentFile;
        public int FilesCompleted;
        public int TotalFiles;

        public double Percent
        {
            get
            {
                if (TotalBytes <= 0) return 0;
                double p = (DownloadedBytes * 100.0) / TotalBytes;
                // The result is clamped to 0–100: 50 of 200 bytes gives 25, while 250 of 200 gives
                // 100.
                return p < 0 ? 0 : (p > 100 ? 100 : p);
            }
        }
    }
}
