/*
 * Asks the controller for its bus-module version with "VERB" and turns the reply into download
 * settings. The reply is split into non-empty lines, a two-digit hex ID is read from the third
 * line, and getLinesAndWaitTime maps that ID and Context.ServoType to Context.LineCount and
 * Context.WaitBeforeStart. DetectServoTypeState sets ServoType before switching here. With both
 * values set, the transfer moves to DownloadStateFromApp. A reply without "Bus-Module", an ID that
 * cannot be parsed, or 5 seconds of silence closes the transfer with an error.
 */
using System;
using System.Globalization;

namespace TransferXENAXData.Transfer.States
{
	internal class DetectBusmoduleTypState : BaseState
	{
        private SimpleTimer timer;

        public override void OnStateEnter()
		{
            timer = new SimpleTimer(TimeSpan.FromSeconds(5));
            Context.SendCmd("VERB");
            Context.GetResponse();
        }

        public override void OnCommand(string cmd)
		{
            base.OnCommand(cmd);
            int systemID = 0;
            int lines = 0;
            int waitTime = 0;
            // CR and LF both split the reply and empty entries are dropped, so "\r\n" line ends
            // give no blank entries and temp[2] is the third text line.
            string[] temp = cmd.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            string toConvert = string.Empty;
            // The "Bus-Module" check searches the whole reply, not only the third line.
            if (cmd.Contains("Bus-Module"))
            {
                // Substring(14, 2) die ID ist daten zwischen Position 14 und Länge 2
                toConvert = temp[2].Substring(14, 2);
            }
            else
            {
                //Error
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.CommandNotSupported));
                Context.SetState(new Closed());
                return;
            }
            // The ID is parsed as hex, so "0A" gives 10 and "10" gives 16, which falls to the
            // default case of getLinesAndWaitTime.
            if (Int32.TryParse(toConvert, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out systemID))
            {
                // An unknown ID still moves on, with LineCount and WaitBeforeStart both 0.
                getLinesAndWaitTime( systemID, out lines, out waitTime);
                Context.LineCount = lines;
                // WaitBeforeStart is later passed to Thread.Sleep, so these waits are in
                // milliseconds; for example, 16000 is 16 s.
                Context.WaitBeforeStart = waitTime;
                Context.SetState(new DownloadStateFromApp());
            }
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.ParseError));
                Context.SetState(new Closed());
            }   
        }

		/// <summary>
		/// Only a controller that stays silent times out here; the limit is the 5 seconds set on
		/// entry.
		/// </summary>
		public override void OnTimer()
		{
			if (timer.IsTimeout())
			{
				Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
				Context.SetState(new Closed());
			}
		}

        /// <summary>
        /// Within each known ID the wait time does not depend on servo type; only the line count
        /// changes: 20 for the two listed servo types, and otherwise 3, or 2 for IDs 5 and 6.
        /// Example: ID 9 on another servo type gives 3 lines and 3000 ms, and ID 5 on a listed type
        /// gives 20 lines and 16000 ms.
        /// </summary>
        private void getLinesAndWaitTime(int systemID, out int line, out int wait)
        {
            switch (systemID) 
            {
                case 1: //KPG-Series
                    if (Context.ServoType.Equals("Xvi 48V8") || Context.ServoType.Equals("Xvi 75V8S"))
                    {
                        line = 20; wait = 100;
                    }
                    else
                    {
                        line = 3; wait = 100;
                    }
                    break;
                case 2: //KPG-Series_PROFINET
                    if (Context.ServoType.Equals("Xvi 48V8") || Context.ServoType.Equals("Xvi 75V8S"))
                    {
                        line = 20; wait = 100;
                    }
                    else
                    {
                        line = 3; wait = 100;
                    }
                    break;
                case 3: //RKP-Series_EtherCAT
                    if (Context.ServoType.Equals("Xvi 48V8") || Context.ServoType.Equals("Xvi 75V8S"))
                    {
                        line = 20; wait = 100;
                    }
                    else
                    {
                        line = 3; wait = 100;
                    }
                    break;
                case 4: //KPG-Series_CANopen
                    if (Context.ServoType.Equals("Xvi 48V8") || Context.ServoType.Equals("Xvi 75V8S"))
                    {
                        line = 20; wait = 100;
                    }
                    else
                    {
                        line = 3; wait = 100;
                    }
                    break;
                case 5: //SIG-Series_Endat
                    if (Context.ServoType.Equals("Xvi 48V8") || Context.ServoType.Equals("Xvi 75V8S"))
                    {
                        line = 20; wait = 16000;
                    }
                    else
                    {
                        line = 2; wait = 16000;
                    }
                    break;
                case 6: //KP3-Serie
                    if (Context.ServoType.Equals("Xvi 48V8") || Context.ServoType.Equals("Xvi 75V8S"))
                    {
                        line = 20; wait = 500;
                    }
                    else
                    {
                        line = 2; wait = 500;
                    }
                    break;
                case 7://KPG-Series(washdown)
                case 8://KPG-Series_PROFINET(washdown)
                    if (Context.ServoType.Equals("Xvi 48V8") || Context.ServoType.Equals("Xvi 75V8S"))
                    {
                        line = 20; wait = 100;
                    }
                    else
                    {
                        line = 3; wait = 100;
                    }
                    break;
                case 9://KPG-Series_EtherNet-IP
                case 10://KPG-Series_PROFINET_XFlat
                    if (Context.ServoType.Equals("Xvi 48V8") || Context.ServoType.Equals("Xvi 75V8S"))
                    {
                        line = 20; wait = 3000;
                    }
                    else
                    {
                        line = 3; wait = 3000;
                    }
                    break;
                // IDs outside 1 to 10 give 0 and 0 without raising an error.
                default:
                    line = 0; wait = 0;
                    break;
            }
        }
    }
}
