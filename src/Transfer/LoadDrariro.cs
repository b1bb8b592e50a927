using System.Net;
using TransferXENAXData.Transfer.States;

namespace TransferXENAXData.Transfer
{
	/// <summary>
	/// Transfer for Drariro data, tag "LSIG"; TCP and serial pass the same numbers.
	/// </summary>
	internal class LoadDrariro : Transfer
	{
        public LoadDrariro(IPEndPoint ipEnd) : base(ipEnd, new StartLoadDrariroState(), "LSIG", 1, 1000)
        {

        }

        public LoadDrariro(string cPort, int baudRate) : base(cPort, baudRate, new StartLoadDrariroState(), "LSIG", 1, 1000)
        {

        }
    }
}
