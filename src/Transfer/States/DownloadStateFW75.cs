/*
 * Streams the whole firmware on entry, without per-block acknowledgements, and then waits for the
 * device's verdict. The response is requested before the pause and the block loop, so the final F
 * reply reaches OnCommand. There, F:00 completes the transfer, and any other F code or answer
 * closes with an error.
 */
using System;
using System.Globalization;

namespace TransferXENAXData.Transfer.States
{
    class DownloadStateFW75 : DownloadState
    {
        public override void OnStateEnter()
        {
            base.OnStateEnter();
            Context.GetResponse();
            System.Threading.Thread.Sleep(Context.WaitBeforeStart);
            int result;
            do
            {
                result = sendDataBlock(Context.LineCount);
            }
            while (result == 0);
            // A result of 1 keeps the state open for that final reply.
            if (result != 1)
            {
                Context.SetState(new Closed());
            }
        }

        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);
            switch (cmd)
            {
                case "F:00":
                    Context.RaiseOnFinished();
                    Context.SetState(new Closed());
                    break;
                default:
                    if (cmd.StartsWith("F"))
                    {
                        int code;
                        if (!Int32.TryParse(cmd.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out code))
                        {
                            Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError));
                        }
                        else
                        {
                            Context.RaiseOnError(new TransferXENAXError(code, true));
                        }
                        Context.SetState(new Closed());
                    }
                    else
                    {
                        Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.UnkownCommand));
                        Context.SetState(new Closed());
                    }
                    break;
            }
        }
    }
}
