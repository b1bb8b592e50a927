/*
 * Identifies the connected servo by sending VER and reading the second non-empty line of the
 * reply, then picks the next state from that type and from the state that led here. Three of the
 * accepted types are allowed only over TCP, and the fourth over TCP or serial. On a return visit
 * it sends LPROG instead of moving on, and a later reply containing Ready hands over to bootloader
 * detection. OnTimer must be polled for the 5-second timeout to fire.
 */
using System;

namespace TransferXENAXData.Transfer.States
{
    class DetectServoTypeState : BaseState
    {
        /// <summary>
        /// Recreated on every OnStateEnter, so a repeated VER gets a fresh 5-second window.
        /// </summary>
        private SimpleTimer timer;

        public override void OnStateEnter()
        {
            timer = new SimpleTimer(TimeSpan.FromSeconds(5));
            Context.SendCmd("VER");
            Context.GetResponse();      //  response is handled in OnCommand
        }

        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);
            switch (cmd)
            {
                // A bare prompt carries no version text, so VER is sent again and the timeout
                // restarts.
                case "\r\n>":
                    timer.Stop();
                    OnStateEnter();
                    break;
                default:
                    // Blank entries are dropped, so text such as "A\r\n\r\nB" gives ["A", "B"] and
                    // the type is read from index 1; values[0] is never examined.
                    var values = cmd.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    if (values.Length > 1)
                    {
                        timer.Stop();
                        if (values[1].Equals("Xvi 48V8") || values[1].Equals("Xvi 75V8S")  || values[1].Equals("Tvi 36V5"))
                        {
                            if (Context.UseTcpConnection)
                            {
                                Context.ServoType = values[1];  

                                // oldState tells a first entry, coming straight from the TCP open,
                                // apart from a return visit.
                                if (Context.oldState is OpenTCPConnectionState) //  first enter
                                {
                                    Context.SetState(new DetectBusmoduleTypState());
                                }
                                else //    not first enter, e.g. wrong file selected in firmware procedure
                                {
                                    // LPROG has to go out before Close_TCP, because afterwards
                                    // there is no connection to send it on; the reconnect follows
                                    // only after the 5 s pause.
                                    Context.SendCmd("LPROG");
                                    System.Threading.Thread.Sleep(100);
                                    Close_TCP();
                                    System.Threading.Thread.Sleep(5000);
                                    Context.SetState(new ReOpenTcpConnection());
                                }
                            }
                            else
                            {
                                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.OverSerialNotSupported));
                                Context.SetState(new Closed());
                            }
                        }
                        else if(values[1].Equals("Xvi 75V8"))
                        {
                            Context.ServoType = values[1];

                            // Unlike the branch above, this type is also accepted right after a
                            // serial open.
                            if (Context.oldState is OpenTCPConnectionState || Context.oldState is OpenSerialConnectionState) //  first enter
                                Context.SetState(new DetectBusmoduleTypState());
                            else
                            {
                                // Nothing is reconnected here: the reply to LPROG comes back into
                                // this OnCommand, where an answer containing Ready leads to
                                // DetectBootloaderState.
                                Context.SendCmd("LPROG");
                                Context.GetResponse();
                            }
                        }
                        else if(cmd.Contains("Ready"))
                        {
                            System.Threading.Thread.Sleep(2500);
                            Context.SetState(new DetectBootloaderState());
                        }
                        else
                        {
                            Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.UnkownPlatform));
                            Context.SetState(new Closed());
                        }
                    }
                    else
                    {
                        // A reply with fewer than two non-empty lines is treated as no response.
                        Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.WrongState));
                        Context.SetState(new Closed());
                    }
                    break;
            }
        }

        public override void OnTimer()
        {
            // Fires only if no branch above stopped the timer within 5 s.
            if (timer.IsTimeout())
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
            }
        }
    }

}
