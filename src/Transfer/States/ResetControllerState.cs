/*
 * Resets the controller. It sends the start command, waits rebootTimeout after any reply, then
 * pings to see that the controller is back before finishing or raising a timeout.
 */
using System;
using System.Threading;


namespace TransferXENAXData.Transfer.States
{
    internal class ResetControllerState: BaseState
    {
        private SimpleTimer timer;
        
        private int rebootTimeout = 2000;
        public override void OnStateEnter()
        {
            // Twice rebootTimeout, 4000 ms, is allowed for the first reply; after that OnTimer
            // closes with a timeout error.
            timer = new SimpleTimer (TimeSpan.FromMilliseconds(2 * rebootTimeout));
            
            Context.SendCmd(Context.StartCmd);
            Context.GetResponse();
        }

        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);

            Thread.Sleep(rebootTimeout);

            if (pingXenax(20))
                Context.RaiseOnFinished();
            else
                Context.RaiseOnError (new TransferXENAXError ((int)TransferXENAXError.ErrorNr.TimeOut));

            Context.SetState(new Closed());          
        }

        public override void OnTimer()
        {
            if (timer.IsTimeout())
            {
                base.OnTimer();
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
            }
        }

    }    
}
