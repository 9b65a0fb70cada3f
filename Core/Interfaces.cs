/*
 * Declares the contracts between a car and what drives it. An input source hands the vehicle one
 * DriverInputFrame per Read. The vehicle takes commands for surface, teleport, impulse, spin and
 * boost. Optional interfaces mark human control, remote state replay and speed and ground tuning.
 */
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    public interface IDriverInputSource
    {
        DriverInputFrame Read();
    }

    public interface IHumanDriven
    {
        bool HumanDriven { get; set; }
    }

    public interface IRemoteVehicle
    {
        bool IsRemote { get; }
        void SetRemote(bool remote);
        void ApplyRemoteState(in VehicleState state);
    }

    public interface ITopSpeedTunable
    {
        void SetTopSpeedFactor(float factor);
        void SetPower(float power);
        void SetGround(float shoulderSlowdown, float shoulderGrip);
    }

    public interface IVehicle
    {
        Participant Owner { get; }
        VehicleState State { get; }
        void BindInput(IDriverInputSource source);
        void SetSurface(TrackSurface surface);
        void Teleport(float3 position, quaternion rotation);
        void ApplyImpulse(float3 impulse);
        void ApplySpin(float3 angularVelocityChange);
        void AddBoost(float seconds);
    }
}
