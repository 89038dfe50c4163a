/*
 * Delivers the server's "Complete" responses for one routine to callbacks subscribed per Guid. The
 * constructor maps "Complete" to OnComplete in the inherited handler table, then registers
 * AsyncResponseHandler with the server under this algorithm's id. Subscribing, unsubscribing and
 * dispatch all share the CompleteSubscribers dictionary and lock on it.
 */
using System.Collections.Generic;
using System;
using Agilent.SAPhysics;
using Agilent.SAPhysics.AlignmentData;

namespace Keysight.PhysicsJson.AlignmentData
{
    class AlignmentDataAlgorithm : PhysicsAlgorithm, IAlignmentDataEventsAlgorithm
    {
        public AlignmentDataAlgorithm(Guid id, PhysicsJsonServer server)
            : base(id, server)
        {
            // The table is filled before registering, so the "Complete" entry exists once the
            // server can call AsyncResponseHandler for this id.
            InitializeResponseHandler();
            m_server.RegisterAlgorithm(m_id, AsyncResponseHandler);
        }

        private void InitializeResponseHandler()
        {
            m_responseHandlers.Add("Complete", OnComplete);
        }
        protected virtual void OnComplete(Guid id, object outputs)
        {
            // Guid.Empty broadcasts to every subscriber list; any other id reaches only its own
            // list, and an id with no entry is ignored.
            if (id == Guid.Empty)
            {
                Dictionary<Guid, List<CompleteEventHandler>> tmpDict = null;
                lock (CompleteSubscribers)
                {
                    // Snapshots are taken under the lock and callbacks run outside it, so a
                    // callback can subscribe or unsubscribe without altering a collection
                    // mid-enumeration.
                    tmpDict = new Dictionary<Guid, List<CompleteEventHandler>>(CompleteSubscribers);
                }
                foreach (KeyValuePair<Guid, List<CompleteEventHandler>> kvp in tmpDict)
                {
                    List<CompleteEventHandler> tmpList = null;
                    lock (CompleteSubscribers)
                    {
                        tmpList = new List<CompleteEventHandler>(kvp.Value);
                    }
                    foreach (CompleteEventHandler d in tmpList)
                    {
                        // The as-cast hands callbacks null whenever outputs is not an EventArgs.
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
        /// Holds each Guid's callbacks in subscription order; the dictionary itself is the lock
        /// object, and JsonIgnore keeps it out of JSON output.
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
                // Duplicates are kept, so a delegate added twice under one Guid runs twice per
                // completion.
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
                    // Only the last match goes: for [A, B, A], removing A leaves [A, B]; emptied
                    // lists are dropped so broadcasts skip keys with no callbacks.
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
