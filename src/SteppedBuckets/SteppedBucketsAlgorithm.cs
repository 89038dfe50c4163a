/*
 * Keeps Guid-keyed subscriber lists for four events, "Complete", "NewData", "Trigger" and
 * "WaitForTrigger", and calls them from matching On methods that the constructor enters in the
 * response-handler table. Each event has its own map, locked on itself, plus an Add/Remove pair
 * that edits it. Dispatch copies the targeted lists under the lock and invokes the copies after
 * releasing it, so handlers run without holding any subscriber lock. A Guid.Empty id notifies
 * every subscriber of that event, and other ids notify only their own list. Trigger uses plain
 * EventHandler rather than a dedicated delegate type.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Agilent.SAPhysics.SteppedBuckets;
using Agilent.Physics;
using JsonNet;

namespace Keysight.PhysicsJson.SteppedBuckets
{
    class SteppedBucketsAlgorithm : PhysicsAlgorithm, ISteppedBucketsEventsAlgorithm
    {
        /// <summary>
        /// All four maps share one shape: a Guid keys a list of handlers, Add creates the list on
        /// first use, and Remove deletes it once it is empty. JsonIgnore keeps them out of JSON
        /// output.
        /// </summary>
        [JsonIgnore]
        protected Dictionary<Guid, List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid, List<CompleteEventHandler>>();
        [JsonIgnore]
        protected Dictionary<Guid, List<NewDataEventHandler>> NewDataSubscribers = new Dictionary<Guid, List<NewDataEventHandler>>();
        /// <summary>
        /// This map holds System.EventHandler delegates, so Trigger subscribers take the (object
        /// sender, EventArgs e) signature.
        /// </summary>
        [JsonIgnore]
        protected Dictionary<Guid, List<EventHandler>> TriggerSubscribers = new Dictionary<Guid, List<EventHandler>>();
        [JsonIgnore]
        protected Dictionary<Guid, List<WaitForTriggerEventHandler>> WaitForTriggerSubscribers = new Dictionary<Guid, List<WaitForTriggerEventHandler>>();
        
        public SteppedBucketsAlgorithm(Guid id, PhysicsJsonServer server)
            : base(id, server)
        {
            
            // All four names are added before registering, so the table is full once the server
            // holds AsyncResponseHandler.
            InitializeResponseHandler();
            m_server.RegisterAlgorithm(m_id, new WaitCallback(AsyncResponseHandler));
        }

        private void InitializeResponseHandler()
        {
            m_responseHandlers.Add("Complete", OnComplete);
            m_responseHandlers.Add("NewData", OnNewData);
            m_responseHandlers.Add("Trigger", OnTrigger);
            m_responseHandlers.Add("WaitForTrigger", OnWaitForTrigger);
        }
		
		/// <summary>
		/// Example: with A under g1 and B under g2, OnComplete(g1, e) calls only A, while
		/// OnComplete(Guid.Empty, e) calls A and B. The sender passed is this algorithm.
		/// </summary>
		protected virtual void OnComplete(Guid id, object outputs)
        {
            if (id == Guid.Empty)
            {
                // notify all subscribers
                Dictionary<Guid, List<CompleteEventHandler>> temp; 
                lock (CompleteSubscribers)
                    temp = new Dictionary<Guid, List<CompleteEventHandler>>(CompleteSubscribers);
                foreach (KeyValuePair<Guid, List<CompleteEventHandler>> kvp in temp)
                {
                    List<CompleteEventHandler> subscribers = null;
                    lock (CompleteSubscribers)
                        subscribers = new List<CompleteEventHandler>(kvp.Value);
                    foreach (CompleteEventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
                }
            }
            else
            {
                // notify specific subscribers
                List<CompleteEventHandler> subscribers = null;
                lock (CompleteSubscribers)
                {
                    if (CompleteSubscribers.ContainsKey(id))
                        subscribers = new List<CompleteEventHandler>(CompleteSubscribers[id]);
                }
                if (subscribers != null)
                    foreach (CompleteEventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
            }
        }

		
		/// <summary>
		/// There is no duplicate check: subscribing a delegate twice under the same Guid gets it
		/// called twice per notification, and it takes two removals to clear it.
		/// </summary>
		public virtual void AddCompleteEventHandler(CompleteEventHandler d, Guid guid)
        {
				
            lock (CompleteSubscribers)
            {
                List<CompleteEventHandler> subscribers;
                if (CompleteSubscribers.ContainsKey(guid))
                    subscribers = CompleteSubscribers[guid];
                else
                {
                    subscribers = new List<CompleteEventHandler>();
                    CompleteSubscribers.Add(guid, subscribers);
                }
                subscribers.Add(d);
            }
			
        }

        public virtual void RemoveCompleteEventHandler(CompleteEventHandler d, Guid guid)
        {
            lock (CompleteSubscribers)
            {
                if (CompleteSubscribers.ContainsKey(guid))
                {
                    List<CompleteEventHandler> subscribers = CompleteSubscribers[guid];
                    // Searching from the end removes the most recent matching subscription, so [X,
                    // Y, X] becomes [X, Y].
                    int index = subscribers.LastIndexOf(d);
                    if (index >= 0)
                        subscribers.RemoveAt(index);
                    if (subscribers.Count == 0)
                        CompleteSubscribers.Remove(guid);
                }
            }
        }

        /// <summary>
        /// outputs is cast with "as", so data that is not an EventArgs reaches NewData handlers as
        /// null rather than raising an exception.
        /// </summary>
        protected virtual void OnNewData(Guid id, object outputs)
        {
            if (id == Guid.Empty)
            {
                // notify all subscribers
                Dictionary<Guid, List<NewDataEventHandler>> temp; 
                lock (NewDataSubscribers)
                    temp = new Dictionary<Guid, List<NewDataEventHandler>>(NewDataSubscribers);
                foreach (KeyValuePair<Guid, List<NewDataEventHandler>> kvp in temp)
                {
                    List<NewDataEventHandler> subscribers = null;
                    lock (NewDataSubscribers)
                        subscribers = new List<NewDataEventHandler>(kvp.Value);
                    foreach (NewDataEventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
                }
            }
            else
            {
                // notify specific subscribers
                List<NewDataEventHandler> subscribers = null;
                lock (NewDataSubscribers)
                {
                    if (NewDataSubscribers.ContainsKey(id))
                        subscribers = new List<NewDataEventHandler>(NewDataSubscribers[id]);
                }
                // Null here means the id had no entry. A stored list is never empty, because
                // Remove deletes a list once it empties.
                if (subscribers != null)
                    foreach (NewDataEventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
            }
        }

		
		/// <summary>
		/// Holding the lock across the check, the create and the append stops two concurrent first
		/// subscriptions for one Guid from racing on the map.
		/// </summary>
		public virtual void AddNewDataEventHandler(NewDataEventHandler d, Guid guid)
        {
				
            lock (NewDataSubscribers)
            {
                List<NewDataEventHandler> subscribers;
                if (NewDataSubscribers.ContainsKey(guid))
                    subscribers = NewDataSubscribers[guid];
                else
                {
                    subscribers = new List<NewDataEventHandler>();
                    NewDataSubscribers.Add(guid, subscribers);
                }
                subscribers.Add(d);
            }
			
        }

        public virtual void RemoveNewDataEventHandler(NewDataEventHandler d, Guid guid)
        {
            lock (NewDataSubscribers)
            {
                if (NewDataSubscribers.ContainsKey(guid))
                {
                    List<NewDataEventHandler> subscribers = NewDataSubscribers[guid];
                    int index = subscribers.LastIndexOf(d);
                    if (index >= 0)
                        subscribers.RemoveAt(index);
                    // Removing the emptied list keeps empty entries out of the map that broadcasts
                    // snapshot.
                    if (subscribers.Count == 0)
                        NewDataSubscribers.Remove(guid);
                }
            }
        }

        /// <summary>
        /// The sender passed to Trigger handlers is this algorithm, not the server.
        /// </summary>
        protected virtual void OnTrigger(Guid id, object outputs)
        {
            if (id == Guid.Empty)
            {
                // notify all subscribers
                Dictionary<Guid, List<EventHandler>> temp; 
                lock (TriggerSubscribers)
                    temp = new Dictionary<Guid, List<EventHandler>>(TriggerSubscribers);
                foreach (KeyValuePair<Guid, List<EventHandler>> kvp in temp)
                {
                    List<EventHandler> subscribers = null;
                    lock (TriggerSubscribers)
                        subscribers = new List<EventHandler>(kvp.Value);
                    // Handlers run outside every lock, so a slow handler delays the rest of this
                    // list but does not block subscribing or unsubscribing.
                    foreach (EventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
                }
            }
            else
            {
                // notify specific subscribers
                List<EventHandler> subscribers = null;
                lock (TriggerSubscribers)
                {
                    if (TriggerSubscribers.ContainsKey(id))
                        subscribers = new List<EventHandler>(TriggerSubscribers[id]);
                }
                if (subscribers != null)
                    foreach (EventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
            }
        }

		
		/// <summary>
		/// Trigger handlers are plain EventHandler delegates; otherwise this follows the same
		/// pattern as the other Add methods.
		/// </summary>
		public virtual void AddTriggerEventHandler(EventHandler d, Guid guid)
        {
				
            lock (TriggerSubscribers)
            {
                List<EventHandler> subscribers;
                if (TriggerSubscribers.ContainsKey(guid))
                    subscribers = TriggerSubscribers[guid];
                else
                {
                    subscribers = new List<EventHandler>();
                    TriggerSubscribers.Add(guid, subscribers);
                }
                subscribers.Add(d);
            }
			
        }

        /// <summary>
        /// A Guid or delegate that was never added is ignored without error.
        /// </summary>
        public virtual void RemoveTriggerEventHandler(EventHandler d, Guid guid)
        {
            lock (TriggerSubscribers)
            {
                if (TriggerSubscribers.ContainsKey(guid))
                {
                    List<EventHandler> subscribers = TriggerSubscribers[guid];
                    int index = subscribers.LastIndexOf(d);
                    if (index >= 0)
                        subscribers.RemoveAt(index);
                    if (subscribers.Count == 0)
                        TriggerSubscribers.Remove(guid);
                }
            }
        }

        /// <summary>
        /// As with the other events, a handler that throws stops the remaining WaitForTrigger
        /// handlers for this notification.
        /// </summary>
        protected virtual void OnWaitForTrigger(Guid id, object outputs)
        {
            if (id == Guid.Empty)
            {
                // notify all subscribers
                Dictionary<Guid, List<WaitForTriggerEventHandler>> temp; 
                lock (WaitForTriggerSubscribers)
                    temp = new Dictionary<Guid, List<WaitForTriggerEventHandler>>(WaitForTriggerSubscribers);
                foreach (KeyValuePair<Guid, List<WaitForTriggerEventHandler>> kvp in temp)
                {
                    List<WaitForTriggerEventHandler> subscribers = null;
                    lock (WaitForTriggerSubscribers)
                        subscribers = new List<WaitForTriggerEventHandler>(kvp.Value);
                    foreach (WaitForTriggerEventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
                }
            }
            else
            {
                // notify specific subscribers
                List<WaitForTriggerEventHandler> subscribers = null;
                lock (WaitForTriggerSubscribers)
                {
                    // ContainsKey and the indexer both run under the lock, so the list cannot be
                    // removed between them.
                    if (WaitForTriggerSubscribers.ContainsKey(id))
                        subscribers = new List<WaitForTriggerEventHandler>(WaitForTriggerSubscribers[id]);
                }
                if (subscribers != null)
                    foreach (WaitForTriggerEventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
            }
        }

		
		public virtual void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid)
        {
				
            lock (WaitForTriggerSubscribers)
            {
                List<WaitForTriggerEventHandler> subscribers;
                // An existing list is appended in place, and a broadcast that already holds its
                // own copy is not affected.
                if (WaitForTriggerSubscribers.ContainsKey(guid))
                    subscribers = WaitForTriggerSubscribers[guid];
                else
                {
                    subscribers = new List<WaitForTriggerEventHandler>();
                    WaitForTriggerSubscribers.Add(guid, subscribers);
                }
                subscribers.Add(d);
            }
			
        }

        public virtual void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid)
        {
            lock (WaitForTriggerSubscribers)
            {
                if (WaitForTriggerSubscribers.ContainsKey(guid))
                {
                    List<WaitForTriggerEventHandler> subscribers = WaitForTriggerSubscribers[guid];
                    int index = subscribers.LastIndexOf(d);
                    if (index >= 0)
                        subscribers.RemoveAt(index);
                    // Once the last WaitForTrigger handler for a Guid is removed, the key goes
                    // too, and a later AddWaitForTriggerEventHandler starts a new list.
                    if (subscribers.Count == 0)
                        WaitForTriggerSubscribers.Remove(guid);
                }
            }
        }
	}
}
