/*
 * Delivers server responses for one algorithm instance to per-client handlers, for four kinds of
 * response: Complete, NewData, Trigger and WaitForTrigger. The constructor maps each response name
 * to its On* dispatcher, then registers AsyncResponseHandler with the server under this instance's
 * id. Each kind has its own dictionary from a client Guid to a list of handlers, and that
 * dictionary is locked for every read or write. The Add and Remove methods edit the dictionary,
 * while each On* method copies what it needs under the lock and calls the handlers outside it.
 * Dispatching with Guid.Empty reaches every client, and any other id reaches only that client.
 */
using System;
using System.Collections.Generic;
using JsonNet;
using Agilent.SAPhysics.SweptBuckets;
using Agilent.Physics;

namespace Keysight.PhysicsJson.SweptBuckets
{
    internal class SweptBucketsAlgorithm : PhysicsAlgorithm, ISweptBucketsEventsAlgorithm, Keysight.SAPhysics.SweptBuckets.ISweptBucketsEventsAlgorithm10
    {
        /// <summary>
        /// Complete subscribers, keyed by client Guid. The dictionary object is also the lock that
        /// guards both it and the lists it holds.
        /// </summary>
        [ JsonIgnore ]
        protected Dictionary<Guid, List<CompleteEventHandler>> CompleteSubscribers = new Dictionary<Guid, List<CompleteEventHandler>>();
        /// <summary>
        /// NewData subscribers, with the same keying and locking as CompleteSubscribers.
        /// </summary>
        [ JsonIgnore ]
        protected Dictionary<Guid, List<NewDataEventHandler>> NewDataSubscribers = new Dictionary<Guid, List<NewDataEventHandler>>();
        /// <summary>
        /// Trigger subscribers. These use plain EventHandler, unlike the three other kinds.
        /// </summary>
        [ JsonIgnore ]
        protected Dictionary<Guid, List<EventHandler>> TriggerSubscribers = new Dictionary<Guid, List<EventHandler>>();
        /// <summary>
        /// WaitForTrigger subscribers, with the same keying and locking as the others.
        /// </summary>
        [ JsonIgnore ]
        protected Dictionary<Guid, List<WaitForTriggerEventHandler>> WaitForTriggerSubscribers = new Dictionary<Guid, List<WaitForTriggerEventHandler>>();

        public SweptBucketsAlgorithm(Guid id, PhysicsJsonServer server) : base(id, server)
        {
            // The name table is filled before the server registration below, so a response that
            // arrives right after registering already has its entry.
            InitializeResponseHandler();
            // This passes AsyncResponseHandler as a thread-pool style WaitCallback, keyed by this
            // algorithm's id.
            m_server.RegisterAlgorithm(m_id, new System.Threading.WaitCallback(AsyncResponseHandler));

        }

        private void InitializeResponseHandler()
        {
            // Each response name maps to a dispatcher that takes the target client id and the raw
            // outputs object.
            m_responseHandlers.Add("Complete", OnComplete);
            m_responseHandlers.Add("NewData", OnNewData);
            m_responseHandlers.Add("Trigger", OnTrigger);
            m_responseHandlers.Add("WaitForTrigger", OnWaitForTrigger);
        }


        /// <summary>
        /// Runs the Complete handlers of one client, or of all clients. Handlers run on the calling
        /// thread, in the order they were added.
        /// </summary>
        protected virtual void OnComplete(Guid id, object outputs)
        {
            // Guid.Empty is the broadcast case: every subscribed client gets the event.
            if (id == Guid.Empty) {
                Dictionary<Guid, List<CompleteEventHandler>> subscribersCopy;
                lock (CompleteSubscribers) {
                    // The dictionary is copied so handlers can add or remove subscriptions during
                    // dispatch without breaking this enumeration or deadlocking on the lock. The
                    // copy still shares the list objects with the live dictionary.
                    subscribersCopy = new Dictionary<Guid, List<CompleteEventHandler>>(CompleteSubscribers);
                }
                foreach (KeyValuePair<Guid, List<CompleteEventHandler>> kvp in subscribersCopy) {
                    List<CompleteEventHandler> handlers;
                    lock (CompleteSubscribers) {
                        // The shared list is copied again under the lock because another thread
                        // may be changing it. A list removed after the snapshot is still
                        // dispatched from here.
                        handlers = new List<CompleteEventHandler>(kvp.Value);
                    }
                    foreach (var handler in handlers) {
                        // If outputs is not an EventArgs, the handler receives null. An exception
                        // from a handler propagates and skips every handler after it.
                        handler(this, outputs as EventArgs);
                    }
                }
            } else {
                // handlers stays null when the id has no subscription, so an unknown id dispatches
                // nothing and raises no error.
                List<CompleteEventHandler> handlers = null;
                lock (CompleteSubscribers) {
                    if (CompleteSubscribers.ContainsKey(id)) {
                        handlers = new List<CompleteEventHandler>(CompleteSubscribers[id]);
                    }
                }
                if (handlers != null) {
                    foreach (var handler in handlers) {
                        handler(this, outputs as EventArgs);
                    }
                }
            }
        }

