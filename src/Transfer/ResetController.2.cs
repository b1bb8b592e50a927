/*
 * Controller reset over TCP only, starting in StartResetController with tag "RESO", 2 and 800.
 */
using System.Net;
using TransferXENAXData.Transfer.States;

namespace TransferXENAXData.Transfer
{
	internal class ResetController : Transfer
	{

        public ResetController(IPEndPoint ipEnd) : base(ipEnd, new StartResetController(), "RESO", 2, 800)
		{
      
		}
	}
}
