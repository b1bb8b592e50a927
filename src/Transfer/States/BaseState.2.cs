/*
 * Default behaviour shared by the transfer states: each state reaches its owning Transfer through
 * Context, reacts through the virtual OnStateEnter, OnStart, OnCommand, OnTimer and OnCancel
 * hooks, and moves on by calling Context.SetState. The defaults here do nothing or only write
 * debug output, except OnCancel. Two helpers close the TCP link and ping the controller.
 */
using System.Diagnostics;
using TransferXENAXData.Transfer.States;


namespace TransferXENAXData.Transfer.States
{
    internal class BaseState : ITransferState
    {
        private Transfer context;

        public enum LoadTyp
        {
            Firmware = 0,
            Applikation = 1,
            Busmodule = 2,
            SMU = 3,
            Drariro = 4,
            GetApplication = 5,
            Reset = 6
        }

        public Transfer Context
        {
            get
            {
                return context;
            }
            set
            {
                context = value;
            }
        }

        internal bool cancelPending = false;

        public virtual void OnStateEnter()
        {
        }

        public virtual void OnStart()
        {
        }

        /// <summary>
        /// Marks the cancel, reports CanceledByUser and moves to Closed, which disposes the
        /// context.
        /// </summary>
        public virtual void OnCancel()
        {
            cancelPending = true;
            Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.CanceledByUser));
            Context.SetState(new Closed());
        }

        public virtual void OnTimer()
        {
            Debug.WriteLine(">> OnTimer" + Context.TcpEndPoint.Address);
        }

        public virtual void OnCommand(string cmd)
        {
            Debug.WriteLine("OnCommand " + cmd);
        }

        /// <summary>
        /// Closes the stream before the TCP client; a null member is skipped.
        /// </summary>
        protected internal void Close_TCP()
        {
    
            if (Context.ConnectionStream != null)
            {
                Context.ConnectionStream.Close();
            }
            if (Context.TcpConnection != null)
            {
                Context.TcpConnection.Close();
            }
        }

        /// <summary>
        /// Returns true as soon as one ping answers within 500 ms, trying at most nofTries times; a
        /// PingException waits 500 ms and uses up one try. Example: pingXenax(5) with no answer
        /// sends five pings and returns false, and a nofTries of 0 or less returns false without
        /// pinging.
        /// </summary>
        protected bool pingXenax(int nofTries)
        {
            var pingSender = new System.Net.NetworkInformation.Ping();
            try
            {
                if(nofTries > 0)
                    return pingSender.Send(Context.TcpEndPoint.Address, 500).Status == System.Net.NetworkInformation.IPStatus.Success || pingXenax(nofTries = nofTries-1);
                else
                    return false;
            }
            catch (System.Net.NetworkInformation.PingException)
            {
                System.Threading.Thread.Sleep(500);
                return pingXenax(nofTries = nofTries - 1);
            }
        }
    }
}
