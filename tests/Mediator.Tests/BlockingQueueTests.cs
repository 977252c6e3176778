/*
 * Tests BlockingQueue from SWTools as a first-in, first-out queue whose deQ waits for an item. One
 * test checks order, size and clear on a single thread. Another checks that a reader stays blocked
 * until a second thread enqueues. The last bounces many values between two threads through a pair
 * of queues, so a missed wake-up would leave the driver stuck.
 */
using System.Threading;
using SWTools;
using Xunit;

namespace Mediator.Tests
{
    public class BlockingQueueTests
    {
        [Fact]
        public void DeQReturnsItemsInOrderAndClearEmpties()
        {
            BlockingQueue<int> q = new BlockingQueue<int>();
            q.enQ(1);
            q.enQ(2);
            q.enQ(3);
            Assert.Equal(3, q.size());
            Assert.Equal(1, q.deQ());
            Assert.Equal(2, q.deQ());
            Assert.Equal(1, q.size());
            q.clear();
            Assert.Equal(0, q.size());
        }

        [Fact]
        public void DeQBlocksUntilAnotherThreadEnQs()
        {
            BlockingQueue<string> q = new BlockingQueue<string>();
            string taken = null;
            Thread reader = new Thread(() => taken = q.deQ());
            reader.IsBackground = true;
            reader.Start();
            // A false Join after 200 ms shows the reader is still waiting on the empty queue
            // rather than having returned early.
            Assert.False(reader.Join(200));
            q.enQ("item");
            Assert.True(reader.Join(5000));
            Assert.Equal("item", taken);
        }

        [Fact]
        public void PingPongBetweenTwoThreadsNeverMissesAWakeUp()
        {
            const int count = 100000;
            BlockingQueue<int> a = new BlockingQueue<int>();
            BlockingQueue<int> b = new BlockingQueue<int>();
            Thread echo = new Thread(() =>
            {
                for (int i = 0; i < count; i++)
                    b.enQ(a.deQ());
            });
            echo.IsBackground = true;
            int last = -1;
            Thread driver = new Thread(() =>
            {
                // Each round sends i on a, lets echo move it to b and takes it back before sending
                // the next, so at most one item is in flight; with count 100000 the final value
                // read must be 99999.
                for (int i = 0; i < count; i++)
                {
                    a.enQ(i);
                    last = b.deQ();
                }
            });
            driver.IsBackground = true;
            echo.Start();
            driver.Start();
            // If any deQ sleeps through its enQ, both threads wait on each other and the driver
            // cannot finish within 20 seconds.
            Assert.True(driver.Join(20000), "deQ missed a wake-up and blocked with an item queued");
            Assert.Equal(count - 1, last);
        }
    }
}
