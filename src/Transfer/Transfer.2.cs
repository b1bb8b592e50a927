namespace TransferXENAXData.Transfer
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    using TransferXENAXData.Transfer.States;

    /// <summary>
    /// The common data and methods for a data transfer
    /// </summary>
    internal class Transfer : ITransfer, IDisposable
    {
        /// <summary>
        /// The state machine.
        /// </summary>
        protected ITransferState state;

        /// <summary>
        /// Backup of the old state
        /// </summary>
        internal ITransferState oldState;

        /// <summary>
        /// The regular timer for checking time outs.
        /// </summary>
        protected Timer timer;

        /// <summary>
        /// Last error, at first initialized to the first entry error
        /// </summary>
        private TransferXENAXError oldError = new TransferXENAXError(
            (int)TransferXENAXError.ErrorNr.FirstEntryError);

        /// <summary>
        /// Buffer for incoming data
        /// </summary>
        private byte[] readBuffer = new byte[1];

        /// <summary>
        /// Read buffer for ACK responses
        /// </summary>
        private byte[] readBufferACK = new byte[2];

        /// <summary>
        /// Read buffer for F (finished) responses
        /// </summary>
        private byte[] readBufferF = new byte[3];

        /// <summary>
        /// Read buffer for T responses
        /// </summary>
        private byte[] readBufferT = new byte[7];

        /// <summary>
        /// Read buffer for S responses
        /// </summary>
        private byte[] readBufferS = new byte[8];

        /// <summary>
        /// Read buffer for the rest
        /// </summary>
        private byte[] readBufferL = new byte[3];

        /// <summary>
        /// Buffer for outgoing data
        /// </summary>
        private byte[] sendBuffer;

        /// <summary>
        /// Contains the received Answer from the XENAX
        /// </summary>
        private string cmdResponse;

        /// <summary>
        /// occours when progress has been made 
        /// </summary>
        private XenaxDataProgressHandler progressHandler;

        /// <summary>
        /// occours when finished transfering
        /// </summary>
        private XenaxDataEventHandler finishedHandler;

        /// <summary>
        /// occours when an error has occurred
        /// </summary>
        private XenaxDataErrorHandler errorHandler;

        /// <summary>
        /// Backing field for started
        /// </summary>
        private bool wasStarted;

        /// <summary>
        /// Backing field for all lines from the file
        /// </summary>
        private List<string> allLines;

        /// <summary>
        /// Backing field for all files
        /// </summary>
        private List<List<string>> allFiles;

        /// <summary>
        /// Backing field for the index of the file 
        /// </summary>
        private int fileIndex;

        /// <summary>
        /// Backing field for the start command
        /// </summary>
        private string startCmd;

        /// <summary>
        /// Backing field for the number of lines tranfered every time
        /// </summary>
        private int lineCount;

        /// <summary>
        /// Backing field for the wait time before starting a transfer
        /// </summary>
        private int waitBeforeStart;

        /// <summary>
        /// Backing field for the type the servo
        /// </summary>
        private string servoType;

        /// <summary>
        /// Backing field for the tcp connection
        /// </summary>
        private TcpClient tcpConnection;

        /// <summary>
        /// Backing field for the tcp endpoint (IP/TCP)
        /// </summary>
        private IPEndPoint tcpEndPoint;

        /// <summary>
        /// Backing field for the use tcp flag
        /// </summary>
        private bool useTcpConnection;

        /// <summary>
        /// Backing field for the use http flag
        /// </summary>
        private bool useHttpConnection;

        /// <summary>
        /// Backing field for the connection stream
        /// </summary>
        private Stream connectionStream;

        /// <summary>
        /// Backing field for the serial connection
        /// </summary>
        private SerialPort serialConnection;

        /// <summary>
        /// Backing field for the serial com-port
        /// </summary>
        private string comPort;

        /// <summary>
        /// Backing field for the serial baud rate
        /// </summary>
        private int serialBaudRate;

        /// <summary>
        /// Gets a value indicating whether this instance was started.
        /// </summary>
        /// <value><c>true</c> if this instance was started; otherwise, <c>false</c>.</value>
        public bool WasStarted
        {
            get => wasStarted;
            private set => wasStarted = value;
        }

        /// <summary>
        /// Gets the application lines.
        /// </summary>
        /// <value>The application lines.</value>
        public List<string> AllLines
        {
            get => allLines;
            protected set => allLines = value;
        }

        /// <summary>
        /// Gets the lines of all firmware or application files.
        /// </summary>
        /// <value>The files.</value>
        public List<List<string>> AllFiles
        {
            get => allFiles;
            protected set => allFiles = value;
        }

        /// <summary>
        /// Gets the file index of the file wich is transfered currently.
        /// </summary>
        /// <value>The file index.</value>
        public int FileIndex
        {
            get => fileIndex;
            protected set => fileIndex = value;
        }

        /// <summary>
        /// Gets or sets the start command.
        /// </summary>
        /// <value>The start command.</value>
        public string StartCmd
        {
            get => startCmd;
            set => startCmd = value;
        }

        /// <summary>
        /// Gets or sets the number of line to be transfered every time.
        /// </summary>
        /// <value>The number of lines.</value>
        public int LineCount
        {
            get => lineCount;
            set => lineCount = value;
        }

        /// <summary>
        /// Gets or sets the seconds to wait before starting a transfer.
        /// </summary>
        /// <value>Seconds to wait.</value>
        public int WaitBeforeStart
        {
            get => waitBeforeStart;
            set => waitBeforeStart = value;
        }

        /// <summary>
        /// Gets or sets the type of the servo.
        /// </summary>
        /// <value>The type of the servo.</value>
        public string ServoType
        {
            get => servoType;
            set => servoType = value;
        }

        /// <summary>
        /// Gets or sets the TCP connection to the Xenax.
        /// </summary>
        /// <value>The connection.</value>
        public TcpClient TcpConnection
        {
            get => tcpConnection;
            set => tcpConnection = value;
        }

        /// <summary>
        /// Gets the endpoint with the xenax ip-adress and the port.
        /// </summary>
        /// <value>The endpoint.</value>
        public IPEndPoint TcpEndPoint
        {
            get => tcpEndPoint;
            private set => tcpEndPoint = value;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a TCP connection.
        /// </summary>
        /// <value><c>true</c> if this instance is TCP connection; otherwise, <c>false</c>.</value>
        public bool UseTcpConnection
        {
            get => useTcpConnection;
            private set => useTcpConnection = value;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is a HTTP connection.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is HTTP connection; otherwise, <c>false</c>.
        /// </value>
        public bool UseHTTPConnection
        {
            get => useHttpConnection;
            private set => useHttpConnection = value;
        }

        /// <summary>
        /// Gets or sets the connection stream.
        /// </summary>
        /// <value>The connection stream.</value>
        public Stream ConnectionStream
        {
            get => connectionStream;
            set => connectionStream = value;
        }

        /// <summary>
        /// Gets or sets the serial connection.
        /// </summary>
        /// <value>The serial connection.</value>
        public SerialPort SerialConnection
        {
            get => serialConnection;
            set => serialConnection = value;
        }

        /// <summary>
        /// Gets the com-port.
        /// </summary>
        /// <value>The com-port.</value>
        public string ComPort
        {
            get => comPort;
            private set => comPort = value;
        }

        /// <summary>
        /// Gets the baud rate for the serial connection.
        /// </summary>
        /// <value>The baud rate.</value>
        public int SerialBaudRate
        {
            get => serialBaudRate;
            private set => serialBaudRate = value;
        }

        /// <summary>
        /// The raw line counter
        /// </summary>
        private int allLineCount = 0;

        /// <summary>
        /// The new transferd lines count
        /// </summary>
        private int alreadyTransferdLins = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="Transfer" /> class.
        /// </summary>
        /// <param name="initialState">
        /// Initial starting point of the state machine.
        /// </param>
        /// <param name="sCmd">
        /// Start command.
        /// </param>
        /// <param name="lineC">
        /// Number of line transfered every time.
        /// </param>
        /// <param name="wait">
        /// Time to wait before starting the transfer
        /// </param>
        public Transfer(
            ITransferState initialState,
            string sCmd,
            int lineC,
            int wait)
        {
            // The state is set before the timer is created, so the first tick, 500 ms later and
            // then every 100 ms, always finds a state to call.
            this.SetState(initialState);
            this.timer = new Timer(this.timer_OnTimer, null, 500, 100);
            this.StartCmd = sCmd;
            this.LineCount = lineC;
            this.WaitBeforeStart = wait;
            this.TcpEndPoint = null;
            this.TcpConnection = null;
            this.SerialConnection = null;
            this.ComPort = string.Empty;
            this.SerialBaudRate = 0;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Transfer" /> class.
        /// </summary>
        /// <param name="ipEnd">
        /// An IPEndPoit wich contains the XENAX ip address and the port.
        /// </param>
        /// <param name="initialState">
        /// Initial starting point of the state machine.
        /// </param>
        /// <param name="sCmd">
        /// Start command.
        /// </param>
        /// <param name="lineC">
        /// Number of line transfered every time.
        /// </param>
        /// <param name="wait">
        /// Time to wait before starting the transfer
        /// </param>
        public Transfer(
            IPEndPoint ipEnd,
            ITransferState initialState,
            string sCmd,
            int lineC,
            int wait)
            : this(initialState, sCmd, lineC, wait)
        {
            this.TcpEndPoint = ipEnd;
            this.UseTcpConnection = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Transfer" /> class.
        /// </summary>
        /// <param name="ipEnd">
        /// An IPEndPoit wich contains the XENAX ip address and the port.
        /// </param>
        /// <param name="initialState">
        /// Initial starting point of the state machine.
        /// </param>
        /// <param name="sCmd">
        /// Start command.
        /// </param>
        /// <param name="lineC">
        /// Number of line transfered every time.
        /// </param>
        /// <param name="wait">
        /// Time to wait before starting the transfer
        /// </param>
        /// <param name="useHTTP">
        /// If set to <c>true</c> [use HTTP].
        /// </param>
        public Transfer(
            IPEndPoint ipEnd,
            ITransferState initialState,
            string sCmd,
            int lineC,
            int wait,
            bool useHTTP)
            : this(initialState, sCmd, lineC, wait)
        {
            this.TcpEndPoint = ipEnd;
            // Here TCP and HTTP exclude each other. The two-argument endpoint constructor sets
            // only the TCP flag and leaves HTTP false.
            this.UseTcpConnection = !useHTTP;
            this.UseHTTPConnection = useHTTP;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Transfer" /> class.
        /// </summary>
        /// <param name="cPort">
        /// COM-Port.
        /// </param>
        /// <param name="baudRate">
        /// The baud rate.
        /// </param>
        /// <param name="initialState">
        /// Initial starting point of the state machine.
        /// </param>
        /// <param name="sCmd">
        /// Start command.
        /// </param>
        /// <param name="lineC">
        /// Number of line transfered every time.
        /// </param>
        /// <param name="wait">
        /// Time to wait before starting the transfer
        /// </param>
        public Transfer(
            string cPort,
            int baudRate,
            ITransferState initialState,
            string sCmd,
            int lineC,
            int wait)
            : this(initialState, sCmd, lineC, wait)
        {
            this.ComPort = cPort;
            this.SerialBaudRate = baudRate;
            // Serial mode is marked only by having both flags false; SendCmd and Dispose then take
            // their non-TCP branches.
            this.UseTcpConnection = false;
        }

        /// <summary>
        /// timer Callback
        /// </summary>
        /// <param name="context">Contect</param>
        private void timer_OnTimer(object context)
        {
            // TryEnter skips a tick while Start, Dispose or a previous tick holds the lock, so
            // OnTimer never runs at the same time as those or piles up.
            bool acquired = false;

            try
            {
                // Exit is called only when the lock was actually taken, so a failed TryEnter does
                // not raise SynchronizationLockException.
                Monitor.TryEnter(this, ref acquired);
                if (acquired)
                {
                    this.state.OnTimer();
                }
            }
            finally
            {
                if (acquired)
                {
                    Monitor.Exit(this);
                }
            }
        }

        /// <summary>
        /// Set the new state and enables state-specific behavior.
        /// </summary>
        /// <param name="newState">
        /// The new state.
        /// </param>
        internal virtual void SetState(ITransferState newState)
        {
            Debug.WriteLine(newState.ToString());
            // The previous state is kept in oldState, which states can use to return to it.
            this.oldState = this.state;
            this.state = newState;
            // The context must be set before OnStateEnter, so the state can use this transfer
            // while it is being entered.
            this.state.Context = this;
            this.state.OnStateEnter();
        }

        /// <summary>
        /// Send ascii commands to XENAX.
        /// </summary>
        /// <param name="cmd">The command.</param>
        internal void SendCmd(string cmd)
        {
            byte[] buf = new byte[1024];
            int bytesInBuffer = 0;
            try
            {
                if (this.ConnectionStream != null)
                {
                    if (this.UseTcpConnection)
                    {
                        // For TCP, ConnectionStream must be a NetworkStream. Any other stream
                        // makes s null and throws NullReferenceException, which the IOException
                        // handler does not catch.
                        NetworkStream s = this.ConnectionStream as NetworkStream;

                        // Unread bytes left over from earlier are read out, up to 1024 bytes, and
                        // dropped, so the next response read belongs to this command.
                        if (s.DataAvailable)
                        {
                            bytesInBuffer = this.ConnectionStream.Read(buf, 0, buf.Length);
                            Thread.Sleep(20);
                        }
                    }
                    else
                    {
                        // In the non-TCP branch SerialConnection must not be null, or this throws.
                        if (this.SerialConnection.BytesToRead > 0)
                        {
                            bytesInBuffer = this.ConnectionStream.Read(buf, 0, buf.Length);
                            Thread.Sleep(20);
                        }
                    }

                    this.sendBuffer = new byte[32];
                    // Every command ends with a carriage return, and only ASCII is sent, so
                    // non-ASCII characters become '?'.
                    this.sendBuffer = Encoding.ASCII.GetBytes(cmd + "\r");
                    this.ConnectionStream.Write(this.sendBuffer, 0, this.sendBuffer.Length);
                }
            }
            catch (System.IO.IOException ex)
            {
                this.OnExecption(ex);
            }
        }

        /// <summary>
        /// Waits for the err response.
        /// </summary>
        internal void GetResponse()
        {
            this.cmdResponse = string.Empty;
            try
            {
                // Only one byte is read asynchronously. ReceiveCallback uses it to decide how many
                // more bytes to read synchronously.
                this.ConnectionStream.BeginRead(
                    this.readBuffer, 0, 1, new AsyncCallback(this.ReceiveCallback), null);
            }
            catch (System.IO.IOException ex)
            {
                this.OnExecption(ex);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Callbacks for the response arrives
        /// </summary>
        /// <param name="result">The result.</param>
        private void ReceiveCallback(IAsyncResult result)
        {
            char nextChar;

            char endChar = '>';
            int bytesRead = 0;

            try
            {
                bytesRead = this.ConnectionStream.EndRead(result);
                if (bytesRead == 0)
                {
                    throw new System.IO.EndOfStreamException();
                }
                nextChar = Convert.ToChar(this.readBuffer[0]);

                // The first byte chooses the response length: T reads 7 more bytes, A 2, F 3 and S
                // 8. L and R read 3 more and then compare with known keywords.
                if (nextChar.Equals('T'))
                {
                    // A stream Read can return fewer bytes than asked for; only a return of 0 is
                    // checked, so a short read leaves zero bytes at the end of the buffer, which
                    // are still decoded.
                    if (this.ConnectionStream.Read(this.readBufferT, 0, 7) != 0)
                    {
                        // T + 7 more chars == 8 chars
                        this.cmdResponse += nextChar;
                        this.cmdResponse += Encoding.UTF8.GetString(this.readBufferT);

                        // If a T response has 'i' at index 4, one more byte is read, and a second
                        // one if index 5 is '7', so these responses are 9 or 10 characters long.
                        if (this.cmdResponse[4].Equals('i'))
                        {
                            this.cmdResponse += this.ReadChar();
                            if (this.cmdResponse[5].Equals('7'))
                            {
                                this.cmdResponse += this.ReadChar();
                            }
                        }

                        this.state.OnCommand(this.cmdResponse);
                        return;
                    }
                }
                else if (nextChar.Equals('A'))
                {
                    if (this.ConnectionStream.Read(this.readBufferACK, 0, 2) != 0)
                    {
                        // A + 2 more chars == 3 chars
                        this.cmdResponse += nextChar;
                        this.cmdResponse += Encoding.UTF8.GetString(this.readBufferACK);

                        this.state.OnCommand(this.cmdResponse);
                        return;
                    }
                }
                else if (nextChar.Equals('F'))
                {
                    if (this.ConnectionStream.Read(this.readBufferF, 0, 3) != 0)
                    {
                        // F + 3 more chars == 4 chars
                        this.cmdResponse += nextChar;
                        this.cmdResponse += Encoding.UTF8.GetString(this.readBufferF);

                        this.state.OnCommand(this.cmdResponse);
                        return;
                    }
                }
                else if (nextChar.Equals('S'))
                {
                    if (this.ConnectionStream.Read(this.readBufferS, 0, 8) != 0)
                    {
                        // S + 8 more chars == 9 chars
                        this.cmdResponse += nextChar;
                        this.cmdResponse += Encoding.UTF8.GetString(this.readBufferS);

                        this.state.OnCommand(this.cmdResponse);
                        return;
                    }
                }

                if (nextChar.Equals('L'))
                {
                    if (this.ConnectionStream.Read(this.readBufferL, 0, 3) != 0)
                    {
                        // SMU / SIG / BUS
                        this.cmdResponse += nextChar;
                        this.cmdResponse += Encoding.UTF8.GetString(this.readBufferL);
                        // Only these keywords are followed by a variable-length body; an L
                        // response that does not match falls through to the '>' loop below.
                        if (this.cmdResponse.Equals("LBUS") || this.cmdResponse.Equals("LSMU")
                            || this.cmdResponse.Equals("LSIG") || this.cmdResponse.Equals("LAPP")
                            || this.cmdResponse.Equals("LPRO") || this.cmdResponse.Equals("SAPP"))
                        {
                            // LAPP0181, LAPP000\r\n>\r\n>
                            // 0181     \r
                            // 000      \r\n>\r\n>
                            while (!this.cmdResponse.Contains(">\r\n"))
                            {
                                this.cmdResponse += this.ReadChar();
                                if (this.cmdResponse.Contains("?"))
                                {
                                    break;
                                }
                            }

                            this.state.OnCommand(this.cmdResponse);
                            return;
                        }
                    }
                    else
                    {
                    }
                }

                if (nextChar.Equals('R'))
                {
                    if (this.ConnectionStream.Read(this.readBufferL, 0, 3) != 0)
                    {
                        // RESO
                        this.cmdResponse += nextChar;
                        this.cmdResponse += Encoding.UTF8.GetString(this.readBufferL);
                        if (this.cmdResponse.Equals("RESO"))
                        {
                            this.state.OnCommand(this.cmdResponse);
                            return;
                        }
                    }
                    else
                    {
                        // 94 is GetResponseError. After raising it, the code still goes on to the
                        // '>' loop.
                        this.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.GetResponseError));
                    }
                }
                else
                {
                    // Every first byte other than 'R' reaches this branch; endChar is already '>',
                    // so it does not change.
                    endChar = '>';
                }

                // The fallback reads until '>' and adds the first byte too. For S, F, A or T
                // responses whose Read returned 0, this also includes those bytes.
                while (!nextChar.Equals(endChar))
                {
                    this.cmdResponse += nextChar;
                    nextChar = this.ReadChar();
                }

                this.cmdResponse += nextChar;

                this.state.OnCommand(this.cmdResponse);
            }
            catch (System.IO.IOException ex)
            {
                this.OnExecption(ex);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Reads one character of a response; the end of the stream, where ReadByte gives -1,
        /// throws.
        /// </summary>
        private char ReadChar()
        {
            int readValue = this.ConnectionStream.ReadByte();
            if (readValue < 0)
            {
                throw new System.IO.EndOfStreamException();
            }
            return Convert.ToChar(readValue);
        }

        /// <summary>
        /// On expections
        /// </summary>
        /// <param name="ex">The exception.</param>
        private void OnExecption(Exception ex)
        {
            int errorCode = (int)TransferXENAXError.ErrorNr.GetResponseError;
            string message;

            // A socket failure inside the IOException replaces the internal code 94 with the
            // socket error code and message.
            if (ex.InnerException is System.Net.Sockets.SocketException)
            {
                System.Net.Sockets.SocketException noXenax = (System.Net.Sockets.SocketException)ex.InnerException;
                errorCode = noXenax.ErrorCode;
                message = noXenax.Message;
            }
            else
            {
                message = ex.Message;
            }

            this.RaiseOnError(new TransferXENAXError(errorCode, message));
            // Any I/O failure ends the transfer: the timer and the connections are released right
            // after the error is reported.
            this.Dispose();
        }

        /// <summary>
        /// Raises the on error event
        /// </summary>
        /// <param name="error">
        /// An object representing the error.
        /// </param>
        internal void RaiseOnError(TransferXENAXError error)
        {
            if (this.errorHandler != null)
            {
                // Handlers are called when the code is higher than the last one and below 100,
                // when it is below 84 (controller or socket codes), or when this is the first
                // error. A repeated or lower internal code is not reported again.
                if ((oldError.ErrorCode < error.ErrorCode && error.ErrorCode < (int)TransferXENAXError.ErrorNr.LastEntryError)
                    || error.ErrorCode < (int)TransferXENAXError.ErrorNr.FirstEntryError || oldError.ErrorCode == (int)TransferXENAXError.ErrorNr.FirstEntryError)
                {
                    this.errorHandler.Invoke(this, error);
                }
            }

            // A RESO transfer, or a data set whose first line is "n/a", also raises Finished after
            // any error. AllFiles[0][0] throws if the first file is empty.
            if (this.StartCmd == "RESO")
            {
                this.finishedHandler?.Invoke(this);
            }
            else if (this.AllFiles != null && this.AllFiles[0] != null && this.AllFiles[0][0] == "n/a")
            {
                this.finishedHandler?.Invoke(this);
            }

            // The last error is recorded even when no handler was called, so the next error is
            // compared against it.
            this.oldError = error;
        }

        /// <summary>
        /// Raises the on progress event.
        /// </summary>
        /// <param name="lineTransferred">
        /// The line of the currently transferd file.
        /// </param>
        internal void RaiseOnProgress(int lineTransferred)
        {
            if (this.progressHandler != null)
            {
                // Progress is counted over all files: lines from files already done plus the
                // current line, measured against the total of all files set in Start.
                this.progressHandler.Invoke(this, new TransferXENAXProgress(lineTransferred + alreadyTransferdLins, allLineCount));
            }
        }

        /// <summary>
        /// Raises the on finished event.
        /// </summary>
        internal void RaiseOnFinished()
        {
            if (this.finishedHandler != null)
            {
                this.finishedHandler.Invoke(this);
            }
        }

        /// <summary>
        /// Lines of the finished file are added before moving on, so progress keeps counting up
        /// across files. Calling this on the last file throws ArgumentOutOfRangeException.
        /// </summary>
        internal void IncreaseFile()
        {
            FileIndex++;
            alreadyTransferdLins += AllLines.Count;
            AllLines = AllFiles[FileIndex];

            Debug.WriteLine(allLineCount.ToString());
            Debug.WriteLine(alreadyTransferdLins.ToString());
            Debug.WriteLine(FileIndex.ToString());
        }

        /// <summary>
        /// Occurs when progress in the transfer has been made.
        /// </summary>
        public event XenaxDataProgressHandler OnProgress
        {
            add
            {
                // Lock-free add: the combined delegate is published only if the field is still the
                // value that was read; otherwise it retries with the current value, so adds from
                // several threads at once are not lost.
                XenaxDataProgressHandler handler = this.progressHandler;
                XenaxDataProgressHandler newHandlerInstance;
                do
                {
                    newHandlerInstance = handler;
                    XenaxDataProgressHandler combined = (XenaxDataProgressHandler)Delegate.Combine(newHandlerInstance, value);
                    handler = Interlocked.CompareExchange(ref this.progressHandler, combined, newHandlerInstance);
                }
                while (handler != newHandlerInstance);
            }

            remove
            {
                // Same compare-and-swap retry as add, so removing a handler cannot undo a
                // concurrent add.
                XenaxDataProgressHandler handler = this.progressHandler;
                XenaxDataProgressHandler newHandlerInstance;
                do
                {
                    newHandlerInstance = handler;
                    XenaxDataProgressHandler combined = (XenaxDataProgressHandler)Delegate.Remove(newHandlerInstance, value);
                    handler = Interlocked.CompareExchange(ref this.progressHandler, combined, newHandlerInstance);
                }
                while (handler != newHandlerInstance);
            }
        }

        /// <summary>
        /// Occurs when the transfer is finished.
        /// </summary>
        public event XenaxDataEventHandler OnFinished
        {
            add
            {
                XenaxDataEventHandler handler = this.finishedHandler;
                XenaxDataEventHandler newHandlerInstance;
                do
                {
                    newHandlerInstance = handler;
                    XenaxDataEventHandler combined = (XenaxDataEventHandler)Delegate.Combine(newHandlerInstance, value);
                    handler = Interlocked.CompareExchange(ref this.finishedHandler, combined, newHandlerInstance);
                }
                while (handler != newHandlerInstance);
            }

            remove
            {
                XenaxDataEventHandler handler = this.finishedHandler;
                XenaxDataEventHandler newHandlerInstance;
                do
                {
                    newHandlerInstance = handler;
                    XenaxDataEventHandler combined = (XenaxDataEventHandler)Delegate.Remove(newHandlerInstance, value);
                    handler = Interlocked.CompareExchange(ref this.finishedHandler, combined, newHandlerInstance);
                }
                while (handler != newHandlerInstance);
            }
        }

        /// <summary>
        /// Occurs when the transfer encounters an error.
        /// </summary>
        public event XenaxDataErrorHandler OnError
        {
            add
            {
                XenaxDataErrorHandler handler = this.errorHandler;
                XenaxDataErrorHandler newHandlerInstance;
                do
                {
                    newHandlerInstance = handler;
                    XenaxDataErrorHandler combined = (XenaxDataErrorHandler)Delegate.Combine(newHandlerInstance, value);
                    handler = Interlocked.CompareExchange(ref this.errorHandler, combined, newHandlerInstance);
                }
                while (handler != newHandlerInstance);
            }

            remove
            {
                XenaxDataErrorHandler handler = this.errorHandler;
                XenaxDataErrorHandler newHandlerInstance;
                do
                {
                    newHandlerInstance = handler;
                    XenaxDataErrorHandler combined = (XenaxDataErrorHandler)Delegate.Remove(newHandlerInstance, value);
                    handler = Interlocked.CompareExchange(ref this.errorHandler, combined, newHandlerInstance);
                }
                while (handler != newHandlerInstance);
            }
        }

        /// <summary>
        /// Gets or sets the user context.
        /// </summary>
        /// <value>The user context.</value>
        public object UserContext { get; set; }

        /// <summary>
        /// Stes the starting point of the state machine.
        /// </summary>
        /// <param name="data">
        /// Data to send to Xenax.
        /// </param>
        public void Start(object data)
        {
            // The object must be a List<List<string>>; any other type throws InvalidCastException.
            this.Start((List<List<string>>)data);
        }

        /// <summary>
        /// Sets the starting point of the state machine.
        /// </summary>
        /// <param name="data">
        /// Data to send to Xenax.
        /// </param>
        /// <exception cref="InvalidOperationException">
        /// Thrown if method is already invoked once. 
        /// </exception>
        public void Start(List<List<string>> data)
        {
            // Null data or a null first file is reported as PathIsNull and does not start the
            // transfer or set WasStarted, so Start can be called again. An empty outer list throws
            // here.
            if (data == null || data[0] == null)
            {
                this.RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.PathIsNull));
            }
            else
            {
                // A transfer runs only once; a second valid Start call throws instead of
                // restarting the state machine.
                if (this.WasStarted)
                {
                    throw new InvalidOperationException("This transfer has already been started.");
                }

                this.WasStarted = true;
                this.AllFiles = data;
                this.AllLines = this.AllFiles[0];
                this.FileIndex = 0;

                // The total is computed once over all files so progress percentages stay steady
                // across IncreaseFile; a null file after the first throws here.
                foreach (var file in this.AllFiles)
                {
                    this.allLineCount += file.Count;
                }

                bool acquired = false;

                try
                {
                    // The lock is held during OnStart, so timer ticks are skipped until the state
                    // machine has started.
                    Monitor.Enter(this, ref acquired);
                    this.state.OnStart();
                }
                finally
                {
                    if (acquired)
                    {
                        Monitor.Exit(this);
                    }
                }
            }
        }

        /// <summary>
        /// Cancels the transfer.
        /// </summary>
        public void Cancel()
        {
            this.state.OnCancel();
        }

        /// <summary>
        /// Releases unmanaged and, optionally, managed resources.
        /// </summary>
        public virtual void Dispose()
        {
            bool acquired = false;

            try
            {
                Monitor.Enter(this, ref acquired);
                // The timer is stopped first, under the lock, so no tick can reach the state while
                // connections are being closed.
                if (this.timer != null)
                {
                    // kill timer
                    this.timer.Dispose();
                }

                if (this.ConnectionStream != null)
                {
                    try
                    {
                        if (this.SerialConnection != null && this.SerialConnection.IsOpen)
                        {
                            // Pending serial output is discarded instead of sent, so closing does
                            // not wait on unsent bytes.
                            this.SerialConnection.DiscardOutBuffer();
                        }

                        if (this.UseTcpConnection)
                        {
                            NetworkStream s = this.ConnectionStream as NetworkStream;
                            // Unread TCP input is read out before closing. This assumes
                            // ConnectionStream is a NetworkStream whenever UseTcpConnection is
                            // set.
                            while (s.DataAvailable)
                            {
                                s.Read(new byte[4096], 0, 4096);
                            }
                        }
                        // ObjectDisposedException here is ignored, so Dispose can run again after
                        // the stream has already been closed.
                        this.ConnectionStream.Close();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }

                if (this.TcpConnection != null)
                {
                    this.TcpConnection.Close();
                }

                if (this.SerialConnection != null)
                {
                    this.SerialConnection.Close();
                }
            }

            finally
            {
                if (acquired)
                {
                    Monitor.Exit(this);
                }
            }
        }
    }
}
