/*
 * Runs the firmware upload as a lockstep exchange: each ACK sends the next block, and F:00 sets
 * the finish flag so the following ACK either advances to the next file in AllFiles, resetting the
 * line count, or sends "s" after the last one. A reply containing S: raises finished. Other F
 * replies carry a hex error number, and unknown replies become UnkownCommand. Every reply except
 * ACK and F:00 closes the transfer. The "S:" test comes before the general F test, and F:00 is
 * matched exactly before it.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace TransferXENAXData.Transfer.States
{
    internal class DownloadStateFW48 : DownloadState
    {
        public override void OnStateEnter()
        {
            base.OnStateEnter();
            // Only a result of 0 keeps the exchange going on entry; 1 or any failure code closes
            // here.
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
                        Debug.WriteLine ("nextFile");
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
                } else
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
                // Characters 2 and 3 are parsed as hex, so "F:0C" yields error 12; non-hex digits
                // yield ParseError.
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
