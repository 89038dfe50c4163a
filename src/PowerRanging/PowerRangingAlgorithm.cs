/*
 * Keeps Guid-keyed lists of subscribers for a "Complete" event and calls them from OnComplete,
 * which the constructor enters in the response-handler table under that name before registering
 * with the server. AddCompleteEventHandler and RemoveCompleteEventHandler edit CompleteSubscribers
 * under a lock on that map. OnComplete copies the lists it targets under the same lock, then
 * invokes the copies outside it. A Guid.Empty id reaches every subscriber, and any other id
 * reaches only its own list.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Agilent.SAPhysics.PowerRanging;
using Agilent.Physics;
using JsonNet;

namespace Keysight.PhysicsJson.PowerRanging
{
    class PowerRangingAlgorithm : PhysicsAlgorithm, IPowerRangingEventsAlgorithm
    {
        /// <summary>
        /// Each Guid maps to its own handler list; JsonIgnore keeps this runtime state out of
        /// serialized JSON.
        /// </summary>
        [JsonIgnore]
        protected Dictionary<Guid, List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid, List<CompleteEventHandler>>();
        
        public PowerRangingAlgorithm(Guid id, PhysicsJsonServer server)
            : base(id, server)
        {
            
            // The table is filled first, so it already holds "Complete" by the time
            // AsyncResponseHandler is handed to the server.
            InitializeResponseHandler();
            m_server.RegisterAlgorithm(m_id, new WaitCallback(AsyncResponseHandler));
        }

        private void InitializeResponseHandler()
        {
            m_responseHandlers.Add("Complete", OnComplete);
        }
		
		/// <summary>
		/// outputs goes through an "as" cast, so a value that is not an EventArgs reaches the
		/// handlers as null.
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
		/// There is no duplicate check: adding the same delegate twice under one Guid makes
		/// OnComplete call it twice.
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
                    // LastIndexOf removes only the latest copy, so removing A from [A, B, A]
                    // leaves [A, B].
                    int index = subscribers.LastIndexOf(d);
                    if (index >= 0)
                        subscribers.RemoveAt(index);
                    // Dropping an emptied list keeps ids with no handlers out of the map.
                    if (subscribers.Count == 0)
                        CompleteSubscribers.Remove(guid);
                }
            }
        }
	}
}
