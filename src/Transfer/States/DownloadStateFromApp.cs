/*
 * Uploads an application over a serial or TCP stream. It sends Context.StartCmd, waits up to 15 s
 * for Ready, then pushes every block of Context.AllLines without waiting for acknowledgements. The
 * device's final reply comes back through OnCommand: ? means the command is not supported, F:00
 * means success, and any other F code is an error. OnTimer must be polled for the timeout, and the
 * timer is stopped once the prompt or Ready arrives.
 */
using System;
using System.Globalization;

namespace TransferXENAXData.Transfer.States
{
    class DownloadStateFromApp : DownloadState
    {
        private SimpleTimer timer;

        public override void OnStateEnter()
        {
            base.OnStateEnter();
            timer = new SimpleTimer(TimeSpan.FromSeconds(15.0));
            Context.SendCmd(Context.StartCmd);
            Context.GetResponse();
        }

        public override void OnCommand(string cmd)
        {
            int code;
            int result = 0;
            base.OnCommand(cmd);
            switch (cmd)
            {
                // A bare prompt means the start command was not taken, so it is sent again with a
                // new timer.
                case "\r\n>":
                    timer.Stop();
                    OnStateEnter();
                    break;
                default:
                    if (cmd.Contains("Ready"))
                    {
                        timer.Stop();
                        System.Threading.Thread.Sleep(Context.WaitBeforeStart);
                        // Requests the next response before streaming, so the reply to the whole
                        // transfer arrives as a later OnCommand call.
                        Context.GetResponse();
                        do
                        {
                            result = sendDataBlock(Context.LineCount);
                        }
                        while (result == 0);
                        // A result of 1 leaves the state open for that reply; other values are
                        // error codes that sendDataBlock has already raised.
                        if(result != 1)
                            Context.SetState(new Closed());
                    }
                    else if (cmd.Contains("?"))
                    {
                        Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.CommandNotSupported));
                        Context.SetState(new Closed());
                    }
                    else if (cmd.Contains("F:00"))
                    {
                        Context.RaiseOnFinished();
                        Context.SetState(new Closed());
                    }
                    else if (cmd.StartsWith("F"))
                    {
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

        public override void OnTimer()
        {
            if (timer.IsTimeout())
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
            }
        }
    }
}
