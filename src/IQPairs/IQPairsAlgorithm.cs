/*
 * Routes asynchronous responses from a PhysicsJsonServer to event handlers that are grouped by a
 * subscriber Guid. The constructor maps four response names to dispatch methods and registers a
 * callback with the server under this algorithm's id. Each event kind has its own table from Guid
 * to handler list, and each table is guarded by locking the table itself. The Add and Remove
 * methods edit a table, and the matching On method copies the lists it needs under that lock, then
 * calls the handlers outside it. A dispatch for Guid.Empty reaches every group, and any other id
 * reaches only the handlers registered under that Guid.
 */
namespace Keysight.PhysicsJson.IQPairs
{
    internal class IQPairsAlgorithm: PhysicsAlgorithm, Agilent.SAPhysics.IQPairs.IIQPairsEventsAlgorithm2, Agilent.SAPhysics.IQPairs.IIQPairsEventsAlgorithm
    {
        /// <summary>
        /// Wait-for-trigger handlers keyed by subscriber Guid, kept out of JSON serialization and
        /// also used as this table's lock object. Through the methods shown, a key exists only
        /// while its list holds at least one handler, because Add creates a list together with its
        /// first entry and Remove deletes the key when the list empties.
        /// </summary>
        [JsonNet.JsonIgnore()]
        protected System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler> > WaitForTriggerSubscribers = new System.Collections.Generic.Dictionary<System.Guid
            , System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler>>();

        /// <summary>
        /// Triggered-event handlers, kept under the same rules and locking as
        /// WaitForTriggerSubscribers.
        /// </summary>
        [JsonNet.JsonIgnore()]
        protected System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<System.EventHandler> > TriggeredSubscribers = new System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List
            <System.EventHandler>>();

        /// <summary>
        /// Complete-event handlers, kept under the same rules and locking as
        /// WaitForTriggerSubscribers.
        /// </summary>
        [JsonNet.JsonIgnore()]
        protected System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler> > CompleteSubscribers = new System.Collections.Generic.Dictionary<System.Guid
            , System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler>>();

        /// <summary>
        /// Waiting-to-arm-trigger handlers, kept under the same rules and locking as
        /// WaitForTriggerSubscribers.
        /// </summary>
        [JsonNet.JsonIgnore()]
        protected System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler> > WaitingToArmTriggerSubscribers = new System.Collections.Generic.Dictionary<System.Guid
            , System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler>>();

        /// <summary>
        /// The name table is filled before the callback is given to the server, so no callback can
        /// run while the table is still being built.
        /// </summary>
        public IQPairsAlgorithm(System.Guid id, Keysight.PhysicsJson.PhysicsJsonServer server) : 
                base(id, server)
        {
            InitializeResponseHandler();
            m_server.RegisterAlgorithm(m_id, new System.Threading.WaitCallback(this.AsyncResponseHandler));
        }

        private void InitializeResponseHandler()
        {
            // Each name maps to a dispatch method that takes the target Guid and the raw outputs
            // object, one name for each of the four subscriber tables.
            this.m_responseHandlers.Add("WaitForTrigger", new System.Action<System.Guid, object>(this.OnWaitForTrigger));
            this.m_responseHandlers.Add("Triggered", new System.Action<System.Guid, object>(this.OnTriggered));
            this.m_responseHandlers.Add("Complete", new System.Action<System.Guid, object>(this.OnComplete));
            this.m_responseHandlers.Add("WaitingToArmTrigger", new System.Action<System.Guid, object>(this.OnWaitingToArmTrigger));
        }

