// Stand-in for the outside interface assembly (namespace Agilent.Physics) that the proxies in
// src/ implement: only the types and members that src/ and its callers use.
using System;
using System.Collections;

namespace Agilent.Physics
{
    public interface IVersion
    {
    }

    public class Version : IVersion
    {
        public int Major { get; set; }

        public int Minor { get; set; }

        public override string ToString()
        {
            return Major + "." + Minor;
        }
    }

    public interface IPhysicsServer
    {
        IVersion Version { get; }

        IPhysicsAlgorithm InitializeAlgorithm(string algorithmTypeString);

        IPhysicsAlgorithm InitializeAlignmentAlgorithm(string alignmentTypeString);
    }

    /// <summary>
    /// The caller's settings for a routine; the caller hands in its own class.
    /// </summary>
    public interface IPhysicsParameters
    {
    }

    public interface IPhysicsAbortHandler
    {
    }

    public interface ITimeTemperatureStamp
    {
    }

    /// <summary>
    /// A client of the routines' events, known to them by its GUID.
    /// </summary>
    public class ClientEventSupport
    {
        public Guid GUID { get; } = Guid.NewGuid();
    }

    public class PhysicsResultEventArgs : EventArgs
    {
        public ClientEventSupport EventClient { get; private set; }

        public void SetEventClient(ClientEventSupport client)
        {
            EventClient = client;
        }
    }

    public delegate void BaseCompleteEventHandler(object sender, EventArgs e);
    public delegate void AbortCompleteEventHandler(object sender, EventArgs e);
    public delegate void NewDataEventHandler(object sender, EventArgs e);
    public delegate void WaitForTriggerEventHandler(object sender, EventArgs e);
    public delegate void WaitingToArmTriggerEventHandler(object sender, EventArgs e);
    public delegate void CompleteHandler(object sender, object outputs);

    public interface IPhysicsAlgorithm
    {
        void Schedule(IPhysicsParameters parameters, bool ASAP);
        void Schedule(ArrayList parameters, bool ASAP);
        void Abort(IPhysicsParameters parameters);
        EventArgs PreviewSettings(IPhysicsParameters parameters);
        EventArgs PreviewSettings(IPhysicsParameters parameters, ClientEventSupport client);
        void AddBaseCompleteHandler(BaseCompleteEventHandler d, Guid guid);
        void RemoveBaseCompleteHandler(BaseCompleteEventHandler d, Guid guid);
        void AddAbortCompleteHandler(AbortCompleteEventHandler d, Guid guid);
        void RemoveAbortCompleteHandler(AbortCompleteEventHandler d, Guid guid);
    }

    public interface IPhysicsAlgorithm2 : IPhysicsAlgorithm
    {
    }

    public interface IPhysicsAlgorithm3 : IPhysicsAlgorithm2
    {
    }

    public interface IPhysicsAlgorithm4 : IPhysicsAlgorithm3
    {
    }

    public interface IPhysicsAlignmentAlgorithm : IPhysicsAlgorithm
    {
        string AlignmentGroup();
        string AlignmentName();
        bool IsAlignAllNow();
        bool IsPowerUpAlign();
        bool IsScheduledAlignment();
        bool AlignmentRequired(ITimeTemperatureStamp stamp);
        string CoupledAlignments();
        void ForceAutoAlignment();
        bool IsRequiredPowerUpAlign();
    }

    public interface IPhysicsAlignmentAlgorithm2 : IPhysicsAlignmentAlgorithm
    {
    }

    public interface IPhysicsAlignmentAlgorithm3 : IPhysicsAlignmentAlgorithm2
    {
    }
}

namespace Agilent.Physics.RequestTypesList
{
    public interface IRequestTypesEvents : IPhysicsAlgorithm
    {
        event CompleteHandler Complete;
    }
}

namespace Agilent.Physics.AlignmentsList
{
    public interface IAlignmentsListEvents : IPhysicsAlgorithm
    {
        event CompleteHandler Complete;
    }
}

namespace Agilent.Physics.Batch
{
    public delegate void CompleteEventHandler(object sender, object outputs);

    public interface IBatchEvents : IPhysicsAlgorithm
    {
        event CompleteEventHandler Complete;
    }
}
