/*
 * Tests the JSON physics client end to end against an in-process Server on a system-chosen port.
 * One ServerFixture starts that server and connects one client, which all tests in ServerTests
 * share. The tests open routines by name through InitializeAlgorithm or
 * InitializeAlignmentAlgorithm and call Schedule, Abort or PreviewSettings on the proxies. They
 * then wait up to 5 s for the events to come back. Recorder and reflection over every
 * Add…(delegate, Guid) method let one test register handlers for every event of every routine
 * without naming each event.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Agilent.Physics;
using Agilent.Physics.AlignmentsList;
using Agilent.Physics.Batch;
using Agilent.Physics.RequestTypesList;
using Agilent.SAPhysics.Alignment;
using Agilent.SAPhysics.AlignmentData;
using Agilent.SAPhysics.AttenuationMapping;
using Agilent.SAPhysics.DANLBuckets;
using Agilent.SAPhysics.HWCapability;
using Agilent.SAPhysics.Interfaces;
using Agilent.SAPhysics.IQPairs;
using Agilent.SAPhysics.PowerAcquisition;
using Agilent.SAPhysics.PowerRanging;
using Agilent.SAPhysics.ResourceLock;
using Agilent.SAPhysics.SteppedBuckets;
using Agilent.SAPhysics.VersionInformation;
using Keysight.SAPhysics.SweptBuckets;
using PhysicsServer;
using Xunit;

namespace Keysight.PhysicsJson.Tests
{
    /// <summary>
    /// A minimal parameters object; the tests only need something to pass to Schedule, Abort and
    /// PreviewSettings.
    /// </summary>
    class Parameters : IPhysicsParameters
    {
        public int Points { get; set; } = 101;
    }

    class Stamp : ITimeTemperatureStamp
    {
        public double Celsius { get; set; } = 25.0;
    }

    /// <summary>
    /// Records the events a proxy raises; Record binds to every events delegate.
    /// </summary>
    class Recorder
    {
        /// <summary>
        /// A concurrent bag because events arrive on other threads; duplicate names are kept, and
        /// WaitFor only checks presence.
        /// </summary>
        public ConcurrentBag<string> Seen = new ConcurrentBag<string>();

        /// <summary>
        /// Binds Entry.Record to the given delegate type, using a separate Entry so each delegate
        /// records its own name. Binding works for delegates with two reference-type parameters,
        /// since each can be passed as object.
        /// </summary>
        public Delegate For(string eventName, Type delegateType)
        {
            return Delegate.CreateDelegate(delegateType, new Entry { Name = eventName, Seen = Seen }, typeof(Entry).GetMethod(nameof(Entry.Record)));
        }

        /// <summary>
        /// True once every name has been seen at least once, false after 5 s; names that are not
        /// asked for are ignored.
        /// </summary>
        public bool WaitFor(params string[] names)
        {
            return SpinWait.SpinUntil(() => names.All(Seen.Contains), 5000);
        }

        class Entry
        {
            public string Name;
            public ConcurrentBag<string> Seen;

            public void Record(object sender, object outputs)
            {
                Seen.Add(Name);
            }
        }
    }

    public class ServerFixture
    {
        /// <summary>
        /// Port 0 lets the system choose; Server.Port is read only after Start.
        /// </summary>
        public Server Server = new Server(0);
        public IPhysicsServer Client;

        public ServerFixture()
        {
            Server.Start();
            Client = PhysicsJsonServerFactory.Connect("127.0.0.1", Server.Port);
        }
    }

    public class ServerTests : IClassFixture<ServerFixture>
    {
        /// <summary>
        /// Maps each routine name passed to InitializeAlgorithm to the events interface its proxy
        /// must implement; the keys also drive the tests that loop over every routine.
        /// </summary>
        static readonly Dictionary<string, Type> s_eventsInterfaces = new Dictionary<string, Type>
        {
            ["RequestTypesList"] = typeof(IRequestTypesEvents),
            ["AlignmentsList"] = typeof(IAlignmentsListEvents),
            ["HWCapability"] = typeof(IHWCapabilityEventsAlgorithm),
            ["PhysicsStatus"] = typeof(IPhysicsStatusEventsAlgorithm3),
            ["ResourceLock"] = typeof(IResourceLockEventsAlgorithm),
            ["IQPairs"] = typeof(IIQPairsEventsAlgorithm2),
            ["SteppedBuckets"] = typeof(ISteppedBucketsEventsAlgorithm),
            ["PhysicsHardwareStatistics"] = typeof(IPhysicsHardwareStatisticsEventsAlgorithm),
            ["Batch"] = typeof(IBatchEvents),
            ["VersionInformation"] = typeof(IVersionInformationEventsAlgorithm),
            ["DANLBuckets"] = typeof(IDANLBucketsEventsAlgorithm),
            ["NoiseSource"] = typeof(INoiseSourceEventsAlgorithm),
            ["SweptBuckets"] = typeof(ISweptBucketsEventsAlgorithm10),
            ["AlignmentData"] = typeof(IAlignmentDataEventsAlgorithm),
            ["AttenuationMapping"] = typeof(IAttenuationMappingEventsAlgorithm),
            ["PowerRanging"] = typeof(IPowerRangingEventsAlgorithm),
            ["PowerAcquisition"] = typeof(IPowerAcquisitionEventsAlgorithm),
        };

        readonly ServerFixture m_fixture;
        readonly IPhysicsServer m_client;

        public ServerTests(ServerFixture fixture)
        {
            m_fixture = fixture;
            m_client = fixture.Client;
        }

        [Fact]
        public void Connect_ReadsVersion_AndGivesOneServerPerHostAndPort()
        {
            Assert.Equal("1.0", m_client.Version.ToString());
            // A second Connect to the same host and port must return the existing client, not a
            // new one.
            Assert.Same(m_client, PhysicsJsonServerFactory.Connect("127.0.0.1", m_fixture.Server.Port));
        }

        [Fact]
        public void InitializeAlgorithm_OpensEveryRoutineAsItsEventsInterface_OnceByName()
        {
            foreach (KeyValuePair<string, Type> routine in s_eventsInterfaces)
            {
                IPhysicsAlgorithm proxy = m_client.InitializeAlgorithm(routine.Key);
                Assert.IsAssignableFrom(routine.Value, proxy);
                // Opening a routine again by the same name returns the same proxy object.
                Assert.Same(proxy, m_client.InitializeAlgorithm(routine.Key));
            }
            // An unknown name gives null rather than an exception.
            Assert.Null(m_client.InitializeAlgorithm("NoSuchRoutine"));
        }

        [Fact]
        public void InitializeAlgorithm_RefusedByTheServer_GivesNull()
        {
            // A server of its own, so the refusal does not affect the shared fixture.
            Server server = new Server(0);
            server.Start();
            server.Refuse(PhysicsAlgorithmType.ResourceLock);
            IPhysicsServer client = PhysicsJsonServerFactory.Connect("127.0.0.1", server.Port);

            Assert.Null(client.InitializeAlgorithm("ResourceLock"));
            Assert.Null(client.InitializeAlignmentAlgorithm("NoSuchAlignment"));
        }

        [Fact]
        public void AlignmentQueries_AnswerFromTheServer_AndForceAutoAlignmentClearsRequired()
        {
            foreach (string name in new[] { "Amplitude", "IfFlatness" })
            {
                Assert.IsAssignableFrom<IAlignmentEventsAlgorithm>(m_client.InitializeAlignmentAlgorithm(name));
            }
            IPhysicsAlignmentAlgorithm3 rfBurst = (IPhysicsAlignmentAlgorithm3)m_client.InitializeAlignmentAlgorithm("RfBurst");

            // All these answers come from the server's alignment data, not from the proxy.
            Assert.Equal("RF", rfBurst.AlignmentGroup());
            Assert.Equal("RfBurst", rfBurst.AlignmentName());
            Assert.Equal("Amplitude", rfBurst.CoupledAlignments());
            Assert.True(rfBurst.IsAlignAllNow());
            Assert.False(rfBurst.IsPowerUpAlign());
            Assert.True(rfBurst.IsScheduledAlignment());
            Assert.False(rfBurst.IsRequiredPowerUpAlign());
            // AlignmentRequired is true before ForceAutoAlignment and false after it, which shows
            // the force reached the server's state.
            Assert.True(rfBurst.AlignmentRequired(new Stamp()));
            rfBurst.ForceAutoAlignment();
            Assert.False(rfBurst.AlignmentRequired(new Stamp()));
        }

        /// <summary>
        /// Finds every Add method with a Guid as its second parameter on all the proxy's
        /// interfaces. The same method name can appear on several interfaces, so one event may be
        /// returned more than once.
        /// </summary>
        static IEnumerable<MethodInfo> AddMethods(IPhysicsAlgorithm proxy)
        {
            return proxy.GetType().GetInterfaces().SelectMany(i => i.GetMethods())
                .Where(m => m.Name.StartsWith("Add") && m.GetParameters()[1].ParameterType == typeof(Guid));
        }

        [Fact]
        public void Schedule_EveryRoutinesEventsReachTheHandlersAddedThroughItsInterface()
        {
            List<string> alignments = new List<string> { "Amplitude", "IfFlatness", "RfBurst" };
            foreach (IPhysicsAlgorithm proxy in s_eventsInterfaces.Keys.Select(m_client.InitializeAlgorithm)
                .Concat(alignments.Select(m_client.InitializeAlignmentAlgorithm)))
            {
                Recorder recorder = new Recorder();
                List<string> expected = new List<string>();
                foreach (MethodInfo add in AddMethods(proxy))
                {
                    // Derives the event name from the method name: "AddCompleteEventHandler" gives
                    // "Complete" and "AddBaseCompleteHandler" gives "BaseComplete".
                    string eventName = add.Name.Substring(3).Replace("EventHandler", "").Replace("Handler", "");
                    add.Invoke(proxy, new object[] { recorder.For(eventName, add.GetParameters()[0].ParameterType), Guid.NewGuid() });
                    // Schedule does not raise AbortComplete, which the Abort test covers, so it is
                    // not expected here; the list is de-duplicated for events found on several
                    // interfaces.
                    if (eventName != "AbortComplete" && !expected.Contains(eventName))
                    {
                        expected.Add(eventName);
                    }
                }

                // One Schedule per proxy must raise every other event it has handlers for; the
                // failure message lists those not seen.
                proxy.Schedule(new Parameters(), true);

                Assert.True(recorder.WaitFor(expected.ToArray()), proxy.GetType().Name + " missed " + string.Join(", ", expected.Except(recorder.Seen)));
            }
        }

        [Fact]
        public void Schedule_ArrayListForm_SendsTheEvents()
        {
            IPhysicsStatusEventsAlgorithm3 status = (IPhysicsStatusEventsAlgorithm3)m_client.InitializeAlgorithm("PhysicsStatus");
            Recorder recorder = new Recorder();
            status.AddMeasurementEventHandler((EventHandler)recorder.For("Measurement", typeof(EventHandler)), Guid.NewGuid());

            // Passes an ArrayList in place of an IPhysicsParameters object to reach the other
            // Schedule overload.
            status.Schedule(new ArrayList { 1.5e9, "dBm" }, false);

            Assert.True(recorder.WaitFor("Measurement"));
        }

        [Fact]
        public void Events_TargetedReachOnlyTheirGuid_BroadcastReachesAll()
        {
            ISweptBucketsEventsAlgorithm10 swept = (ISweptBucketsEventsAlgorithm10)m_client.InitializeAlgorithm("SweptBuckets");
            ClientEventSupport target = new ClientEventSupport();
            int targetCalls = 0, otherCalls = 0;
            // The first handler is tied to a ClientEventSupport, and its GUID is the one used to
            // target the event below.
            swept.AddCompleteEventHandler((sender, e) => Interlocked.Increment(ref targetCalls), target);
            swept.AddCompleteEventHandler((sender, e) => Interlocked.Increment(ref otherCalls), Guid.NewGuid());

            // An event sent to the target's GUID must reach only the target: targetCalls becomes 1
            // and otherCalls stays 0.
            m_fixture.Server.SendEvent(PhysicsAlgorithmType.SweptBuckets, "Complete", target.GUID);
            Assert.True(SpinWait.SpinUntil(() => targetCalls == 1, 5000));
            // Guid.Empty is a broadcast, so both handlers run: targetCalls becomes 2 and
            // otherCalls 1.
            m_fixture.Server.SendEvent(PhysicsAlgorithmType.SweptBuckets, "Complete", Guid.Empty);
            Assert.True(SpinWait.SpinUntil(() => targetCalls == 2 && otherCalls == 1, 5000));
            // The pause gives a late or duplicate delivery time to arrive before otherCalls is
            // checked again.
            Thread.Sleep(100);
            Assert.Equal(1, otherCalls);
        }

        [Fact]
        public void RemovedHandler_IsNotCalled()
        {
            IPhysicsAlgorithm noiseSource = m_client.InitializeAlgorithm("NoiseSource");
            Guid client = Guid.NewGuid();
            bool removedCalled = false;
            ManualResetEventSlim keptCalled = new ManualResetEventSlim();
            // Kept in a variable so the remove below passes the same delegate instance that was
            // added.
            BaseCompleteEventHandler removed = (sender, e) => removedCalled = true;
            // Handlers run in the order they were added, so the removed one would run first.
            noiseSource.AddBaseCompleteHandler(removed, client);
            noiseSource.AddBaseCompleteHandler((sender, e) => keptCalled.Set(), client);
            noiseSource.RemoveBaseCompleteHandler(removed, client);

            noiseSource.Schedule(new Parameters(), true);

            // Once the kept handler has run, the removed one would already have run if it were
            // still registered.
            Assert.True(keptCalled.Wait(5000));
            Assert.False(removedCalled);
        }

        [Fact]
        public void Remove_OfAHandlerNotAddedUnderItsGuid_DoesNothing()
        {
            Recorder recorder = new Recorder();
            foreach (IPhysicsAlgorithm proxy in s_eventsInterfaces.Keys.Select(m_client.InitializeAlgorithm)
                .Append(m_client.InitializeAlignmentAlgorithm("Amplitude")))
            {
                foreach (MethodInfo add in AddMethods(proxy))
                {
                    Type delegateType = add.GetParameters()[0].ParameterType;
                    Guid guid = Guid.NewGuid();
                    add.Invoke(proxy, new object[] { recorder.For("added", delegateType), guid });
                    // Removes a different delegate, bound to another Entry, under the same GUID.
                    // The Remove method name is the Add name with "Add" replaced; the test passes
                    // if no call throws.
                    add.DeclaringType.GetMethod("Remove" + add.Name.Substring(3)).Invoke(proxy, new object[] { recorder.For("other", delegateType), guid });
                }
            }
        }

        [Fact]
        public void PlainCompleteEvents_OfTheListsAndBatch_Fire()
        {
            // These three routines report through a plain Complete event, and their outputs are
            // gathered from the event threads in whatever order they arrive.
            BlockingCollection<object> outputs = new BlockingCollection<object>();
            ((IRequestTypesEvents)m_client.InitializeAlgorithm("RequestTypesList")).Complete += (sender, o) => outputs.Add(o);
            ((IAlignmentsListEvents)m_client.InitializeAlgorithm("AlignmentsList")).Complete += (sender, o) => outputs.Add(o);
            ((IBatchEvents)m_client.InitializeAlgorithm("Batch")).Complete += (sender, o) => outputs.Add(o);

            foreach (string name in new[] { "RequestTypesList", "AlignmentsList", "Batch" })
            {
                // InitializeAlgorithm returns the same proxies whose Complete events were just
                // subscribed, so these schedules reach those handlers.
                m_client.InitializeAlgorithm(name).Schedule(new Parameters(), true);
            }

            List<object> received = new List<object>();
            for (int i = 0; i < 3; i++)
            {
                Assert.True(outputs.TryTake(out object o, 5000));
                received.Add(o);
            }
            // One output must be a name list including "SweptBuckets", one exactly the three
            // alignment names in order, and one an EventArgs; no order among them is required.
            Assert.Contains(received, o => o is string[] names && names.Contains("SweptBuckets"));
            Assert.Contains(received, o => o is string[] names && names.SequenceEqual(new[] { "Amplitude", "IfFlatness", "RfBurst" }));
            Assert.Contains(received, o => o is EventArgs);
        }

        [Fact]
        public void Abort_AbortCompleteReachesItsHandlers()
        {
            IPhysicsAlgorithm iqPairs = m_client.InitializeAlgorithm("IQPairs");
            ManualResetEventSlim aborted = new ManualResetEventSlim();
            iqPairs.AddAbortCompleteHandler((sender, e) => aborted.Set(), Guid.NewGuid());

            // Abort is what raises AbortComplete, the event the Schedule test leaves out.
            iqPairs.Abort(new Parameters());

            Assert.True(aborted.Wait(5000));
        }

        [Fact]
        public void PreviewSettings_ReturnsTheServersEventArgs_TiedToTheClientWhenGiven()
        {
            IPhysicsAlgorithm steppedBuckets = m_client.InitializeAlgorithm("SteppedBuckets");
            ClientEventSupport client = new ClientEventSupport();

            PhysicsResultEventArgs plain = Assert.IsType<PhysicsResultEventArgs>(steppedBuckets.PreviewSettings(new Parameters()));
            // The overload that takes a ClientEventSupport must return args whose EventClient is
            // that same instance; the plain call leaves it null.
            PhysicsResultEventArgs tied = Assert.IsType<PhysicsResultEventArgs>(steppedBuckets.PreviewSettings(new Parameters(), client));

            Assert.Null(plain.EventClient);
            Assert.Same(client, tied.EventClient);
        }
    }
}
