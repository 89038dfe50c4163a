/*
 * The members carry no explicit values, so each one's number is its position from zero,
 * RequestTypesList being 0; inserting or reordering members changes those numbers.
 */
namespace Keysight.PhysicsJson
{
    /// <summary>
    /// Names every kind of routine the server offers.
    /// </summary>
    public enum PhysicsAlgorithmType
    {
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
        PowerAcquisition
    }
}
