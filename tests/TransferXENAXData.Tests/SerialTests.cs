using System.Collections.Generic;
using System.IO;
using TransferXENAXData;
using XenaxStandIn;
using Xunit;

namespace TransferXENAXData.Tests
{
    /// <summary>
    /// The stand-in links its pseudo-terminal as COM7 in the current folder, which is the file a
    /// SerialPort named COM7 opens on Linux; one link, so these run one after the other.
    /// </summary>
    [Collection("serial link COM7")]
    public class SerialTests
    {
        [Fact]
        public void LoadFirmwareTakesThe75VPath()
        {
            using (StandInController controller = Start("Xvi 75V8"))
            {
                List<string> file = Run.SRecords(10);

                Outcome outcome = Run.Transfer(new TransferXENAX("COM7").LoadFirmware(), new List<List<string>> { file });

                Assert.True(outcome.Finished);
                // Firmware holds one entry per file, each line without its CR LF.
                Assert.Equal(Run.Trimmed(file), Assert.Single(controller.Firmware));
            }
        }

        [Theory]
        [InlineData("application", "LAPP")]
        [InlineData("smu", "LSMU")]
        [InlineData("drariro", "LSIG")]
        [InlineData("busmodule", "LBUS")]
        public void LoadsReachTheController(string job, string command)
        {
            using (StandInController controller = Start("Xvi 75V8"))
            {
                // The application job gets a short text application; the others get a 7-line
                // S-record file.
                List<string> lines = job == "application" ? Run.Lines("IL", "P1 L1 WAIT 1000", "S804000000FB") : Run.SRecords(5);

                Outcome outcome = Run.Transfer(Run.Job(new TransferXENAX("COM7"), job), new List<List<string>> { lines });

                Assert.True(outcome.Finished);
                // Each job's lines are stored under its command, as paired in the InlineData.
                Assert.Equal(Run.Trimmed(lines), controller.Received[command]);
            }
        }

        [Fact]
        public void A48VServoIsRefused()
        {
            using (StandInController controller = Start("Xvi 48V8"))
            {
                Outcome outcome = Run.Transfer(new TransferXENAX("COM7").LoadFirmware(), new List<List<string>> { Run.SRecords(3) });

                Assert.Equal("86 - Load Over Serial not supported", Assert.Single(outcome.Errors).ToString());
                Assert.Empty(controller.Firmware);
            }
        }

        private static StandInController Start(string servoType)
        {
            StandInController controller = new StandInController(servoType, 1);
            controller.StartSerial(Path.GetFullPath("COM7"));
            return controller;
        }
    }
}
