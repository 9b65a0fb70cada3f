/*
 * Shows each lava run as three ribbon stripes beside the road, each sunk below the ground and
 * lifted as its rise progresses on the game clock. Build makes the stripes and an optional ember
 * particle system per run, stores them in one list, and then calls Update once so the stripes
 * start in the correct state. After that, Update runs every frame: it reads the clock, places and
 * shows or hides each stripe, and starts or stops the embers around the run's rise time.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Every lava run, as three stripes per run that rise from below the ground as the game
    /// clock reaches them, with ember particles as a warning.
    /// </summary>
    public sealed class LavaFlowView : MonoBehaviour
    {
        /// <summary>
        /// Holds one entry per run, in the order given. Bubbles is null when no ember material was
        /// passed.
        /// </summary>
        private readonly List<(LavaFlow Flow, Transform[] Stripes, ParticleSystem Bubbles)> _flows
            = new List<(LavaFlow, Transform[], ParticleSystem)>();

        /// <summary>The game clock's second.</summary>
        public Func<float> Clock;

        /// <summary>The stripes are meshed flat and then sunk by the part of the rise not yet reached.</summary>
        private const float Sunk = 0.7f;

        /// <summary>One object per stripe, innermost first, each carrying its own mesh.</summary>
        public void Build(TrackLayout layout, IReadOnlyList<LavaFlow> flows, Material lava, Material embers,
            int layer)
        {
            foreach (LavaFlow flow in flows)
            {
                var stripes = new Transform[3];
                for (int k = 0; k < stripes.Length; k++)
                {
                    // Stripe k spans from the previous stripe's edge, or the wall line for the
                    // first stripe, out to its own edge.
                    float near = k == 0 ? flow.WallLine : flow.EdgeOf(k - 1);
                    float far = flow.EdgeOf(k);
                    // Innermost first, whichever side this is on.
                    (float lo, float hi) = flow.Side <= 0 ? (-near, -far) : (far, near);

                    // Each stripe is parented to this view without keeping world position, so its
                    // local y alone sets how far it is sunk.
                    var stripe = new GameObject($"Lave {k + 1}");
                    stripe.layer = layer;
                    stripe.transform.SetParent(transform, false);
                    stripe.AddComponent<MeshFilter>().sharedMesh =
                        TrackMeshBuilder.RibbonRange(layout, flow.Start, flow.End, lo, hi,
                            0.05f + 0.01f * k, vLength: 6f);

                    var renderer = stripe.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = lava;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    stripes[k] = stripe.transform;
                }

                // Embers over the run around the time it rises.
                _flows.Add((flow, stripes,
                    embers != null ? Warning(layout, flow, embers) : null));
            }

            // Positions every stripe before the first frame, so none appears at full height for a
            // frame.
            Update();
        }

        private ParticleSystem Warning(TrackLayout layout, LavaFlow flow, Material material)
        {
            float mid = (flow.Start + flow.End) * 0.5f;
            float3 tangent = layout.TangentAt(mid);
            // Right is across the road on the flat ground plane, and multiplied by Side it points
            // to the run's side.
            float3 right = math.normalizesafe(math.cross(new float3(0f, 1f, 0f), tangent));

            var root = new GameObject("Bouillonnement");
            root.transform.SetParent(transform, false);
            // The emitter sits at the middle of the run, three units inside the wall line.
            root.transform.position = layout.PositionAt(mid)
                + right * flow.Side * (flow.WallLine - 3f);
            // Facing along the tangent makes the box's local z run along the road, and the box's z
            // size is the run's length.
            root.transform.rotation = Quaternion.LookRotation(tangent, Vector3.up);

            var system = root.AddComponent<ParticleSystem>();
            // A freshly added system is stopped and cleared at once, so nothing is emitted until
            // Update finds the run near its rise.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = system.main;
            // World simulation space leaves emitted embers where they spawned instead of moving
            // with the emitter.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, Sunk);
            // Hot, glowing sparks.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.45f, 0.1f) * 2.4f, new Color(1f, 0.8f, 0.3f) * 2.4f);
            // Mobile platforms get a lower cap and rate: 60 particles at 30 per second, against
            // 150 at 80.
            main.maxParticles = Application.isMobilePlatform ? 60 : 150;

            var emission = system.emission;
            emission.rateOverTime = Application.isMobilePlatform ? 30f : 80f;

            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(5f, 0.3f, flow.End - flow.Start);

            var drift = system.velocityOverLifetime;
            drift.enabled = true;
            drift.space = ParticleSystemSimulationSpace.World;
            drift.x = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
            drift.y = new ParticleSystem.MinMaxCurve(2.5f, 6f);
            drift.z = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);

            ParticleSystemRenderer renderer = root.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }

        private void Update()
        {
            // With no clock, now is float.MaxValue, so every run is judged as if the game were
            // past its rise.
            float now = Clock?.Invoke() ?? float.MaxValue;
            foreach ((LavaFlow flow, Transform[] stripes, ParticleSystem bubbles) in _flows)
            {
                for (int k = 0; k < stripes.Length; k++)
                {
                    // Shown once its rise has begun, lifted by how far the rise has gone.
                    float rise = flow.Progress(k, now);
                    // A stripe whose rise has not begun is hidden. Once shown, it sits at -0.7 ×
                    // (1 − rise): −0.7 at 0, −0.35 at 0.5, and level at 1.
                    stripes[k].gameObject.SetActive(rise > 0f);
                    stripes[k].localPosition = new Vector3(0f, -Sunk * (1f - rise), 0f);
                }

                if (bubbles == null)
                {
                    continue;
                }

                // From four seconds before the rise until shortly after it.
                bool rising = now >= flow.RiseAt - 4f
                    && now <= flow.RiseAt + 4.5f + 1f;
                // Embers emit from four seconds before RiseAt until 5.5 seconds after it, so a
                // RiseAt of 20 gives 16 to 25.5. Play is called only when the system is not
                // emitting, so it is not restarted every frame.
                if (rising && !bubbles.isEmitting)
                {
                    bubbles.Play();
                }
                else if (!rising && bubbles.isEmitting)
                {
                    // StopEmitting leaves the embers already in the air to finish their lifetime.
                    bubbles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }
    }
}
