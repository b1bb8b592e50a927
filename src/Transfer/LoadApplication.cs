/*
 * Builds a transfer that loads an application with StartCmd "LAPP", LineCount 2 and an 800 ms
 * wait; TCP and serial share one start state, while the HTTP constructor begins in another.
 */
using System.Net;
using TransferXENAXData.Transfer.States;


namespace TransferXENAXData.Transfer
{
    /// <summary>
    /// Creates a Transfer that can have a Tcp or Serial-Connection to a Xenax-Servo.
    /// It starts with the command to load an application.
    /// </summary>
    class LoadApplication : Transfer
    {
        public LoadApplication( IPEndPoint ipEnd )
            : base( ipEnd, new StartLoadAppState(),
                    "LAPP", 2, 800 ) {
        }

        /// <summary>
        /// useHTTP only sets the connection flags; the start state here is the same whatever its
        /// value.
        /// </summary>
        public LoadApplication(IPEndPoint ipEnd, bool useHTTP)
            : base(ipEnd, new StartLoadApp48(),"LAPP", 2, 800, useHTTP)
        {
        }

        public LoadApplication( string cPort, int baudRate )
            : base( cPort, baudRate, new StartLoadAppState(),
                    "LAPP", 2, 800 ) {
        }
    }
}
