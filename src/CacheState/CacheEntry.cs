/*
 * Holds one client's pending script text, with counters used to cap and measure it.
 */
using System.Collections.Generic;
using System.Text;

namespace CacheState {
    /// <summary>
    /// Script buffer of a single client.
    /// </summary>
    internal class CacheEntry {
        internal StringBuilder Buffer;
        internal long QueueCount;
        internal long ChunkBytes;
        /// <summary>
        /// Lengths of appended messages, oldest first, used to cut the oldest one from the front of
        /// Buffer.
        /// </summary>
        internal List<long> MessageSizes;

        public CacheEntry() {
            Buffer = new StringBuilder();
            MessageSizes = new List<long>();
        }
    }
}
