/*
 * Bus-module firmware load: both the TCP and the serial constructor start in
 * StartLoadBusModuleFWState and pass tag "LBUS" with 3 and 100 to the base Transfer.
 */
using System.Net;
using TransferXENAXData.Transfer.States;

namespace TransferXENAXData.Transfer
{
	internal class LoadBusmodule : Transfer
	{

        public LoadBusmodule(IPEndPoint ipEnd) : base(ipEnd, new StartLoadBusModuleFWState(), "LBUS", 3, 100)
        {

        }

        public LoadBusmodule(string cPort, int baudRate) : base(cPort, baudRate, new StartLoadBusModuleFWState(), "LBUS", 3, 100)
        {

        }
    }
}
