/*
 * Final state: entering it disposes the transfer, which stops the timer and closes every
 * connection.
 */
namespace TransferXENAXData.Transfer.States
{
	/// <summary>
	/// The final state where the methode Dispose will be called. After that nothing can be
    /// done with this instance anymore.
	/// </summary>
	class Closed : BaseState 
	{
		public override void OnStateEnter()
		{
			Context.Dispose();
		}
    }
}