        /// <summary>
        /// Appends d to the list for guid. The list is created on the first subscription.
        /// </summary>
        public virtual void AddCompleteEventHandler(CompleteEventHandler d, Guid guid)
        {
            lock (CompleteSubscribers) {
                List<CompleteEventHandler> handlers;
                if (CompleteSubscribers.ContainsKey(guid)) {
                    handlers = CompleteSubscribers[guid];
                } else  {
                    handlers = new List<CompleteEventHandler>();
                    CompleteSubscribers.Add(guid, handlers);
                }
                // Duplicates are kept. Adding the same delegate twice makes it run twice per
                // dispatch.
                handlers.Add(d);
            }
        }

        /// <summary>
        /// This overload delegates to the Guid overload using client.GUID. A null client throws
        /// NullReferenceException.
        /// </summary>
        public virtual void AddCompleteEventHandler(CompleteEventHandler d, ClientEventSupport client)
        {
            AddCompleteEventHandler(d, client.GUID);
        }

        /// <summary>
        /// Removes one subscription of d for guid. Example: with the list [d, d], one call leaves
        /// [d], and a second call empties the list and removes the guid key. An unknown guid or
        /// delegate changes nothing.
        /// </summary>
        public virtual void RemoveCompleteEventHandler(CompleteEventHandler d, Guid guid)
        {
            lock (CompleteSubscribers) {
                if (CompleteSubscribers.ContainsKey(guid)) {
                    List<CompleteEventHandler> handlers = CompleteSubscribers[guid];
                    // LastIndexOf removes the most recently added matching entry, using delegate
                    // equality (same target and method).
                    int index = handlers.LastIndexOf(d);
                    if (index >= 0) {
                        handlers.RemoveAt(index);
                    }
                    // The key is dropped once its list is empty, so broadcasts never walk empty
                    // lists.
                    if (handlers.Count == 0) {
                        CompleteSubscribers.Remove(guid);
                    }
                }
            }    
        }



        /// <summary>
        /// Works like OnComplete, but over NewDataSubscribers. Each handler gets outputs cast to
        /// EventArgs, or null if the cast fails.
        /// </summary>
        protected virtual void OnNewData(Guid id, object outputs)
        {
            if (id == Guid.Empty) {
                Dictionary<Guid, List<NewDataEventHandler>> subscribersCopy;
                lock (NewDataSubscribers) {
                    // This is a shallow snapshot, so each list is copied again under the lock just
                    // below.
                    subscribersCopy = new Dictionary<Guid, List<NewDataEventHandler>>(NewDataSubscribers);
                }
                foreach (KeyValuePair<Guid, List<NewDataEventHandler>> kvp in subscribersCopy) {
                    List<NewDataEventHandler> handlers;
                    lock (NewDataSubscribers) {
                        handlers = new List<NewDataEventHandler>(kvp.Value);
                    }
                    foreach (var handler in handlers) {
                        handler(this, outputs as EventArgs);
                    }
                }
            } else {
                List<NewDataEventHandler> handlers = null;
                lock (NewDataSubscribers) {
                    if (NewDataSubscribers.ContainsKey(id)) {
                        // The list is copied so handlers run outside the lock.
                        handlers = new List<NewDataEventHandler>(NewDataSubscribers[id]);
                    }
                }
                if (handlers != null) {
                    foreach (var handler in handlers) {
                        handler(this, outputs as EventArgs);
                    }
                }
            }
        }

        /// <summary>
        /// Duplicate NewData subscriptions are kept, and each one is called on every dispatch.
        /// </summary>
        public virtual void AddNewDataEventHandler(NewDataEventHandler d, Guid guid)
        {
            lock (NewDataSubscribers) {
                List<NewDataEventHandler> handlers;
                if (NewDataSubscribers.ContainsKey(guid)) {
                    handlers = NewDataSubscribers[guid];
                } else  {
                    handlers = new List<NewDataEventHandler>();
                    NewDataSubscribers.Add(guid, handlers);
                }
                handlers.Add(d);
            }
        }

        /// <summary>
        /// The last matching entry is removed, and the guid key goes away when its list becomes
        /// empty.
        /// </summary>
        public virtual void RemoveNewDataEventHandler(NewDataEventHandler d, Guid guid)
        {
            lock (NewDataSubscribers) {
                if (NewDataSubscribers.ContainsKey(guid)) {
                    List<NewDataEventHandler> handlers = NewDataSubscribers[guid];
                    int index = handlers.LastIndexOf(d);
                    if (index >= 0) {
                        handlers.RemoveAt(index);
                    }
                    if (handlers.Count == 0) {
                        NewDataSubscribers.Remove(guid);
                    }
                }
            }    
        }


