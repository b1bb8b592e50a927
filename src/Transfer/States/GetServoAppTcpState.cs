/*
 * Reads the stored application over TCP. It sends Context.StartCmd, then on the first reply writes
 * three bytes and reads lines terminated by CR LF. Lines are skipped until the echo >IL, which is
 * stored as IL, and every following line is collected up to and including the fixed end record.
 * The list replaces Context.AllFiles[0], after which the context is finished, closed and disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Net.Sockets;

namespace TransferXENAXData.Transfer.States
{
    class GetServoAppTcpState : BaseState
    {
        private SimpleTimer timer;

        public override void OnStateEnter()
        {
            timer = new SimpleTimer(TimeSpan.FromSeconds(5));
            Context.SendCmd(Context.StartCmd);
            Context.GetResponse();
        }

        public override void OnCommand(string cmd)
        {
            Context.ConnectionStream.Flush();
            Context.ConnectionStream.Write(new byte[] { 7, 13, 10 }, 0, 3);

            List<string> result = new List<string>();
            result.Add("");
            do
            {
                // Blocks until the echo appears, or until OnTimer ends the wait after 5 s
                // without a line.
                result[0] = ReadLineFromConnectionStream(); //     read echo
            }
            while (result.First() != ">IL");
            result[0] = "IL";
            do
            {
                result.Add(ReadLineFromConnectionStream());
            }
            while (result.Last() != "S804000000FB");

            Context.AllFiles[0] = result; 

            Context.RaiseOnFinished();
            Context.SetState(new Closed());
            Context.Dispose();
        }

        /// <summary>
        /// Reads one byte at a time and casts each to char, so multi-byte characters are not
        /// decoded; the trailing CR LF is removed before returning.
        /// </summary>
        private string ReadLineFromConnectionStream()
        {
            string result = "";

            while (!result.EndsWith("\r\n"))
            {
                result = result + Context.ReadChar();
            }
            result = result.Remove(result.Length - 2, 2);
            timer.Restart();

            return result;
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