        /// <summary>
        /// Example: with h1 under A and h2, h3 under B, id Guid.Empty calls h1, h2 and h3, id B
        /// calls h2 then h3, and an id with no entry calls nothing. A handler that throws ends the
        /// dispatch, and the exception goes to the caller.
        /// </summary>
        protected virtual void OnWaitForTrigger(System.Guid id, object outputs)
        {
            if ((id == System.Guid.Empty))
            {
                System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler> > lclSubscribers = null;
                lock (this.WaitForTriggerSubscribers)
                {
                    // This copy is shallow and still holds the live list objects, so each list is
                    // copied again under the lock below before it is walked.
                    lclSubscribers = new System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler>>(WaitForTriggerSubscribers);
                }
                // This code sets no order across groups; within a group, handlers run in the order
                // they were added.
                foreach (System.Collections.Generic.KeyValuePair<System.Guid, System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler> > kvp in lclSubscribers)
                {
                    System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler> lclCopy = null;
                    // Locking again for each group lets Add and Remove run between groups. A list
                    // that emptied after the outer copy was taken gives no calls.
                    lock (this.WaitForTriggerSubscribers)
                    {
                        lclCopy = new System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler>(kvp.Value);
                    }
                    foreach (Agilent.Physics.WaitForTriggerEventHandler d in lclCopy)
                    {
                        // Handlers run outside the lock, so they can add or remove subscriptions
                        // without deadlock or disturbing this walk, and those changes apply from
                        // the next dispatch. The as cast hands handlers null when outputs is not
                        // an EventArgs, and sender is always this algorithm.
                        d(this, (outputs as System.EventArgs));
                    }
                }
            }
            else
            {
                System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler> lclCopy = null;
                // Only the lookup and copy are done under the lock. lclCopy stays null when id has
                // no entry, and the check below then skips the calls.
                lock (this.WaitForTriggerSubscribers)
                {
                    if (WaitForTriggerSubscribers.ContainsKey(id))
                    {
                        lclCopy = new System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler>(WaitForTriggerSubscribers[id]);
                    }
                }
                if ((lclCopy != null))
                {
                    foreach (Agilent.Physics.WaitForTriggerEventHandler d in lclCopy)
                    {
                        d(this, (outputs as System.EventArgs));
                    }
                }
            }
        }

        /// <summary>
        /// Adds d to the end of guid's list and creates the list on first use. Duplicates are kept,
        /// so a delegate added twice under one Guid runs twice per dispatch and needs two removals.
        /// </summary>
        public virtual void AddWaitForTriggerEventHandler(Agilent.Physics.WaitForTriggerEventHandler d, System.Guid guid)
        {
            lock(this.WaitForTriggerSubscribers)
            {
                System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler> l;
                if (this.WaitForTriggerSubscribers.ContainsKey(guid))
                {
                    l = this.WaitForTriggerSubscribers[guid];
                }
                else
                {
                    l = new System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler>();
                    this.WaitForTriggerSubscribers.Add(guid, l);
                }
                l.Add(d);
            }
        }

