/*
 * Keeps separate Guid-keyed subscriber maps for two events, "Complete" and "Polling", and calls
 * them from OnComplete and OnPolling, which the constructor enters in the response-handler table.
 * Each map is locked on itself, so work on one kind never waits on the other. Subscribing and
 * unsubscribing edit a map under its lock. Dispatch copies the targeted lists under that lock and
 * calls the copies after releasing it, so a handler may subscribe or unsubscribe without
 * disturbing the loop in progress. An id of Guid.Empty broadcasts to the handlers of every Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Agilent.SAPhysics.ResourceLock;
using Agilent.Physics;
using JsonNet;

namespace Keysight.PhysicsJson.ResourceLock
{
    class ResourceLockAlgorithm : PhysicsAlgorithm, IResourceLockEventsAlgorithm
    {
        /// <summary>
        /// Every read or write of this map happens inside lock (CompleteSubscribers).
        /// </summary>
        [JsonIgnore]
        protected Dictionary<Guid, List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid, List<CompleteEventHandler>>();
        /// <summary>
        /// This map is kept apart from CompleteSubscribers with its own lock, so a Polling
        /// subscriber is never called for Complete, and a Complete subscriber is never called for
        /// Polling.
        /// </summary>
        [JsonIgnore]
        protected Dictionary<Guid, List<PollingEventHandler>> PollingSubscribers = new Dictionary<Guid, List<PollingEventHandler>>();
        
        public ResourceLockAlgorithm(Guid id, PhysicsJsonServer server)
            : base(id, server)
        {
            
            // Both names are in the handler table before AsyncResponseHandler is passed to the
            // server at registration.
            InitializeResponseHandler();
            m_server.RegisterAlgorithm(m_id, new WaitCallback(AsyncResponseHandler));
        }

        private void InitializeResponseHandler()
        {
            m_responseHandlers.Add("Complete", OnComplete);
            m_responseHandlers.Add("Polling", OnPolling);
        }
		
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
                    // An id with no subscribers is skipped quietly.
                    if (CompleteSubscribers.ContainsKey(id))
                        subscribers = new List<CompleteEventHandler>(CompleteSubscribers[id]);
                }
                if (subscribers != null)
                    foreach (CompleteEventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
            }
        }
		
		public virtual void AddCompleteEventHandler(CompleteEventHandler d, Guid guid)
        {
				
            lock (CompleteSubscribers)
            {
                List<CompleteEventHandler> subscribers;
                // The first subscription for a Guid creates its list.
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
                    // Delegate equality decides the match; a delegate that was never added leaves
                    // the list unchanged.
                    int index = subscribers.LastIndexOf(d);
                    if (index >= 0)
                        subscribers.RemoveAt(index);
                    if (subscribers.Count == 0)
                        CompleteSubscribers.Remove(guid);
                }
            }
        }

        protected virtual void OnPolling(Guid id, object outputs)
        {
            if (id == Guid.Empty)
            {
                // notify all subscribers
                Dictionary<Guid, List<PollingEventHandler>> temp; 
                lock (PollingSubscribers)
                    temp = new Dictionary<Guid, List<PollingEventHandler>>(PollingSubscribers);
                foreach (KeyValuePair<Guid, List<PollingEventHandler>> kvp in temp)
                {
                    List<PollingEventHandler> subscribers = null;
                    lock (PollingSubscribers)
                        subscribers = new List<PollingEventHandler>(kvp.Value);
                    foreach (PollingEventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
                }
            }
            else
            {
                // notify specific subscribers
                List<PollingEventHandler> subscribers = null;
                lock (PollingSubscribers)
                {
                    if (PollingSubscribers.ContainsKey(id))
                        subscribers = new List<PollingEventHandler>(PollingSubscribers[id]);
                }
                if (subscribers != null)
                    foreach (PollingEventHandler d in subscribers)
                        d(this, outputs as System.EventArgs);
            }
        }
		
		/// <summary>
		/// Polling subscriptions follow the same Guid-keyed pattern as Complete but live in a
		/// separate map, so removing one never touches the other.
		/// </summary>
		public virtual void AddPollingEventHandler(PollingEventHandler d, Guid guid)
        {
				
            lock (PollingSubscribers)
            {
                List<PollingEventHandler> subscribers;
                if (PollingSubscribers.ContainsKey(guid))
                    subscribers = PollingSubscribers[guid];
                else
                {
                    subscribers = new List<PollingEventHandler>();
                    PollingSubscribers.Add(guid, subscribers);
                }
                subscribers.Add(d);
            }
			
        }

        public virtual void RemovePollingEventHandler(PollingEventHandler d, Guid guid)
        {
            lock (PollingSubscribers)
            {
                if (PollingSubscribers.ContainsKey(guid))
                {
                    List<PollingEventHandler> subscribers = PollingSubscribers[guid];
                    int index = subscribers.LastIndexOf(d);
                    if (index >= 0)
                        subscribers.RemoveAt(index);
                    // After the last handler goes, the Guid key is dropped, so a later Add starts
                    // a fresh list.
                    if (subscribers.Count == 0)
                        PollingSubscribers.Remove(guid);
                }
            }
        }
	}
}
