/*
 * Start state for a controller reset; it always opens TCP, whatever UseTcpConnection says.
 */
using System.Net.Sockets;

namespace TransferXENAXData.Transfer.States
{
    internal class StartResetController : BaseState
    {
        public override void OnStart()
        {                        
            Context.SetState(new OpenTCPConnectionState(BaseState.LoadTyp.Reset));
        }
    }
}
