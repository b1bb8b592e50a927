/*
 * Builds a TCP-only transfer whose StartCmd is "RESO"; with that command, every error raised
 * through RaiseOnError also fires OnFinished.
 */
using System.Net;
using TransferXENAXData.Transfer.States;


namespace TransferXENAXData.Transfer
{
    /// <summary>
    /// Creates a Transfer that can have a Tcp-Connection to a Xenax-Servo.
    /// It starts with the command to reset the controller.
    /// </summary>
    class ResetController : Transfer
    {
        public ResetController( IPEndPoint ipEnd )
            : base( ipEnd, new StartResetController(),
                    "RESO", 2, 800 )
        {
        }
    }
}
