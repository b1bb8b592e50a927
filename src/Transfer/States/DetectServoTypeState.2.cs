/*
 * Reads the servo type with "VER" and decides how the transfer continues. The type is the second
 * non-empty line of the reply. Depending on it, on the connection kind and on Context.oldState,
 * the transfer either records Context.ServoType and goes to bus-module detection, or sends "LPROG"
 * and continues through a reconnect or the bootloader check. Unexpected replies, serial links for
 * the TCP-only types, and 5 seconds without a usable reply close the transfer with an error.
 */
using System;
using System.Threading;


namespace TransferXENAXData.Transfer.States
{
    internal class DetectServoTypeState : BaseState
    {
        private SimpleTimer timer;
        private string servoType;

        public override void OnStateEnter()
        {
            timer = new SimpleTimer(TimeSpan.FromSeconds(5));
            Context.SendCmd("VER");
            Context.GetResponse();
        }

        public override void OnCommand(string cmd)
        {
            base.OnCommand(cmd);
            // A bare prompt carries no version, so the timer is stopped and the VER request is
            // sent again with a fresh 5-second timer.
            if (cmd.Equals("\r\n>"))
            {
                timer.Stop();
                OnStateEnter();
            }
            else
            {
                string[] temp = (cmd.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                // At least two lines are needed because temp[1] holds the type; a one-line reply
                // gives WrongState.
                if (temp.Length > 1)
                {
                    timer.Stop();
                    if (temp[1].Equals("Xvi 48V8") || temp[1].Equals("Xvi 75V8S"))
                    {
                        if (Context.UseTcpConnection)
                        {
                            // Coming straight from OpenTCPConnectionState continues to bus-module
                            // detection. Any other previous state sends LPROG, pauses 100 ms,
                            // closes the socket, waits 5 s and then reopens the connection.
                            if (Context.oldState is OpenTCPConnectionState)
                            {
                                Context.ServoType = temp[1];
                                Context.SetState(new DetectBusmoduleTypState());
                            }
                            else
                            {
                                /* FW-Download verlangt 'LPROG' */
                                servoType = temp[1];
                                Context.SendCmd("LPROG");
                                Thread.Sleep(100);
                                Close_TCP();
                                Thread.Sleep(5000);
                                Context.SetState(new ReOpenTcpConnection());
                            }
                        }
                        else
                        {
                            //Restart on serial not possible
                            Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.OverSerialNotSupported));
                            Context.SetState(new Closed());
                        }
                    }
                    else if (temp[1].Equals("Xvi 75V8"))
                    {
                        // This type works over a TCP or a serial link. After LPROG the reply comes
                        // back to this same OnCommand. There, a second line that matches neither
                        // type, together with a "Ready" anywhere in the reply, leads to
                        // DetectBootloaderState.
                        if (Context.oldState is OpenTCPConnectionState || Context.oldState is OpenSerialConnectionState)
                        {
                            Context.ServoType = temp[1];
                            Context.SetState(new DetectBusmoduleTypState());
                        }
                        else
                        {
                            /* FW-Download verlangt 'LPROG' */
                            servoType = temp[1];
                            Context.SendCmd("LPROG");
                            Context.GetResponse();
                        }
                    }
                    else if (cmd.Contains("Ready"))
                    {
                        // Reached only when temp[1] matched neither type branch; the 2.5 s pause
                        // comes before the bootloader check.
                        Thread.Sleep(2500);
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
                    Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.WrongState));
                    Context.SetState(new Closed());
                }
            }
        }

        public override void OnTimer()
        {
            if (timer.IsTimeout())
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
            }
        }
    }
}
