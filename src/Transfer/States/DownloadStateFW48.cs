/*
 * Sends firmware one block per acknowledgement: the first block goes on entry, and each ACK
 * triggers the next. F:00 marks the end of a file, and the ACK that follows either starts the next
 * file in Context.AllFiles or, once all files are done, sends s. A reply containing S: then
 * completes the transfer. For servo type Tvi 36V5, an F:00 that arrives before the last block is
 * read as an acknowledgement.
 */
using System;
using System.Globalization;


namespace TransferXENAXData.Transfer.States
{
    class DownloadStateFW48 : DownloadState
    {
        /// <summary>
        /// Set by F:00 at the end of a file and cleared when the next file starts; it makes the
        /// next ACK either switch files or send s.
        /// </summary>
        private bool finish = false;

        public override void OnStateEnter()
        {
            base.OnStateEnter();
            // Only a result of 0 waits for a reply; 1 or an error code closes the state.
            if (sendDataBlock(Context.LineCount) == 0)
            {
                Context.GetResponse();
            }
            else
            {
                Context.SetState(new Closed());
            }
        }
        

        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);
            int code;

            switch (cmd)
            {
                case "ACK":
                    if(finish)  //  last block received
                    {
                        if (Context.FileIndex < (Context.AllFiles.Count - 1))   //  Tvi, more then one S-Record file to send
                        {
                            System.Diagnostics.Debug.WriteLine("nextFile");
                            // The line position must be reset here, otherwise getNextBlock would
                            // start the new file at the old count.
                            Context.IncreaseFile();
                            resetLineCount();
                            finish = false;
                        }
                        else    //  all files transfered
                        {
                            Context.SendCmd("s");   
                        }
                    }
                    // Runs for every ACK, including right after a file switch or after s, where it
                    // sends the next file's first block or the remaining lines.
                    int result = sendDataBlock(Context.LineCount);

                    if (result != 0 && result != 1)
                    {
                        Context.SetState(new Closed());
                    }
                    else Context.GetResponse();
                    break;
                case "F:00":
                    // IsLastBlock stays false while lines remain, so on this servo type an F:00 in
                    // the middle of a file is handled like ACK.
                    if(Context.ServoType == "Tvi 36V5" && !IsLastBlock())
                    {
                        System.Diagnostics.Debug.WriteLine("Next S-Record");
                        OnCommand("ACK");
                    }
                    else  //    last block of all files send
                    {
                        finish = true;
                        Context.GetResponse();
                    }
                    break;
                // This pattern case is checked after the fixed strings, so ACK and F:00 match
                // first.
                case var s when s.Contains("S:"):
                    Context.RaiseOnFinished();
                    Context.SetState(new Closed());
                    break;
                default:
                    if (cmd.StartsWith("F"))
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
    }
}
