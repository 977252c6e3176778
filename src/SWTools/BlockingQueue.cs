using System.Collections;
using System.Threading;

namespace SWTools
{
    /// <summary>
    /// Unbounded FIFO shared between threads; enQ never blocks, deQ blocks until an item is
    /// available.
    /// </summary>
    public class BlockingQueue<T>
    {
       //must import namescape system.collection to use the Queue class
        private Queue blockingQ;
        private ManualResetEvent ev;
        public BlockingQueue()
        {
            blockingQ = new Queue();
            ev = new ManualResetEvent(false);
        }
        public void enQ(T msg)
        {
            lock(blockingQ)
            {
             blockingQ.Enqueue(msg);
              ev.Set();
               }
        }

        public T deQ()
        {
            // Loops because another reader may take the item between the wake-up and the lock,
            // leaving the queue empty again.
            while (true)
            {
                lock (blockingQ)
                {
                    if (blockingQ.Count != 0)
                        return (T)blockingQ.Dequeue();
                    // Cleared only under the lock while empty, so a Set from enQ can't be lost.
                    ev.Reset();
                }
                ev.WaitOne();
            }
        }
        public int size()
        {
            lock (blockingQ)
            {
                return blockingQ.Count;
            }
        }
        //doesnt block
        public void clear()
        {
            lock (blockingQ)
            {
                blockingQ.Clear();
            }
        }
    
    }

}
