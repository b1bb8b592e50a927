/*
 * Polled one-shot deadline: the constructor arms it, IsTimeout is true once the wall-clock
 * deadline has passed unless Stop was called, and Restart re-arms it from the current time.
 */
using System;

namespace TransferXENAXData.Transfer
{
	internal class SimpleTimer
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
			return !stopped && DateTime.Now >= nextTimeout;
		}

		public void Stop()
		{
			stopped = true;
		}
	}
}
