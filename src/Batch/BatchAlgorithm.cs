/*
 * Registers with the server under its id, after mapping "Complete" responses to OnComplete, and
 * exposes a Complete event for subscribers.
 */
namespace Keysight.PhysicsJson.Batch
{
	using System;
	using System.Threading;
	using JsonNet;
	using Agilent.Physics;
	using Agilent.Physics.Batch;

	internal partial class BatchAlgorithm : PhysicsAlgorithm, IBatchEvents
	{
		public virtual event CompleteEventHandler Complete;

		public BatchAlgorithm(Guid id, PhysicsJsonServer server) : 
			base(id, server)
		{
			this.InitializeResponseHandler();
			m_server.RegisterAlgorithm(m_id, new WaitCallback(this.AsyncResponseHandler));
		}

		private void InitializeResponseHandler()
		{
			m_responseHandlers.Add("Complete", OnComplete);
		}
	}
}
