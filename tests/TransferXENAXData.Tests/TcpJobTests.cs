using System.Collections.Generic;
using System.IO;
using System.Linq;
using TransferXENAXData;
using XenaxStandIn;
using Xunit;

namespace TransferXENAXData.Tests
{
    public class TcpJobTests
    {
        [Fact]
        public void LoadFirmwareOn48VPathSendsEachFileInAcknowledgedBlocks()
        {
            using (StandInController controller = new StandInController("Xvi 48V8", 1))
            {
                controller.StartTcp(0);
                // With the header and S9 record these files have 150 and 122 lines, 272 in all.
                List<List<string>> files = new List<List<string>> { Run.SRecords(148), Run.SRecords(120) };

                Outcome outcome = Run.Transfer(new TransferXENAX("127.0.0.1", controller.TcpPort).LoadFirmware(), files);

                Assert.True(outcome.Finished);
                Assert.Empty(outcome.Errors);
                Assert.Equal(files.Select(Run.Trimmed), controller.Firmware);
                // Progress counts lines across both files in blocks of up to 100: 100 and 150 for
                // the first file, then 250 and 272 for the second, with the final count reported
                // twice.
                Assert.Equal(new[] { 100, 150, 250, 272, 272 }, outcome.Progress);
            }
        }

        [Fact]
        public void LoadFirmwareOn75VPathStreamsTheFile()
        {
            using (StandInController controller = new StandInController("Xvi 75V8", 1))
            {
                controller.StartTcp(0);
                List<string> file = Run.SRecords(20);

                Outcome outcome = Run.Transfer(new TransferXENAX("127.0.0.1", controller.TcpPort).LoadFirmware(), new List<List<string>> { file });

                Assert.True(outcome.Finished);
                Assert.Equal(Run.Trimmed(file), Assert.Single(controller.Firmware));
                // 20 data records plus header and S9 make 22 lines, the last reported count.
                Assert.Equal(22, outcome.Progress.Last());
            }
        }

        [Theory]
        [InlineData("application", "LAPP")]
        [InlineData("smu", "LSMU")]
        [InlineData("drariro", "LSIG")]
        public void LoadsReachTheController(string job, string command)
        {
            using (StandInController controller = new StandInController("Xvi 48V8", 1))
            {
                controller.StartTcp(0);
                List<string> lines = job == "application" ? Run.Lines("IL", "P1 L1 WAIT 1000", "P1 L2 MOVE 5000", "S804000000FB") : Run.SRecords(5);

                Outcome outcome = Run.Transfer(Run.Job(new TransferXENAX("127.0.0.1", controller.TcpPort), job), new List<List<string>> { lines });

                Assert.True(outcome.Finished);
                Assert.Equal(Run.Trimmed(lines), controller.Received[command]);
            }
        }

        [Fact]
        public void GetApplicationReadsTheControllersApplication()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "IL\r\nP1 L1 WAIT 1000\r\nS804000000FB\r\n");
            using (StandInController controller = new StandInController("Xvi 48V8", 1, file))
            {
                controller.StartTcp(0);
                List<List<string>> data = new List<List<string>> { new List<string>() };

                Outcome outcome = Run.Transfer(new TransferXENAX("127.0.0.1", controller.TcpPort).GetApplication(), data);

                Assert.True(outcome.Finished);
                // The lines come back without their CR LF.
                Assert.Equal(new[] { "IL", "P1 L1 WAIT 1000", "S804000000FB" }, data[0]);
            }
            File.Delete(file);
        }

        [Fact]
        public void ResetControllerRebootsIt()
        {
            using (StandInController controller = new StandInController("Xvi 48V8", 1))
            {
                controller.StartTcp(0);

                // Reset takes no data but still gets one empty file.
                Outcome outcome = Run.Transfer(new TransferXENAX("127.0.0.1", controller.TcpPort).ResetController(), new List<List<string>> { new List<string>() });

                Assert.True(outcome.Finished);
                Assert.Empty(outcome.Errors);
                Assert.Equal(1, controller.Boots);
            }
        }
    }
}
