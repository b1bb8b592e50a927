/*
 * Base for every transfer state: enter, start, timer and command handlers that only log, a cancel
 * handler that reports the cancel and closes, and helpers shared by the concrete states. Each
 * state reaches the transfer through Context, which SetState assigns before OnStateEnter runs.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;


namespace TransferXENAXData.Transfer.States
{
    class BaseState : ITransferState
    {
        protected const int pingTimeout = 500;
        /// <summary>
        /// Derived as 40 tries of pingTimeout (500 ms) each, about 20 seconds in all.
        /// </summary>
        protected const int nofResetPings = 40; // 20 seconds
        internal bool cancelPending = false;
        public enum LoadTyp {Firmware, Applikation, Busmodule, SMU, Drariro, GetApplication, Reset};

        private Transfer context;

        public Transfer Context {

            get { return context; }
            set { context = value; }
        }

        public virtual void OnStateEnter() {
        }

        public virtual void OnStart() {
        }

        public virtual void OnCancel() {

            cancelPending = true;
            // The cancel is reported first; Closed then disposes the transfer and stops the timer.
            Context.RaiseOnError(new TransferXENAXError( (int)TransferXENAXError.ErrorNr.CanceledByUser ));
            Context.SetState(new Closed());
        }

        public virtual void OnTimer() {
            if (Context.TcpEndPoint != null)
            {
                Debug.WriteLine(">> OnTimer" + Context.TcpEndPoint.Address);
            }
            else
            {
                Debug.WriteLine(">> OnTimer" + Context.ComPort);
            }
        }

        public virtual void OnCommand( string cmd ) {

            Debug.WriteLine("OnCommand " + cmd);
        }

#region helper
        
        /// <summary>
        /// Close the Tcp-Connection to a Xenax-Servo
        /// </summary>
        protected internal void Close_TCP()
        {
            if( Context.ConnectionStream != null ) {

                Context.ConnectionStream.Close();
            }

            if (Context.TcpConnection != null) {

                Context.TcpConnection.Close();
            }
        }

        /// <summary>
        /// Sends up to nofTries pings of pingTimeout each and returns true on the first success. A
        /// timed-out ping retries at once because it has already waited, while other statuses or a
        /// PingException sleep 500 ms first. It needs TcpEndPoint, and a zero or negative nofTries
        /// returns false without pinging.
        /// </summary>
        protected bool pingXenax(int nofTries) {

            while (nofTries-- > 0) {

                try {

                    Ping pingSender = new Ping();

                    IPStatus status = pingSender.Send(Context.TcpEndPoint.Address, pingTimeout).Status;

                    if (status == IPStatus.Success) {

                        return true;
                    }
                    else if(status != IPStatus.TimedOut) {

                        Thread.Sleep(pingTimeout);
                    }
                }
                catch (PingException)  {

                    Thread.Sleep(pingTimeout);
                }
            }
            return false;
        }
        #endregion
    }
}
