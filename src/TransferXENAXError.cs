namespace TransferXENAXData
{
    using System;

    /// <summary>
    /// Represents error conditions during a Transfer to a XENAX.
    /// </summary>
    public class TransferXENAXError
    {
        /// <summary>
        /// Enum for intern error enumeration. Values must be subtracted by 84 when used with the ErrorInternMessageString array.
        /// </summary>
        public enum ErrorNr
        {
            /// <summary>
            /// The first entry error
            /// </summary>
            FirstEntryError = 84,

            /// <summary>
            /// The unkown platform
            /// </summary>
            UnkownPlatform,

            /// <summary>
            /// The over serial not supported
            /// </summary>
            OverSerialNotSupported,

            /// <summary>
            /// The serial port error
            /// </summary>
            SerialPortError,

            /// <summary>
            /// The wrong state
            /// </summary>
            WrongState = 89,

            /// <summary>
            /// The parse error
            /// </summary>
            ParseError,

            /// <summary>
            /// The send data error
            /// </summary>
            SendDataError,

            /// <summary>
            /// The socket open fail
            /// </summary>
            SocketOpenFail,

            /// <summary>
            /// The socket exception
            /// </summary>
            SocketException,

            /// <summary>
            /// The get response error
            /// </summary>
            GetResponseError,

            /// <summary>
            /// The path is null
            /// </summary>
            PathIsNull,

            /// <summary>
            /// The Connection got timed out
            /// </summary>
            TimeOut,

            /// <summary>
            /// The command not supported
            /// </summary>
            CommandNotSupported,

            /// <summary>
            /// The unkown command
            /// </summary>
            UnkownCommand,

            /// <summary>
            /// The canceled by user
            /// </summary>
            CanceledByUser,

            /// <summary>
            /// The last entry error
            /// </summary>
            LastEntryError
        }

        /// <summary>
        /// Error name representation from Xenax.
        /// </summary>
        public static readonly string[] ErrorMessageStringFromXenax = new string[]
                                                                          {
                                    "Download finished successfully",
                                    "Erasing failed",
                                    "SCI Overrun, Framing, Parity",
                                    " ",
                                    "Wrong Checksum",
                                    "Wrong Address Area",
                                    "Flash Write Error",
                                    "Wrong Platform data",
                                    "Bootdescriptor not found",
                                    "Code copy to RAM",
                                    "Flash Control Unit FCU",
                                    "Application CRC wrong",
                                    "Firmware incompatible with HW revision",
                                    "Switch to SMU Loader not possible"
                        };

        /// <summary>
        /// The intern representation of the Xenax Error. Values are starting at the value of the enumeration FirstEntryError (wich mus be subtracted by its value)
        /// </summary>
        private static readonly string[] ErrorInternMessageString = new string[]
                                         {
                                         " ",
                                         "Unknown Platform", // 85
                                         "Load Over Serial not supported", // 86
                                         "Serial Port Exception", // 87
                                         "reserved",
                                         "Wrong State", // 89
                                         "Parse string Error", // 90
                                         "Send Data Error", // 91
                                         "Socket open failed", // 92
                                         "Socket Exception", // 93
                                         "Get Response Error", // 94
                                         "Transfer-data are null", // 95
                                         "Time Out", // 96
                                         "Command not supported", // 97
                                         "Unknown Command", //98
                                         "Canceled by User" // 99
                                         };

        /// <summary>
        /// Backing field for error code
        /// </summary>
        private int errorCode;

        /// <summary>
        /// Backing field for error message
        /// </summary>
        private string errorMessage;

        /// <summary>
        /// Gets or sets the error code.
        /// </summary>
        /// <value>The error code.</value>
        public int ErrorCode
        {
            get => errorCode;
            private set => errorCode = value;
        }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        /// <value>The error message.</value>
        public string ErrorMessage
        {
            get => errorMessage;
            private set => errorMessage = value;
        }

        /// <summary>
        /// Intializes a new instance of the <see cref="TransferXENAXError" /> class.
        /// </summary>
        /// <param name="errorCode">
        /// Internal error number.
        /// </param>
        public TransferXENAXError(int errorCode)
        {
            this.ErrorCode = errorCode;
            // Codes are offset by 84, so FirstEntryError (84) maps to index 0 and CanceledByUser
            // (99) to index 15. Any code outside 84 to 99, including LastEntryError (100), throws
            // IndexOutOfRangeException.
            this.ErrorMessage = ErrorInternMessageString[errorCode - (int)ErrorNr.FirstEntryError];
        }

        /// <summary>
        /// Intializes a new instance of the <see cref="TransferXENAXError" /> class.
        /// </summary>
        /// <param name="errorCode">
        /// Internal error number.
        /// </param>
        /// <param name="errorMessage">
        /// A more in depth error message. </param>
        /// <exception cref="ArgumentException">
        /// Thrown if <paramref name="errorMessage" /> is null or empty
        /// </exception>
        public TransferXENAXError(int errorCode, string errorMessage)
        {
            // Null or empty messages are refused, so ErrorMessage is never empty on this path.
            if (string.IsNullOrEmpty(errorMessage))
            {
                throw new System.ArgumentException("You must provide an errorMessage.");
            }

            // The code is stored as given, with no range check, so socket error codes outside the
            // internal range can be passed through here.
            this.ErrorCode = errorCode;
            this.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Intializes a new instance of the <see cref="TransferXENAXError" /> class.
        /// </summary>
        /// <param name="errorCode">
        /// Error number - it depends on <paramref name="fromXenax"/>:
        /// If true, errorCode is the Xenax error number, otherwise errorCode is the intern error number.
        /// </param>
        /// <param name="fromXenax">
        /// False for intern error; true for Xenax error. Default is false.
        /// </param>
        public TransferXENAXError(int errorCode, bool fromXenax = false)
        {
            if (fromXenax)
            {
                string retVal = string.Empty;
                // A controller code outside the table gives "Unknown error" instead of an
                // exception; only the internal path below can throw for an out-of-range code.
                try
                {
                    retVal = ErrorMessageStringFromXenax[errorCode];
                }
                catch (Exception)
                {
                    retVal = "Unknown error";
                }

                this.ErrorMessage = retVal;
            }
            else
            {
                // Same 84 offset as the single-argument constructor, with the same 84 to 99 range.
                this.ErrorMessage = ErrorInternMessageString[errorCode - (int)ErrorNr.FirstEntryError];
            }

            this.ErrorCode = errorCode;
        }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return this.ErrorCode + " - " + this.ErrorMessage;
        }
    }
}
