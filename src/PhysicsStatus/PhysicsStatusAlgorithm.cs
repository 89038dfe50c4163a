/*
 * Relays five kinds of notification (Complete, Connection, HardwareStatus, Measurement and
 * PhysicsDebug) from the physics JSON server to handlers grouped by Guid. The constructor maps
 * each response name to its On method in the inherited table, then registers AsyncResponseHandler
 * with the server for this id. Each kind has its own dictionary, which is also its own lock, so
 * subscribing to or firing one kind never waits on another. Every On method takes locked copies
 * and calls them unlocked, running every group for Guid.Empty or one group for any other id.
 * Complete handlers use CompleteEventHandler; the other four use System.EventHandler.
 */
using System;
using System.Collections.Generic;
using Agilent.SAPhysics;
using Agilent.SAPhysics.Interfaces;
using Agilent.SAPhysics.PhysicsStatus;
using JsonNet;
using Keysight.PhysicsJson;

namespace Keysight.PhysicsJson.PhysicsStatus
{
  class PhysicsStatusAlgorithm : PhysicsAlgorithm, IPhysicsStatusEventsAlgorithm3
  {
    /// <summary>
    /// Each dictionary maps a subscriber Guid to handlers in the order they were added, allows
    /// duplicates, and loses a key once Remove empties its list. Only the methods for its own kind
    /// lock or touch it.
    /// </summary>
    [JsonIgnore]
    protected Dictionary<Guid,List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid,List<CompleteEventHandler>>();
    [JsonIgnore]
    protected Dictionary<Guid,List<System.EventHandler>> ConnectionSubscribers = new Dictionary<Guid,List<System.EventHandler>>();
    [JsonIgnore]
    protected Dictionary<Guid,List<System.EventHandler>> HardwareStatusSubscribers = new Dictionary<Guid,List<System.EventHandler>>();
    [JsonIgnore]
    protected Dictionary<Guid,List<System.EventHandler>> MeasurementSubscribers = new Dictionary<Guid,List<System.EventHandler>>();
    [JsonIgnore]
    protected Dictionary<Guid,List<System.EventHandler>> PhysicsDebugSubscribers = new Dictionary<Guid,List<System.EventHandler>>();

    /// <summary>
    /// The handler table is filled before RegisterAlgorithm, so all five names are already mapped
    /// when the server is given AsyncResponseHandler.
    /// </summary>
    public PhysicsStatusAlgorithm(Guid id, PhysicsJsonServer server) :
        base(id, server)
    {
      InitializeResponseHandler();
      m_server.RegisterAlgorithm(m_id, AsyncResponseHandler);
    }

    private void InitializeResponseHandler()
    {
      // The keys are the response names the server sends; a name absent here has no method in the
      // table. Adding the same name twice would make Dictionary.Add throw inside the constructor.
      m_responseHandlers.Add("Complete", this.OnComplete);
      m_responseHandlers.Add("Connection", this.OnConnection);
      m_responseHandlers.Add("HardwareStatus", this.OnHardwareStatus);
      m_responseHandlers.Add("Measurement", this.OnMeasurement);
      m_responseHandlers.Add("PhysicsDebug", this.OnPhysicsDebug);
    }

