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
			// read once: the last subscriber may leave on another thread after the check
			var complete = this.Complete;
			if (complete != null)
			{
				complete(this, outputs);
			}
		}
	}
}
