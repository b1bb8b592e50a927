/*
 * Opens the serial port named in the context, then picks the next state from the load type.
 * Firmware goes to bootloader detection, application, SMU and Drariro go to the application
 * download, and bus module goes to servo type detection. An open failure raises SerialPortError
 * with the exception message and closes.
 */
using System;
using System.IO.Ports;

namespace TransferXENAXData.Transfer.States
{
    internal class OpenSerialConnectionState : BaseState
    {
        /// <summary>
        /// Fixed at construction; it is used only to choose the state after the port opens.
        /// </summary>
        private BaseState.LoadTyp loadtyp;
        public OpenSerialConnectionState (BaseState.LoadTyp typ)
        {
            loadtyp = typ;
        }
        
        public override void OnStateEnter()
        {
            try
            {
                openRS232();    
            }
            catch(Exception e)
            {
                Context.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.SerialPortError, e.Message));
                Context.SetState(new Closed());
                return;
            }
            // GetApplication and Reset have no branch here. For those the state does not change
            // after the port opens.
            if (LoadTyp.Firmware == loadtyp)
            {
                Context.SetState(new DetectBootloaderState());
            }
            else if (LoadTyp.Applikation == loadtyp || LoadTyp.SMU == loadtyp || LoadTyp.Drariro == loadtyp)
            {
                Context.SetState(new DownloadStateFromApp());
            }
            else if (LoadTyp.Busmodule == loadtyp)
            {
                Context.SetState(new DetectServoTypeState());
            }
        }

        /// <summary>
        /// Builds an 8N1 port at the context's baud rate with XON/XOFF flow control and RTS off. It
        /// then publishes BaseStream as ConnectionStream, so later states use one Stream on either
        /// transport.
        /// </summary>
        private void openRS232()
        {
            //new serial port
            Context.SerialConnection = new SerialPort(Context.ComPort, Context.SerialBaudRate, Parity.None, 8, StopBits.One);

            //change control signales
            Context.SerialConnection.Handshake = Handshake.XOnXOff;
            Context.SerialConnection.RtsEnable = false;
            Context.SerialConnection.RtsEnable = false;

            //open serial port
            if (!Context.SerialConnection.IsOpen)
            {
                Context.SerialConnection.Open();
            }

            //new serial stream
            Context.ConnectionStream = Context.SerialConnection.BaseStream;
        }
    }
}
