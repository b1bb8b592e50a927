/*
 * Builds a transfer that loads bus-module firmware over TCP or serial. Both variants begin in the
 * same state with StartCmd "LBUS", LineCount 3 and a 100 ms WaitBeforeStart.
 */
using System.Net;
using TransferXENAXData.Transfer.States;

namespace TransferXENAXData.Transfer
{
    /// <summary>
    /// Creates a Transfer that can have a Tcp or Serial-Connection to a Xenax-Servo.
    /// It is used to load firmware to a Xenax-Busmodule.
    /// It starts with the load bus-module-FW-Command.
    /// </summary>
    class LoadBusmodule : Transfer
    {
        public LoadBusmodule(IPEndPoint ipEnd)
            : base(ipEnd, new StartLoadBusModuleFWState(),
                    "LBUS", 3, 100)
        {
        }

        public LoadBusmodule(string cPort, int baudRate)
            : base(cPort, baudRate, new StartLoadBusModuleFWState(),
                    "LBUS", 3, 100)
        {
        }
    }
}
