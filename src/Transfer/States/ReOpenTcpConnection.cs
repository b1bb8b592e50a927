using System;

namespace TransferXENAXData.Transfer.States
{
    /// <summary>
    /// Reconnects with the same checks as the base state but skips the pause after connecting and
    /// the load-type dispatch, always going on to bootloader detection.
    /// </summary>
    internal class ReOpenTcpConnection : OpenTCPConnectionState
    {
        public override void OnStateEnter()
        {          
            try
            {
                if (!tcp_open())
                {
                    Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.SocketOpenFail));
                    Context.SetState(new Closed());
                    return;
                }                
            }
            catch (Exception e)
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.SocketException, e.Message));
                Context.SetState(new Closed());
                return;
            }
            Context.SetState(new DetectBootloaderState());
            
        }
    }

}
