/*
 * Public entry point that builds transfer jobs for one drive, reached by IP endpoint or by serial
 * port. The constructor fixes the transport: the IP forms store an endpoint, optionally with HTTP,
 * and the serial form checks the COM name and sets 115200 baud. Each factory method then returns
 * an ITransfer for that transport. ReadFile loads a text file as lines ready to send.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace TransferXENAXData
{
    public class TransferXENAX
    {
        private IPEndPoint ipEndpoint;
        private string comPort;
        private int baudRate;

        /// <summary>
        /// useSerial is set only by the serial constructor, and useHTTP only by the three-argument
        /// IP constructor.
        /// </summary>
        private bool useSerial = false;
        private bool useHTTP = false;

        public TransferXENAX(IPEndPoint ipEnd)
        {
            ipEndpoint = ipEnd;
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException for a string that is not an IP address.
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
                throw new System.ArgumentNullException("cPort");
            }
            // The prefix check is case sensitive, so "com3" is rejected; a name shorter than three
            // characters makes Substring throw ArgumentOutOfRangeException first.
            string schnitt = cPort.Substring(0, 3);
            if (!schnitt.Equals("COM"))
            {
                throw new System.ArgumentException("Parameter cPort don't starts with COM", cPort);
            }

            comPort = cPort;
            baudRate = 115200;

            useSerial = true;
        }

        public ITransfer LoadFirmware()
        {
            if (useSerial)
            {
                return new Transfer.LoadFirmware(comPort,baudRate);
            }
            return new Transfer.LoadFirmware(ipEndpoint);
        }

        public ITransfer LoadAppliaction()
        {
            if (useSerial)
            {
                return new Transfer.LoadApplication(comPort,baudRate);
            }
            else if (useHTTP)
            {
                return new Transfer.LoadApplication (ipEndpoint, useHTTP);
            }
            return new Transfer.LoadApplication(ipEndpoint);
        }

        /// <summary>
        /// Reading an application needs the network; the HTTP form passes true, and the other form
        /// takes the endpoint alone.
        /// </summary>
        public ITransfer GetApplication()
        {
            if (useSerial)
            {
                throw new System.NotImplementedException("Serial Port not supported for downloading Applications!");
            }
            else if (useHTTP)
            {
                return new Transfer.GetApplication (ipEndpoint, true);             
            }
            return new Transfer.GetApplication(ipEndpoint);
        }

        public ITransfer LoadBusmodule()
        {
            if (useSerial)
            {
                return new Transfer.LoadBusmodule(comPort, baudRate);               
            }
            return new Transfer.LoadBusmodule(ipEndpoint);
        }

        public ITransfer LoadSMU()
        {
            if (useSerial)
            {
                return new Transfer.LoadSMU(comPort, baudRate);
            }
            return new Transfer.LoadSMU (ipEndpoint);
        }

        public ITransfer LoadDrariro()
        {
            if (useSerial)
            {
                return new Transfer.LoadDrariro (comPort, baudRate);
            }
            return new Transfer.LoadDrariro (ipEndpoint);
        }

        /// <summary>
        /// There is no serial or HTTP branch; the reset is always built from the IP endpoint.
        /// </summary>
        public ITransfer ResetController()
        {
            return new Transfer.ResetController(ipEndpoint);
        }
        
        /// <summary>
        /// File.ReadLines strips line endings, so each line gets "\r\n" appended: a file holding
        /// "A" and "B" gives ["A\r\n", "B\r\n"]. A missing path returns null, while an empty
        /// existing file returns an empty list.
        /// </summary>
        public static List<string> ReadFile(string pfad)
        {
            List<string> allFiles = new List<string>();
            if (File.Exists(pfad))
            {
                foreach (string list in File.ReadLines(pfad))
                {
                    allFiles.Add(list + "\r\n");
                }
            }
            else
            {
                allFiles = null;
            }
            return allFiles;
        }
    }
}
