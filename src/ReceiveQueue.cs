using System.Collections.Generic;

namespace Zalnozo.Utilities
{
    /// <summary>
    /// First-in first-out queue of received packets, shared by the receiving thread that adds
    /// them and the consumer that removes them.
    /// </summary>
    public class ReceiveQueue
    {
        private Queue<byte[]> queue = new Queue<byte[]>();

        public void Add(byte[] data)
        {
            lock (queue)
            {
                queue.Enqueue(data);
            }
        }

        /// <summary>
        /// Returns the oldest packet, or null when the queue is empty.
        /// </summary>
        public byte[] Remove()
        {
            lock (queue)
            {
                if (queue.Count == 0)
                {
                    return null;
                }
                return queue.Dequeue();
            }
        }
    }
}
