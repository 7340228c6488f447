/*
 * Keeps breakpoints in one static, unbounded blocking collection; TaskProducer adds one without
 * waiting.
 */
using System.Collections.Concurrent;

namespace CalnoLix
{
    public class AsyncQueue
    {
        public static BlockingCollection<IBreakpoint> taskQueue = new BlockingCollection<IBreakpoint>();
        public static void TaskProducer(IBreakpoint item)
        {
            taskQueue.Add(item);
        }
    }
}
