/*
 * Starts the stand-in XENAX controller of StandInController.cs, a stand-in and not the device:
 *   XenaxStandIn [--type "Xvi 48V8"] [--busmodule 1] [--app FILE] [--tcp PORT] [--serial PATH/COMn] [--http 127.0.0.x]
 * and runs until Ctrl+C, printing each command and each load it receives.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace XenaxStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }
            if (args.Length % 2 != 0 || !(options.ContainsKey("--tcp") || options.ContainsKey("--serial") || options.ContainsKey("--http")))
            {
                Console.Error.WriteLine("usage: XenaxStandIn [--type \"Xvi 48V8\"|\"Xvi 75V8\"|\"Tvi 36V5\"] [--busmodule ID] [--app FILE] [--tcp PORT] [--serial PATH/COMn] [--http 127.0.0.x]");
                return 2;
            }
            using (StandInController controller = new StandInController(
                options.GetValueOrDefault("--type", "Xvi 48V8"), int.Parse(options.GetValueOrDefault("--busmodule", "1")), options.GetValueOrDefault("--app")))
            {
                controller.Log += line => Console.WriteLine(line.Replace("\a", "<BEL>"));
                if (options.TryGetValue("--tcp", out string port))
                {
                    controller.StartTcp(int.Parse(port));
                    Console.WriteLine("TCP 127.0.0.1:" + controller.TcpPort);
                }
                if (options.TryGetValue("--serial", out string link))
                {
                    controller.StartSerial(link);
                    Console.WriteLine("serial " + link);
                }
                if (options.TryGetValue("--http", out string address))
                {
                    controller.StartHttp(address);
                    Console.WriteLine("HTTP " + address + ":80");
                }
                Console.WriteLine(controller.ServoType + ", bus module " + controller.BusModuleId + "; Ctrl+C ends");
                ManualResetEvent end = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    end.Set();
                };
                end.WaitOne();
            }
            return 0;
        }
    }
}
