using System.Collections.Generic;
using System.Diagnostics;

namespace Perfect_World_Launcher.Aggregators
{
    /// <summary>Download speed over a sliding window: a sample every sampleMs, kept for windowMs.</summary>
    internal sealed class ThroughputSampler
    {
        private readonly long _sampleMs;
        private readonly long _windowMs;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        // (milliseconds since start, byte total) pairs, oldest first.
        private readonly Queue<KeyValuePair<long, long>> _samples = new Queue<KeyValuePair<long, long>>();
        private long _lastMs;
        private long _lastSpeed;

        public ThroughputSampler(int sampleMs, int windowMs, long startBytes)
        {
            _sampleMs = sampleMs;
            _windowMs = windowMs;
            _samples.Enqueue(new KeyValuePair<long, long>(0, startBytes));
        }

        /// <summary>Bytes per second over the last window, given the running byte total.</summary>
        public long Sample(long totalBytes)
        {
            long now = _clock.ElapsedMilliseconds;
            // Calls closer together than the sample period reuse the last figure.
            if (now - _lastMs < _sampleMs && _samples.Count > 1) return _lastSpeed;
            _lastMs = now;
            _samples.Enqueue(new KeyValuePair<long, long>(now, totalBytes));
            while (_samples.Count > 2 && now - _samples.Peek().Key > _windowMs) _samples.Dequeue();
            var first = _samples.Peek();
            long elapsed = now - first.Key;
            _lastSpeed = elapsed > 0 ? System.Math.Max(0, (totalBytes - first.Value) * 1000 / elapsed) : 0;
            return _lastSpeed;
        }
    }
}
