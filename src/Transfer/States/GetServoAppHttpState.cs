/*
 * Reads the stored application over HTTP. After a successful ping it fetches all program sections
 * with one GET and appends the text to Context.AllFiles[0]. Without a ping answer it appends n/a
 * instead, so the caller's list is not left empty, and then reports a timeout.
 */
using System;
using System.Linq;

namespace TransferXENAXData.Transfer.States
{
    class GetServoAppHttpState : DownloadStateHTTP
    {
        public override void OnStateEnter()
        {
            base.OnStateEnter();
            if (pingXenax(5))
                OnCommand("Ready");
            else
            {
                if (Context.AllFiles != null && Context.AllFiles[0] != null)
                    Context.AllFiles[0].Add("n/a");
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
            }
        }

        public override void OnCommand(string cmd)
        {
            // getHttpApplicationData has no catch, so a failed request throws out of this method.
            if(cmd.Contains("Ready"))
            {
                string IPAddress = Context.TcpEndPoint.Address.ToString();
                Context.AllFiles[0].Add(getHttpApplicationData(IPAddress));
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
