/*
 * Start state for a bus module upload: OnStart opens a TCP or serial connection, per
 * UseTcpConnection, which then goes to servo type detection.
 */
using System.Net.Sockets;

namespace TransferXENAXData.Transfer.States
{
    internal class StartLoadBusModuleFWState : BaseState
    {
        public override void OnStart()
        {
            if (Context.UseTcpConnection)
            {
                Context.SetState(new OpenTCPConnectionState(BaseState.LoadTyp.Busmodule));
            }
            else
            {
                Context.SetState(new OpenSerialConnectionState(BaseState.LoadTyp.Busmodule));
            }
        }
    }
}
