/*
 * Forwards "Complete" responses from the server to callbacks registered per Guid for one routine.
 * The constructor, placed last in the class, maps "Complete" to OnComplete and then registers
 * AsyncResponseHandler with the server for this id. Add, remove and dispatch all lock the
 * CompleteSubscribers dictionary they share.
 */
using System.Collections.Generic;
using System;
using Agilent.SAPhysics;
using Agilent.SAPhysics.AttenuationMapping;

namespace Keysight.PhysicsJson.AttenuationMapping
{
    class AttenuationMappingAlgorithm : PhysicsAlgorithm, IAttenuationMappingEventsAlgorithm
    {
       private void InitializeResponseHandler()
       {
            m_responseHandlers.Add("Complete", OnComplete);
       }
       protected virtual void OnComplete(Guid id, object outputs)
       {
          // An empty id reaches every Guid's callbacks; a specific id reaches only its list, and
          // nothing happens if that id has none.
          if (id == Guid.Empty)
          {
            Dictionary<Guid, List<CompleteEventHandler>> tmpDict = null;
            lock(CompleteSubscribers)
            {
                // The dictionary copy is shallow, so each list is copied again under the lock
                // before its callbacks run unlocked.
                tmpDict = new Dictionary<Guid,List<CompleteEventHandler>>(CompleteSubscribers);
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
                    // Because of the as-cast, callbacks receive null when outputs is not an
                    // EventArgs.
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
       /// Also serves as the lock object for all subscriber access; the attribute keeps it from
       /// being written to JSON.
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
            // The same delegate may be stored more than once and is then invoked once per copy.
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
                // LastIndexOf picks one copy, the newest: [A, B, A] minus A gives [A, B]; a list
                // left empty loses its Guid key.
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

        public AttenuationMappingAlgorithm(Guid id, PhysicsJsonServer server)
            : base(id, server)
        {
            // Handlers go into the table before the server gets AsyncResponseHandler, so an early
            // "Complete" already has its entry.
            InitializeResponseHandler();
            m_server.RegisterAlgorithm(m_id, AsyncResponseHandler);
        }
    }
}
