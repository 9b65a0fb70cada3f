using ZaltaRel.Core;
using Unity.Mathematics;

namespace ZaltaRel.Vehicles
{
    /// <summary>
    /// Server-side entry point for spawning playable vehicle bodies. Defined here
    /// because gameplay-core owns the prefab catalog and stat blocks; sibling
    /// systems consume the interface and never hold UnityEngine.GameObject refs.
    /// </summary>
    public interface IVehicleFactory
    {
        /// <summary>
        /// Position and rotation use Unity.Mathematics types so callers never touch UnityEngine
        /// transforms or GameObjects.
        /// </summary>
        IVehicle Spawn(Participant participant, CarDefinition car, float3 position, quaternion rotation);
        /// <summary>
        /// Takes the IVehicle returned by Spawn, so callers release bodies without GameObject
        /// references.
        /// </summary>
        void Despawn(IVehicle vehicle);
    }
}
