namespace TransferXENAXData.Transfer
{
    using System.Net;

    /// <summary>
    /// Initial state for getting the application from the Xenax via TCP
    /// </summary>
    internal class GetApplication : Transfer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetApplication" /> class.
        /// </summary>
        /// <param name="ipEnd">The ip end.</param>
        public GetApplication(IPEndPoint ipEnd)
            : base(ipEnd, new States.StartGetAppStateTcp(), "SAPP", 2, 800)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GetApplication" /> class.
        /// </summary>
        /// <param name="ipEnd">The ip end.</param>
        /// <param name="useHTTP">if set to <c>true</c> [use HTTP].</param>
        public GetApplication(IPEndPoint ipEnd, bool useHTTP)
            : base(ipEnd, new States.StartGetAppStateHttp(), "SAPP", 2, 800, useHTTP)
        {
        }
    }
}
