/*
 * Passes "Complete" responses from the server on to callbacks subscribed under a Guid for one
 * routine. Construction maps "Complete" to OnComplete and then registers AsyncResponseHandler with
 * the server for this algorithm's id. Every access to the shared CompleteSubscribers dictionary,
 * for subscribing, unsubscribing or dispatch, locks on that dictionary.
 */
using System.Collections.Generic;
using System;
using Agilent.SAPhysics;
using Agilent.SAPhysics.DANLBuckets;

namespace Keysight.PhysicsJson.DANLBuckets
{
    class DANLBucketsAlgorithm : PhysicsAlgorithm, IDANLBucketsEventsAlgorithm
    {
        public DANLBucketsAlgorithm(Guid id, PhysicsJsonServer server)
            : base(id, server)
        {
            // Filling the handler table first means the "Complete" entry is present before the
            // server can reach this algorithm.
            InitializeResponseHandler();
            m_server.RegisterAlgorithm(m_id, AsyncResponseHandler);
        }

        private void InitializeResponseHandler()
        {
            m_responseHandlers.Add("Complete", OnComplete);
        }
        protected virtual void OnComplete(Guid id, object outputs)
        {
            // With Guid.Empty every stored list is called in turn; otherwise only the list under
            // id, and an unknown id does nothing.
            if (id == Guid.Empty)
            {
                Dictionary<Guid, List<CompleteEventHandler>> tmpDict = null;
                lock (CompleteSubscribers)
                {
                    tmpDict = new Dictionary<Guid, List<CompleteEventHandler>>(CompleteSubscribers);
                }
                foreach (KeyValuePair<Guid, List<CompleteEventHandler>> kvp in tmpDict)
                {
                    List<CompleteEventHandler> tmpList = null;
                    lock (CompleteSubscribers)
                    {
                        // Each list is copied under the lock and its callbacks run after release,
                        // so a callback that changes subscriptions does not alter the list being
                        // iterated.
                        tmpList = new List<CompleteEventHandler>(kvp.Value);
                    }
                    foreach (CompleteEventHandler d in tmpList)
                    {
                        d(this, outputs as EventArgs);
                    }
                }
            }
            else
            {
                List<CompleteEventHandler> tmpList = null;
                lock (CompleteSubscribers)
                {
                    if (CompleteSubscribers.ContainsKey(id))
                    {
                        // The copy taken here is what runs, so a handler removed after this point
                        // still gets this completion.
                        tmpList = new List<CompleteEventHandler>(CompleteSubscribers[id]);
                    }
                }
                if (tmpList != null)
                {
                    foreach (CompleteEventHandler d in tmpList)
                    {
                        d(this, outputs as EventArgs);
                    }
                }
            }
        }

        /// <summary>
        /// The lock object for every subscriber operation; excluded from JSON by the attribute.
        /// </summary>
        [JsonNet.JsonIgnore]
        protected Dictionary<Guid, List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid, List<CompleteEventHandler>>();
        public virtual void AddCompleteEventHandler(CompleteEventHandler d, Guid guid)
        {
            lock (CompleteSubscribers)
            {
                List<CompleteEventHandler> currentList;
                if (CompleteSubscribers.ContainsKey(guid))
                {
                    currentList = CompleteSubscribers[guid];
                }
                else
                {
                    currentList = new List<CompleteEventHandler>();
                    CompleteSubscribers.Add(guid, currentList);
                }
                // Repeated adds of one delegate are all kept and each one fires.
                currentList.Add(d);
            }
        }
        public virtual void RemoveCompleteEventHandler(CompleteEventHandler d, Guid guid)
        {
            lock (CompleteSubscribers)
            {
                if (CompleteSubscribers.ContainsKey(guid))
                {
                    var currentList = CompleteSubscribers[guid];
                    // Removes only the last copy of d, e.g. [A, B, A] becomes [A, B]; a Guid whose
                    // list empties is deleted, and unknown Guids or delegates are ignored.
                    int index = currentList.LastIndexOf(d);
                    if (index >= 0)
                    {
                        currentList.RemoveAt(index);
                    }
                    if (currentList.Count == 0)
                    {
                        CompleteSubscribers.Remove(guid);
                    }
                }
            }
        }
    }
}
