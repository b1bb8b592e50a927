/*
 * Callbacks a transfer state receives from its owning Transfer context.
 */
namespace TransferXENAXData.Transfer.States
{
    internal interface ITransferState
    {
        Transfer Context { get; set; }
        void OnStateEnter();
        void OnStart();
        void OnCancel();
        void OnTimer();
        void OnCommand(string cmd);
    }
}
