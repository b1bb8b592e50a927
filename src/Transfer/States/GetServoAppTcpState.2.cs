/*
 * Reads the servo application over TCP. After the start command, any reply makes it write a
 * three-byte request and skip lines until ">IL". It then collects lines up to and including
 * "S804000000FB" as the first AllFiles list, finishes, closes and disposes the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TransferXENAXData.Transfer.States
{
    internal class GetServoAppTcpState : BaseState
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
            Context.ConnectionStream.Write(new byte[]{0x07, 0x0D , 0x0A}, 0, 3);
            List<string> data = new List<string>();
            data.Add ("");
            do {
                data [0] = ReadLineFromConnectionStream ();
            } while (!(data.First() == ">IL"));
            // The marker line is kept as "IL", without its leading '>'.
            data [0] = "IL";
            do
            {
                data.Add(ReadLineFromConnectionStream());
            } while (!(data.Last() == "S804000000FB"));
            Context.AllFiles[0] = data;
            Context.RaiseOnFinished();
            Context.SetState(new Closed());
            Context.Dispose();
        }

        /// <summary>
        /// Appends one byte at a time as a char until the text ends in CRLF, then strips those two
        /// characters.
        /// </summary>
        private string  ReadLineFromConnectionStream()
        {
            string line = "";
            while (!line.EndsWith("\r\n"))
            {
                line +=(char)Context.ConnectionStream.ReadByte();
            }
            return line.Remove(line.Length - 2, 2);
        }
    }
}
