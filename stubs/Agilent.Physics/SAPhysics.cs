// Stand-in for the outside interface assembly's routine namespaces (Agilent.SAPhysics.* and
// Keysight.SAPhysics.*): the delegates each proxy in src/ invokes and the events interface each
// one implements. The proxies are internal, so these interfaces are how a caller reaches their
// Add/Remove methods.
using System;
using Agilent.Physics;

namespace Agilent.Physics
{
    /// <summary>
    /// Complete handlers kept per client Guid; THandler is the routine's own Complete delegate.
    /// </summary>
    public interface ICompleteEventsAlgorithm<THandler> : IPhysicsAlgorithm
    {
        void AddCompleteEventHandler(THandler d, Guid guid);
        void RemoveCompleteEventHandler(THandler d, Guid guid);
    }

    /// <summary>
    /// The events of a routine that waits for a trigger and then hands on new data.
    /// </summary>
    public interface IAcquisitionEventsAlgorithm<THandler> : ICompleteEventsAlgorithm<THandler>
    {
        void AddNewDataEventHandler(NewDataEventHandler d, Guid guid);
        void RemoveNewDataEventHandler(NewDataEventHandler d, Guid guid);
        void AddTriggerEventHandler(EventHandler d, Guid guid);
        void RemoveTriggerEventHandler(EventHandler d, Guid guid);
        void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid);
        void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid);
    }
}

namespace Agilent.SAPhysics.Alignment
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface IAlignmentEventsAlgorithm : ICompleteEventsAlgorithm<CompleteEventHandler>
    {
        void AddBeginEventHandler(EventHandler d, Guid guid);
        void RemoveBeginEventHandler(EventHandler d, Guid guid);
        void AddEndEventHandler(EventHandler d, Guid guid);
        void RemoveEndEventHandler(EventHandler d, Guid guid);
    }
}

namespace Agilent.SAPhysics.AlignmentData
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface IAlignmentDataEventsAlgorithm : ICompleteEventsAlgorithm<CompleteEventHandler>
    {
    }
}

namespace Agilent.SAPhysics.AttenuationMapping
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface IAttenuationMappingEventsAlgorithm : ICompleteEventsAlgorithm<CompleteEventHandler>
    {
    }
}

namespace Agilent.SAPhysics.DANLBuckets
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface IDANLBucketsEventsAlgorithm : ICompleteEventsAlgorithm<CompleteEventHandler>
    {
    }
}

namespace Agilent.SAPhysics.HWCapability
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface IHWCapabilityEventsAlgorithm : ICompleteEventsAlgorithm<CompleteEventHandler>
    {
    }
}

namespace Agilent.SAPhysics.IQPairs
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface IIQPairsEventsAlgorithm : ICompleteEventsAlgorithm<CompleteEventHandler>
    {
        void AddWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid);
        void RemoveWaitForTriggerEventHandler(WaitForTriggerEventHandler d, Guid guid);
        void AddTriggeredEventHandler(EventHandler d, Guid guid);
        void RemoveTriggeredEventHandler(EventHandler d, Guid guid);
        void AddWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler d, Guid guid);
        void RemoveWaitingToArmTriggerEventHandler(WaitingToArmTriggerEventHandler d, Guid guid);
    }

    public interface IIQPairsEventsAlgorithm2 : IIQPairsEventsAlgorithm
    {
    }
}

namespace Agilent.SAPhysics.NoiseSource
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);
}

namespace Agilent.SAPhysics.PhysicsHardwareStatistics
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);
}

namespace Agilent.SAPhysics.PhysicsStatus
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);
}

namespace Agilent.SAPhysics.Interfaces
{
    public interface INoiseSourceEventsAlgorithm : ICompleteEventsAlgorithm<NoiseSource.CompleteEventHandler>
    {
    }

    public interface IPhysicsHardwareStatisticsEventsAlgorithm : ICompleteEventsAlgorithm<PhysicsHardwareStatistics.CompleteEventHandler>
    {
    }

    public interface IPhysicsStatusEventsAlgorithm3 : ICompleteEventsAlgorithm<PhysicsStatus.CompleteEventHandler>
    {
        void AddConnectionEventHandler(EventHandler d, Guid guid);
        void RemoveConnectionEventHandler(EventHandler d, Guid guid);
        void AddHardwareStatusEventHandler(EventHandler d, Guid guid);
        void RemoveHardwareStatusEventHandler(EventHandler d, Guid guid);
        void AddMeasurementEventHandler(EventHandler d, Guid guid);
        void RemoveMeasurementEventHandler(EventHandler d, Guid guid);
        void AddPhysicsDebugEventHandler(EventHandler d, Guid guid);
        void RemovePhysicsDebugEventHandler(EventHandler d, Guid guid);
    }
}

namespace Agilent.SAPhysics.PowerAcquisition
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface IPowerAcquisitionEventsAlgorithm : IAcquisitionEventsAlgorithm<CompleteEventHandler>
    {
    }
}

namespace Agilent.SAPhysics.PowerRanging
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface IPowerRangingEventsAlgorithm : ICompleteEventsAlgorithm<CompleteEventHandler>
    {
    }
}

namespace Agilent.SAPhysics.ResourceLock
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);
    public delegate void PollingEventHandler(object sender, EventArgs e);

    public interface IResourceLockEventsAlgorithm : ICompleteEventsAlgorithm<CompleteEventHandler>
    {
        void AddPollingEventHandler(PollingEventHandler d, Guid guid);
        void RemovePollingEventHandler(PollingEventHandler d, Guid guid);
    }
}

namespace Agilent.SAPhysics.SteppedBuckets
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface ISteppedBucketsEventsAlgorithm : IAcquisitionEventsAlgorithm<CompleteEventHandler>
    {
    }
}

namespace Agilent.SAPhysics.SweptBuckets
{
    public delegate void CompleteEventHandler(object sender, EventArgs e);

    public interface ISweptBucketsEventsAlgorithm : IAcquisitionEventsAlgorithm<CompleteEventHandler>
    {
    }
}

namespace Keysight.SAPhysics.SweptBuckets
{
    using Agilent.SAPhysics.SweptBuckets;

    public interface ISweptBucketsEventsAlgorithm10 : ISweptBucketsEventsAlgorithm
    {
        void AddCompleteEventHandler(CompleteEventHandler d, ClientEventSupport client);
    }
}

namespace Agilent.SAPhysics.VersionInformation
{
    public delegate void CompleteHandler(object sender, EventArgs e);

    public interface IVersionInformationEventsAlgorithm : ICompleteEventsAlgorithm<CompleteHandler>
    {
    }
}
