/*
 * Sends data block by block in a request-and-reply exchange: each ACK from the drive triggers the
 * next block, and an F:00 reply marks the current file as done. The finish flag carries that mark
 * to the next ACK. There the code either moves to the next file in AllFiles and resets the line
 * count, or sends "s" after the last file. A reply containing S: reports completion, any other F
 * reply is decoded as a hex error number, and anything else is an unknown error; every reply
 * except ACK and F:00 closes the transfer.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using System.IO.Ports;

namespace TransferXENAXData.Transfer.States
{
    internal class DownloadStateApp48 : DownloadState
    {
        public override void OnStateEnter()
        {
            base.OnStateEnter();
            // If the first block returns anything but 0 the transfer closes at once; a result of 1
            // is accepted only after an ACK.
            if (sendDataBlock(Context.LineCount) == 0)
            {
                Context.GetResponse ();
            }
            else
            {
                
                Context.SetState(new Closed());
            }
        }

        private bool finish = false;
        
        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);
            
            if (cmd.Equals("ACK"))
            {
                if (finish)
                {
                    if (Context.FileIndex < Context.AllFiles.Count - 1)
                    {
                        Debug.WriteLine("nextFile");
                        Context.IncreaseFile();
                        resetLineCount();
                        finish = false;
                    }
                    else
                    {
                        Context.SendCmd("s");
                    }
                }

                int result = sendDataBlock(Context.LineCount);
                if (result != 0 && result != 1)
                {
                    Context.SetState(new Closed());
                    return;
                }
                else
                    Context.GetResponse();
            }
            
            else if (cmd.Equals("F:00"))
            {
				finish = true;
                Context.GetResponse();
            }

            else if (cmd.Contains("S:"))
            {
				Context.RaiseOnFinished();
                Context.SetState(new Closed());
            }

            else if (cmd.StartsWith("F"))
            {
                int errorCode;
                // The two characters after the "F:" prefix are read as hex, so "F:1A" raises error
                // 26; unparsable digits give COMM_INVALID_ERR.
                if (!int.TryParse(cmd.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out errorCode))
                {
                    Context.RaiseOnError(new TransferXENAXError(TransferXENAXError.COMM_INVALID_ERR));
                }
                else
                {
                    Context.RaiseOnError(new TransferXENAXError(errorCode, true));
                }
                Context.SetState(new Closed());
            }

            else
            {
                Context.RaiseOnError(new TransferXENAXError(TransferXENAXError.UNKNOWN_ERR));
                Context.SetState(new Closed());
            }
        }
    }
}
