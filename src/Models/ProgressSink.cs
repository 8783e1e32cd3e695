/*
 * Progress reporting for a staged engine. EngineProgress is a value snapshot tagged with an
 * EngineStage, and ActionProgressSink adapts any delegate to IProgressSink.
 */
using System;

namespace Perfect_World_Launcher.Models
{
    public enum EngineStage
    {
        Idle = 0,
        Preparing = 1,
        Verifying = 2,
        Downloading = 3,
        Merging = 4,
        Finalizing = 5
    }

    /// <summary>
    /// Because this is a struct, each Report call passes its own copy, so later changes by the
    /// sender do not alter what a receiver got.
    /// </summary>
    public struct EngineProgress
    {
        public EngineStage Stage;
        public double Percent;
        public long BytesDone;
        public long BytesTotal;
        public double BytesPerSecond;
        public string CurrentFile;
        public int FilesCompleted;
        public int FilesTotal;
    }

    public interface IProgressSink
    {
        void Report(EngineProgress progress);
    }

    internal sealed class ActionProgressSink : IProgressSink
    {
        private readonly Action<EngineProgress> _action;

        public ActionProgressSink(Action<EngineProgress> action)
        {
            // Rejecting null at construction lets Report invoke the delegate without a check.
            if (action == null) throw new ArgumentNullException("action");
            _action = action;
        }

        public void Report(EngineProgress progress)
        {
            // The delegate runs synchronously on the reporting thread, and any exception it throws
            // propagates to the caller of Report.
            _action(progress);
        }
    }
}
