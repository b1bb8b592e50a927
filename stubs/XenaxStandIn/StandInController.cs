/*
 * Stand-in for a XENAX servo controller, not the device: a device can't be had here, so this plays
 * one for the tests, the example and a user trying the library. It answers the commands that the
 * library's states send, in the framing that Transfer.ReceiveCallback reads, and keeps what it
 * receives: firmware files, the application, SMU, Drariro and bus-module data, and the data areas
 * of an application loaded over HTTP. Servo type, bus-module id and the application it starts
 * with are given when it starts. Transports: TCP on 127.0.0.1, a pseudo-terminal linked as COMn
 * (serial), and HTTP on port 80 of a loopback address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace XenaxStandIn
{
    public class StandInController : IDisposable
    {
        /// <summary>
        /// Lines per acknowledged block on the bootloader's block path (all but the Xvi 75V8).
        /// </summary>
        private const int BlockLines = 100;
        /// <summary>
        /// Order of the data areas in the application JSON; the correction table goes last, since
        /// JsonApplication reads its pairs up to the end of the text.
        /// </summary>
        private static readonly int[] AreaOrder = { 0, 1, 2, 3, 4, 5, 10, 11, 9 };
        /// <summary>
        /// Areas that the application upload posts as a bare value, by data-id bit; bits 0 (setup,
        /// home, motion) and 2 (I/O functions) come as an object that holds their names.
        /// </summary>
        private static readonly Dictionary<int, string> AreaNames = new Dictionary<int, string>
        {
            { 1, "index_list" }, { 4, "profile_list" }, { 9, "correction_table" }, { 10, "drive_iforce_list" }, { 11, "sector_iforce_list" }
        };

        private readonly object sync = new object();
        private readonly Dictionary<int, string> areas = new Dictionary<int, string>();
        private Thread serialReader;
        private string programLong = "";
        private string programShort = "";
        private volatile bool bootloader;
        private DateTime rebootUntil;
        private volatile bool stopped;
        private TcpListener tcp;
        private HttpListener http;
        private int ptyMaster = -1;
        private int ptySlave = -1;
        private string ptyLink;

        public string ServoType { get; }
        public int BusModuleId { get; }
        public int Boots { get; private set; }
        public int TcpPort => ((IPEndPoint)tcp.LocalEndpoint).Port;
        /// <summary>
        /// Firmware files received whole, one list of S-record lines each.
        /// </summary>
        public List<List<string>> Firmware { get; } = new List<List<string>>();
        /// <summary>
        /// The last data received whole for each load command (LAPP, LSMU, LSIG, LBUS).
        /// </summary>
        public Dictionary<string, List<string>> Received { get; } = new Dictionary<string, List<string>>();

        public event Action<string> Log;

        /// <summary>
        /// An application file that starts with '{' is the application JSON of the HTTP areas
        /// ("bit_0" ...); any other holds the application lines that SAPP lists.
        /// </summary>
        public StandInController(string servoType, int busModuleId, string applicationFile = null)
        {
            ServoType = servoType;
            BusModuleId = busModuleId;
            if (applicationFile == null)
            {
                return;
            }
            string text = File.ReadAllText(applicationFile);
            if (text.TrimStart().StartsWith("{"))
            {
                using (JsonDocument doc = JsonDocument.Parse(text))
                {
                    foreach (JsonProperty area in doc.RootElement.EnumerateObject())
                    {
                        areas[int.Parse(area.Name.Substring(4))] = area.Value.GetRawText();
                    }
                }
            }
            else
            {
                Received["LAPP"] = text.Split('\r', '\n').Where(l => l != "").ToList();
            }
        }

        /// <summary>
        /// The 75 V bootloader of the Xvi 75V8 takes the firmware streamed; the others acknowledge
        /// each block.
        /// </summary>
        private bool Streams => ServoType == "Xvi 75V8";

        /// <summary>
        /// The bootloader names its platform as T: and the servo type without blanks. The framing
        /// reads one more character after a '7' there, which a 75 V platform fills with its
        /// variant: its own suffix, or the voltage digit '8' again for the plain 75V8.
        /// </summary>
        private string BootloaderName()
        {
            string name = "T:" + ServoType.Replace(" ", "");
            return name.Length == 9 && name[5] == '7' ? name + name[8] : name;
        }

        public void StartTcp(int port)
        {
            tcp = new TcpListener(IPAddress.Loopback, port);
            tcp.Start();
            Run(() =>
            {
                while (!stopped)
                {
                    TcpClient client;
                    try
                    {
                        client = tcp.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        return;
                    }
                    if (DateTime.Now < rebootUntil)
                    {
                        client.Close();
                        continue;
                    }
                    Run(() =>
                    {
                        using (client)
                        {
                            Serve(client.GetStream(), true);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Opens a pseudo-terminal and links its other end at linkPath, e.g. a folder's COM7, which
        /// is the file that a SerialPort named COM7 opens on Linux. The stand-in keeps that end
        /// open too, so the link stays usable after the library closes the port.
        /// </summary>
        public void StartSerial(string linkPath)
        {
            ptyMaster = posix_openpt(O_RDWR | O_NOCTTY);
            byte[] name = new byte[256];
            if (ptyMaster < 0 || grantpt(ptyMaster) != 0 || unlockpt(ptyMaster) != 0 || ptsname_r(ptyMaster, name, (UIntPtr)name.Length) != 0)
            {
                throw new IOException("No pseudo-terminal: errno " + Marshal.GetLastWin32Error());
            }
            string slave = Encoding.ASCII.GetString(name).TrimEnd('\0');
            ptySlave = open(slave, O_RDWR | O_NOCTTY);
            byte[] termios = new byte[256];
            tcgetattr(ptySlave, termios);
            cfmakeraw(termios);
            tcsetattr(ptySlave, 0, termios);
            File.Delete(linkPath);
            File.CreateSymbolicLink(linkPath, slave);
            ptyLink = linkPath;
            serialReader = Run(() => Serve(new PtyStream(this), false));
        }

        public void StartHttp(string address)
        {
            http = new HttpListener();
            http.Prefixes.Add("http://" + address + ":80/");
            http.Start();
            Run(() =>
            {
                while (!stopped)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = http.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    string answer;
                    try
                    {
                        answer = AnswerHttp(context.Request);
                    }
                    catch (Exception e)
                    {
                        context.Response.StatusCode = 400;
                        answer = e.Message;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        private static Thread Run(ThreadStart work)
        {
            Thread thread = new Thread(work) { IsBackground = true };
            thread.Start();
            return thread;
        }

        /// <summary>
        /// One connection, or the serial link: commands end in CR; while a load runs, every line
        /// is data until an S7, S8 or S9 end record.
        /// </summary>
        private void Serve(Stream stream, bool closeOnReset)
        {
            List<string> lines = null;
            string load = null;
            bool whole = true;
            try
            {
                for (string token = ReadToken(stream); token != null; token = ReadToken(stream))
                {
                    if (lines == null && bootloader && IsSRecord(token))
                    {
                        lines = new List<string>();
                        load = "FW";
                        whole = true;
                    }
                    if (lines != null)
                    {
                        lines.Add(token);
                        if (load == "FW" || IsSRecord(token))
                        {
                            whole &= ChecksumOk(token);
                        }
                        if (IsSRecord(token) && token[1] >= '7')
                        {
                            Write(stream, Finish(load, lines, whole));
                            lines = null;
                        }
                        else if (load == "FW" && !Streams && lines.Count % BlockLines == 0)
                        {
                            Write(stream, "ACK");
                        }
                        continue;
                    }
                    if (token == "")
                    {
                        continue;
                    }
                    Log?.Invoke(token);
                    if (bootloader)
                    {
                        if (token == "t")
                        {
                            Write(stream, BootloaderName());
                        }
                        else if (token == "s")
                        {
                            lock (sync)
                            {
                                bootloader = false;
                                Write(stream, "S:" + Firmware.Sum(f => f.Count).ToString("D7"));
                            }
                        }
                        continue;
                    }
                    switch (token)
                    {
                        case "VER":
                            Write(stream, "VER\r\n" + ServoType + "\r\n>");
                            break;
                        case "VERB":
                            Write(stream, "VERB\r\n" + ServoType + "\r\nBus-Module:   " + BusModuleId.ToString("X2") + "\r\n>");
                            break;
                        case "LPROG":
                            bootloader = true;
                            Write(stream, "LPROG\r\nReady\r\n>\r\n");
                            break;
                        case "LAPP":
                        case "LSMU":
                        case "LSIG":
                        case "LBUS":
                            lines = new List<string>();
                            load = token;
                            whole = true;
                            Write(stream, token + "\r\nReady\r\n>\r\n");
                            break;
                        case "SAPP":
                            Write(stream, "SAPP\r\n>\r\n");
                            break;
                        case "\a":
                            // Sent after SAPP: the listing follows the prompt.
                            lock (sync)
                            {
                                List<string> application = Received.TryGetValue("LAPP", out List<string> held) ? held : new List<string> { "IL", "S804000000FB" };
                                Write(stream, ">" + string.Concat(application.Select(l => l + "\r\n")));
                            }
                            break;
                        case "RESO":
                            Write(stream, "RESO");
                            Reboot();
                            if (closeOnReset)
                            {
                                return;
                            }
                            break;
                        default:
                            Write(stream, token + "\r\n?\r\n>");
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        private string Finish(string load, List<string> lines, bool whole)
        {
            Log?.Invoke((load == "FW" ? "firmware" : load) + ": " + lines.Count + " lines" + (whole ? "" : ", wrong checksum"));
            if (!whole)
            {
                return "F:04";
            }
            lock (sync)
            {
                if (load != "FW")
                {
                    Received[load] = lines;
                    return "F:00";
                }
                Firmware.Add(lines);
                if (Streams)
                {
                    bootloader = false;
                    return "F:00";
                }
                return "F:00ACK";
            }
        }

        private void Reboot()
        {
            lock (sync)
            {
                Boots++;
                bootloader = false;
                rebootUntil = DateTime.Now.AddSeconds(1);
            }
            Log?.Invoke("reboot");
        }

        private static bool IsSRecord(string line)
        {
            return line.Length > 1 && line[0] == 'S' && char.IsDigit(line[1]);
        }

        /// <summary>
        /// An S-record holds a count of the bytes that follow it, and a checksum that makes the
        /// low byte of the sum of all bytes 0xFF.
        /// </summary>
        private static bool ChecksumOk(string line)
        {
            if (!IsSRecord(line) || line.Length % 2 != 0)
            {
                return false;
            }
            int sum = 0;
            for (int i = 2; i < line.Length; i += 2)
            {
                if (!int.TryParse(line.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null, out int b))
                {
                    return false;
                }
                sum += b;
            }
            return Convert.ToInt32(line.Substring(2, 2), 16) == line.Length / 2 - 2 && (sum & 0xFF) == 0xFF;
        }

        private static string ReadToken(Stream stream)
        {
            StringBuilder token = new StringBuilder();
            while (true)
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    return null;
                }
                if (b == '\r')
                {
                    return token.ToString();
                }
                if (b != '\n')
                {
                    token.Append((char)b);
                }
            }
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// GET get_xenax_data.cgi gives the areas that data_id selects, or runs xenax_cmd; POST
        /// post_xenax_application.cgi keeps one area and answers with its id.
        /// </summary>
        private string AnswerHttp(HttpListenerRequest request)
        {
            string dataId = request.QueryString["data_id"];
            if (!dataId.StartsWith("0x"))
            {
                throw new ArgumentException("data_id is 0x and hex digits: " + dataId);
            }
            int id = Convert.ToInt32(dataId.Substring(2), 16);
            if (request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(request.InputStream))
                {
                    Store(id, reader.ReadToEnd());
                }
                return "{\"data_id\":" + id + "}";
            }
            string command = (request.QueryString["xenax_cmd"] ?? "").TrimEnd('$');
            if (command == "RESO")
            {
                Reboot();
                return "{\"xenax_cmd\":\"RESO\"}";
            }
            if (command != "")
            {
                throw new ArgumentException("Unknown command " + command);
            }
            return ApplicationJson(id);
        }

        /// <summary>
        /// The program table comes in two parts of 18-character records; how many records the
        /// first part holds tells the program mapping, which the stand-in keeps in the system area.
        /// </summary>
        private void Store(int id, string data)
        {
            lock (sync)
            {
                if (id == 0x9 || id == 0xA)
                {
                    if (data.Length % 18 != 0)
                    {
                        throw new ArgumentException("Program records are 18 characters each");
                    }
                    if (id == 0x9)
                    {
                        programLong = data;
                    }
                    else
                    {
                        programShort = data;
                    }
                    string records = programLong + programShort;
                    areas[3] = "[" + string.Join(",", Enumerable.Range(0, records.Length / 18).Select(i => "\"" + records.Substring(i * 18, 18) + "\"")) + "]";
                    areas[5] = "{\"progmapping\":" + (programLong.Length == 5 * 130 * 18 ? 1 : 0) + "}";
                }
                else
                {
                    int bit = BitOperations.Log2((uint)id);
                    if (id != 1 << bit || (bit != 0 && bit != 2 && !AreaNames.ContainsKey(bit)))
                    {
                        throw new ArgumentException("Unknown data_id " + id);
                    }
                    JsonDocument.Parse(data).Dispose();
                    areas[bit] = AreaNames.TryGetValue(bit, out string name) ? "{\"" + name + "\":" + data + "}" : data;
                }
            }
            Log?.Invoke("area 0x" + id.ToString("X"));
        }

        /// <summary>
        /// The application JSON of the areas held that dataId selects; 0xE3F selects them all.
        /// </summary>
        public string ApplicationJson(int dataId = 0xE3F)
        {
            lock (sync)
            {
                return "{" + string.Join(",", AreaOrder.Where(b => areas.ContainsKey(b) && (dataId & (1 << b)) != 0).Select(b => "\"bit_" + b + "\":" + areas[b])) + "}";
            }
        }

        public void Dispose()
        {
            stopped = true;
            tcp?.Stop();
            http?.Close();
            if (ptyMaster >= 0)
            {
                // The reader polls every 100 ms and ends once it sees stopped.
                serialReader.Join(1000);
                close(ptyMaster);
                close(ptySlave);
                File.Delete(ptyLink);
            }
        }

        /// <summary>
        /// The pseudo-terminal's controller end; reads wait in poll so that Dispose can stop them.
        /// </summary>
        private sealed class PtyStream : Stream
        {
            private readonly StandInController owner;

            public PtyStream(StandInController owner)
            {
                this.owner = owner;
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                PollFd poll = new PollFd { Fd = owner.ptyMaster, Events = POLLIN };
                while (!owner.stopped)
                {
                    if (StandInController.poll(ref poll, 1, 100) > 0)
                    {
                        byte[] read = new byte[count];
                        int n = (int)StandInController.read(owner.ptyMaster, read, (UIntPtr)count);
                        if (n <= 0)
                        {
                            return 0;
                        }
                        Array.Copy(read, 0, buffer, offset, n);
                        return n;
                    }
                }
                return 0;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                byte[] data = new byte[count];
                Array.Copy(buffer, offset, data, 0, count);
                if ((int)write(owner.ptyMaster, data, (UIntPtr)count) != count)
                {
                    throw new IOException("Write to the pseudo-terminal failed: errno " + Marshal.GetLastWin32Error());
                }
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int ptsname_r(int fd, byte[] name, UIntPtr length);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] private static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, ulong count, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buffer, UIntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buffer, UIntPtr count);
    }
}
