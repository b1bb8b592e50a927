/*
 * Start state for an application upload: OnStart opens a TCP or serial connection, per
 * UseTcpConnection, with the application load type.
 */
namespace TransferXENAXData.Transfer.States
{
    internal class StartLoadAppState : BaseState
    {
        public override void OnStart()
        {
            if (Context.UseTcpConnection)
            {
                Context.SetState(new OpenTCPConnectionState (BaseState.LoadTyp.Applikation));
            }
            else
            {
                Context.SetState(new OpenSerialConnectionState ( BaseState.LoadTyp.Applikation));
            }
        }
    }
}
