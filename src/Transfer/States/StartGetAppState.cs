/*
 * Start states for reading the application. The TCP one opens a connection for GetApplication and
 * throws when serial is configured. The HTTP one goes straight to the HTTP reader with no separate
 * connect state.
 */
using System;

namespace TransferXENAXData.Transfer.States
{
    internal class StartGetAppStateTcp : BaseState
    {
        public override void OnStart()
        {
            if (Context.UseTcpConnection)
            {
                Context.SetState(new OpenTCPConnectionState (BaseState.LoadTyp.GetApplication));
            }
            else
            {
                throw new NotImplementedException("Serial interface application download not supported currently!");
            }
        }

        public override void OnTimer()
        {
        }
    }

    internal class StartGetAppStateHttp : BaseState
    {
        public override void OnStart()
        {
            Context.SetState(new GetServoAppHttpState());
        }

    }


}
