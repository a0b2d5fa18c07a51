// Stand-in for Clifton's ProcessingQueue<T>, a library that was never packaged: only the members
// the agent calls. Items queued with QueueForWork are handed, in order, to the DoWork handlers on
// one background thread; an exception from a handler goes to WorkException. Stop lets the thread
// finish the queued items and waits for it.
using System;
using System.Collections.Concurrent;
using System.Threading;
using WelreRel.DotNetAgent.BasicTypes.Logging;

namespace Clifton.Threading
{
    public class ProcessingQueueEventArgs<T> : EventArgs
    {
        public ProcessingQueueEventArgs(T work)
        {
            Work = work;
        }

        public T Work { get; private set; }
    }

    public class ProcessingQueueExceptionEventArgs : EventArgs
    {
        public ProcessingQueueExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    public class ProcessingQueue<T>
    {
        private readonly BlockingCollection<T> queue = new BlockingCollection<T>();
        private readonly IAgentLogger logger;
        private readonly Thread worker;

        public event EventHandler<ProcessingQueueEventArgs<T>> DoWork;
        public event EventHandler<ProcessingQueueExceptionEventArgs> WorkException;

        public ProcessingQueue(IAgentLogger logger, string threadName)
        {
            this.logger = logger;
            worker = new Thread(Process) { IsBackground = true, Name = threadName };
            worker.Start();
        }

        public void QueueForWork(T work)
        {
            queue.Add(work);
        }

        public void Stop()
        {
            queue.CompleteAdding();
            worker.Join(10000);
            logger.DebugFormat("{0} stopped", worker.Name);
        }

        private void Process()
        {
            foreach (T work in queue.GetConsumingEnumerable())
            {
                try
                {
                    EventHandler<ProcessingQueueEventArgs<T>> handler = DoWork;
                    if (handler != null)
                    {
                        handler(this, new ProcessingQueueEventArgs<T>(work));
                    }
                }
                catch (Exception e)
                {
                    EventHandler<ProcessingQueueExceptionEventArgs> handler = WorkException;
                    if (handler != null)
                    {
                        handler(this, new ProcessingQueueExceptionEventArgs(e));
                    }
                }
            }
        }
    }
}
