namespace TransferXENAXData.Transfer
{
    using System.Net;

    /// <summary>
    /// Initial state to load the application on the Xenax via TCP
    /// </summary>
    internal class LoadApplication : Transfer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoadApplication" /> class.
        /// </summary>
        /// <param name="ipEnd">The ip end.</param>
        public LoadApplication(IPEndPoint ipEnd)
            : base(ipEnd, new States.StartLoadAppState(), "LAPP", 2, 800)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadApplication" /> class.
        /// </summary>
        /// <param name="ipEnd">The ip end.</param>
        /// <param name="useHTTP">if set to <c>true</c> [use HTTP].</param>
        public LoadApplication(IPEndPoint ipEnd, bool useHTTP)
            : base(ipEnd, new States.StartLoadApp48(), "LAPP", 2, 800, useHTTP)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoadApplication" /> class.
        /// </summary>
        /// <param name="cPort">
        /// COM-Port.
        /// </param>
        /// <param name="baudRate">
        /// The baud rate.
        /// </param>
        public LoadApplication(string cPort, int baudRate)
            : base(cPort, baudRate, new States.StartLoadAppState(), "LAPP", 2, 800)
        {
        }
    }
}
