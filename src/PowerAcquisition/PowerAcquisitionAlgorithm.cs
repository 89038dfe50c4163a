/*
 * Delivers asynchronous server responses to subscribers of four event kinds: Complete, NewData,
 * Trigger and WaitForTrigger. The constructor maps each response name to its On* method in
 * m_responseHandlers, then registers AsyncResponseHandler with the server under m_id. Each kind
 * keeps its own table from subscriber Guid to handler list, and that table is also the lock object
 * for its Add, Remove and On* methods. The On* methods copy the handlers they need while holding
 * the lock, then call them after releasing it. A Guid.Empty id reaches every subscriber of that
 * kind, and any other id reaches only that Guid's handlers.
 */
using System;
using System.Collections.Generic;
using JsonNet;
using Agilent.SAPhysics.PowerAcquisition;
using Agilent.Physics;

namespace Keysight.PhysicsJson.PowerAcquisition
{
	class PowerAcquisitionAlgorithm : PhysicsAlgorithm, IPowerAcquisitionEventsAlgorithm
	{
		/// <summary>
		/// Lists Complete handlers per subscriber Guid in registration order. The field is excluded
		/// from JSON and is also the lock for every access to it.
		/// </summary>
		[JsonIgnore()]
		protected Dictionary<Guid, List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid, List<CompleteEventHandler>>();
		[JsonIgnore()]
		protected Dictionary<Guid, List<NewDataEventHandler>> NewDataSubscribers = new Dictionary<Guid, List<NewDataEventHandler>>();
		[JsonIgnore()]
		protected Dictionary<Guid, List<EventHandler>> TriggerSubscribers = new Dictionary<Guid, List<EventHandler>>();
		[JsonIgnore()]
		protected Dictionary<Guid, List<WaitForTriggerEventHandler>> WaitForTriggerSubscribers = new Dictionary<Guid, List<WaitForTriggerEventHandler>>();

		public PowerAcquisitionAlgorithm(Guid id, PhysicsJsonServer server) : base(id, server)
		{
			// The response table is filled before the server receives the callback, so all four
			// names are mapped when registration happens.
			InitializeResponseHandler();
			m_server.RegisterAlgorithm(m_id, AsyncResponseHandler);
		}
		private void InitializeResponseHandler ()
		{
			// Dictionary.Add throws on a repeated key, so this method can run only once per
			// instance.
			m_responseHandlers.Add("Complete", OnComplete);
			m_responseHandlers.Add("NewData", OnNewData);
			m_responseHandlers.Add("Trigger", OnTrigger);
			m_responseHandlers.Add("WaitForTrigger", OnWaitForTrigger);
		}
		
		/// <summary>
		/// Guid.Empty broadcasts to every subscriber Guid. Any other id reaches only that Guid, and
		/// an unknown id does nothing.
		/// </summary>
		protected virtual void OnComplete(Guid id, object outputs) 
		{
			if (id == Guid.Empty)
			{
				Dictionary<Guid, List<CompleteEventHandler>> subscribers = null;
				lock (CompleteSubscribers)
				{
					// Enumerating a snapshot lets handlers add or remove subscribers during the
					// broadcast without changing the dictionary being iterated. The copy still
					// shares the live lists.
					subscribers = new Dictionary<Guid, List<CompleteEventHandler>>(CompleteSubscribers);
				}
				foreach (var kvp in subscribers)
				{
					List<CompleteEventHandler> listeners = null;
					// The snapshot shares the live lists, so each list is copied under the lock as
					// well. If a Guid's last handler was removed after the snapshot, its detached
					// list is empty and nothing runs.
					lock (CompleteSubscribers)
					{
						listeners = new List<CompleteEventHandler>(kvp.Value);
					}
					foreach (var eh in listeners) {
						// The `as` cast turns an outputs value that is not EventArgs into null.
						// Handlers run on the calling thread, and an exception from one stops the
						// rest.
						eh(this, outputs as System.EventArgs);
					}
				}

			}
			else
			{
				List<CompleteEventHandler> listeners = null;
				lock (CompleteSubscribers)
				{
					if (CompleteSubscribers.ContainsKey(id))
					{
						// Copying lets a handler unsubscribe itself while the loop below is still
						// running.
						listeners = new List<CompleteEventHandler>(CompleteSubscribers[id]);
					}
				}
				if (listeners != null)
				{
					foreach (var eh in listeners) {
						eh(this, outputs as System.EventArgs);
					}
				}
			}
		}
		/// <summary>
		/// Duplicates are not checked. A handler added twice under one Guid runs twice per event,
		/// and it takes two Remove calls to silence it.
		/// </summary>
		public virtual void AddCompleteEventHandler(CompleteEventHandler d, Guid guid) 
		{
			lock (CompleteSubscribers) 
			{
				List<CompleteEventHandler> handlers;
				if (CompleteSubscribers.ContainsKey(guid))
				{
					handlers = CompleteSubscribers[guid];
				}
				else
				{
					// The list is created on first use, so the table never holds a Guid with no
					// handlers, matching the cleanup in Remove.
					handlers = new List<CompleteEventHandler>();
					CompleteSubscribers.Add(guid, handlers);
				}
				handlers.Add(d);
			}
		}
		public virtual void RemoveCompleteEventHandler(CompleteEventHandler d, Guid guid) 
		{
			lock (CompleteSubscribers) 
			{
				if (CompleteSubscribers.ContainsKey(guid))
				{
					var handlers = CompleteSubscribers[guid];
					// Removes only the most recent registration of d, so a handler added twice
					// stays subscribed once. A d that is not registered under guid is ignored.
					int index = handlers.LastIndexOf(d);
					if (index >= 0)
					{
						handlers.RemoveAt(index);
					}
					// Dropping the emptied list keeps the table to Guids that still have handlers,
					// so a later Add starts a fresh list.
					if (handlers.Count == 0) { CompleteSubscribers.Remove(guid); }
				}
			}
		}
		
