/*
 * Start state for a firmware upload: OnStart opens a TCP or serial connection per
 * UseTcpConnection, which leads to bootloader detection.
 */
namespace TransferXENAXData.Transfer.States
{
    internal class StartLoadFWState : BaseState
    {
        public override void OnStart()
        {
            if (Context.UseTcpConnection)
            {
                Context.SetState(new OpenTCPConnectionState(BaseState.LoadTyp.Firmware));
            }
            else
            {
                Context.SetState(new OpenSerialConnectionState(BaseState.LoadTyp.Firmware));
            }
        }
    }
}
