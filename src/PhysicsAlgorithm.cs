/*
 * Client-side base for a remote algorithm: each supported call becomes a PhysicsJsonRequest
 * carrying this algorithm's m_id and a method name, handed to the server object. Schedule and
 * Abort send it without waiting, while PreviewSettings waits for the reply. Replies that arrive
 * later as events come in through AsyncResponseHandler, which picks OnBaseComplete or
 * OnAbortComplete by event type, and those notify the handlers that callers registered under a
 * Guid. Each subscriber table is guarded by locking on the table itself, and handlers always run
 * on copies taken under the lock. Most remaining interface members throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Agilent.Physics;
using JsonNet;

namespace Keysight.PhysicsJson 
{
    abstract class PhysicsAlgorithm : IPhysicsAlgorithm, IPhysicsAlgorithm2, IPhysicsAlgorithm3, IPhysicsAlgorithm4
    {
        /// <summary>
        /// Identifier the server returned for this algorithm, stamped on every request as
        /// AlgorithmID.
        /// </summary>
        protected Guid m_id;

        [JsonIgnore]
        protected PhysicsJsonServer m_server;

        [JsonIgnore]
        protected Dictionary<Guid, List<BaseCompleteEventHandler>> BaseCompleteSubscribers = new Dictionary<Guid, List<BaseCompleteEventHandler>>();

        /// <summary>
        /// Notifies completion handlers: Guid.Empty means every handler under every key, any other
        /// id means only that key's handlers, and an unknown id notifies nothing. outputs reaches
        /// handlers as EventArgs, or as null when it is some other type.
        /// </summary>
        protected virtual void OnBaseComplete(Guid id, object outputs)
        {
            if (id == Guid.Empty)
            {
                //must create a copy of the SubscriberNotificationQueue to
                //iterate over as event handlers may unsubscribe
                //modifying the list during iteration causing an exception

                Dictionary<Guid, List<BaseCompleteEventHandler>> subscriberNotificationQueue = null;
                lock (BaseCompleteSubscribers)
                {
                    subscriberNotificationQueue = new Dictionary<Guid, List<BaseCompleteEventHandler>>(BaseCompleteSubscribers);
                }
                foreach (KeyValuePair<Guid, List<BaseCompleteEventHandler>> kv in subscriberNotificationQueue)
                {
                    List<BaseCompleteEventHandler> queue = null;
                    lock (BaseCompleteSubscribers)
                    {
                        // kv.Value is the live list still shared with the table, so it is copied
                        // under the lock, and a handler removed between the table copy and this
                        // copy is not called.
                        queue = new List<BaseCompleteEventHandler>(kv.Value);
                    }
                    foreach (BaseCompleteEventHandler d in queue)
                    {
                        d.Invoke(this, outputs as EventArgs);
                    }
                }
            }
            else
            {
                List<BaseCompleteEventHandler> queue = null;
                lock (BaseCompleteSubscribers)
                {
                    if (BaseCompleteSubscribers.ContainsKey(id))
                    {
                        // Copied under the lock and invoked after it is released, so a handler may
                        // subscribe or unsubscribe without altering the list being iterated, and
                        // other threads are not blocked while handlers run.
                        queue = new List<BaseCompleteEventHandler>(BaseCompleteSubscribers[id]);
                    }
                }
                if (queue != null)
                {
                    foreach (BaseCompleteEventHandler baseCompleteForGuid in queue)
                    {
                        baseCompleteForGuid.Invoke(this, outputs as EventArgs);
                    }
                }
            }
            
        }

        /// <summary>
        /// Appends d to the list for guid, creating the list on first use. Adding the same handler
        /// twice keeps both entries, so it is called twice per notification.
        /// </summary>
        public virtual void AddBaseCompleteHandler(BaseCompleteEventHandler d, Guid guid)
        {
            lock (BaseCompleteSubscribers)
            {
                List<BaseCompleteEventHandler> handlerQueue = null;
                if (BaseCompleteSubscribers.ContainsKey(guid))
                {
                    handlerQueue = BaseCompleteSubscribers[guid];
                }
                else
                {
                    handlerQueue = new List<BaseCompleteEventHandler>();
                    BaseCompleteSubscribers.Add(guid, handlerQueue);
                }
                handlerQueue.Add(d);
            }
        }

        /// <summary>
        /// Removes one registration of d under guid, and an unknown guid or handler is ignored.
        /// </summary>
        public virtual void RemoveBaseCompleteHandler(BaseCompleteEventHandler d, Guid guid)
        {
            lock (BaseCompleteSubscribers)
            {
                if (BaseCompleteSubscribers.ContainsKey(guid))
                {
                    List<BaseCompleteEventHandler> queue = BaseCompleteSubscribers[guid];
                    // LastIndexOf picks the most recent of duplicate registrations, so with d
                    // added twice, one removal leaves one entry and one call per notification.
                    int index = queue.LastIndexOf(d);
                    if (index >= 0)
                    {
                        queue.RemoveAt(index);
                    }
                    // Dropping the empty list keeps a Guid.Empty notification from visiting keys
                    // that have no handlers left.
                    if (queue.Count == 0)
                    {
                        BaseCompleteSubscribers.Remove(guid);
                    }
                }
            }
        }

        [JsonIgnore]
        protected Dictionary<Guid, List<AbortCompleteEventHandler>> AbortCompleteSubscribers = new Dictionary<Guid, List<AbortCompleteEventHandler>>();
        
        /// <summary>
        /// Same dispatch as OnBaseComplete applied to the abort handlers: Guid.Empty reaches every
        /// key, another id reaches just its own list, and outputs is passed on as EventArgs or
        /// null.
        /// </summary>
        protected virtual void OnAbortComplete(Guid id, object outputs)
        {
            if (id == Guid.Empty)
            {
                //must create a copy of the SubscriberNotificationQueue to
                //iterate over as event handlers may unsubscribe
                //modifying the list during iteration causing an exception

                Dictionary<Guid, List<AbortCompleteEventHandler>> subscriberNotificationQueue = null;
                lock (AbortCompleteSubscribers)
                {
                    subscriberNotificationQueue = new Dictionary<Guid, List<AbortCompleteEventHandler>>(AbortCompleteSubscribers);
                }
                foreach (KeyValuePair<Guid, List<AbortCompleteEventHandler>> kv in subscriberNotificationQueue)
                {
                    List<AbortCompleteEventHandler> queue = null;
                    lock (AbortCompleteSubscribers)
                    {
                        queue = new List<AbortCompleteEventHandler>(kv.Value);
                    }
                    foreach (AbortCompleteEventHandler d in queue)
                    {
                        d.Invoke(this, outputs as EventArgs);
                    }
                }
            }
            else
            {
                List<AbortCompleteEventHandler> queue = null;
                lock (AbortCompleteSubscribers)
                {
                    if (AbortCompleteSubscribers.ContainsKey(id))
                    {
                        queue = new List<AbortCompleteEventHandler>(AbortCompleteSubscribers[id]);
                    }
                }
                if (queue != null)
                {
                    foreach (AbortCompleteEventHandler d in queue)
                    {
                        d.Invoke(this, outputs as EventArgs);
                    }
                }
            }

        }

        /// <summary>
        /// Appends d under guid, creating the list on first use, and keeps duplicates as separate
        /// entries.
        /// </summary>
        public virtual void AddAbortCompleteHandler(AbortCompleteEventHandler d, Guid guid)
        {
            lock (AbortCompleteSubscribers)
            {
                List<AbortCompleteEventHandler> handlerQueue = null;
                if (AbortCompleteSubscribers.ContainsKey(guid))
                {
                    handlerQueue = AbortCompleteSubscribers[guid];
                }
                else
                {
                    handlerQueue = new List<AbortCompleteEventHandler>();
                    AbortCompleteSubscribers.Add(guid, handlerQueue);
                }
                handlerQueue.Add(d);
            }
        }

        /// <summary>
        /// Removes the most recently added match of d under guid and drops the key once its list is
        /// empty, while an unknown guid or handler does nothing.
        /// </summary>
        public virtual void RemoveAbortCompleteHandler(AbortCompleteEventHandler d, Guid guid)
        {
            lock (AbortCompleteSubscribers)
            {
                if (AbortCompleteSubscribers.ContainsKey(guid))
                {
                    List<AbortCompleteEventHandler> queue = AbortCompleteSubscribers[guid];
                    int index = queue.LastIndexOf(d);
                    if (index >= 0)
                    {
                        queue.RemoveAt(index);
                    }
                    if (queue.Count == 0)
                    {
                        AbortCompleteSubscribers.Remove(guid);
                    }
                }
            }
        }

        public Guid ID
        {
            get { return m_id; }
        }

        /// <summary>
        /// Read from the server object each time, and its value is the version that server fetched
        /// when it was constructed.
        /// </summary>
        public IVersion ServerVersion
        {
            get { return m_server.Version;}
        }

        [JsonIgnore]
        protected Dictionary<string, Action<Guid, object>> m_responseHandlers = new Dictionary<string, Action<Guid, object>>();

        /// <summary>
        /// Stores the server-issued id and the connection, then fills the event-type table so that
        /// responses can be routed.
        /// </summary>
        public PhysicsAlgorithm(Guid id, PhysicsJsonServer server)
        {
            m_id = id;
            m_server = server;
            
            InitializeResponseHandler();
            
        }
        private void InitializeResponseHandler()
        {
            m_responseHandlers.Add("BaseComplete", OnBaseComplete);
            m_responseHandlers.Add("AbortComplete", OnAbortComplete);
        }

        /// <summary>
        /// Entry point for an event response, whose signature matches WaitCallback. obj must be a
        /// PhysicsJsonResponse, and its EventType picks the handler, which receives EventID and
        /// ReturnVal. An EventType with no entry throws KeyNotFoundException, and a null one throws
        /// ArgumentNullException.
        /// </summary>
        protected virtual void AsyncResponseHandler(object obj)
        {
            PhysicsJsonResponse response = (PhysicsJsonResponse)obj;
            m_responseHandlers[response.EventType].Invoke(response.EventID, response.ReturnVal);
        }

        public virtual void Schedule(IPhysicsParameters parameters, bool ASAP)
        {
            // Returns as soon as the request is sent, and no reply is awaited here.
            PhysicsJsonRequest request = new PhysicsJsonRequest(m_id, "Schedule", new object[] { parameters, ASAP });
            m_server.MakeAsyncRequest(request);
        }
        /// <summary>
        /// Same request as the IPhysicsParameters overload, with the whole list sent as the first
        /// argument.
        /// </summary>
        public virtual void Schedule(ArrayList parameters, bool ASAP)
        {
            PhysicsJsonRequest request = new PhysicsJsonRequest(m_id, "Schedule", new object[] { parameters, ASAP });
            m_server.MakeAsyncRequest(request);
        }

        public virtual void Abort(IPhysicsParameters parameters)
        {
            PhysicsJsonRequest request = new PhysicsJsonRequest(m_id, "Abort", new object[] { parameters });
            m_server.MakeAsyncRequest(request);
        }
        
        public virtual EventArgs PreviewSettings(IPhysicsParameters parameters)
        {
            // Blocks until the server's reply to this request arrives, then casts its ReturnVal. A
            // ReturnVal that is not EventArgs throws InvalidCastException, and a null one yields
            // null.
            PhysicsJsonRequest request = new PhysicsJsonRequest(m_id, "PreviewSettings", new object[] { parameters });
            PhysicsJsonResponse response = m_server.MakeSyncRequest(request);
            return (EventArgs)response.ReturnVal;
        }

        public EventArgs PreviewSettings(IPhysicsParameters parameters, ClientEventSupport client)
        {
            // Goes through the virtual overload, so a subclass override still runs, then attaches
            // the client only when the result is PhysicsResultEventArgs.
            EventArgs retVal = PreviewSettings(parameters);
            if (retVal is PhysicsResultEventArgs)
            {
                (retVal as PhysicsResultEventArgs).SetEventClient(client);
            }
            return retVal;
        }
                       
        public virtual void Execute(IPhysicsParameters parameters)
        {
            throw new NotSupportedException();
        }

        public virtual object InitializeLifetimeService()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always reports false and ignores writes.
        /// </summary>
        public virtual bool SyncWithHWRequired
        {
            get { return false;}
            set { }
        }

        public virtual void FireComplete()
        {
            throw new NotSupportedException();
        }

        public virtual void Disconnect()
        {
            throw new NotSupportedException();
        }

        public virtual double[] GetNextChunk(int startIndex, int pointsToRead)
        {
            throw new NotSupportedException();
        }

        public virtual int ChunkSize
        {
            // Reports zero, in line with GetNextChunk not being supported.
            get {return 0;}
        }

        /// <summary>
        /// Not virtual, so a subclass cannot replace this throw, while the overload that takes an
        /// abort handler is virtual.
        /// </summary>
        public bool PreExecute(IPhysicsParameters parameters)
        {
            throw new NotSupportedException();
        }

        public void PostExecute(IPhysicsParameters parameters)
        {
            throw new NotSupportedException();
        }

        public virtual bool TypeInterfaceSupported(string strType, string strInterfaceType)
        {
            throw new NotSupportedException();
        }

        public virtual void ClearErrors()
        {
            throw new NotSupportedException();
        }

        public virtual void ChangeParameters(IPhysicsParameters parameters)
        {
            throw new NotSupportedException();
        }

        public virtual bool PreExecute(IPhysicsParameters parameters, IPhysicsAbortHandler abortHandler)
        {
            throw new NotSupportedException();
        }

        public virtual double[] DataRead(int channel, int offset, int length, Guid resourceHandle)
        {
            throw new NotSupportedException();
        }

        public virtual float[] DataReadFloat(int channel, int offset, int length, Guid resourceHandle)
        {
            throw new NotSupportedException();
        }
        
        public virtual int DataReadLength()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Setup, Arm and CompleteAcquisition all throw here, so a subclass that needs them must
        /// override each one.
        /// </summary>
        public virtual int Setup(IPhysicsParameters parameters)
        {
            throw new NotSupportedException();
        }

        public virtual void Arm(int acqID)
        {
            throw new NotSupportedException();
        }

        public virtual bool CompleteAcquisition(IPhysicsParameters parameters, int acqID)
        {
            throw new NotSupportedException();
        }
    }
}
