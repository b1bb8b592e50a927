/*
 * Identifies the bus module from the reply to "VERB", sets LineCount and WaitBeforeStart for it
 * and moves to DownloadStateFromApp. The module ID is a two-digit hex number cut from the third
 * reply line. Its mapping depends on Context.ServoType, so ServoType must be set beforehand. A
 * reply without the module text, or an ID that is not hex, closes the transfer; so does the timer
 * tick when no reply comes within 5 seconds.
 */
using System;

namespace TransferXENAXData.Transfer.States
{
    class DetectBusmoduleTypState : BaseState
    {           
        private SimpleTimer timer;

        /// <summary>
        /// Start a timer with 5 seconds for a timeout.
        /// After that sends the commando VERB to request information about the module.
        /// </summary>
        public override void OnStateEnter()
        {
            // The timer starts before the command is sent; OnCommand does not stop it, but once
            // the state is left this state no longer receives ticks.
            timer = new SimpleTimer(new TimeSpan(0, 0, 0, 5, 0));
            Context.SendCmd("VERB");
            Context.GetResponse();
        }

        /// <summary>
        /// Analyses the response to identify the bus-module.
        /// </summary>
        /// <param name="cmd"></param>
        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);
            Int32 busID = 0;
            int lines = 0, wait = 0;
            String busIDText = string.Empty; 
            // Splitting on CR and LF with empty entries removed gives one entry per reply line,
            // with no empty entries between CRLF pairs.
            string[] words = cmd.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            if (cmd.Contains("Bus-Module"))
            {
                // Needs at least three lines and a third line of at least 16 characters; for
                // example, in "Bus-Module:   0A" the 11-character label plus three spaces puts
                // "0A" at index 14.
                busIDText = words[2].Substring(14, 2);
            }
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.CommandNotSupported));
                Context.SetState(new Closed());
                return;
            }            

            // Ids are hex-numbers
            if (Int32.TryParse(busIDText, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.CurrentCulture, out busID))
            {
                // busIDText was parsed as hex, so "0A" gives 10; text such as "XY" fails the parse
                // and takes the error branch below.
                getLinesAndWaitTime(busID, out lines, out wait);
                Context.LineCount = lines;
                Context.WaitBeforeStart = wait;
                Context.SetState(new DownloadStateFromApp());
            }
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError)); // Failed detecting busid
                Context.SetState(new Closed());
            }
        }

        /// <summary>
        /// Raises an Error and closes the connection
        /// </summary>
        public override void OnTimer() {

            if (timer.IsTimeout()) {

                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
            }
        }


        /// <summary>
        ///  Tvi 36V5 Tv
        ///  48V8 Xvi, 
        ///  75V8S Xvi
        ///  75V8L Xvi
        ///  
        ///  Bus-Module:   XY
        ///  Board-type:   Master
        ///  Board-status: OK
        ///  Configuration ID: 0000 0000 0001 0010
        ///  XVI-60        
        ///  
        /// </summary>
        /// <param name="systemID"></param>
        /// <param name="line"></param>
        /// <param name="wait"></param>
        private void getLinesAndWaitTime(int systemID, out int line, out int wait)
        {            
            // The servo-type string picks the table: the first type gets 1 line and 500 ms
            // whatever the ID, the next two types use the 20-line table, and every other type uses
            // the last table.
            if (Context.ServoType.Equals("Tvi 36V5"))
            {
                line = 1;
                wait = 500;
            }
            else if (Context.ServoType.Equals("Xvi 48V8") || Context.ServoType.Equals("Xvi 75V8S"))
            {
                switch (systemID)
                {
                    case 1: line = 20; wait = 100; break;       //0001	XVI-18 / XVI-28 / TVI / MVI
                    case 2: line = 20; wait = 100; break;       //0002	XVI-22
                    case 3: line = 20; wait = 100; break;       //0003	XVI-38 / XVI-60
                    case 4: line = 20; wait = 100; break;       //0004	XVI-50 / XVI-75
                    // Wait values are in ms and go to WaitBeforeStart; for example, ID 5 gives 20
                    // lines and 16000 ms here.
                    case 5: line = 20; wait = 16000; break;     //0005	XVI-100 / XVI-160 / XVI-220
                    case 6: line = 20; wait = 500; break;       //0006	XVI-300
                    case 7: line = 20; wait = 100; break;       //0007	XVI-480
                    case 8: line = 20; wait = 100; break;       //0008	XVI-550
                    case 9: line = 20; wait = 3000; break;      //0009	XVI-670
                    case 10: line = 20; wait = 3000; break;     //000A	XVI-900
                    case 11: line = 20; wait = 3000; break;     //000B	XVI-1200
                    // An ID outside 1 to 11 gives 0 lines and 0 ms, and the caller still moves on
                    // to DownloadStateFromApp with those values.
                    default: line = 0; wait = 0; break;
                }
            }
            else
            {
                switch (systemID)
                {
                    case 1: line = 3; wait = 100; break;       //0001	XVI-18 / XVI-28 / TVI / MVI
                    case 2: line = 3; wait = 100; break;       //0002	XVI-22
                    case 3: line = 3; wait = 100; break;       //0003	XVI-38 / XVI-60
                    case 4: line = 3; wait = 100; break;       //0004	XVI-50 / XVI-75
                    case 5: line = 2; wait = 16000; break;     //0005	XVI-100 / XVI-160 / XVI-220
                    case 6: line = 2; wait = 500; break;       //0006	XVI-300
                    case 7: line = 3; wait = 100; break;       //0007	XVI-480
                    case 8: line = 3; wait = 100; break;       //0008	XVI-550
                    case 9: line = 3; wait = 3000; break;      //0009	XVI-670
                    case 10: line = 3; wait = 3000; break;     //000A	XVI-900
                    case 11: line = 3; wait = 3000; break;     //000B	XVI-1200
                    // Same default here; IDs 5 and 6 are the only ones in this table with 2 lines
                    // instead of 3.
                    default: line = 0; wait = 0; break;
                }
            }
        }
    }
}
