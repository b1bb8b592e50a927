/*
 * Opens the TCP connection to the drive, then dispatches to the next state by load type, as the
 * serial variant does, with GetApplication and Reset added. tcp_open pings first, starts an
 * asynchronous connect and waits on a ManualResetEvent that connectCallBack sets. An exception
 * caught in the callback is stored and rethrown on the waiting thread. After a successful connect
 * the stream gets a 5000 ms write timeout and keep-alive options, and any pending input is
 * drained.
 */
using System;
using System.Net.Sockets ;
using System.Threading ;

namespace TransferXENAXData.Transfer.States
{
    internal class OpenTCPConnectionState : BaseState
    {
        private BaseState.LoadTyp loadtyp;
        /// <summary>
        /// Set by connectCallBack on both success and failure; reset before each connect attempt.
        /// </summary>
        private ManualResetEvent timeOutObject = new ManualResetEvent(false);
        /// <summary>
        /// Starts as a plain Exception, so a signaled but unconnected client with no callback
        /// exception still throws something.
        /// </summary>
        private Exception socketexception  = new Exception() ;
        /// <summary>
        /// Read as three 32-bit integers at offsets 0, 4 and 8: a non-zero flag enables keep-alive,
        /// and the next two are divided by 1000 for the time and interval options.
        /// </summary>
        private byte[] keepAlive = new byte[] {1,0,0,0,0x88,0x13,0,0,0xe8,0x3,0,0};

        public OpenTCPConnectionState()
        {
            // The parameterless form defaults to firmware; ReOpenTcpConnection derives from this
            // class.
            loadtyp = BaseState.LoadTyp.Firmware ;
        }

        public OpenTCPConnectionState(BaseState.LoadTyp typ)
        {
            loadtyp = typ;
        }

        public override void OnStateEnter()
        {
                   
            base.OnStateEnter();            
            try
            {
                if (!tcp_open())
                {
                    Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.SocketOpenFail));
                    Context.SetState(new Closed());
                    return;
                }
                Thread.Sleep(50);
            }
            catch (Exception e)
            {
                // For GetApplication "n/a" goes into the first list, as the HTTP reader does when
                // its ping fails.
                if (LoadTyp.GetApplication == loadtyp && Context.AllFiles != null)
                {
                   Context.AllFiles[0].Add("n/a");
                }
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.SocketException, e.Message));
                Context.SetState(new Closed());
                return;
            }

            if (BaseState.LoadTyp.Firmware == loadtyp)
            {
                Context.SetState(new DetectBootloaderState());
            }
            else if (BaseState.LoadTyp.Applikation == loadtyp || BaseState.LoadTyp.SMU == loadtyp || BaseState.LoadTyp.Drariro == loadtyp)
            {
                Context.SetState(new DownloadStateFromApp());
            } 
            else if (BaseState.LoadTyp.Busmodule == loadtyp)
            {
                Context.SetState(new DetectServoTypeState());
            }
            else if (BaseState.LoadTyp.GetApplication == loadtyp)
            {
                Context.SetState(new GetServoAppTcpState());
            }
            else if (BaseState.LoadTyp.Reset == loadtyp)
            {
                Context.SetState(new ResetControllerState());
            }
        }

        protected internal bool tcp_open()
        {
            // An unreachable drive returns false before any client is created.
            if (!pingXenax(20))
            {
                return false;
            }

            Context.TcpConnection = new TcpClient ();
            timeOutObject.Reset ();
            Context.TcpConnection.BeginConnect (Context.TcpEndPoint.Address, Context.TcpEndPoint.Port, new AsyncCallback (connectCallBack), Context.TcpConnection);
            // Waits at most 10 seconds; on timeout the client is closed and false is returned,
            // which OnStateEnter reports as SocketOpenFail.
            if (timeOutObject.WaitOne (TimeSpan.FromSeconds(10), false))
            {
                if(Context.TcpConnection.Connected)
                {
                    Context.ConnectionStream = Context.TcpConnection.GetStream ();
                    Context.ConnectionStream.WriteTimeout = 5000 ;
                    Context.TcpConnection.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, BitConverter.ToInt32(keepAlive, 0) != 0);
                    Context.TcpConnection.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, BitConverter.ToInt32(keepAlive, 4) / 1000);
                    Context.TcpConnection.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, BitConverter.ToInt32(keepAlive, 8) / 1000);
                }
                else 
                {
                    // The event fired but no connection exists, so the stored exception is
                    // rethrown and reported as SocketException with its message.
                    throw socketexception ;
                } 
            }
            else 
            {
                Context.TcpConnection.Close();
                return false;
            }

            NetworkStream stream = Context.TcpConnection.GetStream();
            // Discards bytes already waiting, in 4096-byte reads, so they are not taken as the
            // reply to the first command.
            while (stream.DataAvailable)
                stream.Read(new byte[4096], 0, 4096);
            return true;
        }

        private void connectCallBack (IAsyncResult asyncresult)
        {
            try
            {
                TcpClient client = asyncresult.AsyncState as TcpClient;
                // EndConnect runs only while the client still holds a socket, and the finally
                // block wakes tcp_open in every case.
                if (client.Client != null)    
                {
                    client.EndConnect (asyncresult );
                }
            }
            catch (Exception e )
            {
                socketexception = e ;
            }
            finally
            {
                timeOutObject.Set();
            }
        }
    }
}