        /// <summary>
        /// Removes one occurrence of d under guid. An unknown guid or a delegate that is not
        /// present changes nothing.
        /// </summary>
        public virtual void RemoveWaitForTriggerEventHandler(Agilent.Physics.WaitForTriggerEventHandler d, System.Guid guid)
        {
            lock(this.WaitForTriggerSubscribers)
            {
                if (this.WaitForTriggerSubscribers.ContainsKey(guid))
                {
                    System.Collections.Generic.List<Agilent.Physics.WaitForTriggerEventHandler> l = this.WaitForTriggerSubscribers[guid];
                    // LastIndexOf uses delegate equality, meaning the same method and target, and
                    // picks the most recent match. Example: [d, e, d] becomes [d, e].
                    int index = l.LastIndexOf(d);
                    if ((index >= 0))
                    {
                        l.RemoveAt(index);
                    }
                    // Deleting the empty list keeps the rule that every key has handlers, and
                    // Guid.Empty dispatches no longer visit that group.
                    if ((l.Count == 0))
                    {
                        this.WaitForTriggerSubscribers.Remove(guid);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches the triggered event with the same scheme as OnWaitForTrigger. Guid.Empty
        /// reaches every group, another id reaches only its own group, lists are copied under the
        /// TriggeredSubscribers lock, and handlers run outside it with outputs cast to EventArgs.
        /// </summary>
        protected virtual void OnTriggered(System.Guid id, object outputs)
        {
            if ((id == System.Guid.Empty))
            {
                System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<System.EventHandler> > lclSubscribers = null;
                lock (this.TriggeredSubscribers)
                {
                    lclSubscribers = new System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<System.EventHandler>>(TriggeredSubscribers);
                }
                foreach (System.Collections.Generic.KeyValuePair<System.Guid, System.Collections.Generic.List<System.EventHandler> > kvp in lclSubscribers)
                {
                    System.Collections.Generic.List<System.EventHandler> lclCopy = null;
                    // As in OnWaitForTrigger, the shallow dictionary copy shares the live lists,
                    // so each list is copied under the lock before any handler runs.
                    lock (this.TriggeredSubscribers)
                    {
                        lclCopy = new System.Collections.Generic.List<System.EventHandler>(kvp.Value);
                    }
                    foreach (System.EventHandler d in lclCopy)
                    {
                        d(this, (outputs as System.EventArgs));
                    }
                }
            }
            else
            {
                System.Collections.Generic.List<System.EventHandler> lclCopy = null;
                lock (this.TriggeredSubscribers)
                {
                    if (TriggeredSubscribers.ContainsKey(id))
                    {
                        lclCopy = new System.Collections.Generic.List<System.EventHandler>(TriggeredSubscribers[id]);
                    }
                }
                if ((lclCopy != null))
                {
                    foreach (System.EventHandler d in lclCopy)
                    {
                        d(this, (outputs as System.EventArgs));
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same rules as AddWaitForTriggerEventHandler: a new Guid gets a fresh list,
        /// duplicates are kept, and the whole edit holds the TriggeredSubscribers lock.
        /// </summary>
        public virtual void AddTriggeredEventHandler(System.EventHandler d, System.Guid guid)
        {
            lock(this.TriggeredSubscribers)
            {
                System.Collections.Generic.List<System.EventHandler> l;
                if (this.TriggeredSubscribers.ContainsKey(guid))
                {
                    l = this.TriggeredSubscribers[guid];
                }
                else
                {
                    l = new System.Collections.Generic.List<System.EventHandler>();
                    this.TriggeredSubscribers.Add(guid, l);
                }
                l.Add(d);
            }
        }

        /// <summary>
        /// Removes the most recently added matching occurrence of d under guid and deletes the key
        /// once its list is empty. An unknown key or an absent delegate is ignored.
        /// </summary>
        public virtual void RemoveTriggeredEventHandler(System.EventHandler d, System.Guid guid)
        {
            lock(this.TriggeredSubscribers)
            {
                if (this.TriggeredSubscribers.ContainsKey(guid))
                {
                    System.Collections.Generic.List<System.EventHandler> l = this.TriggeredSubscribers[guid];
                    int index = l.LastIndexOf(d);
                    if ((index >= 0))
                    {
                        l.RemoveAt(index);
                    }
                    if ((l.Count == 0))
                    {
                        this.TriggeredSubscribers.Remove(guid);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches the complete event to CompleteSubscribers. It uses the same
        /// broadcast-or-targeted rule and the same copy-then-call order as the other On methods, so
        /// handlers may change subscriptions while they run.
        /// </summary>
        protected virtual void OnComplete(System.Guid id, object outputs)
        {
            if ((id == System.Guid.Empty))
            {
                System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler> > lclSubscribers = null;
                lock (this.CompleteSubscribers)
                {
                    lclSubscribers = new System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler>>(CompleteSubscribers);
                }
                foreach (System.Collections.Generic.KeyValuePair<System.Guid, System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler> > kvp in lclSubscribers)
                {
                    System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler> lclCopy = null;
                    lock (this.CompleteSubscribers)
                    {
                        lclCopy = new System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler>(kvp.Value);
                    }
                    foreach (Agilent.SAPhysics.IQPairs.CompleteEventHandler d in lclCopy)
                    {
                        d(this, (outputs as System.EventArgs));
                    }
                }
            }
            else
            {
                System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler> lclCopy = null;
                // A targeted dispatch for a Guid with no entry copies nothing and calls no
                // handler.
                lock (this.CompleteSubscribers)
                {
                    if (CompleteSubscribers.ContainsKey(id))
                    {
                        lclCopy = new System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler>(CompleteSubscribers[id]);
                    }
                }
                if ((lclCopy != null))
                {
                    foreach (Agilent.SAPhysics.IQPairs.CompleteEventHandler d in lclCopy)
                    {
                        d(this, (outputs as System.EventArgs));
                    }
                }
            }
        }

        /// <summary>
        /// Adds d to the end of guid's complete-event list under the CompleteSubscribers lock,
        /// creating the list for a new Guid and keeping duplicates.
        /// </summary>
        public virtual void AddCompleteEventHandler(Agilent.SAPhysics.IQPairs.CompleteEventHandler d, System.Guid guid)
        {
            lock(this.CompleteSubscribers)
            {
                System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler> l;
                if (this.CompleteSubscribers.ContainsKey(guid))
                {
                    l = this.CompleteSubscribers[guid];
                }
                else
                {
                    l = new System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler>();
                    this.CompleteSubscribers.Add(guid, l);
                }
                l.Add(d);
            }
        }

        /// <summary>
        /// Removes the last matching occurrence of d under guid, so [d, e, d] becomes [d, e], and
        /// deletes the key when its list empties.
        /// </summary>
        public virtual void RemoveCompleteEventHandler(Agilent.SAPhysics.IQPairs.CompleteEventHandler d, System.Guid guid)
        {
            lock(this.CompleteSubscribers)
            {
                if (this.CompleteSubscribers.ContainsKey(guid))
                {
                    System.Collections.Generic.List<Agilent.SAPhysics.IQPairs.CompleteEventHandler> l = this.CompleteSubscribers[guid];
                    int index = l.LastIndexOf(d);
                    if ((index >= 0))
                    {
                        l.RemoveAt(index);
                    }
                    if ((l.Count == 0))
                    {
                        this.CompleteSubscribers.Remove(guid);
                    }
                }
            }
        }

        /// <summary>
        /// Dispatches the waiting-to-arm-trigger event in the same way as OnWaitForTrigger.
        /// Snapshots are taken under the WaitingToArmTriggerSubscribers lock, and handlers are
        /// called outside it with this as sender.
        /// </summary>
        protected virtual void OnWaitingToArmTrigger(System.Guid id, object outputs)
        {
            if ((id == System.Guid.Empty))
            {
                System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler> > lclSubscribers = null;
                lock (this.WaitingToArmTriggerSubscribers)
                {
                    lclSubscribers = new System.Collections.Generic.Dictionary<System.Guid, System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler>>(WaitingToArmTriggerSubscribers);
                }
                foreach (System.Collections.Generic.KeyValuePair<System.Guid, System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler> > kvp in lclSubscribers)
                {
                    System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler> lclCopy = null;
                    lock (this.WaitingToArmTriggerSubscribers)
                    {
                        lclCopy = new System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler>(kvp.Value);
                    }
                    foreach (Agilent.Physics.WaitingToArmTriggerEventHandler d in lclCopy)
                    {
                        d(this, (outputs as System.EventArgs));
                    }
                }
            }
            else
            {
                System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler> lclCopy = null;
                // Only an id that is present yields a copy, so a targeted dispatch for an unknown
                // Guid does nothing.
                lock (this.WaitingToArmTriggerSubscribers)
                {
                    if (WaitingToArmTriggerSubscribers.ContainsKey(id))
                    {
                        lclCopy = new System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler>(WaitingToArmTriggerSubscribers[id]);
                    }
                }
                if ((lclCopy != null))
                {
                    foreach (Agilent.Physics.WaitingToArmTriggerEventHandler d in lclCopy)
                    {
                        d(this, (outputs as System.EventArgs));
                    }
                }
            }
        }

        /// <summary>
        /// Adds d to guid's list under the WaitingToArmTriggerSubscribers lock, with the same
        /// first-use creation and duplicate rules as the other Add methods.
        /// </summary>
        public virtual void AddWaitingToArmTriggerEventHandler(Agilent.Physics.WaitingToArmTriggerEventHandler d, System.Guid guid)
        {
            lock(this.WaitingToArmTriggerSubscribers)
            {
                System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler> l;
                if (this.WaitingToArmTriggerSubscribers.ContainsKey(guid))
                {
                    l = this.WaitingToArmTriggerSubscribers[guid];
                }
                else
                {
                    l = new System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler>();
                    this.WaitingToArmTriggerSubscribers.Add(guid, l);
                }
                l.Add(d);
            }
        }

        /// <summary>
        /// Removes one matching delegate under guid, the last one added. Missing keys and delegates
        /// that are not present are ignored.
        /// </summary>
        public virtual void RemoveWaitingToArmTriggerEventHandler(Agilent.Physics.WaitingToArmTriggerEventHandler d, System.Guid guid)
        {
            lock(this.WaitingToArmTriggerSubscribers)
            {
                if (this.WaitingToArmTriggerSubscribers.ContainsKey(guid))
                {
                    System.Collections.Generic.List<Agilent.Physics.WaitingToArmTriggerEventHandler> l = this.WaitingToArmTriggerSubscribers[guid];
                    int index = l.LastIndexOf(d);
                    if ((index >= 0))
                    {
                        l.RemoveAt(index);
                    }
                    if ((l.Count == 0))
                    {
                        // Removing the emptied list keeps every key backed by at least one handler
                        // for later broadcast dispatches.
                        this.WaitingToArmTriggerSubscribers.Remove(guid);
                    }
                }
            }
        }
    }
}
