/*
 * Registers with the server under its id and raises a plain Complete event for each "Complete"
 * response, passing outputs through unchanged. Unlike the alignment proxies, it keeps no per-Guid
 * subscriber lists, and the handler id is ignored.
 */
namespace Keysight.PhysicsJson.AlignmentsList
{
	using System;
	using System.Threading;
	using JsonNet;
	using Agilent.Physics;
	using Agilent.Physics.AlignmentsList;

	internal class AlignmentsListAlgorithm : PhysicsAlgorithm, IAlignmentsListEvents
	{
		public virtual event CompleteHandler Complete;

		/// <summary>
		/// With no subscribers the response is dropped.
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

		public AlignmentsListAlgorithm(Guid id, PhysicsJsonServer server) :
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
