/*
 * Adds a child particle system behind the car and configures dust in code: short-lived, growing
 * and fading particles simulated in world space. The system plays from the start, but Update
 * switches emission on or off each frame from the vehicle's surface and speed. Particles already
 * in the air finish their life after emission stops.
 */
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Dust when off-piste: a shuriken emitting behind the car while the vehicle is on
    /// DirtRoad, Shoulder or GripMark above ~11 km/h. Particles live in world space
    /// (simulationSpace World, set in Attach and not touched again) and grow over their lifetime.
    /// </summary>
    public sealed class SurfaceDust : MonoBehaviour
    {
        /// <summary>
        /// This threshold is compared against the squared velocity length, so it is squared where
        /// it is used.
        /// </summary>
        private const float MinSpeed = 3f; // m/s, ~11 km/h

        private IVehicle _vehicle;
        private ParticleSystem _particles;

        public static SurfaceDust Attach(GameObject car, IVehicle vehicle, Material material, Color color)
        {
            var holder = new GameObject("Poussière");
            holder.transform.SetParent(car.transform, false);
            // The emitter sits 0.25 m up and 1.7 m behind the car's origin.
            holder.transform.localPosition = new Vector3(0f, 0.25f, -1.7f);

            var dust = holder.AddComponent<SurfaceDust>();
            dust._vehicle = vehicle;
            dust._particles = holder.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before the modules are set; Play runs only once
            // setup is finished.
            dust._particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = dust._particles.main;
            main.loop = true;
            main.playOnAwake = false;
            // Each particle picks lifetime, speed, size and rotation at random between the two
            // bounds given.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2.0f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.1f, 2.2f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = color;
            // A slightly negative gravity makes the dust drift upward.
            main.gravityModifier = -0.04f;
            // Particles stay where they were emitted while the car drives on.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 160;

            ParticleSystem.EmissionModule emission = dust._particles.emission;
            emission.rateOverTime = 0f;
            // Emits 3 particles per metre travelled, so a standing car makes none. At 20 m/s that
            // is about 60 per second; with lifetimes up to 1.1 s, about 66 particles are alive at
            // once, under the cap of 160. Emission starts disabled until Update enables it.
            emission.rateOverDistance = 3f;
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = dust._particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The spawn box is 2.2 m wide, 0.1 m tall and 0.4 m deep.
            shape.scale = new Vector3(2.2f, 0.1f, 0.4f);

            ParticleSystem.ColorOverLifetimeModule fade = dust._particles.colorOverLifetime;
            fade.enabled = true;
            var fadeGradient = new Gradient();
            fadeGradient.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            // The colour stays white, and alpha falls linearly from 1 to 0 over each particle's
            // life.
            fadeGradient.alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
            fade.color = fadeGradient;

            ParticleSystem.SizeOverLifetimeModule growth = dust._particles.sizeOverLifetime;
            growth.enabled = true;
            // The size multiplier goes from 0.6 to 1.8 of the start size, so a 2 m particle grows
            // from 1.2 m to 3.6 m.
            growth.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));

            // Unity adds this renderer together with the ParticleSystem.
            ParticleSystemRenderer renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false; // semi-transparent: a shadow is just a dark disc under the dust

            dust._particles.Play();
            return dust;
        }

        private void Update()
        {
            VehicleState state = _vehicle.State;
            bool offroad = state.Surface is TrackSurface.DirtRoad or TrackSurface.Shoulder or TrackSurface.GripMark;
            // Compares squared lengths to avoid a square root. For example, 2.5 m/s gives 6.25,
            // which is below 9, so there is no dust.
            bool emitting = offroad && math.lengthsq(state.Velocity) > MinSpeed * MinSpeed;

            ParticleSystem.EmissionModule emission = _particles.emission;
            // The module is written only when the state actually changes.
            if (emission.enabled != emitting)
            {
                emission.enabled = emitting;
            }
        }
    }
}
