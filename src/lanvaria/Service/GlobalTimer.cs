using System;
using System.Collections;
using System.Threading;
using lanvaria.LogServer;

namespace lanvaria.Service
{
    /// <summary>One-shot timers, at most one per owner.</summary>
    public static class GlobalTimer
    {
        /// <summary>
        /// Maps each owner to its pending Timer. It is read and changed only under a lock on
        /// itself.
        /// </summary>
        static readonly Hashtable m_Timers = new Hashtable();

        public static void StartTimer(object owner, double intervalms, Delegate handler)
        {
            lock (m_Timers)
            {
                StopTimer(owner);
                Timer timer = null;
                timer = new Timer(state =>
                {
                    lock (m_Timers)
                    {
                        // A callback already queued for a timer that was stopped or replaced finds
                        // another entry and returns, so each StartTimer runs its handler at most
                        // once.
                        if (m_Timers[owner] != timer) return;
                        m_Timers.Remove(owner);
                    }
                    timer.Dispose();
                    try
                    {
                        // The handler is called with no arguments. A handler that takes any throws
                        // here, and the exception is only logged.
                        handler.DynamicInvoke();
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.ToString());
                    }
                });
                m_Timers[owner] = timer;
                // The timer is started only after it is stored, so its callback always finds its
                // own entry. A negative interval fires at once, and an infinite period makes the
                // timer one-shot.
                timer.Change((long)Math.Max(0, intervalms), Timeout.Infinite);
            }
        }

        public static void StopTimer(object owner)
        {
            lock (m_Timers)
            {
                Timer timer = m_Timers[owner] as Timer;
                if (timer == null) return;
                m_Timers.Remove(owner);
                timer.Dispose();
            }
        }
    }
}