        /// <summary>
        /// Works like OnComplete, but calls plain EventHandler delegates from TriggerSubscribers.
        /// </summary>
        protected virtual void OnTrigger(Guid id, object outputs)
        {
            if (id == Guid.Empty) {
                Dictionary<Guid, List<EventHandler>> subscribersCopy;
                lock (TriggerSubscribers) {
                    subscribersCopy = new Dictionary<Guid, List<EventHandler>>(TriggerSubscribers);
                }
                foreach (KeyValuePair<Guid, List<EventHandler>> kvp in subscribersCopy) {
                    List<EventHandler> handlers;
                    lock (TriggerSubscribers) {
                        handlers = new List<EventHandler>(kvp.Value);
                    }
                    foreach (var handler in handlers) {
                        // A handler that throws here stops the remaining Trigger handlers for this
                        // dispatch.
                        handler(this, outputs as EventArgs);
                    }
                }
            } else {
                List<EventHandler> handlers = null;
                lock (TriggerSubscribers) {
                    if (TriggerSubscribers.ContainsKey(id)) {
                        handlers = new List<EventHandler>(TriggerSubscribers[id]);
                    }
                }
                if (handlers != null) {
                    foreach (var handler in handlers) {
                        handler(this, outputs as EventArgs);
                    }
                }
            }
        }

        /// <summary>
        /// Creates the guid's Trigger list on first use and appends d, even if d is already
        /// present.
        /// </summary>
        public virtual void AddTriggerEventHandler(EventHandler d, Guid guid)
        {
            lock (TriggerSubscribers) {
                List<EventHandler> handlers;
                if (TriggerSubscribers.ContainsKey(guid)) {
                    handlers = TriggerSubscribers[guid];
                } else  {
                    handlers = new List<EventHandler>();
                    TriggerSubscribers.Add(guid, handlers);
                }
                handlers.Add(d);
            }
        }

        /// <summary>
        /// Unsubscribing a delegate that was never added leaves the list unchanged. An empty list
        /// still has its key removed.
        /// </summary>
        public virtual void RemoveTriggerEventHandler(EventHandler d, Guid guid)
        {
            lock (TriggerSubscribers) {
                if (TriggerSubscribers.ContainsKey(guid)) {
                    List<EventHandler> handlers = TriggerSubscribers[guid];
                    int index = handlers.LastIndexOf(d);
                    if (index >= 0) {
                        handlers.RemoveAt(index);
                    }
                    if (handlers.Count == 0) {
                        TriggerSubscribers.Remove(guid);
                    }
                }
            }    
        }


        /// <summary>
        /// Works like OnComplete, but over WaitForTriggerSubscribers. Guid.Empty broadcasts to all
        /// clients.
        /// </summary>
        protected virtual void OnWaitForTrigger(Guid id, object outputs)
        {
            if (id == Guid.Empty) {
                Dictionary<Guid, List<WaitForTriggerEventHandler>> subscribersCopy;
                lock (WaitForTriggerSubscribers) {
                    subscribersCopy = new Dictionary<Guid, List<WaitForTriggerEventHandler>>(WaitForTriggerSubscribers);
                }
                foreach (KeyValuePair<Guid, List<WaitForTriggerEventHandler>> kvp in subscribersCopy) {
                    List<WaitForTriggerEventHandler> handlers;
                    lock (WaitForTriggerSubscribers) {
                        handlers = new List<WaitForTriggerEventHandler>(kvp.Value);
                    }
                    foreach (var handler in handlers) {
                        handler(this, outputs as EventArgs);
                    }
                }
            } else {
                List<WaitForTriggerEventHandler> handlers = null;
                lock (WaitForTriggerSubscribers) {
                    if (WaitForTriggerSubscribers.ContainsKey(id)) {
                        // The copy is taken under the lock so a concurrent Add or Remove cannot
                        // change the list while it is being iterated.
                        handlers = new List<WaitForTriggerEventHandler>(WaitForTriggerSubscribers[id]);
                    }
                }
                if (handlers != null) {
                    foreach (var handler in handlers) {
                        handler(this, outputs as EventArgs);
                    }
                }
            }
        }

        /// <summary>
        /// Same lazy list creation as the other Add methods, and duplicates are allowed.
        /// </summary>
        public virtual void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid)
        {
            lock (WaitForTriggerSubscribers) {
                List<WaitForTriggerEventHandler> handlers;
                if (WaitForTriggerSubscribers.ContainsKey(guid)) {
                    handlers = WaitForTriggerSubscribers[guid];
                } else  {
                    handlers = new List<WaitForTriggerEventHandler>();
                    WaitForTriggerSubscribers.Add(guid, handlers);
                }
                handlers.Add(d);
            }
        }

        /// <summary>
        /// Drops the newest matching entry, then removes the guid once no handlers remain.
        /// </summary>
        public virtual void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid)
        {
            lock (WaitForTriggerSubscribers) {
                if (WaitForTriggerSubscribers.ContainsKey(guid)) {
                    List<WaitForTriggerEventHandler> handlers = WaitForTriggerSubscribers[guid];
                    int index = handlers.LastIndexOf(d);
                    if (index >= 0) {
                        handlers.RemoveAt(index);
                    }
                    if (handlers.Count == 0) {
                        WaitForTriggerSubscribers.Remove(guid);
                    }
                }
            }    
        }

    }
}
