/*
 * Checks the data types without a controller: ReadFile's line endings and its result for a missing
 * file, a LegacyApplication load, save and reload, JsonApplication's parsing and printing of the
 * controller's JSON, and the text of error and progress values. Tests that need files create
 * temporary ones and delete them at the end.
 */
using System.Collections.Generic;
using System.IO;
using TransferXENAXData;
using TransferXENAXData.Data;
using Xunit;

namespace TransferXENAXData.Tests
{
    public class DataTests
    {
        [Fact]
        public void ReadFileGivesLinesEndingInCrLf()
        {
            string file = Path.GetTempFileName();
            // Written with bare LF and no final newline, yet both lines come back ending in CR LF.
            File.WriteAllText(file, "IL\nS804000000FB");

            Assert.Equal(new[] { "IL\r\n", "S804000000FB\r\n" }, TransferXENAX.ReadFile(file));
            File.Delete(file);
            // Once the file is gone the same call returns null instead of throwing.
            Assert.Null(TransferXENAX.ReadFile(file));
        }

        [Fact]
        public void LegacyApplicationRoundTripsThroughAFile()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "IL\r\nA 1\r\nB 2\r\nA 1\r\n");
            LegacyApplication application = new LegacyApplication();
            Assert.True(application.Load(file));

            application.FileName = file + ".saved";
            Assert.True(application.Save());
            LegacyApplication saved = new LegacyApplication();

            Assert.True(saved.Load(application.FileName));
            // Load strips the CR LF and keeps the repeated "A 1" in place, so lines are neither
            // deduplicated nor reordered.
            Assert.Equal(new[] { "IL", "A 1", "B 2", "A 1" }, saved.Application);
            // ToString joins the lines with bare LF and ends with one.
            Assert.Equal("IL\nA 1\nB 2\nA 1\n", saved.ToString());
            // The folder in this path does not exist, so Save reports false instead of throwing.
            saved.FileName = Path.Combine(file + ".missing", "saved");
            Assert.False(saved.Save());
            File.Delete(file);
            File.Delete(application.FileName);
        }

        [Fact]
        public void JsonApplicationParsesTheControllersJsonAndPrintsIt()
        {
            JsonApplication application = new JsonApplication();

            application.parseData(Run.ControllerJson(2));

            string printed = application.ToString();
            // Printing uses three-space indents and LF breaks, with progmapping ahead of setup.
            Assert.StartsWith("{\n   \"progmapping\": 0,\n   \"setup\": {\n      \"motor_type\": 2,", printed);
            foreach (string part in new[]
            {
                "\"home_offset\": -250", "\"jerk_time\": 20", "\"code\": \"STOP\"", "\"output_function_list\": [\n      {\n         \"code\": \"RDY\"",
                "\"s_curve\": 50", "\"accel\": 2500", "\"dist\": -5000", "\"program_nbr\": 2,\n         \"program_lines\": [\n            {\n               \"line_nbr\": 1,\n               \"code\": \"JUMP\"",
                "\"parameter\": 5000,\n               \"b1\": 1,\n               \"b0\": 2", "\"i_force\": 300", "\"stc\": 2", "[\n            1000,\n            -2\n         ]"
            })
            {
                Assert.Contains(part, printed);
            }
            // Application holds the whole printed text as its only entry.
            Assert.Equal(new List<string> { printed }, application.Application);

            string json = Run.ControllerJson(2);
            // The bit_10 member, from its key up to and including the comma before bit_11; the
            // next step moves it in front of bit_9, so bit_11 comes first in the input.
            string drive = json.Substring(json.IndexOf("\"bit_10\""), json.IndexOf("\"bit_11\"") - json.IndexOf("\"bit_10\""));
            JsonApplication sectorFirst = new JsonApplication();
            sectorFirst.parseData(json.Replace(drive, "").Replace("\"bit_9\"", drive + "\"bit_9\""));
            // Both lists still print, so parsing does not depend on bit_10 preceding bit_11.
            Assert.Contains("\"i_force\": 300", sectorFirst.ToString());
            Assert.Contains("\"stc\": 2", sectorFirst.ToString());
        }

        [Fact]
        public void ErrorsAndProgressReadAsTheirNumbersSay()
        {
            Assert.Equal("89 - Wrong State", new TransferXENAXError(89).ToString());
            Assert.Equal("Wrong State", new TransferXENAXError(89, false).ErrorMessage);
            Assert.Equal("Time Out", new TransferXENAXError(96).ErrorMessage);
            Assert.Equal("Wrong Checksum", new TransferXENAXError(4, true).ErrorMessage);
            Assert.Equal("Unknown error", new TransferXENAXError(20, true).ErrorMessage);
            // 37 of 120 is 30.8 percent, shown as 30.
            Assert.Equal("30% completed", new TransferXENAXProgress(37, 120).ToString());
            // With a total of 0 the text counts lines instead of giving a percentage.
            Assert.Equal("5 liens transferred", new TransferXENAXProgress(5, 0).ToString());
        }
    }
}
