/*
 * Probes the controller with "t" and routes on the last characters of its reply: a prompt leads to
 * servo type detection, and other endings select a firmware download state or fail. A 5-second
 * timer, stopped by any reply, closes the transfer if nothing arrives.
 */
using System;

namespace TransferXENAXData.Transfer.States
{
	internal class DetectBootloaderState : BaseState
	{
		private SimpleTimer timer;

		public override void OnStateEnter()
		{
			base.OnStateEnter();
			timer = new SimpleTimer(TimeSpan.FromSeconds(5));
            Context.SendCmd("t");
            Context.GetResponse();
        }

		public override void OnCommand(string cmd)
		{
			base.OnCommand(cmd);
            timer.Stop();
            // Order matters: a trailing '>' is checked before the platform codes. A reply ending
            // in '8' whose fourth-last character is not '4' reaches DownloadStateFW75. A
            // fourth-last '4' or a trailing 'S' requires TCP, and that path also sets LineCount to
            // 100.
            if (cmd[cmd.Length - 1].Equals('>'))
            {
                Context.SetState(new DetectServoTypeState());
            }
            else if(cmd[cmd.Length-4].Equals('4') || cmd[cmd.Length - 1].Equals('S'))
            {
                if (Context.UseTcpConnection)
                {
                    Context.LineCount = 100;
                    Context.SetState(new DownloadStateFW48());
                }
                else
                {
                    Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.OverSerialNotSupported));
                    Context.SetState(new Closed());
                }
            }
            else if (cmd[cmd.Length - 1].Equals('8'))
            {
                Context.SetState(new DownloadStateFW75());
            }
            else
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.UnkownPlatform));
                Context.SetState(new Closed());
            }
        }

		public override void OnTimer()
		{
			if (timer.IsTimeout())
			{
				Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.TimeOut));
                Context.SetState(new Closed());
			}
		}
       
    }
}
