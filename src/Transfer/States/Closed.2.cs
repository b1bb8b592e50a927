/*
 * Terminal state whose entry disposes the owning Transfer.
 */
namespace TransferXENAXData.Transfer.States
{
    internal class Closed : BaseState
    {
        public override void OnStateEnter()
        {
            Context.Dispose();
        }
    }
}
