/*
 * Registers with the server under its id and raises a plain Complete event for each "Complete"
 * response, passing outputs through unchanged. It keeps no per-Guid subscriber lists, and the
 * handler id is ignored.
 */
namespace Keysight.PhysicsJson.RequestTypesList
{
	using System;
	using System.Threading;
	using JsonNet;
	using Agilent.Physics;
	using Agilent.Physics.RequestTypesList;

	internal class RequestTypesListAlgorithm : PhysicsAlgorithm, IRequestTypesEvents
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

		public RequestTypesListAlgorithm(Guid id, PhysicsJsonServer server) :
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
