using System.Collections.Concurrent;

namespace MagicPixelEngine
{
    /// <summary>
    /// Dependency-free ConcurrentBag structure to track modified pixel indices.
    /// </summary>
    public sealed class DirtyPixelTracker
    {
        /// <summary>
        /// ConcurrentBag returns items in no fixed order and allows duplicates, so one index may be
        /// processed more than once.
        /// </summary>
        private readonly ConcurrentBag<int> _dirtyIndices;

        public DirtyPixelTracker()
        {
            // Physical index tracking (grid-based) is more efficient than storing Vector2I objects.
            _dirtyIndices = new ConcurrentBag<int>();
        }

        /// <summary>
        /// Stores a queued pixel for verification only after its physical position (grid index) has been updated in the buffer.
        /// </summary>
        public void Add(int pixelIndex)
        {
            _dirtyIndices.Add(pixelIndex);
        }

        /// <summary>
        /// Extracts and processes pixels in a synchronous (main thread/end phase) flow.
        /// </summary>
        public void ProcessAndClear(System.Action<int> processAction)
        {
            // Items added while this loop runs are drained in the same call.
            while (_dirtyIndices.TryTake(out int index))
            {
                processAction(index);
            }
        }

        /// <summary>
        /// Tracker's current load without touching the stack to avoid bottlenecks.
        /// </summary>
        public int ApproximateCount => _dirtyIndices.Count;
    }
}
