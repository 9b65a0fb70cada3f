using ZaltaRel.Core;

namespace ZaltaRel.Vehicles
{
    /// <summary>
    /// Implemented by vehicle bodies that can receive a stat block at spawn time.
    /// The factory (gameplay-core owned) calls Initialize right after instantiating
    /// the prefab and before yielding the IVehicle to the caller, so the body
    /// arrives fully tuned without exposing setter methods to other systems.
    /// </summary>
    public interface IConfigurableVehicle : IVehicle
    {
        /// <summary>
        /// Called once by the factory before the body reaches any caller, so implementations may
        /// assume owner and stats are set whenever other systems see the vehicle.
        /// </summary>
        void Initialize(Participant owner, CarDefinition car);
    }
}
