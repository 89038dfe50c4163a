using Keysight.PhysicsJson.RequestTypesList;
using Keysight.PhysicsJson.AlignmentsList;
using Keysight.PhysicsJson.HWCapability;
using Keysight.PhysicsJson.PhysicsStatus;
using Keysight.PhysicsJson.ResourceLock;
using Keysight.PhysicsJson.IQPairs;
using Keysight.PhysicsJson.SteppedBuckets;
using Keysight.PhysicsJson.PhysicsHardwareStatistics;
using Keysight.PhysicsJson.Batch;
using Keysight.PhysicsJson.VersionInformation;
using Keysight.PhysicsJson.DANLBuckets;
using Keysight.PhysicsJson.NoiseSource;
using Keysight.PhysicsJson.SweptBuckets;
using Keysight.PhysicsJson.AlignmentData;
using Keysight.PhysicsJson.AttenuationMapping;
using Keysight.PhysicsJson.PowerRanging;
using Keysight.PhysicsJson.PowerAcquisition;
using JsonNet=JsonNet;
using Agilent.SAPhysics;

namespace Keysight.PhysicsJson
{
    /// <summary>
    /// Names every kind of routine the server offers; the namespaces imported above are not all
    /// listed here.
    /// </summary>
    public enum PhysicsAlgorithmType
    {
        /// <summary>
        /// Members use default numbering from zero in declaration order, so inserting or reordering
        /// changes the value of every later member and any stored or transmitted number.
        /// </summary>
        RequestTypesList,
        AlignmentsList,
        HWCapability,
        PhysicsStatus, 
        ResourceLock,
        IQPairs,
        SteppedBuckets,
        PhysicsHardwareStatistics,
        Batch,
        AmplitudeAlignment,
        IfFlatnessAlignment,
        RfBurstAlignment,
        VersionInformation,
        DANLBuckets,
        NoiseSource,
        SweptBuckets,
        AlignmentData,
        AttenuationMapping,
        PowerRanging,
        /// <summary>
        /// A new routine type should be added here at the end so existing numeric values stay the
        /// same.
        /// </summary>
        PowerAcquisition
    }
}
