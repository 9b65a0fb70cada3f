using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using ZaltaRel.Core;

namespace ZaltaRel.Vehicles
{
    /// <summary>
    /// Effets de conduite d'une voiture : fumée des pneus arrière en dérapage, étincelles dont la
    /// couleur dit le palier de turbo chargé, flamme à l'arrière pendant un turbo.
    /// </summary>
    public sealed class CarEffects : MonoBehaviour
    {
        /// <summary>Couleur des étincelles par palier de dérapage : mini, super, turbo.</summary>
        private static readonly Color[] LevelColors =
        {
            new Color(0.3f, 0.7f, 1f), new Color(1f, 0.55f, 0.1f), new Color(0.85f, 0.3f, 1f),
        };

        private IVehicle _vehicle;
        private readonly List<ParticleSystem> _smoke = new();
        private readonly List<ParticleSystem> _sparks = new();
        private ParticleSystem _flame;

        /// <param name="rearWheels">Centres des roues arrière, dans l'espace de la voiture ; vide, les coins arrière de la caisse.</param>
        /// <param name="body">Caisse visible, dans l'espace de la voiture.</param>
        public static CarEffects Attach(GameObject car, IVehicle vehicle, List<Vector3> rearWheels,
            Material smoke, Material spark, Bounds body)
        {
            var effects = car.AddComponent<CarEffects>();
            effects._vehicle = vehicle;
            if (rearWheels.Count == 0)
            {
                rearWheels = new List<Vector3>
                {
                    new Vector3(body.min.x * 0.8f, 0.3f, body.min.z + 0.6f),
                    new Vector3(body.max.x * 0.8f, 0.3f, body.min.z + 0.6f),
                };
            }
            foreach (var wheel in rearWheels)
            {
                // Both sit at the tyre's contact patch, under the wheel centre.
                var ground = new Vector3(wheel.x, 0.1f, wheel.z);
                effects._smoke.Add(Emitter(car, "Fumée de pneu", ground, smoke, 1.2f, 1f, 0.9f, 40f, new Color(0.85f, 0.85f, 0.88f, 0.6f)));
                effects._sparks.Add(Emitter(car, "Étincelles", ground, spark, 0.25f, 4f, 0.12f, 60f, LevelColors[0]));
            }
            effects._flame = Emitter(car, "Flamme du turbo",
                new Vector3(body.center.x, body.min.y + body.size.y * 0.35f, body.min.z), spark,
                0.15f, 6f, 0.5f, 90f, new Color(1f, 0.6f, 0.2f));
            return effects;
        }

        /// <summary>A looping emitter, switched off until Update turns it on.</summary>
        private static ParticleSystem Emitter(GameObject car, string name, Vector3 at, Material material,
            float lifetime, float speed, float size, float rate, Color color)
        {
            var holder = new GameObject(name) { layer = car.layer };
            holder.transform.SetParent(car.transform, false);
            holder.transform.localPosition = at;
            var particles = holder.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = lifetime;
            main.startSpeed = speed;
            main.startSize = size;
            main.startColor = color;
            // World space, so smoke and sparks stay where the tyre left them.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = rate;
            emission.enabled = false;
            ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            particles.Play();
            return particles;
        }

        private void Update()
        {
            if (_vehicle == null)
            {
                return;
            }
            VehicleState state = _vehicle.State;
            bool grounded = state.IsGrounded;
            foreach (var smoke in _smoke)
            {
                Emit(smoke, state.IsDrifting && grounded);
            }
            // Sparks show once the first level is charged, in that level's colour.
            bool sparking = state.IsDrifting && grounded && state.DriftLevel > 0;
            foreach (var sparks in _sparks)
            {
                if (sparking)
                {
                    ParticleSystem.MainModule main = sparks.main;
                    main.startColor = LevelColors[Mathf.Min(state.DriftLevel, LevelColors.Length) - 1];
                }
                Emit(sparks, sparking);
            }
            Emit(_flame, state.IsBoosting);
        }

        /// <summary>Writes the emission state only on a change.</summary>
        private static void Emit(ParticleSystem particles, bool on)
        {
            ParticleSystem.EmissionModule emission = particles.emission;
            if (emission.enabled != on)
            {
                emission.enabled = on;
            }
        }
    }
}
