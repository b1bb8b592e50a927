/*
 * Streams Context.AllLines over Context.ConnectionStream in blocks of a given number of lines for
 * the serial and TCP download states, keeping the position between calls. sendDataBlock returns 0
 * while lines remain and 1 after the block that reached the end. Any other value is an error code
 * already reported through RaiseOnError. resetLineCount restarts from the first line, which
 * DownloadStateFW48 uses when it moves to the next file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TransferXENAXData.Transfer.States
{
    class DownloadState : BaseState
    {
        private int lineCount = 0;
        private int index = 0;
        private bool lastBlock = false;

        protected int sendDataBlock(int lines)
        {
            try
            {
                byte[] nextBlock = getNextBlock(lines);
                Context.ConnectionStream.Write(nextBlock, 0, nextBlock.Length);
                Context.RaiseOnProgress(lineCount);
            }
            catch (global::System.IO.IOException ex)
            {
                int code = (int)TransferXENAXError.ErrorNr.SendDataError;
                string message;
                if (ex.InnerException is global::System.Net.Sockets.SocketException)
                {
                    var se = (global::System.Net.Sockets.SocketException)ex.InnerException;
                    code = se.ErrorCode;
                    message = se.Message;
                }
                else
                {
                    message = ex.Message;
                }
                Context.RaiseOnError(new TransferXENAXError(code, message));
                return code;
            }

            return (lastBlock) ? 1 : 0;
        }


        protected void resetLineCount()
        {
            lineCount = 0;
        }

        private byte[] getNextBlock(int lines)
        {
            List<byte> nextBlock = new List<byte>();


            for (index = 0; index < lines; index++) //    value = (lineCount + index) * 32
            {
                if ((lineCount + index) < Context.AllLines.Count)
                {

                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Context.AllLines[lineCount + index]);
                    foreach (byte b in bytes)
                    {
                        nextBlock.Add(b);
                    }
                    // Cleared for every line taken, so after resetLineCount and a new file the
                    // flag reads false again once a line is sent.
                    lastBlock = false;
                }
                else
                {
                    // Counts only the lines actually taken, e.g. 5 of a requested 10 when 5
                    // remained.
                    lineCount = lineCount + index;
                    lastBlock = true;
                    return nextBlock.ToArray();
                }
            }
            lineCount = lineCount + lines;
            return nextBlock.ToArray();
        }

        /// <summary>
        /// Reports whether the latest getNextBlock ran past the last line.
        /// </summary>
        protected bool IsLastBlock()
        {
            return lastBlock;
        }
    }
}
