using System;
using System.Collections.Generic;
using System.Threading;
using lanvaria.LogServer;

namespace lanvaria.Service
{
    /// <summary>
    /// Hands registered messages to one handler, one at a time and in order, on a pool thread.
    /// </summary>
    public class ThreadedQueue
    {
        readonly Action<object> m_Handler;
        readonly Queue<object> m_Messages = new Queue<object>();
        /// <summary>
        /// True while a Drain is queued or running. It is guarded by the lock on m_Messages, so at
        /// most one Drain handles messages at a time, which keeps them in order.
        /// </summary>
        bool m_Running;

        public ThreadedQueue(Action<object> handler)
        {
            m_Handler = handler;
        }

        public void RegisterMessage(object message)
        {
            lock (m_Messages)
            {
                m_Messages.Enqueue(message);
                if (m_Running) return;
                m_Running = true;
            }
            // The work item is queued outside the lock; only the call that set m_Running queues
            // one.
            ThreadPool.QueueUserWorkItem(Drain);
        }

        void Drain(object state)
        {
            while (true)
            {
                object message;
                lock (m_Messages)
                {
                    if (m_Messages.Count == 0)
                    {
                        // The flag is cleared under the same lock that saw the queue empty, so a
                        // message added right after this starts a new Drain instead of being
                        // stranded.
                        m_Running = false;
                        return;
                    }
                    message = m_Messages.Dequeue();
                }
                try
                {
                    m_Handler(message);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged, so later messages are still handled.
                    Log.Write(ex.ToString());
                }
            }
        }
    }
}
