/*
 * Delivers "Complete" responses for a hardware-statistics algorithm to subscribers kept per Guid.
 * The constructor registers OnComplete under the name "Complete" before registering
 * AsyncResponseHandler with the server for this id. Subscriptions are added and removed under a
 * lock on CompleteSubscribers. OnComplete takes locked snapshots and invokes them unlocked, either
 * for every Guid when the id is Guid.Empty or for the matching Guid only.
 */
using System;
using System.Collections.Generic;
using Agilent.SAPhysics;
using Agilent.SAPhysics.Interfaces;
using Agilent.SAPhysics.PhysicsHardwareStatistics;
using JsonNet;
using Keysight.PhysicsJson;

namespace Keysight.PhysicsJson.PhysicsHardwareStatistics
{
  class PhysicsHardwareStatisticsAlgorithm : PhysicsAlgorithm, IPhysicsHardwareStatisticsEventsAlgorithm
  {
    /// <summary>
    /// Maps a subscriber Guid to its handlers in the order they were added. Lists are never left
    /// empty by Remove, and the object doubles as the monitor for every access.
    /// </summary>
    [JsonIgnore]
    protected Dictionary<Guid,List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid,List<CompleteEventHandler>>();

    public PhysicsHardwareStatisticsAlgorithm(Guid id, PhysicsJsonServer server) :
        base(id, server)
    {
      InitializeResponseHandler();
      m_server.RegisterAlgorithm(m_id, AsyncResponseHandler);
    }

    private void InitializeResponseHandler()
    {
      m_responseHandlers.Add("Complete", this.OnComplete);
    }

    protected virtual void OnComplete(Guid id, object outputs)
    {
      if (id == Guid.Empty)
      {
        Dictionary<Guid,List<CompleteEventHandler>> eventCopy = null;
        lock (CompleteSubscribers)
        {
          eventCopy = new Dictionary<Guid, List<CompleteEventHandler>>(CompleteSubscribers);
        }
        foreach (var pair in eventCopy)
        {
          // The dictionary copy still shares its list objects with CompleteSubscribers, so each
          // list is copied again under the lock before it is walked; otherwise a concurrent Add or
          // Remove could change it mid-loop. A group first created after the dictionary copy is
          // not run in this broadcast.
          List<CompleteEventHandler> subscriberCopy = null;
          lock (CompleteSubscribers)
          {
            subscriberCopy = new List<CompleteEventHandler>(pair.Value);            
          }
          foreach (var d in subscriberCopy)
          {
            d(this, outputs as EventArgs);
          }                    
        }
      }
      else
      {
        // ContainsKey and the copy sit in one locked block, so the group cannot be removed between
        // the check and the read. An id with no subscribers leaves subscriberCopy null and nothing
        // runs.
        List<CompleteEventHandler> subscriberCopy = null;
        lock (CompleteSubscribers)
        {
          if (CompleteSubscribers.ContainsKey(id))
          {
            subscriberCopy = new List<CompleteEventHandler>(CompleteSubscribers[id]);
          }
        }
        if (subscriberCopy != null)
        {
          foreach (var d in subscriberCopy)
          {
            d(this, outputs as EventArgs);                        
          }
        }
      }                
    }

    public virtual void AddCompleteEventHandler(CompleteEventHandler d, Guid guid)
    {
      lock(CompleteSubscribers)
      {
        List<CompleteEventHandler> dlist;
        if (CompleteSubscribers.ContainsKey(guid))
        {
          dlist = CompleteSubscribers[guid];
        }
        else
        {
          // Creating the list and adding the first handler happen under one lock, so two first
          // subscriptions for the same Guid end up in a single list.
          dlist = new List<CompleteEventHandler>();
          CompleteSubscribers.Add(guid, dlist);
        }
        dlist.Add(d);
      }
    }

    public virtual void RemoveCompleteEventHandler(CompleteEventHandler d, Guid guid)
    {
      lock (CompleteSubscribers)
      {
        if (CompleteSubscribers.ContainsKey(guid))
        {
          List<CompleteEventHandler> dlist = CompleteSubscribers[guid];
          // LastIndexOf drops the most recently added copy, so subscribing a handler twice needs
          // two removals before its Guid disappears.
          int index = dlist.LastIndexOf(d);
          if (index >= 0)
          {
            dlist.RemoveAt(index);
          }
          if (dlist.Count == 0)
          {
            CompleteSubscribers.Remove(guid);
          }
        }
      }
    }
  }
}
