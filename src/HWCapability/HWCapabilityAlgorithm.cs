/*
 * Dispatches the server's "Complete" responses for one routine to callbacks keyed by Guid. The
 * constructor at the end of the class adds a "Complete" entry pointing at OnComplete to the
 * inherited handler table, then registers AsyncResponseHandler with the server. Subscribe,
 * unsubscribe and dispatch share CompleteSubscribers and lock on it.
 */
using System.Collections.Generic;
using System;
using Agilent.SAPhysics;
using Agilent.SAPhysics.HWCapability;

namespace Keysight.PhysicsJson.HWCapability
{
    class HWCapabilityAlgorithm : PhysicsAlgorithm, IHWCapabilityEventsAlgorithm
    {
       private void InitializeResponseHandler()
       {
            m_responseHandlers.Add("Complete", OnComplete);
       }
       protected virtual void OnComplete(Guid id, object outputs)
       {
          // Guid.Empty fans out to all subscriber lists; any other id goes only to its own list,
          // if one exists.
          if (id == Guid.Empty)
          {
            Dictionary<Guid, List<CompleteEventHandler>> tmpDict = null;
            lock(CompleteSubscribers)
            {
                tmpDict = new Dictionary<Guid,List<CompleteEventHandler>>(CompleteSubscribers);
            }
            foreach (KeyValuePair<Guid, List<CompleteEventHandler>> kvp in tmpDict)
            {
                List<CompleteEventHandler> tmpList = null;
                lock (CompleteSubscribers)
                {
                    // kvp.Value is the live list, so it is copied under the lock; callbacks then
                    // run unlocked and can change subscriptions without disturbing this loop.
                    tmpList = new List<CompleteEventHandler>(kvp.Value);
                }
                foreach (CompleteEventHandler d in tmpList)
                {
                    // A null reaches callbacks when outputs is not an EventArgs, because of the
                    // as-cast.
                    d(this, outputs as EventArgs);
                }
            }
         }
         else
         {
            List<CompleteEventHandler> tmpList = null;
            lock(CompleteSubscribers)
            {
                if(CompleteSubscribers.ContainsKey(id))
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
       /// The dictionary doubles as the lock for all subscriber access and is left out of JSON by
       /// the attribute.
       /// </summary>
       [JsonNet.JsonIgnore]
       protected Dictionary<Guid, List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid, List<CompleteEventHandler>>();
       public virtual void AddCompleteEventHandler(CompleteEventHandler d, Guid guid)
       {
          lock (CompleteSubscribers)
          {
            List<CompleteEventHandler> currentList;
            if(CompleteSubscribers.ContainsKey(guid))
            {
                currentList = CompleteSubscribers[guid];
            }
            else
            {
                currentList = new List<CompleteEventHandler>();
                CompleteSubscribers.Add(guid, currentList);
            }
            currentList.Add(d);
          }
       }
       public virtual void RemoveCompleteEventHandler(CompleteEventHandler d, Guid guid)
       {
         lock (CompleteSubscribers)
         {
            if(CompleteSubscribers.ContainsKey(guid))
            {
                var currentList = CompleteSubscribers[guid];
                // One call removes one copy, the last: [A, B, A] with A removed is [A, B]; an
                // emptied list takes its Guid key with it.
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

        public HWCapabilityAlgorithm(Guid id, PhysicsJsonServer server)
            : base(id, server)
        {
            // The "Complete" entry is added before registration so it exists by the time the
            // server can call AsyncResponseHandler.
            InitializeResponseHandler();
            m_server.RegisterAlgorithm(m_id, AsyncResponseHandler);
        }
    }
}
