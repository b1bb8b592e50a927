using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TransferXENAXData;
using XenaxStandIn;
using Xunit;

namespace TransferXENAXData.Tests
{
    public class ModuleTests
    {
        [Theory]
        [InlineData("Tvi 36V5", 10, 1)]
        [InlineData("Xvi 48V8", 1, 20)]
        [InlineData("Xvi 75V8", 1, 3)]
        public void LoadBusmoduleSendsBlocksSizedByServoTypeAndModuleId(string servoType, int moduleId, int blockLines)
        {
            using (StandInController controller = new StandInController(servoType, moduleId))
            {
                // Port 0 lets the system choose; the bound port is read back from TcpPort.
                controller.StartTcp(0);
                List<string> lines = Run.SRecords(40);

                Outcome outcome = Run.Transfer(new TransferXENAX("127.0.0.1", controller.TcpPort).LoadBusmodule(), new List<List<string>> { lines });

                Assert.True(outcome.Finished);
                Assert.Equal(Run.Trimmed(lines), controller.Received["LBUS"]);
                // The first progress report is one block: 1 line for Tvi 36V5 with module 10, 20
                // for Xvi 48V8 and 3 for Xvi 75V8, both with module 1.
                Assert.Equal(blockLines, outcome.Progress.First());
            }
        }

        [Fact]
        public void AnErrorReportedByTheControllerComesFromItsTable()
        {
            using (StandInController controller = new StandInController("Xvi 48V8", 1))
            {
                controller.StartTcp(0);
                List<string> lines = Run.SRecords(5);
                lines[2] = lines[2].Remove(10, 2);

                Outcome outcome = Run.Transfer(new TransferXENAX("127.0.0.1", controller.TcpPort).LoadSMU(), new List<List<string>> { lines });

                TransferXENAXError error = Assert.Single(outcome.Errors);
                Assert.Equal(4, error.ErrorCode);
                Assert.Equal("Wrong Checksum", error.ErrorMessage);
                // Nothing is stored under LSMU after the error.
                Assert.False(controller.Received.ContainsKey("LSMU"));
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Run.Peer(listener, s =>
            {
                // Echoes the first command and answers Ready and a prompt, then reads records
                // until the S9 end record.
                Run.Reply(s, Run.Command(s) + "\r\nReady\r\n>\r\n");
                while (!Run.Command(s).StartsWith("S9"))
                {
                }
                Run.Reply(s, "F:");
                Thread.Sleep(300);
                // The code arrives 300 ms after F:, in a separate read, and still comes out as one
                // error with code 4.
                Run.Reply(s, "04");
                return "";
            });

            Outcome split = Run.Transfer(new TransferXENAX("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port).LoadSMU(), new List<List<string>> { Run.SRecords(5) });

            Assert.Equal("4 - Wrong Checksum", Assert.Single(split.Errors).ToString());
            listener.Stop();
        }
    }
}
