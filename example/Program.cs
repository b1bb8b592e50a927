/*
 * Example caller of TransferXENAXData:
 *   Example serial COMn JOB [FILE...] | tcp ADDRESS PORT JOB [FILE...] | http ADDRESS JOB [FILE...]
 * JOB is firmware, application, getapplication, busmodule, smu, drariro or reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TransferXENAXData;
using TransferXENAXData.Data;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int jobAt = args.Length > 0 ? (args[0] == "tcp" ? 3 : 2) : 0;
            if (jobAt == 0 || args.Length <= jobAt)
            {
                Console.Error.WriteLine("usage: Example serial COMn|tcp ADDRESS PORT|http ADDRESS firmware|application|getapplication|busmodule|smu|drariro|reset [FILE...]");
                return 2;
            }
            // Any transport word other than serial or tcp ends up in the HTTP constructor, with
            // port 80 and the flag set to true. A port that is not a number makes int.Parse throw
            // here.
            TransferXENAX xenax = args[0] == "serial" ? new TransferXENAX(args[1])
                : args[0] == "tcp" ? new TransferXENAX(args[1], int.Parse(args[2]))
                : new TransferXENAX(args[1], 80, true);
            string job = args[jobAt];

            // Each file becomes one inner list, in command-line order, and Start receives all of
            // them.
            List<List<string>> data = new List<List<string>>();
            foreach (string file in args.Skip(jobAt + 1))
            {
                List<string> lines = TransferXENAX.ReadFile(file);
                if (lines == null)
                {
                    Console.Error.WriteLine("no file " + file);
                    return 2;
                }
                // Over HTTP the application is the JSON that JsonApplication.ToString prints, as one
                // text with LF line ends, which DownloadStateApp48 compacts and cuts into parts.
                data.Add(args[0] == "http" && job == "application" ? new List<string> { string.Concat(lines).Replace("\r\n", "\n") } : lines);
            }
            if (data.Count == 0)
            {
                data.Add(new List<string>());
            }

            ITransfer transfer = job == "firmware" ? xenax.LoadFirmware()
                : job == "application" ? xenax.LoadAppliaction()
                : job == "getapplication" ? xenax.GetApplication()
                : job == "busmodule" ? xenax.LoadBusmodule()
                : job == "smu" ? xenax.LoadSMU()
                : job == "drariro" ? xenax.LoadDrariro()
                : job == "reset" ? xenax.ResetController()
                : null;
            if (transfer == null)
            {
                Console.Error.WriteLine("unknown job " + job);
                return 2;
            }

            // done is set by either OnError or OnFinished, so Main blocks at WaitOne until one of
            // them fires. failed tells the two cases apart afterwards.
            bool failed = false;
            ManualResetEvent done = new ManualResetEvent(false);
            transfer.OnProgress += (t, progress) => Console.WriteLine(progress);
            transfer.OnError += (t, error) =>
            {
                Console.WriteLine("error " + error.ErrorCode + ": " + error.ErrorMessage);
                failed = true;
                done.Set();
            };
            transfer.OnFinished += t =>
            {
                Console.WriteLine("finished");
                done.Set();
            };
            // The handlers are attached before Start so that progress, errors or the finish raised
            // once the transfer runs reach them.
            transfer.Start(data);
            done.WaitOne();

            // Over HTTP the read-back application comes as one JSON text in data[0][0], which
            // JsonApplication parses and prints. Other transports leave the listing lines in
            // data[0].
            if (!failed && job == "getapplication")
            {
                if (args[0] == "http")
                {
                    JsonApplication application = new JsonApplication();
                    application.parseData(data[0][0]);
                    Console.Write(application.ToString());
                }
                else
                {
                    data[0].ForEach(Console.WriteLine);
                }
            }
            // Exit codes are 0 for success, 1 for a transfer error, and 2 for bad arguments, a
            // missing file or an unknown job.
            return failed ? 1 : 0;
        }
    }
}
