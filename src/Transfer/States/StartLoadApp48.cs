using System.IO.Ports;

namespace TransferXENAXData.Transfer.States
{
    /// <summary>
    /// Starts the HTTP application upload directly, without opening a connection in this
    /// state.
    /// </summary>
    internal class StartLoadApp48 : BaseState
    {
        public override void OnStart()
        {
            Context.SetState(new DownloadStateApp48());
        }
    }
}
