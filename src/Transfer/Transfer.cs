/*
 * Runs one load or read-back job with a drive over a single stream. The constructor picks the
 * connection settings and enters the first state, Start hands over the sections of lines, and from
 * then on the current ITransferState does the work. States call SendCmd and then GetResponse.
 * ReceiveCallback collects one reply, sized by its first character, and passes it to
 * state.OnCommand, while a thread-pool timer calls state.OnTimer every 100 ms so states can time
 * out. State changes go through SetState and errors through RaiseOnError, which filters them by
 * code; entering Closed ends the run by calling Dispose.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using System.IO.Ports;
using System.Diagnostics;
using TransferXENAXData.Transfer.States;
using System.Text;


namespace TransferXENAXData.Transfer
{
    /// <summary>
    /// This class implements everything that is needed to load data from a .txt-file 
    /// to a XENAX-Servo. It just does one 
    /// loading process. If you want to load different files/applications/firmware, 
    /// you need to create a new Transfer for every loading process.
    /// 
    /// It is the context for the state pattern 
    /// (http://en.wikipedia.org/wiki/State_(computer_science)). See: 
    /// http://www.dofactory.com/Patterns/PatternState.aspx as well.
    /// </summary>
    class Transfer : ITransfer, IDisposable
    {
        #region private attributes

        // To printout errors.
        private TransferXENAXError oldError = new TransferXENAXError((int)TransferXENAXError.ErrorNr.FirstEntryError);
        // To save the actual state.
        protected ITransferState state;
        // To save the state before. Use this to 'jump back' to a previous state.
        internal ITransferState oldState;    
        
        #endregion

        /// <summary>
        /// Set once by Start after the data check passes; a second Start then throws, so every run
        /// needs a new instance.
        /// </summary>
        public bool WasStarted { get; private set; }
        /// <summary>
        /// Is set to false at the beginning of every Start-Procedure because the procedure starts in the Application.
        /// If the Xenax has been in Bootloader-Mode it's set to true for every four sections that are sent until a falling edge is detected/three rising edges are detected.
        /// </summary>
        public bool AlreadyInBootloader { get; set; }
        /// <summary>
        /// Created in the base constructor: the first tick comes after 500 ms, then one every 100
        /// ms, each routed to the current state's OnTimer until Dispose stops it.
        /// </summary>
        protected Timer timer;
        /// <summary>
        /// List will contain all lines that will be sent during state
        /// </summary>
        public List<String> AllLines { get; protected set; }
        /// <summary>
        /// Contains all files. Every list in this corresponds with one section that will be sent.
        /// </summary>
        public List<List<string>> AllFiles { get; protected set; }
        /// <summary>
        /// Index into AllFiles of the section now held in AllLines; Start sets it to 0 and only
        /// IncreaseFile raises it.
        /// </summary>
        public int FileIndex { get; protected set; }
        /// <summary>
        /// Stores the command that's send to the Xenax to start a specific Load-Procedure
        /// </summary>
        public String StartCmd { get; set; }
        /// <summary>
        /// Number of lines sent in one block.
        /// </summary>
        public int LineCount { get; set; }
        /// <summary>
        /// Wait this time in ms before sending the next command.
        /// </summary>
        public int WaitBeforeStart { get; set; }
        /// <summary>
        /// Is set in DetectServoTypeState, or in DetectBootloaderState. Can be Tvi 36V5, Xvi 48V8,
        /// Xvi 75V8S or Xvi 75V8
        /// </summary>
        public String ServoType { get; set; }
        /// <summary>
        /// Closed by Dispose and by Close_TCP when not null.
        /// </summary>
        public TcpClient TcpConnection { get; set; }
        public IPEndPoint TcpEndPoint { get; private set; }
        /// <summary>
        /// true when using tcp connection (also http), false when using COM connection
        /// </summary>
        public Boolean UseTcpConnection { get; private set; }
        public Boolean UseHTTPConnection { get; private set; }
        /// <summary>
        /// One stream for both sending and receiving; SendCmd and Dispose cast it to NetworkStream
        /// whenever UseTcpConnection is true, and SendCmd reads SerialConnection.BytesToRead
        /// otherwise.
        /// </summary>
        public Stream ConnectionStream { get; set; }
        public SerialPort SerialConnection { get; set; }
        /// <summary>
        /// in case serial connection is used, this stores the COM port name to which we are connected
        /// </summary>
        public string ComPort { get; private set; }
        /// <summary>
        /// baud rate used to communicate with the servo through COM port.
        /// </summary>
        public int SerialBaudRate { get; private set; }


        #region variables for receiving data

        /// <summary>
        /// Receives the first byte of every reply; its value decides how many more bytes
        /// ReceiveCallback reads and into which buffer below.
        /// </summary>
        private byte[] readBuffer = new byte[1];
        /// <summary>
        /// Each size below is the number of bytes read after the first character: 2 after 'A', 3
        /// after 'F', 7 after 'T', 8 after 'S', and 3 after 'L' or 'R', which share readBufferL.
        /// </summary>
        private byte[] readBufferACK = new byte[2];
        private byte[] readBufferF = new byte[3];
        private byte[] readBufferT = new byte[7];
        private byte[] readBufferS = new byte[8];
        private byte[] readBufferL = new byte[3];
        private byte[] sendBuffer;
        /// <summary>
        /// Reply being assembled by ReceiveCallback; GetResponse clears it, so each GetResponse
        /// starts a fresh reply.
        /// </summary>
        private string cmdResponse;

        #endregion

        /// <summary>
        /// We need all line count without files which were already transfered for percentage calculation
        /// </summary>
        private int allLineCount = 0;
        /// <summary>
        /// Line count of the sections already finished; RaiseOnProgress adds it to the position
        /// inside the current section.
        /// </summary>
        private int alreadyTransferdLins = 0;

        /// <summary>
        /// Enters the initial state before any other property is assigned, so that state's
        /// OnStateEnter runs while StartCmd, LineCount, the endpoint and the COM port are still
        /// unset; the timer also starts here.
        /// </summary>
        public Transfer( ITransferState initialState, String sCmd, int lineC, Int32 wait)
        {
            SetState( initialState );
            timer = new Timer(timer_OnTimer, null, 500, 100);

            StartCmd = sCmd;
            LineCount = lineC;
            WaitBeforeStart = wait;
            TcpEndPoint = null;
            TcpConnection = null;
            SerialConnection = null;
            ComPort = string.Empty;
            SerialBaudRate = 0;
        }

        /// <summary>
        /// Plain TCP connection; UseHTTPConnection stays false.
        /// </summary>
        public Transfer( IPEndPoint ipEnd,  ITransferState initialState,
                        String sCmd, int lineC, Int32 wait) 
            :this( initialState, sCmd, lineC, wait ) {

            TcpEndPoint = ipEnd;
            UseTcpConnection = true;
        }

        /// <summary>
        /// With useHTTP true this clears UseTcpConnection, so HTTP runs take the non-TCP branches
        /// in SendCmd and Dispose; with false it acts like the constructor above.
        /// </summary>
        public Transfer(IPEndPoint ipEnd, ITransferState initialState,
                        String sCmd, int lineC, Int32 wait, bool useHTTP)
            : this(initialState, sCmd, lineC, wait)
        {

            TcpEndPoint = ipEnd;
            UseTcpConnection = !useHTTP;
            UseHTTPConnection = useHTTP;
        }

        /// <summary>
        /// Serial connection: both the TCP and the HTTP flag are false and TcpEndPoint stays null,
        /// which makes BaseState.OnTimer log ComPort instead.
        /// </summary>
        public Transfer(string cPort, int baudRate, ITransferState initialState,                  
                        string sCmd, int lineC, int wait)
            : this(initialState, sCmd, lineC, wait) {

            ComPort = cPort;
            SerialBaudRate = baudRate;
            UseTcpConnection = false;
        }


        /// <summary>
        /// This method is called by the _state for SetTimer(...) and 
        /// calls the same method of the _state.
        /// </summary>
        /// <param name="context">Not used, can be null.</param>
        private void timer_OnTimer( object context ) {

            bool lockTaken = false;
            try {

                // TryEnter does not wait: if Start, Dispose or an earlier tick holds the lock,
                // this tick is skipped rather than queued.
                Monitor.TryEnter( this, ref lockTaken );
                if( lockTaken ) {

                    // Monitor is reentrant, so OnTimer may move to Closed, whose Dispose takes the
                    // same lock on this thread without blocking.
                    state.OnTimer();
                }
            }
            finally {
                if( lockTaken ) {
                    Monitor.Exit( this );
                }
            }
        }

        /// <summary>
        /// Stores the outgoing state in oldState, links the new one to this context and then runs
        /// its OnStateEnter. Because OnStateEnter may call SetState again, transitions nest, and
        /// oldState ends up holding the state that was left last.
        /// </summary>
        internal virtual void SetState( ITransferState newState ) {

            System.Diagnostics.Debug.WriteLine( newState.ToString() );
            oldState = state;
            state = newState;
            state.Context = this;
            state.OnStateEnter();
        }

        /// <summary>
        /// Send a command to the Xenax.
        /// </summary>
        /// <param name="cmd"></param>
        internal void SendCmd( string cmd )
        {
            // Before writing, up to 1024 bytes of pending input are read and discarded, followed
            // by a 20 ms pause, so leftover bytes are not taken as the reply to this command.
            byte[] dummy = new byte[1024];

            try {
                if (ConnectionStream != null) {
                    if (UseTcpConnection) {
                        NetworkStream tempSr = ConnectionStream as NetworkStream;
                        if (tempSr.DataAvailable) {
                            ConnectionStream.Read(dummy, 0, dummy.Length);
                            Thread.Sleep(20);
                        }
                    }
                    else {
                        if (SerialConnection.BytesToRead > 0) {
                            ConnectionStream.Read(dummy, 0, dummy.Length);
                            Thread.Sleep(20);
                        }
                    }
                    
                    // The command goes out as ASCII followed by a carriage return; for example
                    // "VERB" is sent as five bytes.
                    sendBuffer = Encoding.ASCII.GetBytes(cmd + "\r");

                    ConnectionStream.Write( sendBuffer, 0, sendBuffer.Length );
                }
            }
            catch( IOException ex ) {

                // An IOException reports an error and disposes the whole transfer; nothing is
                // thrown to the caller.
                OnExecption( ex );
            }
        }

        /// <summary>
        /// Start wating for a response. This will be done asynchronous.
        /// </summary>
        internal void GetResponse()
        {            
            cmdResponse = string.Empty;

            try
            {
                // Only the first byte is read asynchronously; ReceiveCallback reads the rest of
                // the reply synchronously on the thread that completes this read.
                ConnectionStream.BeginRead(readBuffer, 0, 1, new AsyncCallback(ReceiveCallback), null);
            }
            catch (IOException e)
            {
                OnExecption(e);
            }
            catch (ObjectDisposedException)
            { // do nothing - this can happend if connection is intentionally closed - because it is too slow.
            }
        }

        /// <summary>
        /// This method is called by the internal system after the response is fully received.
        /// Than we can analyse and react to it.
        /// </summary>
        private void ReceiveCallback(IAsyncResult result)
        {
            char c;

            char untilTest = '>';
            int num = 0;
            try
            {
                num = ConnectionStream.EndRead(result);
                if (num == 0)
                {
                    throw new EndOfStreamException();
                }

                // The first character selects the reply format. Each branch that matches reads a
                // fixed number of further bytes, hands the text to the state and returns at once.
                c = Convert.ToChar(readBuffer[0]);

                #region check for finished commands
                // <- UMB structure

                if (c.Equals('T'))
                {//There is just one character that has to be received
                    if (ConnectionStream.ReadAtLeast(readBufferT, 7, false) != 0)
                    {
                        cmdResponse += c;
                        cmdResponse += System.Text.Encoding.UTF8.GetString(readBufferT);

                        // For an eight-character 'T' reply, an 'i' at index 4 means one more byte
                        // follows, and a '7' at index 5 of that longer text means one more after
                        // that.
                        if (cmdResponse[4].Equals('i'))
                        { // UMB trans with one data value
                            cmdResponse += ReadChar();

                            if (cmdResponse[5].Equals('7'))
                            { // data value with right format [01..FF]
                                cmdResponse += ReadChar();
                            }
                        }
                        state.OnCommand(cmdResponse);
                        return;
                    }

                }
                else if (c.Equals('A'))
                {
                    if (ConnectionStream.ReadAtLeast(readBufferACK, 2, false) != 0)
                    {
                        cmdResponse += c;
                        cmdResponse += System.Text.Encoding.UTF8.GetString(readBufferACK);

                        state.OnCommand(cmdResponse);
                        return;
                    }

                }
                else if (c.Equals('F'))
                {//Checkum ok
                    if (ConnectionStream.ReadAtLeast(readBufferF, 3, false) != 0)
                    {
                        cmdResponse += c;
                        cmdResponse += System.Text.Encoding.UTF8.GetString(readBufferF);

                        state.OnCommand(cmdResponse);
                        return;
                    }

                }
                else if (c.Equals('S'))
                {//SMU loading completed
                    if (ConnectionStream.ReadAtLeast(readBufferS, 8, false) != 0)
                    {
                        cmdResponse += c;
                        cmdResponse += System.Text.Encoding.UTF8.GetString(readBufferS);

                        state.OnCommand(cmdResponse);
                        return;
                    }
                }

                if (c.Equals('L'))
                { //Load Commands which end with a LBUS> or LSMU> / LSIG> / LPRO> / LAPP> (?\r\nERROR)
                    if (ConnectionStream.ReadAtLeast(readBufferL, 3, false) != 0)
                    {
                        cmdResponse += c;

                        cmdResponse += System.Text.Encoding.UTF8.GetString(readBufferL);

                        if (cmdResponse.Equals("LBUS") || cmdResponse.Equals("LSMU") || cmdResponse.Equals("LSIG") ||
                            cmdResponse.Equals("LAPP") || cmdResponse.Equals("LPRO") || cmdResponse.Equals("SAPP"))
                        {
                            // For the listed load commands, bytes are appended until the text
                            // contains ">\r\n", stopping early as soon as a '?' appears.
                            while (!cmdResponse.Contains(">\r\n"))
                            {   //ACK received, now read until LOAD> (echo/echo/Load\r\n> structure)
                                cmdResponse += ReadChar();

                                if (cmdResponse.Contains("?"))
                                {
                                    break;
                                }
                            }
                            state.OnCommand(cmdResponse);
                            return;
                        }
                    }
                }

                if (c.Equals('R'))
                { //Reset command which is answered with RESO
                    if (ConnectionStream.ReadAtLeast(readBufferL, 3, false) != 0)
                    {
                        cmdResponse += c;

                        cmdResponse += System.Text.Encoding.UTF8.GetString(readBufferL);

                        // Only the exact text "RESO" is dispatched here; any other 'R' reply falls
                        // through to the read-until-'>' loop.
                        if (cmdResponse.Equals("RESO"))
                        {
                            state.OnCommand(cmdResponse);
                            return;
                        }
                    }
                    else
                    {
                        // If no bytes follow the 'R', an error with code 94 is raised and the code
                        // below still reads until '>'.
                        RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.GetResponseError));
                    }
                }
                else
                    untilTest = '>';
                
                #endregion

                #region receive everything that needs to be

                // Fallback for every reply not dispatched above: bytes are read one at a time
                // until '>', which is kept at the end of the text passed to OnCommand.
                // An 'L' or 'R' reply that matched no command already holds its first four
                // characters, so the loop goes on from the last of them.
                if (cmdResponse.Length > 0)
                {
                    c = cmdResponse[cmdResponse.Length - 1];
                    cmdResponse = cmdResponse.Remove(cmdResponse.Length - 1);
                }
                while (!c.Equals(untilTest))
                {  // Character has not arrived completely
                    cmdResponse += c;
                    c = ReadChar();
                }

                cmdResponse += c;
                state.OnCommand(cmdResponse);

                #endregion
            }
            catch (IOException e)
            {
                OnExecption(e);
            }
            catch (ObjectDisposedException)
            { // do nothing - this can happend if connection is intentionally closed - because it is too slow.

            }
        }

        /// <summary>
        /// Reads one character of a reply; the end of the stream, where ReadByte gives -1, throws.
        /// </summary>
        internal char ReadChar()
        {
            int ret = ConnectionStream.ReadByte();
            if (ret < 0)
            {
                throw new EndOfStreamException();
            }
            return Convert.ToChar(ret);
        }

        /// <summary>
        /// When a SocketException is inside the exception, its own code and message are used;
        /// otherwise the code is 94 with the outer message. Either way the transfer is disposed
        /// afterwards.
        /// </summary>
        private void OnExecption(Exception ex) {

            int errorCode = (int)TransferXENAXError.ErrorNr.GetResponseError;
            string message;

            if ( ex.InnerException is SocketException ) {

                SocketException se = (SocketException)ex.InnerException;
                errorCode = se.ErrorCode;
                message = se.Message;
            }
            else {

                message = ex.Message;
            }

            RaiseOnError(new TransferXENAXError(errorCode, message));

            Dispose();
        }

        /// <summary>
        /// The TransferXENAXError will only be passed  up if it is a more critical error as the one before so that not
        /// everything from DetectBootloader is passed up also not everything from FallbackErrorCode.
        /// </summary>
        /// <param name="error">The new error</param>
        internal void RaiseOnError(TransferXENAXError error)
        {
            if (OnError != null)
            {
                // Passes an error on when its code is above the last one and below 100, when it is
                // below 84, or when the last one is still 84. For example, after 96 a new 85 is
                // held back, and a socket code such as 10054 only passes while the last code is
                // still 84.
                if ((oldError.ErrorCode < error.ErrorCode && error.ErrorCode < (int)TransferXENAXError.ErrorNr.LastEntryError) || error.ErrorCode < (int)TransferXENAXError.ErrorNr.FirstEntryError || oldError.ErrorCode == (int)TransferXENAXError.ErrorNr.FirstEntryError)
                {
                    OnError(this, error);
                }
            }
            //Old Version only works with Firmware load or line count = 8
            if(StartCmd == "RESO")
                RaiseOnFinished();
            else if (AllFiles != null && AllFiles[0] != null && AllFiles[0].Count > 0 && AllFiles[0][0] == "n/a")
                RaiseOnFinished();
            
            // Recorded even when the error was held back, so the filter always compares against
            // the latest error.
            oldError = error;
        }

        internal void RaiseOnProgress(int lineTransferred)
        {
            if (OnProgress != null)
            {
                OnProgress(this, new TransferXENAXProgress((lineTransferred + alreadyTransferdLins), allLineCount));
            }
        }

        internal void RaiseOnFinished()
        {
            if (OnFinished != null)
            {
                OnFinished(this);
            }
        }

        /// <summary>
        /// Moves to the next section. The finished section's count must be added before AllLines is
        /// replaced, and the caller must make sure FileIndex + 1 is still inside AllFiles.
        /// </summary>
        internal void IncreaseFile()
        {
            FileIndex = FileIndex + 1;
            alreadyTransferdLins = alreadyTransferdLins + AllLines.Count;
            AllLines = AllFiles[FileIndex];
            Debug.WriteLine(allLineCount.ToString());
            Debug.WriteLine(alreadyTransferdLins.ToString());
            Debug.WriteLine(FileIndex.ToString());
        }

        #region ITransfer interface implementation

        public event XenaxDataProgressHandler OnProgress;
        public event XenaxDataEventHandler OnFinished;
        public event XenaxDataErrorHandler OnError;

        public object UserContext { get; set; }

        /// <summary>
        /// Used to start this program.
        /// </summary>
        /// <param name="data">A List that contains all the lines that have to be loaded to the Xenax.</param>
        public void Start(object data) {
            // The argument must be a List<List<string>>; any other type makes the cast throw.
            Start((List<List<string>>)data);
        }

        public void Start(List<List<string>> data ) {

            // data must contain at least one element. A null list or a null first section is
            // reported as an error and leaves WasStarted false, so Start can be called again.
            if (data == null || data[0] == null)
            {
                RaiseOnError(new TransferXENAXError((int)TransferXENAXError.ErrorNr.PathIsNull));
            }
            else 
            { 
                if( WasStarted ) {

                    throw new InvalidOperationException(
                            "This transfer has already been started.");
                }

                WasStarted = true;
                AllFiles = data;
                AllLines = AllFiles[0];
                FileIndex = 0;

                // allLineCount covers every section, the first included, and is summed only here.
                foreach (var list in AllFiles)
                    allLineCount += list.Count;
                // OnStart runs under the lock, so timer ticks that arrive meanwhile are skipped.
                lock( this ) {

                    state.OnStart();
                }
            }
        }

        public void Cancel() {

            // Delegates to the current state; BaseState reports the cancel and moves to Closed,
            // which disposes this transfer.
            state.OnCancel();
        }

        #endregion

        
        /// <summary>
        /// Stops the timer and closes the connection to the Xenax.
        /// </summary>
        public virtual void Dispose()
        {  
            // Takes the same lock as the timer callback and Start, so a tick cannot run in the
            // middle of closing.
            lock( this ) {

                if( timer != null ) {
                    timer.Dispose();
                }
                
                if( ConnectionStream != null ) {
                    try
                    {
                        if (SerialConnection != null && SerialConnection.IsOpen)
                        {
                            SerialConnection.DiscardOutBuffer();
                        }
                        if (UseTcpConnection)
                        {
                            NetworkStream tempSr = ConnectionStream as NetworkStream;
                            // Remaining TCP input is read off in 4 KB blocks until none is left,
                            // and only then is the stream closed.
                            while (tempSr.DataAvailable)
                                tempSr.Read(new byte[1024 * 4], 0, 1024 * 4);
                        }
                        // An ObjectDisposedException is ignored because the stream may already
                        // have been closed, for example by Close_TCP; an IOException from a broken
                        // connection too, so the connections below are still closed.
                        ConnectionStream.Close();
                    }
                    catch (System.ObjectDisposedException)
                    {
                        // do nothing
                    }
                    catch (IOException)
                    {
                        // do nothing
                    }
                }

                if( TcpConnection != null ) {

                    TcpConnection.Close();
                }

                if (SerialConnection != null)
                {
                    SerialConnection.Close();
                }
            } // end lock
        }
    }
}
