/*
 * Uploads an application over HTTP. After a successful ping it feeds itself Ready, compacts the
 * JSON held in Context.AllLines, and posts each section with its data id in a fixed order, raising
 * progress in ninths of the line count. It then sends RESO and reports completion. If any post or
 * RESO returns false the method returns at once; the error and close come from those helpers only
 * for a WebException. The remaining branches handle device replies the same way as
 * DownloadStateFromApp.
 */
using System;
using System.Globalization;


namespace TransferXENAXData.Transfer.States
{
    class DownloadStateApp48 : DownloadStateHTTP
    {
        public override void OnStateEnter()
        {
            base.OnStateEnter();
            // Without a ping answer from pingXenax(5), no request is made.
            if (pingXenax(5))
                OnCommand("Ready");
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
            }
        }

        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);
            int code;

            if (cmd.Contains("Ready"))
            {
                System.Threading.Thread.Sleep(Context.WaitBeforeStart);
                Context.RaiseOnProgress(0);

                string Application = string.Join("", Context.AllLines);
                // This compaction is needed because cutSection cuts with fixed offsets that
                // assume no spaces after colons and no line breaks.
                Application = Application.Replace(",\n   ", ",").Replace("   ", "").Replace("\n", "");
                Application = Application.Replace(": ", ":");
                Application = Application.Replace(@"""code"":"" """, @"""code"":""    """);       //      geht 4 -> " "

                string IPAddress = Context.TcpEndPoint.Address.ToString();

                // Sections are posted in document order; the data ids match the HttpData members
                // SetupHomeMotion to SectorIForce, with the two program parts on 0x9 and 0xA.
                if (!sendAppData(IPAddress, 0x1, cutSection("setup", true, Application))) return;
                // Progress steps are integer ninths: 100 lines give 11, 22, … 88 and finally 100.
                Context.RaiseOnProgress((Context.AllLines.Count / 9));
                if (!sendAppData(IPAddress, 0x2, cutSection("index_list", false, Application))) return;
                Context.RaiseOnProgress((Context.AllLines.Count / 9) * 2);
                // input_function_list is optional; when it is absent, its step (33 for 100 lines)
                // is not reported.
                if (Application.Contains("input_function_list"))
                {
                    if (!sendAppData(IPAddress, 0x4, cutSection("input_function_list", true, Application))) return;
                    Context.RaiseOnProgress((Context.AllLines.Count / 9) * 3);
                }
                if (!sendAppData(IPAddress, 0x9, cutSection("program_long", false, Application))) return;
                Context.RaiseOnProgress((Context.AllLines.Count / 9) * 4);
                if (!sendAppData(IPAddress, 0xA, cutSection("program_short", false, Application))) return;
                Context.RaiseOnProgress((Context.AllLines.Count / 9) * 5);
                if (!sendAppData(IPAddress, 0x10, cutSection("profile_list", false, Application))) return;
                Context.RaiseOnProgress((Context.AllLines.Count / 9) * 6);
                if (!sendAppData(IPAddress, 0x200, cutSection("correction_table", false, Application))) return;
                Context.RaiseOnProgress((Context.AllLines.Count / 9) * 7);
                if (!sendAppData(IPAddress, 0x400, cutSection("drive_iforce_list", false, Application))) return;
                Context.RaiseOnProgress((Context.AllLines.Count / 9) * 8);
                if (!sendAppData(IPAddress, 0x800, cutSection("sector_iforce_list", false, Application))) return;
                Context.RaiseOnProgress(Context.AllLines.Count);
                // RESO goes last, and a false result here means the finished event is never
                // raised.
                if (!makeRESO(IPAddress)) return;
                System.Threading.Thread.Sleep(2000);
                Context.RaiseOnFinished();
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
                // Characters 2–3 are read as hex, so F:1A gives code 26; a non-hex pair is
                // reported as a parse error.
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
        }
    }
}
