/*
 * Start state for an SMU upload: OnStart opens a TCP or serial connection per UseTcpConnection,
 * which leads to the application download state.
 */
namespace TransferXENAXData.Transfer.States
{
    internal class StartLoadSMUState : BaseState
    {
        public override void OnStart()
        {
            if (Context.UseTcpConnection)
            {
                Context.SetState(new OpenTCPConnectionState(BaseState.LoadTyp.SMU));
            }
            else
            {
                Context.SetState(new OpenSerialConnectionState(BaseState.LoadTyp.SMU));
            }
        }
    }
}
