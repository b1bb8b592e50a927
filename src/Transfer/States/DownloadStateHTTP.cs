/*
 * Shared base for the HTTP transfer states. It builds GET and POST requests to the controller's
 * CGI endpoints, cuts a single-line JSON application into named sections, and turns program lists
 * into fixed-width records. It also carries the same block-streaming logic as DownloadState for
 * writing Context.AllLines to Context.ConnectionStream. A WebException in makeRESO or sendAppData
 * raises an error and moves the context to Closed before the method returns false, so callers only
 * need to stop; getHttpData lets its exceptions through to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Linq;

namespace TransferXENAXData.Transfer.States
{
    class DownloadStateHTTP : BaseState
    {
        /// <summary>
        /// Index into Context.AllLines of the next line to stream; advanced by getNextBlock and set
        /// back to 0 by resetLineCount.
        /// </summary>
        private int lineCount = 0;
        /// <summary>
        /// Loop counter kept as a field; only getNextBlock uses it.
        /// </summary>
        private int index = 0;
        /// <summary>
        /// Set when getNextBlock runs past the last line; this class never sets it back to false.
        /// </summary>
        private bool lastBlock = false;

        /// <summary>
        /// Sends the RESO command through the data_id 0x8000 command channel and reports whether
        /// the reply echoes it.
        /// </summary>
        protected bool makeRESO(string IPXenax)
        {
            string url = "http://" + IPXenax + "/get_xenax_data.cgi?data_id=0x8000&xenax_cmd=RESO$&random_id=0.7127431834378343";
            
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.ContentType = "text/plain";
            req.Method = "GET";
            req.UserAgent = "User-Agent: Mozilla/5.0 (Windows NT 6.1; WOW64; rv:51.0) Gecko/20100101 Firefox/51.0\r\n";
            req.AutomaticDecompression = DecompressionMethods.GZip;

            try
            {
                
                using HttpWebResponse myHttpWebResponse = (HttpWebResponse)req.GetResponse();
                Stream stream = myHttpWebResponse.GetResponseStream();
                StreamReader sr = new StreamReader(stream);
                if(sr.ReadToEnd().IndexOf("RESO") >= 0)
                { 
                    return true;
                }
                else
                {
                    return false;
                }              
            }
            catch (WebException wex)
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError, wex.Message));
                Context.SetState(new Closed());
                return false;
            }
        }

        /// <summary>
        /// Posts one section to post_xenax_application.cgi with its data_id in hex, e.g. 16 becomes
        /// 0x10. Returns true only if the controller answers with the same id in decimal.
        /// </summary>
        protected bool sendAppData(string IPXenax, int DataID, string Data)
        {
            // A new Random is made on every call, and its three digits are appended to the
            // random_id query value.
            Random rand = new Random();
            int rand_id = rand.Next(100, 999);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://" + IPXenax + "/post_xenax_application.cgi?data_id=0x" + DataID.ToString("X") + "&random_id=0.9943874190923" + rand_id);
            req.Host = IPXenax;
            req.ContentType = "text/plain;charset=UTF-8";
            req.Method = "POST";
            req.Referer = "http://" + IPXenax + "/";
            req.Accept = "*/*";
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:51.0) Gecko/20100101 Firefox/51.0";

            StreamWriter myWriter = null;

            try
            {
                myWriter = new StreamWriter(req.GetRequestStream());
                myWriter.Write(Data);
                myWriter.Flush();
                myWriter.Close();
            }
            catch (WebException wex)
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError, wex.Message));
                Context.SetState(new Closed());
                return false;
            }
            finally
            {
                if (myWriter != null)
                    myWriter.Dispose();
            }

            string response;

            try
            {
                HttpWebResponse myHttpWebResponse = (HttpWebResponse)req.GetResponse();
                using (StreamReader stream = new StreamReader(myHttpWebResponse.GetResponseStream()))
                {
                    response = stream.ReadToEnd();
                }
                // Drops the first 11 characters and the last one; for a DataID of 0x10 the
                // remainder must read 16. A reply shorter than 12 characters throws
                // ArgumentOutOfRangeException, which the WebException handler does not catch.
                response = response.Substring(11, (response.Length - 12));
                if(response == DataID.ToString())
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (WebException wex)
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError, wex.Message));
                Context.SetState(new Closed());
                return false;
            }
        }

        /// <summary>
        /// Cuts the section named Bereich out of the compact application text App. The sections are
        /// expected in the order setup, input_function_list (optional), profile_list, index_list,
        /// program_list, drive_iforce_list, sector_iforce_list, correction_table. Each case
        /// truncates at the key that follows its section, starting two characters before that key
        /// to drop the separating comma and opening quote. Returns "[]" when the name is not found
        /// past position 0, except for the program parts, which always go through
        /// program_list_generator.
        /// </summary>
        protected string cutSection(string Bereich, bool mitBereichName, string App)
        {
            string Data = "[]";
            if (App.IndexOf(Bereich) > 0 || Bereich.Contains("program"))
            {
                Data = App;
                switch (Bereich)
                {
                    case "setup":
                        string key;

                        if(!Data.Contains("input_function_list"))
                            key = "profile_list";
                        else
                            key = "input_function_list";

                        // setup ends where input_function_list begins, or at profile_list when
                        // that list is absent.
                        Data = Data.Remove(Data.IndexOf(key) - 2);
                        break;

                    case "index_list":
                        Data = Data.Remove(Data.IndexOf("program_list") - 2);
                        break;

                    case "input_function_list":
                        Data = Data.Remove(Data.IndexOf("profile_list") - 2);
                        // Only this section removes the space after colons a second time.
                        Data = Data.Replace(": ", ":");
                        break;

                    case "profile_list":
                        Data = Data.Remove(Data.IndexOf("index_list") - 2);
                        break;

                    case "correction_table":
                        // This is the last section, so only the final character, the brace that
                        // closes the whole object, is removed.
                        Data = Data.Remove(Data.Length - 1);
                        break;

                    case "drive_iforce_list":
                        Data = Data.Remove(Data.IndexOf("sector_iforce_list") - 2);
                        break;

                    case "sector_iforce_list":
                        Data = Data.Remove(Data.IndexOf("correction_table") - 2);
                        break;

                    case "program_long":
                        Data = program_list_generator(Data, 1);
                        break;

                    case "program_short":
                        Data = program_list_generator(Data, 2);
                        break;

                    default:
                        break;
                }

                // The program parts are already fixed-width records and keep no name.
                if (!Bereich.Contains("program"))
                {
                    if (mitBereichName)
                    {
                        // Keeps the text from the opening quote of the name onward; wrapping it in
                        // braces gives an object with one key.
                        Data = Data.Remove(0, Data.IndexOf(Bereich) - 1);
                        // Data.Length is read before Data is reassigned, so for a 10-character
                        // section the closing brace goes in at index 11, the end of the
                        // 11-character string.
                        Data = Data.Insert(0, "{").Insert(Data.Length + 1, "}");
                    }
                    else
                    {
                        // Skips the name, its closing quote and the colon, leaving the bare value;
                        // this relies on ": " having already been compacted to ":".
                        Data = Data.Remove(0, Data.IndexOf(Bereich) + Bereich.Length + 2);
                    }
                }
            }
            return Data;
        }

        /// <summary>
        /// Builds one part of the program table as concatenated fixed-width line records, with the
        /// split chosen by the single digit after progmapping. With 0, part 1 is programs 1–15 with
        /// 50 lines each and part 2 is programs 16–63 with 10 lines each. With 1, part 1 is
        /// programs 1–5 with 130 lines and part 2 is programs 6–63 with 10 lines. Any other digit
        /// or part leaves the counts at zero and returns an empty string, and a non-digit character
        /// there returns null.
        /// </summary>
        protected string program_list_generator(string App, int Part)
        {
            int progmapping = 0; int programs = 0; int lines = 0;
            try
            {
                progmapping = Convert.ToInt32(App.Substring(App.IndexOf(@"""progmapping"":") + @"""progmapping"":".Length, 1));
            }
            catch
            {
                return null;
            }
            // progData runs from just before program_list up to two characters before
            // drive_iforce_list.
            string progData = App.Remove(0, App.IndexOf("program_list") - 1);
            progData = progData.Remove(progData.IndexOf("drive_iforce_list") - 2);


            int startwert = 0;
            if (progmapping == 0)
            {
                if (Part == 1)
                {
                    programs = 15;
                    lines = 50;
                }
                else if (Part == 2)
                {
                    startwert = 15;
                    programs = 48;
                    lines = 10;
                }
            }
            else if (progmapping == 1)
            {
                if (Part == 1)
                {
                    programs = 5;
                    lines = 130;
                }
                else if (Part == 2)
                {
                    startwert = 5;
                    programs = 58;
                    lines = 10;
                }
            }

            int x = 1;
            int y = 1;
            string[] Prog = new string[programs];
            string[] Zeile = new string[lines];

            // Every line slot is emitted whether it is found or not, so the output length is
            // fixed: mapping 0, part 1 gives 15 × 50 records.
            while (x <= programs)
            {
                y = 1;
                while (y <= lines)
                {
                    Zeile[y - 1] = progLineExt((x + startwert), y, progData);
                    y++;
                }
                Prog[x - 1] = string.Join("", Zeile);
                x++;
            }


            return string.Join("", Prog);
        }

        /// <summary>
        /// Returns one record for line LineNr of program ProgrammNr, using the defaults in vals (18
        /// characters in all) when the program or line is absent. The fields are read by position
        /// after line_nbr: a code text, then five integers written in lowercase hex and cut to 7,
        /// 2, 2, unpadded and 2 digits.
        /// </summary>
        protected string progLineExt(int ProgrammNr, int LineNr, string progData)
        {
            string[] vals = { "    ", "000000", "00", "00", "0", "000" };
            int ZielProg = ProgrammNr;
            int ZielZeile = LineNr;
            if (progData.Contains(@"program_nbr"":" + ZielProg + ","))
            {
                // Takes the program key with the comma after its number and cuts where the next
                // program_nbr begins, whatever its number.
                progData = progData.Remove(0, progData.IndexOf(@"program_nbr"":" + ZielProg + ","));
                if (progData.IndexOf("program_nbr", 1) > 0)
                    progData = progData.Remove(progData.IndexOf("program_nbr", 1));
                if (progData.Contains(@"line_nbr"":" + ZielZeile + ","))
                {
                    if (progData.Contains(@"line_nbr"":" + (ZielZeile + 1) + ","))
                        progData = progData.Remove(progData.IndexOf(@"line_nbr"":" + (ZielZeile + 1) + ",") - 4);
                    progData = progData.Remove(0, progData.IndexOf(@"line_nbr"":" + ZielZeile + ","));
                    progData = progData.Replace(@"""", ""); progData = progData.Replace("}", ""); progData = progData.Replace("]", "");
                    string[] Zeile = progData.Split(',');
                    // The first field is the line_nbr itself.
                    Zeile = Zeile.Skip(1).ToArray();
                    vals[0] = Zeile[0].Remove(0, (Zeile[0].IndexOf(":") + 1));
                    // Padding and then keeping the last digits keeps the low digits: 255 gives
                    // "ff", padded to "000000ff" and kept as "00000ff". A value wider than its
                    // field loses its high digits.
                    vals[1] = vals[1] + Convert.ToInt32(Zeile[1].Remove(0, (Zeile[1].IndexOf(":") + 1))).ToString("x");
                    vals[1] = vals[1].Remove(0, vals[1].Length - 7);
                    vals[2] = vals[2] + Convert.ToInt32(Zeile[2].Remove(0, (Zeile[2].IndexOf(":") + 1))).ToString("x");
                    vals[2] = vals[2].Remove(0, vals[2].Length - 2);
                    vals[3] = vals[3] + Convert.ToInt32(Zeile[3].Remove(0, (Zeile[3].IndexOf(":") + 1))).ToString("x");
                    vals[3] = vals[3].Remove(0, vals[3].Length - 2);
                    vals[4] = Convert.ToInt32(Zeile[4].Remove(0, (Zeile[4].IndexOf(":") + 1))).ToString("x");
                    vals[5] = vals[5] + Convert.ToInt32(Zeile[5].Remove(0, (Zeile[5].IndexOf(":") + 1))).ToString("x");
                    vals[5] = vals[5].Remove(0, vals[5].Length - 2);
                }
            }
            return string.Join("", vals);
        }

        /// <summary>
        /// Data ids for the CGI endpoints. DownloadStateApp48 posts with the members from 0x1 to
        /// 0x800, and ProgramData ORs nine of them into 0xE3F, so one request covers all
        /// application sections.
        /// </summary>
        protected enum HttpData { SetupHomeMotion = 0x0001, IndexList = 0x0002, IOFunctions = 0x0004, ProgramList = 0x0008, ProgramLong = 0x0009, ProgramShort = 0x000A, ProfileList = 0x0010, System = 0x0020,
            OnlineData = 0x0040, MotionDiagram = 0x0080, VersionList = 0x0100, CorrectionTable = 0x0200, DriveIForce = 0x0400, SectorIForce = 0x0800, FWS0Rec = 0x1000, FWBusmoduleFirst = 0x1001,
            FWBusmodule = 0x1002, FWSMUFirst = 0x1003, FWSMU = 0x1004, RunningVar = 0x4000, Command = 0x8000, ProgramData = SetupHomeMotion | IndexList | IOFunctions | ProgramList | ProfileList | System | CorrectionTable | DriveIForce | SectorIForce }

        protected string getHttpData(string IPXenax, HttpData dataID)
        {
            Random rand = new Random();

            string rand_id = rand.Next(10000).ToString();
            // The data_id is written as in the other requests, e.g. 0xE3F for ProgramData.
            string url = "http://" + IPXenax + "/get_xenax_data.cgi?data_id=0x" + ((int)dataID).ToString("X") + "&xenax_cmd=$&random_id=0.712743183437" + rand_id;

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.ContentType = "text/plain";
            req.Method = "GET";
            req.UserAgent = "User-Agent: Mozilla/5.0 (Windows NT 6.1; WOW64; rv:51.0) Gecko/20100101 Firefox/51.0\r\n";
            req.AutomaticDecompression = DecompressionMethods.GZip;

            // There is no catch here, so a WebException reaches the caller.
            using HttpWebResponse myHttpWebResponse = (HttpWebResponse)req.GetResponse();
            Stream stream = myHttpWebResponse.GetResponseStream();
            StreamReader sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }

        protected string getHttpApplicationData(string IPXenax)
        {
            string data = getHttpData(IPXenax, HttpData.ProgramData);

            // A reply containing the existing-session message is replaced by n/a, so callers get a
            // marker instead of that text.
            if(data.Contains("There is an existing WebMotion session to this XENAX servo controller."))
            {
                data = "n/a";
            }
            
            return data;
        }

        /// <summary>
        /// Writes the next block of up to lines lines and reports progress. Returns 0 while lines
        /// remain and 1 once the end was reached. On an IOException it raises the error and returns
        /// either the socket error code (when the inner exception is a SocketException) or
        /// ConnectionLost.
        /// </summary>
        protected int sendDataBlock(int lines)
        {
            try
            {
                byte[] nextBlock = getNextBlock(lines);
                Context.ConnectionStream.Write(nextBlock, 0, nextBlock.Length);
                Context.RaiseOnProgress(lineCount);
            }
            catch (global::System.IO.IOException ex)
            {
                int code = (int)TransferXENAXError.ErrorNr.SendDataError;
                string message;
                if (ex.InnerException is global::System.Net.Sockets.SocketException)
                {
                    var se = (global::System.Net.Sockets.SocketException)ex.InnerException;
                    code = se.ErrorCode;
                    message = se.Message;
                }
                else
                {
                    message = ex.Message;
                }
                Context.RaiseOnError(new TransferXENAXError(code, message));
                return code;
            }

            return (lastBlock) ? 1 : 0;
        }


        protected void resetLineCount()
        {
            lineCount = 0;
        }

        /// <summary>
        /// Concatenates the UTF-8 bytes of up to lines entries, starting at lineCount. With 25
        /// lines and blocks of 10, the calls cover 0–9, 10–19 and then 20–24, where lineCount
        /// becomes 25 and lastBlock is set. With exactly 20 lines, the third call returns an empty
        /// block marked as last.
        /// </summary>
        private byte[] getNextBlock(int lines)
        {
            List<byte> nextBlock = new List<byte>();
            

            for (index = 0; index < lines; index++) //    value = (lineCount + index) * 32
            {
                if ((lineCount + index) < Context.AllLines.Count)
                {

                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(Context.AllLines[lineCount + index]);
                    foreach (byte b in bytes)
                    {
                        nextBlock.Add(b);
                    }
                }
                else
                {
                    lineCount = lineCount + index;
                    lastBlock = true;
                    return nextBlock.ToArray();
                }
            }
            lineCount = lineCount + lines;
            return nextBlock.ToArray();
        }
    }
}
