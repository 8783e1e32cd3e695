/*
 * Two outcome enums and two immutable EventArgs types, one for a single download item and one for
 * a pack archive. Each event carries one outcome along with a path or archive name, a numeric
 * count and free-text detail, all fixed at construction.
 */
using System;

namespace Perfect_World_Launcher.Events
{
    /// <summary>Outcome reported for a single download item.</summary>
    public enum DownloadOutcome
    {
        Downloaded,
        AlreadyUpToDate,
        ServedFromPck,
        Failed,
        Cancelled
    }

    /// <summary>Outcome reported for a pack archive.</summary>
    public enum PckOutcome
    {
        Indexed,
        Verified,
        Merged,
        OpenFailed,
        Missing,
        MergeFailed
    }

    /// <summary>Carries the outcome of one download item.</summary>
    public sealed class DownloadItemEvent : EventArgs
    {
        public string FilePath { get; private set; }
        public DownloadOutcome Outcome { get; private set; }
        public long BytesTransferred { get; private set; }
        public string Detail { get; private set; }

        public DownloadItemEvent(string filePath, DownloadOutcome outcome, long bytesTransferred, string detail)
        {
            // A null path or detail becomes an empty string, so handlers can format or compare
            // these values without null checks. BytesTransferred is stored as given, without a
            // range check.
            FilePath = filePath == null ? string.Empty : filePath;
            Outcome = outcome;
            BytesTransferred = bytesTransferred;
            Detail = detail == null ? string.Empty : detail;
        }
    }

    /// <summary>Carries the outcome of one pack archive.</summary>
    public sealed class PckEvent : EventArgs
    {
        public string ArchiveName { get; private set; }
        public PckOutcome Outcome { get; private set; }
        public int EntryCount { get; private set; }
        public string Detail { get; private set; }

        public PckEvent(string archiveName, PckOutcome outcome, int entryCount, string detail)
        {
            // This uses the same null-to-empty rule as DownloadItemEvent. EntryCount is stored
            // without a range check, so a negative value passes through unchanged.
            ArchiveName = archiveName == null ? string.Empty : archiveName;
            Outcome = outcome;
            EntryCount = entryCount;
            Detail = detail == null ? string.Empty : detail;
        }
    }
}
