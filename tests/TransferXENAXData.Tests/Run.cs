using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TransferXENAXData;
using Xunit;

namespace TransferXENAXData.Tests
{
    /// <summary>
    /// What a caller saw of one transfer.
    /// </summary>
    internal class Outcome
    {
        public bool Finished;
        public List<TransferXENAXError> Errors = new List<TransferXENAXError>();
        public List<int> Progress = new List<int>();
    }

    internal static class Run
    {
        /// <summary>
        /// Starts the transfer as a caller does and waits for OnFinished or the first OnError.
        /// </summary>
        public static Outcome Transfer(ITransfer transfer, List<List<string>> data, Action whileRunning = null)
        {
            Outcome outcome = new Outcome();
            ManualResetEventSlim done = new ManualResetEventSlim();
            transfer.OnProgress += (t, p) => { lock (outcome) outcome.Progress.Add(p.TransferredLines); };
            transfer.OnError += (t, e) => { lock (outcome) outcome.Errors.Add(e); done.Set(); };
            transfer.OnFinished += t => { outcome.Finished = true; done.Set(); };
            transfer.Start(data);
            whileRunning?.Invoke();
            Assert.True(done.Wait(TimeSpan.FromSeconds(30)), "neither OnFinished nor OnError");
            return outcome;
        }

        /// <summary>
        /// A file's lines as TransferXENAX.ReadFile gives them, each ending in CR LF.
        /// </summary>
        public static List<string> Lines(params string[] lines)
        {
            return lines.Select(l => l + "\r\n").ToList();
        }

        /// <summary>
        /// An S-record file: a header, count data records and an S9 end record.
        /// </summary>
        public static List<string> SRecords(int count)
        {
            List<string> lines = new List<string> { Record(0, 0, new byte[] { 0x41 }) };
            for (int i = 0; i < count; i++)
            {
                lines.Add(Record(1, i * 8, Enumerable.Range(i, 8).Select(b => (byte)b).ToArray()));
            }
            lines.Add(Record(9, 0, new byte[0]));
            return Lines(lines.ToArray());
        }

        private static string Record(int type, int address, byte[] data)
        {
            byte[] bytes = new byte[] { (byte)(data.Length + 3), (byte)(address >> 8), (byte)address }.Concat(data).ToArray();
            return "S" + type + Convert.ToHexString(bytes) + (0xFF - bytes.Sum(b => b) & 0xFF).ToString("X2");
        }

        /// <summary>
        /// The test plays the controller on the next connection the library opens to listener;
        /// play's result, or its exception, comes back when the connection is closed.
        /// </summary>
        public static Task<string> Peer(TcpListener listener, Func<Stream, string> play)
        {
            return Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    client.ReceiveTimeout = 5000;
                    return play(client.GetStream());
                }
            });
        }

        /// <summary>
        /// What the library sends up to the next CR, without the LF that may lead it.
        /// </summary>
        public static string Command(Stream stream)
        {
            StringBuilder command = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\r'; b = stream.ReadByte())
            {
                if (b < 0)
                {
                    throw new EndOfStreamException();
                }
                if (b != '\n')
                {
                    command.Append((char)b);
                }
            }
            return command.ToString();
        }

        public static void Reply(Stream stream, string text)
        {
            stream.Write(Encoding.ASCII.GetBytes(text));
            stream.Flush();
        }

        public static ITransfer Job(TransferXENAX xenax, string job)
        {
            switch (job)
            {
                case "application": return xenax.LoadAppliaction();
                case "smu": return xenax.LoadSMU();
                case "drariro": return xenax.LoadDrariro();
                default: return xenax.LoadBusmodule();
            }
        }

        public static List<string> Trimmed(List<string> lines)
        {
            return lines.Select(l => l.TrimEnd('\r', '\n')).ToList();
        }

        /// <summary>
        /// An application in the controller's JSON, as get_xenax_data.cgi gives it: three program
        /// lines among the 1230 records of progmapping 0.
        /// </summary>
        public static string ControllerJson(int motorType)
        {
            string[] records = Enumerable.Repeat("    00000000000000", 1230).ToArray();
            records[0] = "WAIT00003e80000064";
            records[1] = "MOVE00013880102050";
            records[50] = "JUMP00000010000000";
            records[181] = "WAIT00001f40000000";
            return "{\"bit_0\":{\"setup\":{\"motor_type\":" + motorType + ",\"pole_pairs\":4,\"max_current\":3000},\"home\":{\"home_mode\":1,\"home_offset\":-250,\"home_speed\":2000},\"motion\":{\"max_speed\":50000,\"max_accel\":100000,\"jerk_time\":20}},"
                + "\"bit_1\":{\"index_list\":[{\"nbr\":1,\"accel\":10000,\"speed\":20000,\"dist\":5000,\"abs_rel\":0},{\"nbr\":2,\"accel\":8000,\"speed\":15000,\"dist\":-5000,\"abs_rel\":1}]},"
                + "\"bit_2\":{\"input_function_list\":[{\"code\":\"REF\",\"parameter\":0,\"b1\":1,\"b0\":0},{\"code\":\"STOP\",\"parameter\":2,\"b1\":0,\"b0\":1}],\"output_function_list\":[{\"code\":\"RDY\",\"parameter\":0,\"b1\":0,\"b0\":1}]},"
                + "\"bit_3\":[" + string.Join(",", records.Select(r => "\"" + r + "\"")) + "],"
                + "\"bit_4\":{\"profile_list\":[{\"profile_nbr\":1,\"start_position\":0,\"s_curve\":50,\"active_segments\":2,\"profile_segments\":[{\"segment_nbr\":1,\"position\":1000,\"speed\":500,\"accel\":2000},{\"segment_nbr\":2,\"position\":2000,\"speed\":800,\"accel\":2500}]}]},"
                + "\"bit_5\":{\"progmapping\":0},"
                + "\"bit_10\":{\"drive_iforce_list\":[{\"nbr\":1,\"accel\":1000,\"speed\":100,\"i_force\":300,\"direction\":0}]},"
                + "\"bit_11\":{\"sector_iforce_list\":[{\"nbr\":1,\"sifs\":100,\"sife\":900,\"ifl\":50,\"ifh\":400,\"stc\":2}]},"
                + "\"bit_9\":{\"correction_table\":{\"StartPos\":0,\"PointDist\":500,\"Status\":1,\"List\":[[0,0],[500,3],[1000,-2]]}}}";
        }
    }
}
