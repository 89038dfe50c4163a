/*
 * Client-side proxy for an alignment algorithm identified by a Guid. Each query method sends a
 * synchronous request named after itself to the server and casts the returned value. The server's
 * asynchronous "Complete", "Begin" and "End" responses reach OnComplete, OnBegin and OnEnd through
 * the response-handler table. Each of these fans the response out to handlers that subscribers
 * registered under their own Guid. The three subscriber dictionaries are shared by the Add, Remove
 * and dispatch methods, and each dictionary is locked on itself.
 */
namespace Keysight.PhysicsJson.Alignment
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using JsonNet;
	using Agilent.SAPhysics.Alignment;

	abstract internal class AlignmentAlgorithm : PhysicsAlgorithm, IAlignmentEventsAlgorithm, Agilent.Physics.IPhysicsAlignmentAlgorithm3, Agilent.Physics.IPhysicsAlignmentAlgorithm2, Agilent.Physics.IPhysicsAlignmentAlgorithm
	{
		/// <summary>
		/// Complete handlers grouped by subscriber Guid, and a Guid may hold several handlers. The
		/// dictionary object is the lock for every read and write of it and of its lists, and
		/// JsonIgnore keeps it out of serialization.
		/// </summary>
		[JsonIgnore]
		protected Dictionary<Guid, List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid, List<CompleteEventHandler>>();
		/// <summary>
		/// Same layout and locking as CompleteSubscribers, but for Begin responses.
		/// </summary>
		[JsonIgnore]
		protected Dictionary<Guid, List<EventHandler>> BeginSubscribers = new Dictionary<Guid, List<EventHandler>>();
		/// <summary>
		/// Same layout and locking as CompleteSubscribers, but for End responses.
		/// </summary>
		[JsonIgnore]
		protected Dictionary<Guid, List<EventHandler>> EndSubscribers = new Dictionary<Guid, List<EventHandler>>();

		/// <summary>
		/// Guid.Empty broadcasts to every subscriber Guid, and any other id reaches only the
		/// handlers stored under that id. For example, with A and B under g1 and C under g2,
		/// OnComplete(g1) calls A and then B, while OnComplete(Guid.Empty) calls A, B and C.
		/// </summary>
		protected virtual void OnComplete(Guid id, object outputs)
		{
			if (id == Guid.Empty)
			{
				Dictionary<Guid, List<CompleteEventHandler>> snapshot = null;

				lock (this.CompleteSubscribers)
				{
					// Handlers run outside the lock, so they can add or remove subscriptions
					// without deadlocking or invalidating this enumeration.
					snapshot = new Dictionary<Guid, List<CompleteEventHandler>>(this.CompleteSubscribers);
				}

				foreach (var keyValue in snapshot)
				{
					List<CompleteEventHandler> handlers = null;

					lock (this.CompleteSubscribers)
					{
						// The dictionary copy still shares the live lists, so each list is copied
						// again under the lock before it is walked.
						handlers = new List<CompleteEventHandler>(keyValue.Value);
					}

					foreach (CompleteEventHandler d in handlers)
					{
						// A non-EventArgs outputs value arrives as null. A handler that throws
						// stops the remaining handlers, and the exception leaves this method.
						d.Invoke(this, outputs as EventArgs);
					}
				}
			}
			else
			{
				List<CompleteEventHandler> snapshot = null;

				lock (this.CompleteSubscribers)
				{
					// An id with no subscribers is silently ignored.
					if (this.CompleteSubscribers.ContainsKey(id))
					{
						snapshot = new List<CompleteEventHandler>(this.CompleteSubscribers[id]);
					}
				}

				if (snapshot != null)
				{
					foreach (CompleteEventHandler d in snapshot)
					{
						d.Invoke(this, outputs as EventArgs);
					}
				}
			}
		}

		/// <summary>
		/// Same snapshot and fan-out rules as OnComplete, applied to BeginSubscribers.
		/// </summary>
		protected virtual void OnBegin(Guid id, object outputs)
		{
			if (id == Guid.Empty)
			{
				Dictionary<Guid, List<EventHandler>> snapshot = null;

				lock (this.BeginSubscribers)
				{
					snapshot = new Dictionary<Guid, List<EventHandler>>(this.BeginSubscribers);
				}

				foreach (var keyValue in snapshot)
				{
					List<EventHandler> handlers = null;

					lock (this.BeginSubscribers)
					{
						handlers = new List<EventHandler>(keyValue.Value);
					}

					foreach (EventHandler d in handlers)
					{
						d.Invoke(this, outputs as EventArgs);
					}
				}
			}
			else
			{
				List<EventHandler> snapshot = null;

				lock (this.BeginSubscribers)
				{
					if (this.BeginSubscribers.ContainsKey(id))
					{
						snapshot = new List<EventHandler>(this.BeginSubscribers[id]);
					}
				}

				if (snapshot != null)
				{
					foreach (EventHandler d in snapshot)
					{
						d.Invoke(this, outputs as EventArgs);
					}
				}
			}
		}

		/// <summary>
		/// Same snapshot and fan-out rules as OnComplete, applied to EndSubscribers.
		/// </summary>
		protected virtual void OnEnd(Guid id, object outputs)
		{
			if (id == Guid.Empty)
			{
				Dictionary<Guid, List<EventHandler>> snapshot = null;

				lock (this.EndSubscribers)
				{
					snapshot = new Dictionary<Guid, List<EventHandler>>(this.EndSubscribers);
				}

				foreach (var keyValue in snapshot)
				{
					List<EventHandler> handlers = null;

					lock (this.EndSubscribers)
					{
						handlers = new List<EventHandler>(keyValue.Value);
					}

					foreach (EventHandler d in handlers)
					{
						d.Invoke(this, outputs as EventArgs);
					}
				}
			}
			else
			{
				List<EventHandler> snapshot = null;

				lock (this.EndSubscribers)
				{
					if (this.EndSubscribers.ContainsKey(id))
					{
						snapshot = new List<EventHandler>(this.EndSubscribers[id]);
					}
				}

				if (snapshot != null)
				{
					foreach (EventHandler d in snapshot)
					{
						d.Invoke(this, outputs as EventArgs);
					}
				}
			}
		}

		public AlignmentAlgorithm(Guid id, PhysicsJsonServer server) :
			base(id, server)
		{
			// The name-to-handler table is filled before this object is registered with the server
			// under m_id.
			this.InitializeResponseHandler();
			m_server.RegisterAlgorithm(m_id, new WaitCallback(this.AsyncResponseHandler));
		}

		private void InitializeResponseHandler()
		{
			m_responseHandlers.Add("Complete", OnComplete);
			m_responseHandlers.Add("Begin", OnBegin);
			m_responseHandlers.Add("End", OnEnd);
		}

		public virtual string AlignmentGroup()
		{
			// Each query blocks on a sync request, and the ReturnVal must already be of the cast
			// type, or the cast throws.
			return (string)m_server.MakeSyncRequest(new PhysicsJsonRequest(this.m_id, "AlignmentGroup", null)).ReturnVal;
		}
		public virtual string AlignmentName()
		{
			return (string)m_server.MakeSyncRequest(new PhysicsJsonRequest(this.m_id, "AlignmentName", null)).ReturnVal;
		}
		public virtual bool IsAlignAllNow()
		{
			return (bool)m_server.MakeSyncRequest(new PhysicsJsonRequest(this.m_id, "IsAlignAllNow", null)).ReturnVal;
		}
		public virtual bool IsPowerUpAlign()
		{
			return (bool)m_server.MakeSyncRequest(new PhysicsJsonRequest(this.m_id, "IsPowerUpAlign", null)).ReturnVal;
		}
		public virtual bool IsScheduledAlignment()
		{
			return (bool)m_server.MakeSyncRequest(new PhysicsJsonRequest(this.m_id, "IsScheduledAlignment", null)).ReturnVal;
		}
		public virtual bool AlignmentRequired(Agilent.Physics.ITimeTemperatureStamp stamp)
		{
			// The stamp is sent as the only element of the request's argument array.
			return (bool)m_server.MakeSyncRequest(new PhysicsJsonRequest(this.m_id, "AlignmentRequired", new object[] { stamp })).ReturnVal;
		}
		public virtual string CoupledAlignments()
		{
			return (string)m_server.MakeSyncRequest(new PhysicsJsonRequest(this.m_id, "CoupledAlignments", null)).ReturnVal;
		}
		public virtual void ForceAutoAlignment()
		{
			// The returned value is discarded, so the call only waits for the server to finish.
			m_server.MakeSyncRequest(new PhysicsJsonRequest(this.m_id, "ForceAutoAlignment", null));
		}
		public virtual bool IsRequiredPowerUpAlign()
		{
			return (bool)m_server.MakeSyncRequest(new PhysicsJsonRequest(this.m_id, "IsRequiredPowerUpAlign", null)).ReturnVal;
		}

		/// <summary>
		/// Creates the Guid's list on first use and appends even if the handler is already there. A
		/// handler added twice runs twice. A handler stored under Guid.Empty is reached only by
		/// broadcasts.
		/// </summary>
		public virtual void AddCompleteEventHandler(CompleteEventHandler d, Guid guid)
		{
			lock (this.CompleteSubscribers)
			{
				List<CompleteEventHandler> list = null;

				if (this.CompleteSubscribers.ContainsKey(guid))
				{
					list = this.CompleteSubscribers[guid];
				}
				else
				{
					list = new List<CompleteEventHandler>();
					this.CompleteSubscribers.Add(guid, list);
				}
				list.Add(d);
			}
		}

		public virtual void RemoveCompleteEventHandler(CompleteEventHandler d, Guid guid)
		{
			lock (this.CompleteSubscribers)
			{
				if (this.CompleteSubscribers.ContainsKey(guid))
				{
					var list = this.CompleteSubscribers[guid];
					// Removes just one copy, the most recently added one, so a handler added twice
					// needs two removals.
					int index = list.LastIndexOf(d);
					if (index >= 0)
					{
						list.RemoveAt(index);
					}
					// Dropping the empty list keeps the dictionary holding only Guids that still
					// have handlers.
					if (list.Count == 0)
					{
						this.CompleteSubscribers.Remove(guid);
					}
				}
			}
		}

		/// <summary>
		/// Same rules as AddCompleteEventHandler, for Begin handlers.
		/// </summary>
		public virtual void AddBeginEventHandler(System.EventHandler d, Guid guid)
		{
			lock (this.BeginSubscribers)
			{
				List<EventHandler> list = null;

				if (this.BeginSubscribers.ContainsKey(guid))
				{
					list = this.BeginSubscribers[guid];
				}
				else
				{
					list = new List<EventHandler>();
					this.BeginSubscribers.Add(guid, list);
				}
				list.Add(d);
			}
		}

		public virtual void RemoveBeginEventHandler(EventHandler d, Guid guid)
		{
			lock (this.BeginSubscribers)
			{
				if (this.BeginSubscribers.ContainsKey(guid))
				{
					var list = this.BeginSubscribers[guid];
					int index = list.LastIndexOf(d);
					if (index >= 0)
					{
						list.RemoveAt(index);
					}
					if (list.Count == 0)
					{
						this.BeginSubscribers.Remove(guid);
					}
				}
			}
		}

		public virtual void AddEndEventHandler(System.EventHandler d, Guid guid)
		{
			lock (this.EndSubscribers)
			{
				List<EventHandler> list = null;

				if (this.EndSubscribers.ContainsKey(guid))
				{
					list = this.EndSubscribers[guid];
				}
				else
				{
					list = new List<EventHandler>();
					this.EndSubscribers.Add(guid, list);
				}
				list.Add(d);
			}
		}

		/// <summary>
		/// Same rules as RemoveCompleteEventHandler, for End handlers.
		/// </summary>
		public virtual void RemoveEndEventHandler(EventHandler d, Guid guid)
		{
			lock (this.EndSubscribers)
			{
				if (this.EndSubscribers.ContainsKey(guid))
				{
					var list = this.EndSubscribers[guid];
					int index = list.LastIndexOf(d);
					if (index >= 0)
					{
						list.RemoveAt(index);
					}
					if (list.Count == 0)
					{
						this.EndSubscribers.Remove(guid);
					}
				}
			}
		}
	}
}