		/// <summary>
		/// NewData uses the same dispatch as Complete: Guid.Empty broadcasts from a snapshot, any
		/// other id targets one Guid, and outputs arrive as EventArgs or null.
		/// </summary>
		protected virtual void OnNewData(Guid id, object outputs) 
		{
			if (id == Guid.Empty)
			{
				Dictionary<Guid, List<NewDataEventHandler>> subscribers = null;
				lock (NewDataSubscribers)
				{
					subscribers = new Dictionary<Guid, List<NewDataEventHandler>>(NewDataSubscribers);
				}
				foreach (var kvp in subscribers)
				{
					List<NewDataEventHandler> listeners = null;
					lock (NewDataSubscribers)
					{
						listeners = new List<NewDataEventHandler>(kvp.Value);
					}
					foreach (var eh in listeners) {
						eh(this, outputs as System.EventArgs);
					}
				}

			}
			else
			{
				List<NewDataEventHandler> listeners = null;
				lock (NewDataSubscribers)
				{
					if (NewDataSubscribers.ContainsKey(id))
					{
						listeners = new List<NewDataEventHandler>(NewDataSubscribers[id]);
					}
				}
				if (listeners != null)
				{
					foreach (var eh in listeners) {
						eh(this, outputs as System.EventArgs);
					}
				}
			}
		}
		/// <summary>
		/// Adding the same handler twice under one Guid gives two entries, and both run on each
		/// NewData event.
		/// </summary>
		public virtual void AddNewDataEventHandler(NewDataEventHandler d, Guid guid) 
		{
			lock (NewDataSubscribers) 
			{
				List<NewDataEventHandler> handlers;
				if (NewDataSubscribers.ContainsKey(guid))
				{
					handlers = NewDataSubscribers[guid];
				}
				else
				{
					handlers = new List<NewDataEventHandler>();
					NewDataSubscribers.Add(guid, handlers);
				}
				handlers.Add(d);
			}
		}
		public virtual void RemoveNewDataEventHandler(NewDataEventHandler d, Guid guid) 
		{
			lock (NewDataSubscribers) 
			{
				if (NewDataSubscribers.ContainsKey(guid))
				{
					var handlers = NewDataSubscribers[guid];
					// Removes the latest matching registration only; a d not present under guid is ignored.
					int index = handlers.LastIndexOf(d);
					if (index >= 0)
					{
						handlers.RemoveAt(index);
					}
					// Removing the last handler drops the Guid, so a later broadcast skips it.
					if (handlers.Count == 0) { NewDataSubscribers.Remove(guid); }
				}
			}
		}
		
