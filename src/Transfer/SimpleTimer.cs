/*
 * Polled deadline timer. Restart sets the deadline to now plus the timeout, and IsTimeout turns
 * true once the clock passes it and stays true until Restart or Stop is called.
 */
using System;


namespace TransferXENAXData.Transfer
{
    /// <summary>
    /// Simplest Timer ever. Refresh the timer by calling Restart(); The timer notifies
    /// the caller about timeout by calling IsTimeout().
    /// Will be reset once after restart.
    /// </summary>
    class SimpleTimer
    {
        private DateTime nextTimeout;
        private readonly TimeSpan timeout;
        private bool stopped;

        public SimpleTimer(TimeSpan timeout)
        {
            this.timeout = timeout;
            Restart();
        }

        public void Restart()
        {
            stopped = false;
            nextTimeout = DateTime.Now.Add(timeout);
        }

        public bool IsTimeout()
        {
            // Uses DateTime.Now, so a change of the system clock shifts when the timeout is seen.
            return (!stopped && (DateTime.Now >= nextTimeout));
        }

        public void Stop()
        {
            stopped = true;
        }
    }
}
