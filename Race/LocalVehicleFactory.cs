/*
 * Creates and removes local vehicles for a race. Spawn instantiates the prefab under the parent,
 * finds its IConfigurableVehicle component, initializes it with the participant and car, then
 * places it at the given pose. Despawn destroys the owning GameObject when the vehicle is a Unity
 * component.
 */
using System;
using ZaltaRel.Core;
using ZaltaRel.Vehicles;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Race
{
    /// <summary>Instancie le prefab embarqué du véhicule local.</summary>
    public sealed class LocalVehicleFactory : IVehicleFactory
    {
        private readonly GameObject _prefab;
        private readonly Transform _parent;

        public LocalVehicleFactory(GameObject prefab, Transform parent)
        {
            // A null prefab is rejected at construction so that Spawn never instantiates from
            // null; a null parent leaves instances at the scene root.
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            _prefab = prefab;
            _parent = parent;
        }

        public IVehicle Spawn(Participant participant, CarDefinition car, float3 position, quaternion rotation)
        {
            GameObject instance = UnityEngine.Object.Instantiate(_prefab, position, rotation, _parent);
            IConfigurableVehicle vehicle = instance.GetComponent<IConfigurableVehicle>();
            // A prefab without this component fails here rather than returning an unusable
            // vehicle.
            if (vehicle == null)
                throw new InvalidOperationException(
                    "Le prefab " + _prefab.name + " n'a pas de composant IConfigurableVehicle.");

            vehicle.Initialize(participant, car);
            vehicle.Teleport(position, rotation);
            return vehicle;
        }

        public void Despawn(IVehicle vehicle)
        {
            // A vehicle that is not a Component is left untouched.
            Component component = vehicle as Component;
            if (component != null && component != null)
                UnityEngine.Object.Destroy(component.gameObject);
        }
    }
}
