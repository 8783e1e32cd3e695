using System.Threading;
using Perfect_World_Launcher.Models;

namespace Perfect_World_Launcher.Aggregators
{
    /// <summary>Thread-safe totals of one download run.</summary>
    internal sealed class ProgressAggregator
    {
        private long _totalDownloaded;
        private long _totalSize;
        private long _bytesPerSec;
        private int _filesCompleted;
        private string _currentFile;

        public long TotalDownloaded { get { return Interlocked.Read(ref _totalDownloaded); } }
        public long TotalSize { get { return Interlocked.Read(ref _totalSize); } }
        public long BytesPerSec { get { return Interlocked.Read(ref _bytesPerSec); } }
        public int FilesCompleted { get { return Volatile.Read(ref _filesCompleted); } }
        public string CurrentFile { get { return Volatile.Read(ref _currentFile); } }

        /// <summary>May be negative, to take back bytes credited to a check that failed.</summary>
        public void AddDownloaded(long bytes) { Interlocked.Add(ref _totalDownloaded, bytes); }
        public void SetCurrentFile(string name) { Volatile.Write(ref _currentFile, name); }
        public void SetSpeed(long bytesPerSec) { Interlocked.Exchange(ref _bytesPerSec, bytesPerSec); }
        public void IncrementFilesCompleted() { Interlocked.Increment(ref _filesCompleted); }

        public void Reset()
        {
            Interlocked.Exchange(ref _totalDownloaded, 0);
            Interlocked.Exchange(ref _totalSize, 0);
            Interlocked.Exchange(ref _bytesPerSec, 0);
            Interlocked.Exchange(ref _filesCompleted, 0);
            Volatile.Write(ref _currentFile, null);
        }

        /// <summary>Adds a positive size to the total once per item.</summary>
        public void AccountItemSize(DownloadItem item, long size)
        {
            if (item == null || size <= 0) return;
            lock (item)
            {
                if (item.SizeAccounted) return;
                item.SizeAccounted = true;
            }
            Interlocked.Add(ref _totalSize, size);
        }
    }
}
