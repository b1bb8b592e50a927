/*
 * Builds a transfer that reads the application back from the drive, with StartCmd "SAPP",
 * LineCount 2 and an 800 ms wait; the constructor used decides whether it begins in the TCP or the
 * HTTP start state.
 */
using System.Net;
using TransferXENAXData.Transfer.States;

namespace TransferXENAXData.Transfer
{
    /// <summary>
    /// Creates a Transfer that can have a Tcp-Connection to a Xenax-Servo.
    /// It starts with the command to save the application
    /// </summary>
    class GetApplication : Transfer
    {
        public GetApplication(IPEndPoint ipEnd)
            : base(ipEnd, new StartGetAppStateTcp(),
                    "SAPP", 2, 800)
        {
        }

        public GetApplication(IPEndPoint ipEnd, bool useHTTP)
            : base(ipEnd, new StartGetAppStateHttp(),
                    "SAPP", 2, 800, useHTTP)
        {
        }
    }
}
