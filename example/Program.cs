// Uses the library against a running server: dotnet run --project example -- localhost 5025
using System;
using System.Net.Sockets;
using System.Threading;
using Agilent.Physics;
using Agilent.Physics.RequestTypesList;
using Agilent.SAPhysics.SweptBuckets;
using Keysight.PhysicsJson;

namespace Example
{
    // A caller hands the library its own parameters and time stamp.
    class SweepParameters : IPhysicsParameters
    {
        public double StartHz { get; set; } = 10e6;
        public double StopHz { get; set; } = 3.6e9;
    }

    class TimeTemperatureStamp : ITimeTemperatureStamp
    {
        public DateTime Time { get; set; } = DateTime.UtcNow;
        public double Celsius { get; set; } = 25.0;
    }

    static class Program
    {
        /// <summary>
        /// Main expects the host in args[0] and the port in args[1]. Only a SocketException from
        /// Connect becomes exit code 1. Fewer than two arguments throws IndexOutOfRangeException,
        /// and a port that isn't a number throws FormatException; neither is caught.
        /// </summary>
        static int Main(string[] args)
        {
            IPhysicsServer server;
            try
            {
                server = PhysicsJsonServerFactory.Connect(args[0], int.Parse(args[1]));
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine("No physics server at " + args[0] + ":" + args[1] + " (" + ex.Message + ").");
                return 1;
            }
            Console.WriteLine("Server version: " + server.Version);

            // Events arrive on pool threads, so each step waits for all of its own.
            CountdownEvent listed = new CountdownEvent(1);
            IRequestTypesEvents requestTypes = (IRequestTypesEvents)server.InitializeAlgorithm("RequestTypesList");
            // The handler is attached before Schedule, so a Complete that arrives as soon as the
            // request goes out still reaches it.
            requestTypes.Complete += (sender, outputs) =>
            {
                // This cast throws InvalidCastException if Complete carries outputs that are not a
                // string array.
                Console.WriteLine("Routines: " + string.Join(", ", (string[])outputs));
                listed.Signal();
            };
            requestTypes.Schedule(new SweepParameters(), true);
            Wait(listed);

            SweepParameters parameters = new SweepParameters();
            Guid client = Guid.NewGuid();
            // The count of 5 matches the five handlers below, each signalling once. A missing
            // event leaves the count above zero until Wait times out. An extra event calls Signal
            // at zero, which throws InvalidOperationException.
            CountdownEvent swept = new CountdownEvent(5);
            ISweptBucketsEventsAlgorithm sweptBuckets = (ISweptBucketsEventsAlgorithm)server.InitializeAlgorithm("SweptBuckets");
            sweptBuckets.AddWaitForTriggerEventHandler((sender, e) => Print("WaitForTrigger", swept), client);
            sweptBuckets.AddTriggerEventHandler((sender, e) => Print("Trigger", swept), client);
            sweptBuckets.AddNewDataEventHandler((sender, e) => Print("NewData", swept), client);
            sweptBuckets.AddCompleteEventHandler((sender, e) => Print("Complete", swept), client);
            sweptBuckets.AddBaseCompleteHandler((sender, e) => Print("BaseComplete", swept), client);
            // Schedule comes only after all five handlers are added, so none of the routine's
            // events can pass unseen.
            sweptBuckets.Schedule(parameters, true);
            Wait(swept);

            // A new countdown is needed here because swept is already at zero and cannot count
            // again without a Reset.
            CountdownEvent aborted = new CountdownEvent(1);
            sweptBuckets.AddAbortCompleteHandler((sender, e) => Print("AbortComplete", aborted), client);
            sweptBuckets.Abort(parameters);
            Wait(aborted);

            ClientEventSupport eventClient = new ClientEventSupport();
            // The cast throws if PreviewSettings returns some other EventArgs type. The next line
            // reads the client GUID back from the result.
            PhysicsResultEventArgs preview = (PhysicsResultEventArgs)sweptBuckets.PreviewSettings(parameters, eventClient);
            Console.WriteLine("PreviewSettings: " + preview.GetType().Name + " for client " + preview.EventClient.GUID);

            IPhysicsAlignmentAlgorithm amplitude = (IPhysicsAlignmentAlgorithm)server.InitializeAlignmentAlgorithm("Amplitude");
            TimeTemperatureStamp stamp = new TimeTemperatureStamp();
            Console.WriteLine("Alignment " + amplitude.AlignmentName() + " in group " + amplitude.AlignmentGroup()
                + ", coupled with '" + amplitude.CoupledAlignments() + "'");
            Console.WriteLine("  IsAlignAllNow " + amplitude.IsAlignAllNow() + ", IsPowerUpAlign " + amplitude.IsPowerUpAlign()
                + ", IsScheduledAlignment " + amplitude.IsScheduledAlignment() + ", IsRequiredPowerUpAlign " + amplitude.IsRequiredPowerUpAlign());
            // AlignmentRequired is asked twice with the same stamp, once on each side of
            // ForceAutoAlignment, so the only thing that differs between the two answers is the
            // forced alignment.
            Console.WriteLine("  AlignmentRequired before ForceAutoAlignment: " + amplitude.AlignmentRequired(stamp));
            amplitude.ForceAutoAlignment();
            Console.WriteLine("  AlignmentRequired after ForceAutoAlignment: " + amplitude.AlignmentRequired(stamp));
            return 0;
        }

        /// <summary>
        /// Each call lowers the count by one. When the count reaches zero, the Wait that is blocked
        /// on it returns.
        /// </summary>
        static void Print(string eventName, CountdownEvent pending)
        {
            Console.WriteLine("SweptBuckets event: " + eventName);
            pending.Signal();
        }

        static void Wait(CountdownEvent pending)
        {
            // Wait(5000) returns false if the count has not reached zero within 5 seconds. The
            // TimeoutException this raises is not caught in Main.
            if (!pending.Wait(5000))
            {
                throw new TimeoutException("The server's events did not all arrive.");
            }
        }
    }
}
