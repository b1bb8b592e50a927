/*
 * Start state for a Drariro upload: OnStart picks the TCP or serial connection state from
 * UseTcpConnection and passes the Drariro load type to it.
 */
using System.Net.Sockets;
using System.IO.Ports;



namespace TransferXENAXData.Transfer.States
{
    internal class StartLoadDrariroState : BaseState
    {
        public override void OnStart()
        {
            // On both transports, Drariro uses the application download path.
            if (Context.UseTcpConnection)
            {
                Context.SetState(new OpenTCPConnectionState(BaseState.LoadTyp.Drariro));
            }
            else
            {
               Context.SetState(new OpenSerialConnectionState(BaseState.LoadTyp.Drariro));
            }
        }
    }
}
