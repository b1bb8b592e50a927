/*
 * SMU load: both constructors start in StartLoadSMUState and pass tag "LSMU" with 1 and 1000 to
 * the base Transfer.
 */
using System.Net;
using TransferXENAXData.Transfer.States;

namespace TransferXENAXData.Transfer
{
	internal class LoadSMU : Transfer
	{
        public LoadSMU(IPEndPoint ipEnd) : base(ipEnd, new StartLoadSMUState(), "LSMU", 1, 1000)
        {

        }

        public LoadSMU(string cPort, int baudRate) : base(cPort, baudRate, new StartLoadSMUState(), "LSMU", 1, 1000)
        {

        }
    }
}