    /// <summary>
    /// Given groups A=[h1] and B=[h2,h3], Guid.Empty runs h1, h2 and h3, id B runs h2 and h3, and
    /// an unknown id runs nothing. Handlers receive null args when outputs is not an EventArgs.
    /// </summary>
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
          List<CompleteEventHandler> subscriberCopy = null;
          lock (CompleteSubscribers)
          {
            // pair.Value is the live list shared with CompleteSubscribers, so it is copied under
            // the lock before iteration to keep concurrent Add or Remove calls from changing it
            // mid-loop.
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

    /// <summary>
    /// A Guid's list is created on its first subscription inside the lock, so simultaneous first
    /// subscriptions share one list. Adding a delegate already present makes it fire twice.
    /// </summary>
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
          dlist = new List<CompleteEventHandler>();
          CompleteSubscribers.Add(guid, dlist);
        }
        dlist.Add(d);
      }
    }

    /// <summary>
    /// Removes only the last occurrence: [h1,h2,h1] minus h1 leaves [h1,h2]. The key is dropped
    /// when the list reaches zero, so a later Add starts a fresh list.
    /// </summary>
    public virtual void RemoveCompleteEventHandler(CompleteEventHandler d, Guid guid)
    {
      lock (CompleteSubscribers)
      {
        if (CompleteSubscribers.ContainsKey(guid))
        {
          List<CompleteEventHandler> dlist = CompleteSubscribers[guid];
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

    /// <summary>
    /// Uses the same dispatch as OnComplete but with ConnectionSubscribers and System.EventHandler.
    /// Callbacks run with no lock held, so a handler may subscribe or unsubscribe without changing
    /// the copy being iterated.
    /// </summary>
    protected virtual void OnConnection(Guid id, object outputs)
    {
      if (id == Guid.Empty)
      {
        Dictionary<Guid, List<EventHandler>> eventCopy = null;
        lock (ConnectionSubscribers)
        {
          eventCopy = new Dictionary<Guid, List<EventHandler>>(ConnectionSubscribers);
        }
        foreach (var pair in eventCopy)
        {
          List<EventHandler> subscriberCopy = null;
          lock (ConnectionSubscribers)
          {
            // Copying again under the lock is needed because the dictionary snapshot shares list
            // objects; a group created after that snapshot misses this broadcast.
            subscriberCopy = new List<EventHandler>(pair.Value);            
          }
          foreach (var d in subscriberCopy)
          {
            d(this, outputs as EventArgs);
          }                    
        }
      }
      else
      {
        // The lookup and the copy share one locked block, so the group cannot be removed in
        // between; when no group exists, subscriberCopy stays null and no handler runs.
        List<EventHandler> subscriberCopy = null;
        lock (ConnectionSubscribers)
        {
          if (ConnectionSubscribers.ContainsKey(id))
          {
            subscriberCopy = new List<EventHandler>(ConnectionSubscribers[id]);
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

    /// <summary>
    /// Adds to the Connection group for guid, creating it on first use. Handlers under Guid.Empty
    /// run only for broadcasts, because a targeted event never has an empty id.
    /// </summary>
    public virtual void AddConnectionEventHandler(System.EventHandler d, Guid guid)
    {
      lock(ConnectionSubscribers)
      {
        List<System.EventHandler> dlist;
        if (ConnectionSubscribers.ContainsKey(guid))
        {
          dlist = ConnectionSubscribers[guid];
        }
        else
        {
          dlist = new List<System.EventHandler>();
          ConnectionSubscribers.Add(guid, dlist);
        }
        dlist.Add(d);
      }
    }

    /// <summary>
    /// LastIndexOf removes the newest matching delegate, and an emptied list removes its Guid from
    /// ConnectionSubscribers.
    /// </summary>
    public virtual void RemoveConnectionEventHandler(System.EventHandler d, Guid guid)
    {
      lock (ConnectionSubscribers)
      {
        if (ConnectionSubscribers.ContainsKey(guid))
        {
          List<System.EventHandler> dlist = ConnectionSubscribers[guid];
          int index = dlist.LastIndexOf(d);
          if (index >= 0)
          {
            dlist.RemoveAt(index);
          }
          if (dlist.Count == 0)
          {
            ConnectionSubscribers.Remove(guid);
          }
        }
      }
    }

    /// <summary>
    /// Dispatches HardwareStatus responses through HardwareStatusSubscribers: every group for
    /// Guid.Empty, one group otherwise, with null args when outputs is not an EventArgs.
    /// </summary>
    protected virtual void OnHardwareStatus(Guid id, object outputs)
    {
      if (id == Guid.Empty)
      {
        Dictionary<Guid, List<EventHandler>> eventCopy = null;
        lock (HardwareStatusSubscribers)
        {
          eventCopy = new Dictionary<Guid, List<EventHandler>>(HardwareStatusSubscribers);
        }
        foreach (var pair in eventCopy)
        {
          List<EventHandler> subscriberCopy = null;
          lock (HardwareStatusSubscribers)
          {
            subscriberCopy = new List<EventHandler>(pair.Value);            
          }
          foreach (var d in subscriberCopy)
          {
            d(this, outputs as EventArgs);
          }                    
        }
      }
      else
      {
        // An id with no entry leaves subscriberCopy null, so the event is dropped without error.
        List<EventHandler> subscriberCopy = null;
        lock (HardwareStatusSubscribers)
        {
          if (HardwareStatusSubscribers.ContainsKey(id))
          {
            subscriberCopy = new List<EventHandler>(HardwareStatusSubscribers[id]);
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

    /// <summary>
    /// A HardwareStatus list is created under the lock the first time its Guid subscribes; every
    /// later call appends, so duplicates accumulate.
    /// </summary>
    public virtual void AddHardwareStatusEventHandler(System.EventHandler d, Guid guid)
    {
      lock(HardwareStatusSubscribers)
      {
        List<System.EventHandler> dlist;
        if (HardwareStatusSubscribers.ContainsKey(guid))
        {
          dlist = HardwareStatusSubscribers[guid];
        }
        else
        {
          dlist = new List<System.EventHandler>();
          HardwareStatusSubscribers.Add(guid, dlist);
        }
        dlist.Add(d);
      }
    }

    /// <summary>
    /// Removing a delegate that was never added changes nothing. Removing the last one deletes the
    /// Guid, so no empty list remains in HardwareStatusSubscribers.
    /// </summary>
    public virtual void RemoveHardwareStatusEventHandler(System.EventHandler d, Guid guid)
    {
      lock (HardwareStatusSubscribers)
      {
        if (HardwareStatusSubscribers.ContainsKey(guid))
        {
          List<System.EventHandler> dlist = HardwareStatusSubscribers[guid];
          int index = dlist.LastIndexOf(d);
          if (index >= 0)
          {
            dlist.RemoveAt(index);
          }
          if (dlist.Count == 0)
          {
            HardwareStatusSubscribers.Remove(guid);
          }
        }
      }
    }

    /// <summary>
    /// Fans out Measurement responses to MeasurementSubscribers by the same rule. With groups
    /// A=[m1] and B=[m2], Guid.Empty runs m1 and m2, and id A runs only m1.
    /// </summary>
    protected virtual void OnMeasurement(Guid id, object outputs)
    {
      if (id == Guid.Empty)
      {
        Dictionary<Guid, List<EventHandler>> eventCopy = null;
        lock (MeasurementSubscribers)
        {
          eventCopy = new Dictionary<Guid, List<EventHandler>>(MeasurementSubscribers);
        }
        foreach (var pair in eventCopy)
        {
          List<EventHandler> subscriberCopy = null;
          lock (MeasurementSubscribers)
          {
            subscriberCopy = new List<EventHandler>(pair.Value);            
          }
          foreach (var d in subscriberCopy)
          {
            d(this, outputs as EventArgs);
          }                    
        }
      }
      else
      {
        List<EventHandler> subscriberCopy = null;
        lock (MeasurementSubscribers)
        {
          if (MeasurementSubscribers.ContainsKey(id))
          {
            subscriberCopy = new List<EventHandler>(MeasurementSubscribers[id]);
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

    /// <summary>
    /// Appends to the Measurement list for guid under its lock, creating the list first when the
    /// Guid is new.
    /// </summary>
    public virtual void AddMeasurementEventHandler(System.EventHandler d, Guid guid)
    {
      lock(MeasurementSubscribers)
      {
        List<System.EventHandler> dlist;
        if (MeasurementSubscribers.ContainsKey(guid))
        {
          dlist = MeasurementSubscribers[guid];
        }
        else
        {
          dlist = new List<System.EventHandler>();
          MeasurementSubscribers.Add(guid, dlist);
        }
        dlist.Add(d);
      }
    }

    /// <summary>
    /// A handler added twice needs two calls here; each call removes only the latest copy.
    /// </summary>
    public virtual void RemoveMeasurementEventHandler(System.EventHandler d, Guid guid)
    {
      lock (MeasurementSubscribers)
      {
        if (MeasurementSubscribers.ContainsKey(guid))
        {
          List<System.EventHandler> dlist = MeasurementSubscribers[guid];
          int index = dlist.LastIndexOf(d);
          if (index >= 0)
          {
            dlist.RemoveAt(index);
          }
          if (dlist.Count == 0)
          {
            MeasurementSubscribers.Remove(guid);
          }
        }
      }
    }

    /// <summary>
    /// Fans out PhysicsDebug responses to PhysicsDebugSubscribers by the same rule, invoking
    /// handlers outside the lock on PhysicsDebugSubscribers.
    /// </summary>
    protected virtual void OnPhysicsDebug(Guid id, object outputs)
    {
      if (id == Guid.Empty)
      {
        Dictionary<Guid, List<EventHandler>> eventCopy = null;
        lock (PhysicsDebugSubscribers)
        {
          eventCopy = new Dictionary<Guid, List<EventHandler>>(PhysicsDebugSubscribers);
        }
        foreach (var pair in eventCopy)
        {
          List<EventHandler> subscriberCopy = null;
          lock (PhysicsDebugSubscribers)
          {
            subscriberCopy = new List<EventHandler>(pair.Value);            
          }
          foreach (var d in subscriberCopy)
          {
            d(this, outputs as EventArgs);
          }                    
        }
      }
      else
      {
        List<EventHandler> subscriberCopy = null;
        lock (PhysicsDebugSubscribers)
        {
          if (PhysicsDebugSubscribers.ContainsKey(id))
          {
            subscriberCopy = new List<EventHandler>(PhysicsDebugSubscribers[id]);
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

    /// <summary>
    /// Appends d to the PhysicsDebug group for guid and creates the group on first use, all under
    /// one lock.
    /// </summary>
    public virtual void AddPhysicsDebugEventHandler(System.EventHandler d, Guid guid)
    {
      lock(PhysicsDebugSubscribers)
      {
        List<System.EventHandler> dlist;
        if (PhysicsDebugSubscribers.ContainsKey(guid))
        {
          dlist = PhysicsDebugSubscribers[guid];
        }
        else
        {
          dlist = new List<System.EventHandler>();
          PhysicsDebugSubscribers.Add(guid, dlist);
        }
        dlist.Add(d);
      }
    }

    /// <summary>
    /// Drops the last listed copy of d, then drops the Guid once its list is empty, so a later Add
    /// for that Guid starts a fresh list.
    /// </summary>
    public virtual void RemovePhysicsDebugEventHandler(System.EventHandler d, Guid guid)
    {
      lock (PhysicsDebugSubscribers)
      {
        if (PhysicsDebugSubscribers.ContainsKey(guid))
        {
          List<System.EventHandler> dlist = PhysicsDebugSubscribers[guid];
          int index = dlist.LastIndexOf(d);
          if (index >= 0)
          {
            dlist.RemoveAt(index);
          }
          if (dlist.Count == 0)
          {
            PhysicsDebugSubscribers.Remove(guid);
          }
        }
      }
    }
  }
}
