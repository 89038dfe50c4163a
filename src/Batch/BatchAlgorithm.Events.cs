namespace Keysight.PhysicsJson.Batch
{
	using System;

	internal partial class BatchAlgorithm
	{
		/// <summary>
		/// The handler ID is ignored; every subscriber to Complete is notified.
		/// </summary>
		protected virtual void OnComplete(Guid handlerID, object outputs)
		{
			if (this.Complete != null)
			{
				Complete(this, outputs);
			}
		}
	}
}
