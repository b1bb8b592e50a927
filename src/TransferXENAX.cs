/*
 * Public entry point to the library. The constructor fixes the transport (serial port, TCP
 * endpoint, or TCP endpoint with HTTP), and each Load or Get method returns a new ITransfer for
 * one operation on that transport. Serial always runs at 115200 baud. ReadFile loads a text file
 * as a list of lines, each ending in CR LF.
 */
using System;
using System.Collections.Generic;
using System.Net;
using TransferXENAXData.Transfer;
using TransferXENAXData.Transfer.States;
using System.IO;

namespace TransferXENAXData
{
    public class TransferXENAX
    {
        private IPEndPoint ipEndpoint;
        private string comPort;
        private int baudRate;
        private bool useSerial = false;
        /// <summary>
        /// Set only by the three-argument constructor; it affects LoadAppliaction and
        /// GetApplication.
        /// </summary>
        private bool useHTTP = false;

        public TransferXENAX(IPEndPoint ipEnd)
        {
            ipEndpoint = ipEnd;
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException for text that is not an address.
        /// </summary>
        public TransferXENAX(string ip, int port) : this(new IPEndPoint(IPAddress.Parse(ip), port))
        {
        }

        public TransferXENAX(string ip, int port, bool usehttp) : this(new IPEndPoint(IPAddress.Parse(ip), port))
        {
            useHTTP = usehttp;
        }

        public TransferXENAX(string cPort)
        {
            if (cPort == null)
            {
                throw new ArgumentNullException("cPort");
            }
            // A string shorter than three characters throws from Substring, and the comparison is
            // case-sensitive, so com3 is rejected.
            string prefix = cPort.Substring(0, 3);
            if (!prefix.Equals("COM"))
            {
                throw new ArgumentException("Parameter cPort don't starts with COM", cPort);
            }
            comPort = cPort;
            baudRate = 115200;

            useSerial = true;
        }

        public ITransfer LoadFirmware()             //      LF: Firmware
        {
            if (useSerial)
            {
                return new LoadFirmware(comPort, baudRate);
            }
            else
            {
                return new LoadFirmware(ipEndpoint);
            }
        }

        /// <summary>
        /// Serial is checked first, but useHTTP is never set by the serial constructor anyway.
        /// </summary>
        public ITransfer LoadAppliaction()          //      LA: Applikation
        {
            if (useSerial)
            {
                return new LoadApplication(comPort, baudRate);
            }
            else if (useHTTP)
            {
                return new LoadApplication(ipEndpoint, useHTTP);
            }
            else
            {
                return new LoadApplication(ipEndpoint);
            }
        }

        public ITransfer GetApplication()
        {
            if (useSerial)
            {
                // Reading the application back is only built for TCP and HTTP.
                throw new NotImplementedException("Serial Port not supported for downloading Applications!");
            }
            else if (useHTTP)
            {
                return new GetApplication(ipEndpoint, true);
            }
            else
            {
                return new GetApplication(ipEndpoint);
            }
        }

        public ITransfer LoadBusmodule()            //      LB: Busmodul
        {
            if (useSerial)
            {
                return new LoadBusmodule(comPort, baudRate);
            }
            else
            {
                return new LoadBusmodule(ipEndpoint);
            }
        }

        public ITransfer LoadSMU()                  //      LS: Signal Modul
        {
            if (useSerial)
            {
                return new LoadSMU(comPort, baudRate);
            }
            else
            {
                return new LoadSMU(ipEndpoint);
            }
        }

        public ITransfer LoadDrariro()             //      LE
        {
            if (useSerial)
            {
                return new LoadDrariro(comPort, baudRate);
            }
            else
            {
                return new LoadDrariro(ipEndpoint);
            }
        }

        /// <summary>
        /// Always built from the IP endpoint, which the COM-port constructor leaves unset.
        /// </summary>
        public ITransfer ResetController()             //      reset
        {
            return new ResetController(ipEndpoint);
        }


        /// <summary>
        /// File.ReadLines strips line terminators, so CR LF is appended to each line; a file "A\nB"
        /// gives ["A\r\n", "B\r\n"]. A missing file gives null, not an empty list.
        /// </summary>
        public static List<string> ReadFile(string pfad)
        {
            List<string> data = new List<string>();

            if (File.Exists(pfad))
            {
                foreach (string line in System.IO.File.ReadLines(pfad))
                {
                    data.Add(line + "\r\n");
                }
            }
            else
            {
                data = null;
            }
            return data;
        }
    }
}
