/*
 * Sends "t" to the drive and chooses the next state from the last characters of the reply. If no
 * reply arrives within 5 seconds, the timer tick raises an error and closes the transfer.
 */
using System;


namespace TransferXENAXData.Transfer.States
{
    class DetectBootloaderState : BaseState
    {
        private SimpleTimer timer;

        public DetectBootloaderState() 
		{
		}

        /// <summary>
        /// Starts a timer with 5 seconds for a timeout.
        /// After that it sends a command (t) and start waiting for a response.
        /// </summary>
        public override void OnStateEnter() {

            base.OnStateEnter();
            timer = new SimpleTimer(new TimeSpan(0, 0, 0, 5, 0));
            Context.SendCmd("t");
            Context.GetResponse();
        }

        /// <summary>
        /// Analyses the response.
        /// C gets the additional char ('S' or '5'), just the third char of the response is interesting
        /// R gets the additional char ('8') too.
        /// </summary>
        /// <param name="cmd">The response of the Xenax.</param>
        public override void OnCommand( string cmd ) {

            base.OnCommand(cmd);
            timer.Stop();
            
            // Checks run in order: a reply ending in '>' goes to DetectServoTypeState; otherwise a
            // '4' fourth from the end, or a last 'S' or '5', selects DownloadStateFW48 (TCP only);
            // a last '8' selects DownloadStateFW75.
            if(cmd[cmd.Length - 1].Equals('>'))
                Context.SetState(new DetectServoTypeState());
            else if (cmd[cmd.Length - 4].Equals('4') || cmd[cmd.Length - 1].Equals('S') || cmd[cmd.Length - 1].Equals('5'))
            {
                if (Context.UseTcpConnection)
                {
                    if (cmd.Equals("T:Tvi36V5"))
                    {
                        Context.ServoType = "Tvi 36V5";
                    }
                    // LineCount is forced to 100 on this path whatever the constructor set, and
                    // ServoType is set only for that one exact reply; otherwise it keeps its
                    // earlier value.
                    Context.LineCount = 100;
                    Context.SetState(new DownloadStateFW48());
                }
                else
                {
                    Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.OverSerialNotSupported));
                    Context.SetState(new Closed());
                }
            }
            else if (cmd[cmd.Length - 1].Equals('8'))
                Context.SetState(new DownloadStateFW75());
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.UnkownPlatform)); //DetectBootloaderStatus failed       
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

    }
}
