/*
 * Streams every data block without waiting for per-block replies. On entry it requests a response,
 * pauses for WaitBeforeStart, then sends blocks until sendDataBlock stops returning 0. The drive's
 * one reply then settles the outcome: F:00 finishes, another F code is decoded as a hex error, and
 * anything else is an unknown command. Each of these outcomes closes the transfer.
 */
using System;
using System.Globalization;
using System.Threading;

namespace TransferXENAXData.Transfer.States
{
    internal class DownloadStateFW75 : DownloadState
    {
        public override void OnStateEnter()
        {
            base.OnStateEnter();

            Context.GetResponse();
            Thread.Sleep(Context.WaitBeforeStart);
            int result;
            do
            {
                result = sendDataBlock(Context.LineCount);
            } while (result == 0);
            // A result of 1 ends sending and leaves the state waiting for that reply; any other
            // non-zero result closes.
            if (result != 1)
            {
                Context.SetState(new Closed());
            }
        }

        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);

            if (cmd.Equals("F:00"))
            {
                Context.RaiseOnFinished();
                Context.SetState(new Closed());
            }
            else if (cmd.StartsWith("F"))
            {
                int errorCode;
                if (!int.TryParse(cmd.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out errorCode))
                {
                    Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError));
                }
                else
                {
                    Context.RaiseOnError(new TransferXENAXError(errorCode, true));
                }
                Context.SetState(new Closed());
            }
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.UnkownCommand));
                Context.SetState(new Closed());
            }
        }
    }
}
