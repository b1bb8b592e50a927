/*
 * Reads a JSON text of settings sections (progmapping, setup, home, motion, input and output
 * functions, profiles, indexes, programs, two iforce lists and a correction table) by plain string
 * searching instead of a JSON parser, and writes the values back out as indented JSON. The
 * constructor loads three lists of parameter names from embedded resources. parseData then reads
 * one integer per name, followed by record lists bounded by keys or by fixed positions, and ends
 * by calling ToString. ToString rebuilds JsonString and stores it as the single item of
 * Application for the base class's Save. The static Get* helpers scan from a key or a position and
 * are shared with CorrectionTable and IOFunction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TransferXENAXData.Data.JsonProgramClasses;

namespace TransferXENAXData.Data
{
    /// <summary>
    /// Only parseData fills the collections and correctionTable, and ToString reads them, so a
    /// parse must come before any ToString call or the correction table is still null there.
    /// </summary>
    public class JsonApplication : XenaxApplication
    {
        /// <summary>
        /// Nesting level used by the writer helpers: each open raises it, each close lowers it, and
        /// Indent writes three spaces per level; ToString resets it to 0.
        /// </summary>
        private int jsonDepth = 0;
        /// <summary>
        /// Read from the "progmapping" key; it decides how the fixed program slots are grouped into
        /// programs.
        /// </summary>
        private int progmapping;
        private CorrectionTable correctionTable;
        /// <summary>
        /// Last output of ToString, exposed through JsonString; empty until a parse or ToString
        /// runs.
        /// </summary>
        private string jsonString;
        public string JsonString => jsonString;
        private StringBuilder jsonStringBuilder;
        /// <summary>
        /// setup, home and motion map each name from the matching *Params list to the integer found
        /// after that quoted name; they are never cleared, so each parse overwrites the same keys.
        /// </summary>
        private Dictionary<string, int> setup = new Dictionary<string, int>();
        /// <summary>
        /// Filled in the constructor, one name per line of an embedded resource.
        /// </summary>
        private List<string> setupParams = new List<string>();
        private Dictionary<string, int> home = new Dictionary<string, int>();
        private List<string> homeParams = new List<string>();
        private Dictionary<string, int> motion = new Dictionary<string, int>();
        private List<string> motionParams = new List<string>();
        private List<IOFunction> inputFunctionList = new List<IOFunction>();
        private List<IOFunction> outputFunctionList = new List<IOFunction>();
        private List<Profile> profileList = new List<Profile>();
        /// <summary>
        /// One dictionary per index record, with keys nbr, accel, speed, dist and abs_rel.
        /// </summary>
        private List<Dictionary<string, int>> indexList = new List<Dictionary<string, int>>();
        /// <summary>
        /// Program number to its non-blank lines; a program whose slots are all blank gets no key.
        /// </summary>
        private Dictionary<int, List<ProgramLine>> programList = new Dictionary<int, List<ProgramLine>>();
        /// <summary>
        /// One dictionary per record, with keys nbr, accel, speed, i_force and direction.
        /// </summary>
        private List<Dictionary<string, int>> driveIForceList = new List<Dictionary<string, int>>();
        /// <summary>
        /// One dictionary per record, with keys nbr, sifs, sife, ifl, ifh and stc.
        /// </summary>
        private List<Dictionary<string, int>> sectorIForceList = new List<Dictionary<string, int>>();

        /// <summary>
        /// Each resource is read to its end, one parameter name per line; a missing resource gives
        /// a null stream, the StreamReader constructor then throws, and construction fails.
        /// </summary>
        public JsonApplication()
        {
            jsonString = "";

            //Get parameters for each section that require one number
            using (StreamReader reader = new StreamReader(this.GetType().Assembly.GetManifestResourceStream("TransferXENAXData.Data.Resources.setupparams.txt")))
            {
                while (!reader.EndOfStream)
                {
                    setupParams.Add(reader.ReadLine());
                }
            }
            using (StreamReader reader = new StreamReader(this.GetType().Assembly.GetManifestResourceStream("TransferXENAXData.Data.Resources.homeparams.txt")))
            {
                while (!reader.EndOfStream)
                {
                    homeParams.Add(reader.ReadLine());
                }
            }
            using (StreamReader reader = new StreamReader(this.GetType().Assembly.GetManifestResourceStream("TransferXENAXData.Data.Resources.motionparams.txt")))
            {
                while (!reader.EndOfStream)
                {
                    motionParams.Add(reader.ReadLine());
                }
            }
        }

        /// <summary>
        /// Lets callers holding the base type tell this handler apart, since the base version
        /// returns false.
        /// </summary>
        public override bool IsJsonFormat()
        {
            return true;
        }

        /// <summary>
        /// Reads an optional '-' and then decimal digits starting exactly at index, and stops at
        /// the first non-digit, e.g. "-305," at 0 gives -305. A non-digit at index itself gives 0.
        /// A non-digit must follow the number inside the string, because the loop reads data[index]
        /// without a length check.
        /// </summary>
        internal static Int32 GetIntAtIndex(string data, int index)
        {
            int val = 0;
            int integer = 0;
            int multiplier = 1;
            if (data[index] == '-') { multiplier = -1; index++; }
            while (int.TryParse(data[index].ToString(), out integer))
            {
                val *= 10;
                val += integer;
                index++;
            }

            return val * multiplier;
        }

        /// <summary>
        /// Starts just past the first occurrence of key and skips to the first digit, negating the
        /// result if any '-' is met on the way; the digits are then read as in GetIntAtIndex. For
        /// "accel": -40 the scan passes ': -', sets the sign and returns -40. Only the first match
        /// of key counts, which is why callers cut the text so the wanted record comes first. If
        /// key is absent, IndexOf gives -1, so the scan starts at key.Length - 1 and returns the
        /// first number from there.
        /// </summary>
        internal static Int32 GetIntAfterKey(string data, string key)
        {
            int val = 0;
            int integer = 0;
            int multiplier = 1;
            int index = data.IndexOf(key) + key.Length;
            while (!int.TryParse(data[index].ToString(), out integer))
            {
                if (data[index] == '-') multiplier = -1;
                if (index >= data.Length) break;
                index++;
            }
            while (int.TryParse(data[index].ToString(), out integer))
            {
                val *= 10;
                val += integer;
                index++;
            }

            return val * multiplier;
        }

        /// <summary>
        /// Collects at most four characters from index while each is a space, a digit or in the
        /// range 'A' to 'z', a range that also holds the few symbols between 'Z' and 'a'. For
        /// example, "AB1 x" at 0 gives "AB1 ". It stops early at the first other character.
        /// </summary>
        internal static String GetCodeAtIndex(string data, int index)
        {
            string str = "";
            int count = 0;
            while (('A' <= data[index] && data[index] <= 'z') || data[index] == ' ' || ('0' <= data[index] && data[index] <= '9'))
            {
                str += data[index];
                count++;
                if (count >= 4) break;
                index++;
            }
            return str;
        }

        /// <summary>
        /// Skips from the end of key to the next double quote and returns the text up to the
        /// following one, so "code": "WAIT" gives WAIT. Both scans stop at the string's end, so a
        /// missing closing quote returns the rest of the text, and no quote at all after the key
        /// returns an empty string.
        /// </summary>
        internal static String GetCodeAfterKey(string data, string key)
        {
            string str = "";
            int index = data.IndexOf(key) + key.Length;
            while (index < data.Length && data[index] != '\"') index++;
            index += 1;               
            while (index < data.Length && data[index] != '\"')
            {
                str += data[index];
                index++;
            }
            return str;
        }

        /// <summary>
        /// Returns everything from index up to, but not including, the next double quote; the text
        /// must hold a quote at or after index, because the loop has no length check.
        /// </summary>
        internal static String GetStringAtIndex(string data, int index)
        {
            string str = "";
            while (data[index] != '\"')
            {
                str += data[index];
                index ++;
            }
            return str;
        }

        /// <summary>
        /// Cuts from the first startAt at or after searchOffset through to the end of input.
        /// Callers pass 1 when the text already begins with startAt, so the match at position 0 is
        /// skipped and the cut lands on the next record. If startAt is not found, Substring gets -1
        /// and throws.
        /// </summary>
        private string GetStringAfter(string input, string startAt, int searchOffset = 0)
        {
            return input.Substring(input.IndexOf(startAt, searchOffset), input.Length - input.IndexOf(startAt, searchOffset));
        }

        /// <summary>
        /// Starts the search one character past the first match, so the result begins at the second
        /// occurrence; callers check beforehand that one exists.
        /// </summary>
        private string GetStringAfterSecond(string input, string startAt)
        {
            return input.Substring(input.IndexOf(startAt, input.IndexOf(startAt) + 1), input.Length - input.IndexOf(startAt, input.IndexOf(startAt) + 1));
        }

        /// <summary>
        /// Returns the text from the first startAt up to, but not including, the first endAt. The
        /// first endAt must come after the first startAt, or the length is negative and Substring
        /// throws; a missing endAt has the same effect.
        /// </summary>
        private string GetStringBetween(string input, string startAt, string endAt)
        {
            return input.Substring(input.IndexOf(startAt), input.IndexOf(endAt) - input.IndexOf(startAt));
        }

        /// <summary>
        /// The object's ToString text is taken as the input.
        /// </summary>
        public override void parseData(object fromXenax)
        {
            parseData(fromXenax.ToString());
        }

        /// <summary>
        /// Fills every section in turn; the lists are cleared first, so a second call replaces
        /// what the first one read.
        /// </summary>
        public override void parseData(string fromXenax)
        {
            inputFunctionList.Clear();
            outputFunctionList.Clear();
            profileList.Clear();
            indexList.Clear();
            programList.Clear();
            driveIForceList.Clear();
            sectorIForceList.Clear();

            //Find progmapping
            progmapping = GetIntAfterKey(fromXenax, "\"progmapping\"");

            //Setup params
            foreach (string param in setupParams)
            {
                // Each name is searched together with its quotes, so "speed" does not match inside
                // "max_speed"; only the first occurrence anywhere in the input is read.
                setup[param] = GetIntAfterKey(fromXenax, "\"" + param + "\"");
            }

            //Home params
            foreach (string param in homeParams)
            {
                home[param] = GetIntAfterKey(fromXenax, "\"" + param + "\"");
            }

            //Motion params
            foreach (string param in motionParams)
            {
                motion[param] = GetIntAfterKey(fromXenax, "\"" + param + "\"");
            }

            //Map input functions
            string iFun = null;
            string oFun = null;
            // The input slice runs from its own key to the output list key, so the per-record
            // searches cannot reach output records; it is then cut to begin at the first "code".
            if (fromXenax.Contains("\"input_function_list\"") && fromXenax.Contains("\"output_function_list\""))
            {
                iFun = GetStringBetween(fromXenax, "\"input_function_list\"", "\"output_function_list\"");
                iFun = GetStringAfter(iFun, "\"code\"", 0);
            }
            //Map output functions
            if (fromXenax.Contains("\"output_function_list\"") && fromXenax.Contains("\"bit_3\""))
            {
                // The output slice ends at "bit_3", which opens the program section; if either
                // bounding key is absent, the text stays null and no output functions are added.
                oFun = GetStringBetween(fromXenax, "\"output_function_list\"", "\"bit_3\"");
                oFun = GetStringAfter(oFun, "\"code\"", 0);
            }
            // At most eight records per list. Each pass parses the front record, because the
            // IOFunction readers take the first match, and then cuts to the second "code". When no
            // further "code" follows, the text becomes null and that list gets no more entries,
            // which keeps index i equal to the list's count.
            for (int i = 0; i < 8; i++)
            {
                //Create each object
                //Input Functions
                if (iFun != null)
                {
                    inputFunctionList.Add(new IOFunction());
                    inputFunctionList[i].parseIOFunction(iFun);
                    if (iFun.IndexOf("\"code\"", 1) != -1)
                        iFun = GetStringAfterSecond(iFun, "\"code\"");
                    else
                        iFun = null;
                }
                //Output Functions
                if (oFun != null)
                {
                    outputFunctionList.Add(new IOFunction(true));
                    outputFunctionList[i].parseIOFunction(oFun);
                    if (oFun.IndexOf("\"code\"", 1) != -1)
                        oFun = GetStringAfterSecond(oFun, "\"code\"");
                    else
                        oFun = null;
                }
            }

            //Create profile list
            string profilesString = GetStringAfter(fromXenax, "\"profile_list\"", 0);
            // At most five profiles. The first cut moves from "profile_list" to the first
            // "profile_nbr", and later cuts use offset 1 to pass the current one. No closing key
            // bounds the search, so it runs to the end of the input, and the input must contain
            // "profile_list".
            for (int i = 0; profilesString.IndexOf("\"profile_nbr\"") != -1 && i < 5; i++)
            {
                profilesString = GetStringAfter(profilesString, "\"profile_nbr\"", 1);
                profileList.Add(new Profile());
                profileList[i].ParseProfileData(profilesString);
                // Stops when no further profile starts after the current one.
                if (profilesString.IndexOf("\"profile_nbr\"", 1) == -1)
                {
                    break;
                }
            }

            //Create index list
            string indexString = GetStringBetween(fromXenax, "\"index_list\"", "\"bit_2\"");
            // Reads up to 50 records between "index_list" and "bit_2". Each pass cuts to the next
            // "nbr", with offset 1 skipping the current one, and the five key reads then take
            // their first matches, which lie in that record.
            for (int i = 0; indexString.IndexOf("\"abs_rel\"") != -1 && i < 50; i++)
            {
                //trim line of processed data
                indexString = GetStringAfter(indexString, "\"nbr\"", 1);
                indexList.Add(new Dictionary<string, int>());
                indexList[i]["nbr"] = GetIntAfterKey(indexString, "\"nbr\"");
                indexList[i]["accel"] = GetIntAfterKey(indexString, "\"accel\"");
                indexList[i]["speed"] = GetIntAfterKey(indexString, "\"speed\"");
                indexList[i]["dist"] = GetIntAfterKey(indexString, "\"dist\"");
                indexList[i]["abs_rel"] = GetIntAfterKey(indexString, "\"abs_rel\"");
                // Ends when the current record's "abs_rel" is the last one left in the slice.
                if (indexString.IndexOf("\"abs_rel\"", indexString.IndexOf("\"abs_rel\"") + 1) == -1)
                {
                    break;
                }
            }

            //Create program list
            string programString = GetStringAfter(fromXenax, "\"bit_3\"", 0);
            int lineCount = 0;
            int progNbr = 1;
            int lineNbr = 1;
            string progLine = "";
            // Program slots sit at fixed places: since programString begins at "bit_3", slot k
            // (counting from 0) starts at 10 + k * 21, e.g. k = 2 starts at 52. Each read runs to
            // the next quote.
            int charsPerLine = 21;
            int beforeFirstLine = 10;

            // Reads 1230 slots in order. With progmapping 0, programs 1 to 15 take 50 slots each
            // (750 in all), and the remaining 480 fill programs 16 to 63 at 10 each. With
            // progmapping 1, programs 1 to 5 take 130 each (650), and the remaining 580 fill
            // programs 6 to 63 at 10 each. With any other value, no reset occurs before program
            // 16, so every slot goes to program 1 with line numbers 1 to 1230.
            while (lineCount < 1230)
            {
                progLine = GetStringAtIndex(programString, programString.IndexOf("\"bit_3\"") + lineCount * charsPerLine + beforeFirstLine);
                // A slot whose text starts with four spaces counts as empty and is not stored, but
                // lineNbr still advances, so stored lines keep their slot numbers.
                if (!progLine.StartsWith("    "))
                {
                    if (!programList.Keys.Contains(progNbr))
                    {
                        programList.Add(progNbr, new List<ProgramLine>());
                    }
                    programList[progNbr].Add(new ProgramLine(progLine, lineNbr));
                }
                lineNbr++;
                lineCount++;
                if ((progNbr >= 16 && lineNbr > 10) || (progmapping == 0 && lineNbr > 50) || (progmapping == 1 && progNbr <= 5 && lineNbr > 130)
                    || (progmapping == 1 && progNbr > 5 && lineNbr > 10))
                {
                    lineNbr = 1;
                    progNbr++;
                }
            }

            //Create drive iforce list
            string driveIForceString = GetStringAfter(fromXenax, "\"drive_iforce_list\"", 0);
            // Up to 11 records, since i runs from 0 to 10; the slice runs to the end of the input
            // instead of to a closing key.
            for (int i = 0; driveIForceString.IndexOf("nbr") != -1 && i <= 10; i++)
            {
                //trim line of processed data
                driveIForceString = GetStringAfter(driveIForceString, "\"nbr\"", 1);
                // Stops only when the drive list comes first and the scan has reached the sector
                // list. The position is found by searching for the remaining text inside the full
                // input.
                if (fromXenax.IndexOf("\"drive_iforce_list\"") <= fromXenax.IndexOf("\"sector_iforce_list\"") && fromXenax.IndexOf(driveIForceString) >= fromXenax.IndexOf("\"sector_iforce_list\"")) break;
                driveIForceList.Add(new Dictionary<string, int>());
                driveIForceList[i]["nbr"] = GetIntAfterKey(driveIForceString, "\"nbr\"");
                driveIForceList[i]["accel"] = GetIntAfterKey(driveIForceString, "\"accel\"");
                driveIForceList[i]["speed"] = GetIntAfterKey(driveIForceString, "\"speed\"");
                driveIForceList[i]["i_force"] = GetIntAfterKey(driveIForceString, "\"i_force\"");
                driveIForceList[i]["direction"] = GetIntAfterKey(driveIForceString, "\"direction\"");
                // Stops when no further "nbr" follows; only a match past position 0 counts, as the
                // current record starts there.
                if (driveIForceString.IndexOf("\"nbr\"", 1) == -1)
                {
                    break;
                }
            }

            //Create sector iforce list
            string sectorIForceString = GetStringAfter(fromXenax, "\"sector_iforce_list\"", 0);
            // Mirrors the drive loop: up to 11 records, read from the sector key to the end of the
            // input.
            for (int i = 0; sectorIForceString.IndexOf("nbr") != -1 && i <= 10; i++)
            {
                sectorIForceString = GetStringAfter(sectorIForceString, "\"nbr\"", 1);
                // Stops when the sector list comes first and the cut has reached the drive list,
                // so drive records are not read as sectors.
                if (fromXenax.IndexOf("\"sector_iforce_list\"") <= fromXenax.IndexOf("\"drive_iforce_list\"") && fromXenax.IndexOf(sectorIForceString) >= fromXenax.IndexOf("\"drive_iforce_list\"")) break;
                sectorIForceList.Add(new Dictionary<string, int>());
                sectorIForceList[i]["nbr"] = GetIntAfterKey(sectorIForceString, "\"nbr\"");
                sectorIForceList[i]["sifs"] = GetIntAfterKey(sectorIForceString, "\"sifs\"");
                sectorIForceList[i]["sife"] = GetIntAfterKey(sectorIForceString, "\"sife\"");
                sectorIForceList[i]["ifl"] = GetIntAfterKey(sectorIForceString, "\"ifl\"");
                sectorIForceList[i]["ifh"] = GetIntAfterKey(sectorIForceString, "\"ifh\"");
                sectorIForceList[i]["stc"] = GetIntAfterKey(sectorIForceString, "\"stc\"");
                if (sectorIForceString.IndexOf("\"nbr\"", 1) == -1)
                {
                    break;
                }
            }

            //Create the correction table class
            string ctString = fromXenax.Substring(fromXenax.IndexOf("\"bit_9\"") );
            // The table text runs from "bit_9" to the end; the input must contain that key,
            // because IndexOf's -1 makes the Substring above throw.
            correctionTable = new CorrectionTable(ctString);
            // Called for its side effect: it rebuilds JsonString and Application from the values
            // just read, so both match this parse.
            this.ToString();
        }

        /// <summary>
        /// Rebuilds the whole text from scratch on each call and writes the sections in a fixed
        /// order, ending with the correction table. Each write is told whether it is the last
        /// member of its container, so no trailing comma is left; for example, the final setup key
        /// is written without one. The result also replaces Application with a one-item list.
        /// </summary>
        public override string ToString()
        {
            jsonString = "";
            jsonStringBuilder = new StringBuilder("");
            jsonDepth = 0;
            OpenJsonObject();
            WriteInteger("progmapping", progmapping);
            OpenJsonObject("setup");
            foreach (string param in setup.Keys)
            {
                WriteInteger(param, setup[param], param == setup.Keys.Last());
            }
            CloseJsonObject();
            OpenJsonObject("home");
            foreach (string param in home.Keys)
            {
                WriteInteger(param, home[param], param == home.Keys.Last());
            }
            CloseJsonObject();
            OpenJsonObject("motion");
            foreach (string param in motion.Keys)
            {
                WriteInteger(param, motion[param], param == motion.Keys.Last());
            }
            CloseJsonObject();
            // The function lists get no empty flag, so an empty list gives "[" and "]," on
            // separate lines, which is still valid JSON.
            OpenJsonArray("input_function_list");
            foreach (IOFunction input in inputFunctionList)
            {
                OpenJsonObject();
                WriteString("code", input.Code);
                WriteInteger("parameter", input.Parameter);
                WriteInteger("b1", input.B1);
                WriteInteger("b0", input.B0, true);
                // Compared by reference; each IOFunction object appears once, so only the final
                // one closes without a comma.
                CloseJsonObject(input == inputFunctionList.Last());
            }
            CloseJsonArray();
            OpenJsonArray("output_function_list");
            foreach (IOFunction output in outputFunctionList)
            {
                OpenJsonObject();
                WriteString("code", output.Code);
                WriteInteger("parameter", output.Parameter);
                WriteInteger("b1", output.B1);
                WriteInteger("b0", output.B0, true);
                CloseJsonObject(output == outputFunctionList.Last());
            }
            CloseJsonArray();
            // With no profiles, the empty flag keeps the brackets on one line: "profile_list": [],
            OpenJsonArray("profile_list", profileList.Count == 0);
            foreach (Profile profile in profileList)
            {
                OpenJsonObject();
                WriteInteger("profile_nbr", profile.ProfileNbr);
                WriteInteger("start_position", profile.StartPosition);
                WriteInteger("s_curve", profile.SCurve);
                WriteInteger("active_segments", profile.ActiveSegments);
                OpenJsonArray("profile_segments");
                foreach (Dictionary<string, int> segment in profile.ProfileSegments)
                {
                    OpenJsonObject();
                    foreach (string seg in segment.Keys)
                    {
                        WriteInteger(seg, segment[seg], seg == segment.Keys.Last());
                    }
                    CloseJsonObject(segment == profile.ProfileSegments.Last());
                }
                // Closed as last because the segment array is the final member of each profile
                // object.
                CloseJsonArray(true);
                CloseJsonObject(profile == profileList.Last());
            }
            CloseJsonArray(false, profileList.Count == 0);
            OpenJsonArray("index_list", indexList.Count == 0);
            foreach (Dictionary<string, int> ind in indexList)
            {
                OpenJsonObject();
                foreach (string param in ind.Keys)
                {
                    WriteInteger(param, ind[param], param == ind.Keys.Last());
                }
                CloseJsonObject(ind == indexList.Last());
            }
            CloseJsonArray(false, indexList.Count == 0);
            OpenJsonArray("program_list", programList.Count == 0);
            // Only program numbers that hold at least one stored line are written.
            foreach (Int32 key in programList.Keys)
            {
                OpenJsonObject();
                WriteInteger("program_nbr", key);
                OpenJsonArray("program_lines");
                foreach (ProgramLine line in programList[key])
                {
                    OpenJsonObject();
                    WriteInteger("line_nbr", line.LineNbr);
                    WriteString("code", line.Code);
                    WriteInteger("parameter", (int)line.Parameter);
                    WriteInteger("b1", (int)line.B1);
                    WriteInteger("b0", (int)line.B0);
                    WriteInteger("remote_id", (int)line.RemoteID);
                    WriteInteger("percent", (int)line.Percent, true);
                    CloseJsonObject(line == programList[key].Last());
                }
                CloseJsonArray(true);
                CloseJsonObject(key == programList.Keys.Last());
            }
            CloseJsonArray(false, programList.Count == 0);
            OpenJsonArray("drive_iforce_list", driveIForceList.Count == 0);
            foreach (Dictionary<string, int> driveIForce in driveIForceList)
            {
                OpenJsonObject();
                foreach (string iforce in driveIForce.Keys)
                {
                    WriteInteger(iforce, driveIForce[iforce], iforce == driveIForce.Keys.Last());
                }
                CloseJsonObject(driveIForce == driveIForceList.Last());
            }
            CloseJsonArray(false, driveIForceList.Count == 0);
            OpenJsonArray("sector_iforce_list", sectorIForceList.Count == 0);
            foreach (Dictionary<string, int> sector in sectorIForceList)
            {
                OpenJsonObject();
                foreach (string secParam in sector.Keys)
                {
                    WriteInteger(secParam, sector[secParam], secParam == sector.Keys.Last());
                }
                CloseJsonObject(sector == sectorIForceList.Last());
            }
            CloseJsonArray(false, sectorIForceList.Count == 0);
            OpenJsonObject("correction_table");
            WriteInteger("StartPos", correctionTable.StartPos);
            WriteInteger("PointDist", correctionTable.PointDist);
            WriteInteger("Status", correctionTable.Status);
            // Each pair is written as a nested two-element array of bare numbers, because an empty
            // name makes WriteInteger leave out the key.
            OpenJsonArray("List");
            foreach (List<int> list in correctionTable.CorrectionList)
            {
                OpenJsonArray();
                WriteInteger("", list[0]);
                WriteInteger("", list[1], true);
                CloseJsonArray(list == correctionTable.CorrectionList.Last());
            }
            // Closes List, then correction_table, then the root object; each is the last member of
            // its container.
            CloseJsonArray(true);
            CloseJsonObject(true);
            CloseJsonObject(true);

            jsonString = jsonStringBuilder.ToString();
            // Replaced on every call, so the base class's Save writes exactly the JSON just built.
            Application = new List<string>();
            Application.Add(jsonString);
            return jsonString;
        }

        /// <summary>
        /// Writes three spaces per nesting level, e.g. depth 2 gives six spaces.
        /// </summary>
        private void Indent()
        {
            for (int i = 0; i < jsonDepth * 3; i++)
            {
                jsonStringBuilder.Append(" ");
            }
        }

        /// <summary>
        /// An empty name writes an unnamed object, as used for array elements; depth rises after
        /// the indent, so the brace line stays at the outer level.
        /// </summary>
        private void OpenJsonObject(string name = "")
        {
            Indent();
            if (name != "") jsonStringBuilder.Append("\"" + name + "\": ");
            jsonDepth++;
            jsonStringBuilder.Append("{\n");
        }

        /// <summary>
        /// Lowers depth before indenting, so the closing brace lines up with the line that opened
        /// it; last drops the comma after the final member.
        /// </summary>
        private void CloseJsonObject(bool last = false)
        {
            jsonDepth--;
            Indent();
            jsonStringBuilder.Append("}");
            if (!last) jsonStringBuilder.Append(",");
            jsonStringBuilder.Append("\n");
        }

        /// <summary>
        /// The empty flag leaves out the newline after "[", so a matching CloseJsonArray can put
        /// "]" right after it.
        /// </summary>
        private void OpenJsonArray(string name = "", bool empty = false)
        {
            Indent();
            if (name != "") jsonStringBuilder.Append("\"" + name + "\": ");
            jsonDepth++;
            jsonStringBuilder.Append("[");
            if (!empty) jsonStringBuilder.Append("\n");
        }

        /// <summary>
        /// Pairs with OpenJsonArray: with empty set, no indent is written, so the pair yields "[]"
        /// on one line.
        /// </summary>
        private void CloseJsonArray(bool last = false, bool empty = false)
        {
            jsonDepth--;
            if (!empty) Indent();
            jsonStringBuilder.Append("]");
            if (!last) jsonStringBuilder.Append(",");
            jsonStringBuilder.Append("\n");
        }

        /// <summary>
        /// An empty name writes a bare value for array elements; last drops the trailing comma.
        /// </summary>
        private void WriteInteger(string name, int value, bool last = false)
        {
            Indent();
            if (name != "") jsonStringBuilder.Append("\"" + name + "\": ");
            jsonStringBuilder.Append(string.Format("{0}", value));
            if (!last) jsonStringBuilder.Append(",");
            jsonStringBuilder.Append("\n");
        }

        /// <summary>
        /// Always writes a name, and puts value between quotes exactly as given.
        /// </summary>
        private void WriteString(string name, string value, bool last = false)
        {
            Indent();
            jsonStringBuilder.Append("\"" + name + "\": \"" + value + "\"");
            if (!last) jsonStringBuilder.Append(",");
            jsonStringBuilder.Append("\n");
        }
    }
}
