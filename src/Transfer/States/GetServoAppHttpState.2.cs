/*
 * Reads the servo application over HTTP. After a successful ping it feeds itself "Ready", which
 * fetches the data from the endpoint's IP address and appends it to the first list in AllFiles
 * before finishing.
 */
using System;

namespace TransferXENAXData.Transfer.States
{
    internal class GetServoAppHttpState : DownloadStateHTTP
    {
        public override void OnStateEnter()
        {
            base.OnStateEnter();
            if (pingXenax(5))
                OnCommand("Ready");
            else
            {
                // On a failed ping "n/a" is appended instead, so the first list still gets an
                // entry before the timeout error.
                if (Context.AllFiles != null && Context.AllFiles[0] != null)
                    Context.AllFiles[0].Add("n/a");
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
            }
        }
        public override void OnCommand(string cmd)
        {
            if (cmd.Contains("Ready"))
            {
                string ip = Context.TcpEndPoint.Address.ToString();
                Context.AllFiles[0].Add(getHttpApplicationData (ip));
            }
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.UnkownCommand));
                Context.SetState(new Closed());
            }
            Context.RaiseOnFinished();
            Context.SetState(new Closed());
            
        }
    }
}
