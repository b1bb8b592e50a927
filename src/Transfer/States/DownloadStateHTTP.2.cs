/*
 * Talks to the controller's web interface through HttpWebRequest: it posts application sections,
 * reads data sets and sends a reset command. cutSection slices the flattened application JSON by
 * locating the key that follows each section. program_list_generator and progLineExt turn the
 * program list into fixed-width hex text. sendAppData checks that the controller echoes the data
 * ID. The class also carries the same line-block streaming helpers as DownloadState. WebExceptions
 * in the posting and reset calls raise an error and switch to Closed.
 */
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace TransferXENAXData.Transfer.States
{
    internal class DownloadStateHTTP : BaseState
    {
        /// <summary>
        /// Data IDs used in the data_id query, where they are written in hex. Most are single bits.
        /// ProgramLong, ProgramShort and the 0x1001–0x1004 entries are plain numbers. ProgramData
        /// is 0xE3F, the OR of SetupHomeMotion, IndexList, IOFunctions, ProgramList, ProfileList,
        /// System, CorrectionTable, DriveIForce and SectorIForce.
        /// </summary>
        protected enum HttpData
        {
            SetupHomeMotion = 0x01,
            IndexList = 0x02,
            IOFunctions = 0x04,
            ProgramList = 0x08,
            ProgramLong = 0x09,
            ProgramShort = 0x0A,
            ProfileList = 0x10,
            System = 0x20,
            OnlineData = 0x40,
            MotionDiagram = 0x80,
            VersionList = 0x100,
            CorrectionTable = 0x200,
            DriveIForce = 0x400,
            SectorIForce = 0x800,
            FWS0Rec = 0x1000,
            FWBusmoduleFirst = 0x1001,
            FWBusmodule = 0x1002,
            FWSMUFirst = 0x1003,
            FWSMU = 0x1004,
            RunningVar = 0x4000,
            Command = 0x8000,
            ProgramData = 0xE3F
        }

        /// <summary>
        /// Sends RESO as a GET through the Command data ID 0x8000. Returns true only when RESO
        /// appears in the reply after its first character. A WebException reports ParseError with
        /// its message, switches to Closed and returns false.
        /// </summary>
        protected bool makeRESO(string IPXenax)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://" + IPXenax + "/get_xenax_data.cgi?data_id=0x8000&xenax_cmd=RESO$&random_id=0.7127431834378343");
            httpWebRequest.ContentType = "text/plain";
            httpWebRequest.Method = "GET";
            httpWebRequest.UserAgent = "User-Agent: Mozilla/5.0 (Windows NT 6.1; WOW64; rv:51.0) Gecko/20100101 Firefox/51.0\r\n";
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;

            try
            {
                using HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                Stream receiveStream = httpResponse.GetResponseStream();
                StreamReader readStream = new StreamReader(receiveStream);
                string Response = readStream.ReadToEnd();

                if (Response.IndexOf("RESO") > 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (WebException ex)
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError, ex.Message));
                Context.SetState(new Closed());
                return false;
            }
        }

        /// <summary>
        /// Posts one section as plain UTF-8 text to the application endpoint, with data_id in hex
        /// and a random suffix from 100 to 998 appended to random_id.
        /// </summary>
        protected bool sendAppData(string IPXenax, int DataID, string Data)
        {
            string responseData;
            System.Random r = new Random();
            int RanInt = (int)r.Next(100, 999);
            var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://" + IPXenax + "/post_xenax_application.cgi?data_id=0x" + DataID.ToString("X") + "&random_id=0.9943874190923" + RanInt);
            httpWebRequest.Host = IPXenax;
            httpWebRequest.ContentType = "text/plain;charset=UTF-8";
            httpWebRequest.Method = "POST";
            httpWebRequest.Referer = "http://" + IPXenax + "/";
            httpWebRequest.Accept = "*/*";
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            httpWebRequest.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:51.0) Gecko/20100101 Firefox/51.0";
            // The body is written before GetResponse.
            try
            {
                using (StreamWriter writer = new System.IO.StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    writer.Write(Data);
                    writer.Flush();
                    writer.Close();
                }
                HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string result = streamReader.ReadToEnd();
                    responseData = result;
                }
                //<response>Dataset: ( 1 ) </response>
                responseData = responseData.Substring(11, responseData.Length - 12);
                if (responseData == DataID.ToString())
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (WebException ex)
            {
                // Only WebException is handled here; it reports ParseError and closes before the
                // false below is returned.
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError, ex.Message));
                Context.SetState(new Closed());
            }
            return false;
        }

        /// <summary>
        /// Returns one section of the flattened JSON, or "[]" when a non-program key is absent or
        /// sits at index 0. The text is first cut at the comma before the key that follows the
        /// section, so the keys must appear in this order: setup, input_function_list,
        /// profile_list, index_list, program_list, drive_iforce_list, sector_iforce_list,
        /// correction_table. When the boolean is true the result is {"name":value}; when false it
        /// is the value alone.
        /// </summary>
        protected string cutSection(string Bereich, bool mitBereichName, string App)
        {
            string RebuildApp = "[]";

            if (App.IndexOf(Bereich) > 0 || Bereich.Contains("program"))
            {
                RebuildApp = App;
                switch (Bereich)
                {
                    case "setup":
                        // IndexOf finds the key just after its opening quote, so stepping back 2
                        // also drops that quote and the comma before it; for example,
                        // ...],"profile_list" becomes ...].
                        RebuildApp = RebuildApp.Remove(@RebuildApp.IndexOf("input_function_list") - 2);
                        break;
                    case "index_list":
                        RebuildApp = RebuildApp.Remove(@RebuildApp.IndexOf("program_list") - 2);
                        break;
                    case "input_function_list":
                        RebuildApp = RebuildApp.Remove(@RebuildApp.IndexOf("profile_list") - 2);
                        RebuildApp = RebuildApp.Replace(": ", ":");
                        break;
                    case "profile_list":
                        RebuildApp = RebuildApp.Remove(@RebuildApp.IndexOf("index_list") - 2);
                        break;
                    case "correction_table":
                        // correction_table is the last section, so only the final closing brace of
                        // the whole object is removed.
                        RebuildApp = RebuildApp.Remove(@RebuildApp.Length - 1);
                        break;
                    case "drive_iforce_list":
                        RebuildApp = RebuildApp.Remove(@RebuildApp.IndexOf("sector_iforce_list") - 2);
                        break;
                    case "sector_iforce_list":
                        RebuildApp = RebuildApp.Remove(@RebuildApp.IndexOf("correction_table") - 2);
                        break;
                    case "program_long":
                        RebuildApp = program_list_generator(RebuildApp, 1);
                        break;
                    case "program_short":
                        RebuildApp = program_list_generator(RebuildApp, 2);
                        break;
                }
                if (!Bereich.Contains("program"))
                {
                    if (mitBereichName)
                    {
                        // Starting one character before the name keeps its opening quote. Braces
                        // are then added around the text; the second Insert uses the length from
                        // before the first, so "}" lands at the end.
                        RebuildApp = RebuildApp.Remove(0, @RebuildApp.IndexOf(Bereich) - 1);
                        RebuildApp = RebuildApp.Insert(0, "{").Insert(@RebuildApp.Length + 1, "}");
                    }
                    else
                    {
                        // Skips the name, its closing quote and the colon; for example,
                        // "index_list":[…] leaves […].
                        RebuildApp = RebuildApp.Remove(0, @RebuildApp.IndexOf(Bereich) + Bereich.Length + 2);
                    }
                }
            }
            return RebuildApp;
        }

        /// <summary>
        /// Builds the program block for Part 1 or 2 from the single digit after "progmapping".
        /// Digit 0 gives programs 1–15 with 50 lines each, then programs 16–63 with 10 lines each.
        /// Digit 1 gives programs 1–5 with 130 lines each, then programs 6–63 with 10 lines each. A
        /// character that does not parse as a number returns null, and other digits or parts give
        /// an empty string.
        /// </summary>
        protected string program_list_generator(string App, int Part)
        {
            int Coding = 0, Zeilen = 0, Programme = 0;

            try
            {
                Coding = Convert.ToInt32(@App.Substring(@App.IndexOf("\"progmapping\":") + "\"progmapping\":".Length, 1));
            }
            catch
            {
                return null;
            }

            // The slice runs from the quote before program_list to the comma before
            // drive_iforce_list.
            string ProgrammData = @App.Remove(0, @App.IndexOf("program_list") - 1);
            ProgrammData = @ProgrammData.Remove(@ProgrammData.IndexOf("drive_iforce_list") - 2);
            //Ausschneiden des betreffenden Programmes
            int ProgMod = 0;

            //Coding 0 ist Long
            //Coding 1 ist Short
            if (Coding == 0)
            {
                if (Part == 1)
                {
                    Programme = 15;
                    Zeilen = 50;
                }
                else if (Part == 2)
                {
                    ProgMod = 15; //Die ersten 15 Programme gehen im 1. Paket raus
                    Programme = 48;
                    Zeilen = 10;
                }
            }
            else if (Coding == 1)
            {
                if (Part == 1)
                {
                    Programme = 5;
                    Zeilen = 130;
                }
                else if (Part == 2)
                {
                    ProgMod = 5; //Die ersten 5 Programme gehen im 1. Paket raus
                    Programme = 58;
                    Zeilen = 10;
                }
            }
            int i = 1; int j = 1;
            string[] progLine = new string[Programme];
            // Temp is reused for every program; each pass overwrites all its entries before they
            // are joined.
            string[] Temp = new string[Zeilen];
            while (i <= Programme)
            {
                j = 1;
                while (j <= Zeilen)
                {
                    Temp[j - 1] = @progLineExt(i + ProgMod, j, ProgrammData);
                    j++;
                }
                progLine[i - 1] = string.Join("", Temp);
                i++;
            }
            return string.Join("", progLine);
        }
       
        /// <summary>
        /// Encodes one program line as fixed-width text: the code, then five numeric fields in
        /// lowercase hex, padded or trimmed to 7, 2, 2, unpadded and 2 digits. A line that is not
        /// found keeps the defaults of four spaces and zeros. Both forms are 18 characters when the
        /// code is four characters and field five is one digit. Example: values 255, 10, 0, 3, 1
        /// give "00000ff", "0a", "00", "3", "01".
        /// </summary>
        protected string progLineExt(int ProgrammNr, int LineNr, string progData)
        {
            string[] RetData = { "    ", "000000", "00", "00", "0", "000" };
            string[] Line;
            int ProgNr = ProgrammNr, iLineNr = LineNr;

            if (progData.Contains("program_nbr\":" + ProgNr))
            {
                progData = progData.Remove(0, progData.IndexOf("program_nbr\":" + ProgNr));
                if (progData.Contains("program_nbr\":" + (ProgNr + 1)))
                {
                    progData = progData.Remove(progData.IndexOf("program_nbr\":" + (ProgNr + 1)));
                }
                if (progData.Contains("line_nbr\":" + iLineNr))
                {
                    if (progData.Contains("line_nbr\":" + (iLineNr + 1)))
                    {
                        // Stepping back 4 from the next line_nbr key removes its quote, the
                        // opening brace, the comma and the closing brace of the current line.
                        progData = progData.Remove(progData.IndexOf("line_nbr\":" + (iLineNr + 1)) - 4);
                    }
                    progData = progData.Remove(0, progData.IndexOf("line_nbr\":" + iLineNr));
                    progData = progData.Replace("\"", "");
                    progData = progData.Replace("}", "");
                    progData = progData.Replace("]", "");
                    Line = @progData.Split(',');
                    // After quotes, braces and brackets are stripped, the text splits on commas.
                    // The first field is line_nbr itself and is skipped, leaving the code first
                    // and then the five numbers in order.
                    Line = Line.Skip(1).ToArray();
                    RetData[0] = @Line[0].Remove(0, @Line[0].IndexOf(":") + 1);
                    RetData[1] = RetData[1] + Convert.ToInt32(@Line[1].Remove(0, @Line[1].IndexOf(":") + 1)).ToString("x");
                    RetData[1] = RetData[1].Remove(0, RetData[1].Length - 7);
                    RetData[2] = RetData[2] + Convert.ToInt32(@Line[2].Remove(0, @Line[2].IndexOf(":") + 1)).ToString("x");
                    RetData[2] = RetData[2].Remove(0, RetData[2].Length - 2);
                    RetData[3] = RetData[3] + Convert.ToInt32(@Line[3].Remove(0, @Line[3].IndexOf(":") + 1)).ToString("x");
                    RetData[3] = RetData[3].Remove(0, RetData[3].Length - 2);
                    RetData[4] = Convert.ToInt32(@Line[4].Remove(0, @Line[4].IndexOf(":") + 1)).ToString("x");
                    RetData[5] = RetData[5] + Convert.ToInt32(@Line[5].Remove(0, @Line[5].IndexOf(":") + 1)).ToString("x");
                    RetData[5] = RetData[5].Remove(0, RetData[5].Length - 2);
                }
            }
            return string.Join("", RetData);
        }

        /// <summary>
        /// GET for one data set; random_id gets a random suffix from 0 to 9999. Nothing is caught,
        /// so network and HTTP errors reach the caller.
        /// </summary>
        protected string getHttpData(string IPXenax, HttpData dataID)
        {
            Random ran = new Random();
            var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://" + IPXenax + "/get_xenax_data.cgi?data_id=0x" + ((int)dataID).ToString("X") + "&xenax_cmd=$&random_id=0.712743183437" + ran.Next(10000));
            httpWebRequest.ContentType = "text/plain";
            httpWebRequest.Method = "GET";
            httpWebRequest.UserAgent = "User-Agent: Mozilla/5.0 (Windows NT 6.1; WOW64; rv:51.0) Gecko/20100101 Firefox/51.0\r\n";
            httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip;
            using HttpWebResponse httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
            Stream receiveStream = httpResponse.GetResponseStream();
            StreamReader readStream = new StreamReader(receiveStream);
            return readStream.ReadToEnd();  
        }

        /// <summary>
        /// Reads all program-related data at once through ProgramData, and returns "n/a" when the
        /// controller reports another open web session.
        /// </summary>
        protected string getHttpApplicationData(string IPXenax)
        {
            string Response;

            Response = getHttpData(IPXenax, HttpData.ProgramData);

            if (Response.Contains("There is an existing WebMotion session to this XENAX servo controller."))
            {
                Response = "n/a";
            }
            return Response;
        }

        /// <summary>
        /// Same block streaming as in DownloadState: returns 1 after the last block, 0 otherwise,
        /// or an error number taken from SendDataError or the inner socket error.
        /// </summary>
        protected int sendDataBlock(int lines)
        {
            try
            {
                byte[] data = getNextBlock(lines);
                Context.ConnectionStream.Write(data, 0, data.Length);
                Context.RaiseOnProgress(lineCount);
            }
            catch (IOException ex)
            {
                int errIdx = (int)TransferXENAXError.ErrorNr.SendDataError;
                String errMsg = null;
                if (ex.InnerException is System.Net.Sockets.SocketException)
                {
                    System.Net.Sockets.SocketException sockEx = ex.InnerException as System.Net.Sockets.SocketException;
                    errIdx = sockEx.ErrorCode;
                    errMsg = sockEx.Message;
                }
                else
                {
                    errMsg = ex.Message;
                }
                Context.RaiseOnError(new TransferXENAXError(errIdx, errMsg));
                return errIdx;
            }
            return lastBlock ? 1 : 0;
        }

        protected void resetLineCount()
        {
            lineCount = 0;
        }

        /// <summary>
        /// Example with 6 lines and lines = 3: the second call ends at lineCount 6 without marking
        /// the end, so a third call returns an empty array and sets lastBlock.
        /// </summary>
        private byte[] getNextBlock(int lines)
        {
            byte[] data;
            List<byte> dataList = new List<byte>();
            data = null;
            for (index = 0; index < lines; index++)
            {
                if ((lineCount + index) < Context.AllLines.Count)
                {
                    byte[] lineData = Encoding.UTF8.GetBytes(Context.AllLines[lineCount + index]);
                    foreach (byte b in lineData)
                    {
                        dataList.Add(b);
                    }
                }
                else
                {
                    lineCount += index;
                    lastBlock = true;
                    return data = dataList.ToArray();
                }
            }
            lineCount += lines;

            return data = dataList.ToArray();
        }

        

        /// <summary>
        /// Read position in Context.AllLines; resetLineCount rewinds it to 0.
        /// </summary>
        private int lineCount = 0;
        private int index = 0;
        private bool lastBlock = false;
    }
}