		/// <summary>
		/// Trigger subscribers use plain EventHandler, but dispatch matches the other kinds, with a
		/// snapshot for Guid.Empty and a single list otherwise.
		/// </summary>
		protected virtual void OnTrigger(Guid id, object outputs) 
		{
			if (id == Guid.Empty)
			{
				Dictionary<Guid, List<EventHandler>> subscribers = null;
				lock (TriggerSubscribers)
				{
					subscribers = new Dictionary<Guid, List<EventHandler>>(TriggerSubscribers);
				}
				foreach (var kvp in subscribers)
				{
					List<EventHandler> listeners = null;
					lock (TriggerSubscribers)
					{
						listeners = new List<EventHandler>(kvp.Value);
					}
					foreach (var eh in listeners) {
						eh(this, outputs as System.EventArgs);
					}
				}

			}
			else
			{
				List<EventHandler> listeners = null;
				lock (TriggerSubscribers)
				{
					if (TriggerSubscribers.ContainsKey(id))
					{
						listeners = new List<EventHandler>(TriggerSubscribers[id]);
					}
				}
				if (listeners != null)
				{
					foreach (var eh in listeners) {
						eh(this, outputs as System.EventArgs);
					}
				}
			}
		}
		/// <summary>
		/// The Guid list is created on first registration, and duplicate handlers are kept as
		/// separate entries.
		/// </summary>
		public virtual void AddTriggerEventHandler(EventHandler d, Guid guid) 
		{
			lock (TriggerSubscribers) 
			{
				List<EventHandler> handlers;
				if (TriggerSubscribers.ContainsKey(guid))
				{
					handlers = TriggerSubscribers[guid];
				}
				else
				{
					handlers = new List<EventHandler>();
					TriggerSubscribers.Add(guid, handlers);
				}
				handlers.Add(d);
			}
		}
		public virtual void RemoveTriggerEventHandler(EventHandler d, Guid guid) 
		{
			lock (TriggerSubscribers) 
			{
				if (TriggerSubscribers.ContainsKey(guid))
				{
					var handlers = TriggerSubscribers[guid];
					// Removes the latest matching registration only; a d not present under guid is ignored.
					int index = handlers.LastIndexOf(d);
					if (index >= 0)
					{
						handlers.RemoveAt(index);
					}
					// An emptied Trigger list is removed together with its Guid.
					if (handlers.Count == 0) { TriggerSubscribers.Remove(guid); }
				}
			}
		}
		
		/// <summary>
		/// WaitForTrigger dispatch copies handlers under the lock and calls them outside it, so
		/// handlers may subscribe or unsubscribe safely during the call.
		/// </summary>
		protected virtual void OnWaitForTrigger(Guid id, object outputs) 
		{
			if (id == Guid.Empty)
			{
				Dictionary<Guid, List<WaitForTriggerEventHandler>> subscribers = null;
				lock (WaitForTriggerSubscribers)
				{
					subscribers = new Dictionary<Guid, List<WaitForTriggerEventHandler>>(WaitForTriggerSubscribers);
				}
				foreach (var kvp in subscribers)
				{
					List<WaitForTriggerEventHandler> listeners = null;
					lock (WaitForTriggerSubscribers)
					{
						listeners = new List<WaitForTriggerEventHandler>(kvp.Value);
					}
					foreach (var eh in listeners) {
						eh(this, outputs as System.EventArgs);
					}
				}

			}
			else
			{
				List<WaitForTriggerEventHandler> listeners = null;
				lock (WaitForTriggerSubscribers)
				{
					if (WaitForTriggerSubscribers.ContainsKey(id))
					{
						listeners = new List<WaitForTriggerEventHandler>(WaitForTriggerSubscribers[id]);
					}
				}
				if (listeners != null)
				{
					foreach (var eh in listeners) {
						eh(this, outputs as System.EventArgs);
					}
				}
			}
		}
		/// <summary>
		/// Registration order is kept, so handlers for one Guid run in the order they were added.
		/// </summary>
		public virtual void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid) 
		{
			lock (WaitForTriggerSubscribers) 
			{
				List<WaitForTriggerEventHandler> handlers;
				if (WaitForTriggerSubscribers.ContainsKey(guid))
				{
					handlers = WaitForTriggerSubscribers[guid];
				}
				else
				{
					handlers = new List<WaitForTriggerEventHandler>();
					WaitForTriggerSubscribers.Add(guid, handlers);
				}
				handlers.Add(d);
			}
		}
		public virtual void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid) 
		{
			lock (WaitForTriggerSubscribers) 
			{
				if (WaitForTriggerSubscribers.ContainsKey(guid))
				{
					var handlers = WaitForTriggerSubscribers[guid];
					// Removes the latest matching registration only; a d not present under guid is ignored.
					int index = handlers.LastIndexOf(d);
					if (index >= 0)
					{
						handlers.RemoveAt(index);
					}
					// The Guid entry is dropped once its last WaitForTrigger handler is removed.
					if (handlers.Count == 0) { WaitForTriggerSubscribers.Remove(guid); }
				}
			}
		}
	}
}
