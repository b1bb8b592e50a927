/*
 * Uploads an application to the controller over HTTP once it answers pings. The JSON text in
 * Context.AllLines is flattened, cut into nine sections with cutSection, and posted one after
 * another with sendAppData while progress is reported. A final makeRESO reset completes the
 * transfer. OnCommand also maps controller reply strings to finishing, reporting an error or
 * closing.
 */
using System;
using System.Globalization;
using System.Threading;

namespace TransferXENAXData.Transfer.States
{
    internal class DownloadStateApp48 : DownloadStateHTTP
    {
        public override void OnStateEnter()
        {
            base.OnStateEnter();
            // Up to five pings of 500 ms each. On success the upload is started directly by
            // passing "Ready" to OnCommand, with no controller reply involved.
            if (pingXenax(5)) 
            {
                OnCommand("Ready");
            }
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
            }
        }

        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);
            Int32 ErrorCode = 0;
            // Branch order matters: "Ready" is tested first, and "F:00" is tested before the
            // general "F" prefix.
            if (cmd.Contains("Ready"))
            {
                //wait_before_load_app
                Thread.Sleep(Context.WaitBeforeStart);
                Context.RaiseOnProgress(0);
                // Lines are joined with no separator, so any newlines come from the lines
                // themselves.
                string App = string.Join("", Context.AllLines);
                // Flattens the pretty-printed JSON so the fixed offsets used in cutSection line
                // up.
                App = App.Replace(",\n   ", ",").Replace("   ", "").Replace("\n", "");
                App = App.Replace(": ", ":");
                // A code value of a single space is widened to four spaces, matching the
                // four-space default that progLineExt uses for absent lines.
                App = App.Replace("\"code\":\" \"", "\"code\":\"    \"");
                string xenaxAddress = Context.TcpEndPoint.Address.ToString();
                // Each section is posted only after the previous one was confirmed. The data IDs
                // match HttpData: 1 SetupHomeMotion, 2 IndexList, 4 IOFunctions, 9 ProgramLong, 10
                // ProgramShort, 16 ProfileList, 512 CorrectionTable, 1024 DriveIForce and 2048
                // SectorIForce.
                if (sendAppData(xenaxAddress, 1, cutSection("setup", true, App)))
                {
                    // Progress uses integer division: with 100 lines the steps are 11, 22, … 88,
                    // and the last step reports the full 100.
                    Context.RaiseOnProgress(Context.AllLines.Count / 9);
                    if (sendAppData(xenaxAddress, 2, cutSection("index_list", false, App)))
                    {
                        Context.RaiseOnProgress(Context.AllLines.Count / 9 * 2);
                        if (sendAppData(xenaxAddress, 4, cutSection("input_function_list", true, App)))
                        {
                            Context.RaiseOnProgress(Context.AllLines.Count / 9 * 3);
                            if (sendAppData(xenaxAddress, 9, cutSection("program_long", false, App)))
                            {
                                Context.RaiseOnProgress(Context.AllLines.Count / 9 *4);
                                if (sendAppData(xenaxAddress, 10, cutSection("program_short", false, App)))
                                {
                                    Context.RaiseOnProgress(Context.AllLines.Count / 9 * 5);
                                    if (sendAppData(xenaxAddress, 16, cutSection("profile_list", false, App)))
                                    {
                                        Context.RaiseOnProgress(Context.AllLines.Count / 9 * 6);
                                        if (sendAppData(xenaxAddress, 512, cutSection("correction_table", false, App)))
                                        {
                                            Context.RaiseOnProgress(Context.AllLines.Count / 9 * 7);
                                            if (sendAppData(xenaxAddress, 1024, cutSection("drive_iforce_list", false, App)))
                                            {
                                                Context.RaiseOnProgress(Context.AllLines.Count / 9 * 8);
                                                if (sendAppData(xenaxAddress, 2048, cutSection("sector_iforce_list", false, App)))
                                                {
                                                    Context.RaiseOnProgress(Context.AllLines.Count);
                                                    // Only when the reset reply echoes RESO is the
                                                    // transfer reported finished and closed.
                                                    if (makeRESO(xenaxAddress))
                                                    {
                                                        Context.RaiseOnFinished();
                                                        Context.SetState(new Closed());
                                                    }
                                                    else
                                                    {
                                                        // A false result returns with the state unchanged;
                                                        // an error and Closed come only from the
                                                        // WebException handlers inside sendAppData and
                                                        // makeRESO.
                                                        return;
                                                    }
                                                }
                                                else
                                                {
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        return;
                                    }
                                }
                                else
                                {
                                    return;
                                }
                            }
                            else
                            {
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                return;
            }
            else if (cmd.Contains("?")) 
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.CommandNotSupported));
                Context.SetState(new Closed());
                return;
            }
            else if (cmd.Contains("F:00")) 
            {
                Context.RaiseOnFinished();
                Context.SetState(new Closed());
                return;
            }
            else if (cmd.StartsWith("F"))
            {
                // The two characters after "F:" are read as hex, so "F:0A" gives controller error
                // 10, which is passed to TransferXENAXError with true.
                if (!Int32.TryParse(cmd.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out ErrorCode))
                {
                    Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError));
                }
                else
                {
                    Context.RaiseOnError(new TransferXENAXError(ErrorCode, true));
                }
                Context.SetState(new Closed());
                return;
            }
            // Anything else, for example a bare prompt, is treated as an unknown command and
            // closes the transfer.
            Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.UnkownCommand));
            Context.SetState(new Closed());
            return;
       }
    }
}
