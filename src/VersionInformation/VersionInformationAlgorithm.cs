/*
 * Proxy that registers with the server under its id and fans each "Complete" response out to
 * handlers grouped by subscriber Guid. It follows the same scheme as the alignment proxies, but
 * for one event only. Guid.Empty broadcasts to every group, and any other id reaches only its own
 * group. Handlers run on copies taken under the dictionary's lock, so they may subscribe or
 * unsubscribe while being called.
 */
namespace Keysight.PhysicsJson.VersionInformation
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using JsonNet;
	using Agilent.SAPhysics.VersionInformation;

	internal class VersionInformationAlgorithm : PhysicsAlgorithm, IVersionInformationEventsAlgorithm
	{
		/// <summary>
		/// Locked on itself for every access, and JsonIgnore keeps it out of serialization.
		/// </summary>
		[JsonIgnore]
		protected Dictionary<Guid, List<CompleteHandler>> CompleteSubscribers = new Dictionary<Guid, List<CompleteHandler>>();

		public VersionInformationAlgorithm(Guid id, PhysicsJsonServer server) :
			base(id, server)
		{
			this.InitializeResponseHandler();
			m_server.RegisterAlgorithm(m_id, new WaitCallback(this.AsyncResponseHandler));
		}
			
		private void InitializeResponseHandler()
		{
			m_responseHandlers.Add("Complete", OnComplete);
		}

		/// <summary>
		/// A non-EventArgs outputs value reaches handlers as null. An unknown id calls nothing, and
		/// a throwing handler stops the rest.
		/// </summary>
		protected virtual void OnComplete(Guid id, object outputs)
		{
			if (id == Guid.Empty)
			{
				Dictionary<Guid, List<CompleteHandler>> snapshot = null;

				lock (this.CompleteSubscribers)
				{
					snapshot = new Dictionary<Guid, List<CompleteHandler>>(this.CompleteSubscribers);
				}

				foreach (var keyValue in snapshot)
				{
					List<CompleteHandler> handlers = null;

					lock (this.CompleteSubscribers)
					{
						handlers = new List<CompleteHandler>(keyValue.Value);
					}

					foreach (CompleteHandler d in handlers)
					{
						d.Invoke(this, outputs as EventArgs);
					}
				}
			}
			else
			{
				List<CompleteHandler> snapshot = null;

				lock (this.CompleteSubscribers)
				{
					if (this.CompleteSubscribers.ContainsKey(id))
					{
						snapshot = new List<CompleteHandler>(this.CompleteSubscribers[id]);
					}
				}

				if (snapshot != null)
				{
					foreach (CompleteHandler d in snapshot)
					{
						d.Invoke(this, outputs as EventArgs);
					}
				}
			}
		}

		/// <summary>
		/// Duplicates are kept, so a handler added twice runs twice per matching response.
		/// </summary>
		public virtual void AddCompleteEventHandler(CompleteHandler d, Guid guid)
		{
			lock (this.CompleteSubscribers)
			{
				List<CompleteHandler> list = null;

				if (this.CompleteSubscribers.ContainsKey(guid))
				{
					list = this.CompleteSubscribers[guid];
				}
				else
				{
					list = new List<CompleteHandler>();
					this.CompleteSubscribers.Add(guid, list);
				}
				list.Add(d);
			}
		}

		public virtual void RemoveCompleteEventHandler(CompleteHandler d, Guid guid)
		{
			lock (this.CompleteSubscribers)
			{
				if (this.CompleteSubscribers.ContainsKey(guid))
				{
					var list = this.CompleteSubscribers[guid];
					// Only the last matching copy goes, and a Guid left with no handlers is
					// dropped from the dictionary.
					int index = list.LastIndexOf(d);
					if (index >= 0)
					{
						list.RemoveAt(index);
					}
					if (list.Count == 0)
					{
						this.CompleteSubscribers.Remove(guid);
					}
				}
			}
		}
	}
}
