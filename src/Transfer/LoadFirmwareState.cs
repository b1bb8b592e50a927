/*
 * Three transfers that differ only in start state and settings: firmware loading, loading of a
 * special firmware that only holds bootloader mode, and SMU loading, each over TCP or serial.
 * Firmware has no StartCmd, so the "RESO" check in RaiseOnError never applies to it; the other two
 * send "LSIG" and "LSMU" with LineCount 1 and a 1000 ms wait.
 */
using System.Net;
using TransferXENAXData.Transfer.States;
using System.IO.Ports;

namespace TransferXENAXData.Transfer
{
    /// <summary>
    /// Creates a Transfer that can have a Tcp or Serial-Connection to a Xenax-Servo.
    /// It is used to load firmware to a Xenax-Servo.
    /// </summary>
    class LoadFirmware : Transfer
    {
        /// <summary>
        /// Over TCP the firmware run uses LineCount 3 and no wait; over serial it uses 1 line and
        /// 100 ms.
        /// </summary>
        public LoadFirmware(IPEndPoint ipEnd)
            : base(ipEnd, new StartLoadFWState(),
                    null, 3, 0)
        {
        }

        public LoadFirmware(string cPort, int baudRate)
            : base(cPort, baudRate, new StartLoadFWState(),
                    null, 1, 100)
        {
        }
    }


    /// <summary>
    /// Creates a Transfer that can have a Tcp or Serial-Connection to a Xenax-Servo.
    /// It is used to load special firmware to a Xenax-Servo which isn't able to do anything 
    /// except hold the bootloader-mode.
    /// </summary>
    class LoadDrariro : Transfer
    {
        public LoadDrariro(IPEndPoint ipEnd)
            : base(ipEnd, new StartLoadDrariroState(),
                    "LSIG", 1, 1000)
        {
        }

        public LoadDrariro(string cPort, int baudRate)
            : base(cPort, baudRate, new StartLoadDrariroState(),
                    "LSIG", 1, 1000)
        {
        }
    }

    class LoadSMU : Transfer
    {
        public LoadSMU(IPEndPoint ipEnd)
            : base(ipEnd, new StartLoadSMUState(),
                    "LSMU", 1, 1000)
        {
        }

        public LoadSMU(string cPort, int baudRate)
            : base(cPort, baudRate, new StartLoadSMUState(),
                    "LSMU", 1, 1000)
        {
        }
    }
}
