/*
 * Drives an application upload over an already open connection. It sends the context's start
 * command and allows 15 seconds for the drive's answer. A bare prompt reply repeats that
 * handshake. "Ready" pauses for WaitBeforeStart, then streams every data block without per-block
 * replies. The final reply decides the result: F:00 anywhere finishes, other F codes become hex
 * error numbers, and "?" means the command is unsupported. If the timer expires first, OnTimer
 * closes with a timeout error.
 */
using System;
using System.Globalization;
using System.Threading;

namespace TransferXENAXData.Transfer.States
{
    internal class DownloadStateFromApp : DownloadState
    {
        private SimpleTimer timer;

        public override void OnStateEnter()
        {
            base.OnStateEnter();

            timer = new SimpleTimer(TimeSpan.FromSeconds(15));

            Context.SendCmd(Context.StartCmd);
            Context.GetResponse();
        }

        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);

            // A prompt is answered by re-entering the state, which builds a fresh 15-second timer
            // and resends the start command.
            if (cmd.Equals("\r\n>"))
            {
                timer.Stop();
                OnStateEnter();
            }
            else if (cmd.Contains("Ready"))
            {
                timer.Stop();

                Thread.Sleep(Context.WaitBeforeStart);
                Context.GetResponse();
                int result;

                // 0 means more blocks remain; 1 ends the loop and keeps the state waiting for the
                // final F reply, while any other value closes.
                do
                {
                    result = sendDataBlock(Context.LineCount);
                } while (result == 0);
                if (result != 1)
                {
                    Context.SetState(new Closed());
                }
            }
            else if (cmd.Contains("?"))
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.CommandNotSupported));
                Context.SetState (new Closed());
            }
            else if (cmd.Contains("F:00"))
            {
                Context.RaiseOnFinished();
                Context.SetState(new Closed());
            }
            else if (cmd.StartsWith("F"))
            {
                int errorCode;
                if (!int.TryParse (
                    cmd.Substring(2, 2),
                    NumberStyles.HexNumber,
                    CultureInfo.CurrentCulture,
                    out errorCode))
                {
                    Context.RaiseOnError (new TransferXENAXError ((int)TransferXENAXError.ErrorNr.ParseError));
                }
                else
                {
                    Context.RaiseOnError (new TransferXENAXError (errorCode, true));
                }
                Context.SetState (new Closed ());
            }
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.UnkownCommand));
                Context.SetState(new Closed());
            }

        }

        public override void OnTimer()
        {
            if (timer.IsTimeout())
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState (new Closed());
            }
        }
    }
}
