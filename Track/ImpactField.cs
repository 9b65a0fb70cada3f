using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// The rocks the catapults fling, the volcanic bombs, and what is left of them. Each one arcs in on
    /// the race clock, the marker beneath it swells for its two and a half seconds of flight, and its
    /// rubble lies on the road for a while after it lands.
    /// </summary>
    public sealed class ImpactField : MonoBehaviour, IRaceClocked
    {
        /// <summary>What the clock reads; without one, the game clock does.</summary>
        public Func<float> Clock { get; set; }

        private readonly List<Spot> _spots = new List<Spot>();
        private ParticleSystem _dust;
        private ParticleSystem _sparks;
        private bool _bombs;

        /// <summary>How many objects have reached the ground, for the smoke and the tests.</summary>
        public int Landed { get; private set; }

        public static ImpactField Create(Transform root, TrackLayout layout,
            List<RoadObject> impacts, bool bombs, Material[] materials, Material dust, Material sparks)
        {
            var go = new GameObject(bombs ? "Bombes volcaniques" : "Rochers des catapultes");
            var field = go.AddComponent<ImpactField>();
            field.transform.SetParent(root, false);
            field._bombs = bombs;

            var sphere = new MeshBuilder();
            sphere.AddSphere(float3.zero,
                bombs ? new float3(0.9f, 0.8f, 0.9f) : new float3(1.3f, 1.1f, 1.2f), 10, 7);
            var shot = sphere.ToMesh("Projectile");

            // A flat disc just above the road, so the bright marker is unmistakable.
            var ground = new MeshBuilder();
            var rim = new float3[24];
            for (int i = 0; i < rim.Length; i++)
            {
                float a = Mathf.PI * 2f * i / rim.Length;
                rim[i] = new float3(math.cos(a), 0, math.sin(a)) * 3.2f;
            }
            ground.AddFlat(float3.zero, rim, 6.4f);
            var marker = ground.ToMesh("Cible");

            // Seeded from the layout hash, so a track always throws its rocks from the same sides
            // and heights.
            var random = new Rng((ulong)(layout.Hash ^ 0x1A9AC7));
            foreach (var impact in impacts)
            {
                var spot = new Spot
                {
                    Impact = impact,
                    Center = RoadObjectBuilder.At(layout, impact.Middle,
                        impact.Center, 0),
                };

                // It comes from the side, arcing up and over the road.
                var side = RoadObjectBuilder.Right(layout, impact.Middle)
                    * (random.Chance(0.5f) ? 1 : -1) * random.Range(40, 70)
                    + layout.TangentAt(impact.Middle) * random.Range(-30, 30);
                // Launch point is 40 to 70 m to either side, up to 30 m along the road, and 30 to
                // 45 m up.
                spot.From = spot.Center + side + new float3(0, random.Range(30, 45), 0);

                // Raised 0.07 m above the road so the disc does not flicker against its surface.
                spot.Marker = Child(field.transform, "Cible", marker, materials[1],
                    spot.Center + RoadObjectBuilder.Up * 0.07f);
                spot.Projectile = Child(field.transform, "Projectile", shot, materials[0], spot.From);

                // A trail turns a grey blob into a flying object.
                var trail = spot.Projectile.gameObject.AddComponent<TrailRenderer>();
                // Bombs trail sparks when a spark material is given; rocks and bombs without one
                // trail dust.
                trail.sharedMaterial = bombs && sparks != null ? sparks : dust;
                trail.time = 0.6f;
                trail.startWidth = bombs ? 1.4f : 1.8f;
                trail.endWidth = 0.2f;
                trail.startColor = bombs
                    ? new Color(1, 0.55f, 0.15f, 0.9f) : new Color(0.6f, 0.55f, 0.48f, 0.7f);
                // Same colour as the start, faded to transparent at the tail.
                trail.endColor = new Color(trail.startColor.r, trail.startColor.g, trail.startColor.b, 0);
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // The rubble of the last one, lying in its crater: a pile, not a flat disc of rocks.
                spot.Rubble = Child(field.transform, "Gravats",
                    RubbleMesh(random, bombs), materials[2], spot.Center);

                // Everything starts hidden; Step decides what shows from the clock.
                spot.Marker.gameObject.SetActive(false);
                spot.Projectile.gameObject.SetActive(false);
                spot.Rubble.gameObject.SetActive(false);
                field._spots.Add(spot);
            }

            if (dust != null)
            {
                field._dust = Burst(field.transform, "Poussière d'impact", dust,
                    300, -0.05f);
            }
            if (sparks != null)
            {
                field._sparks = Burst(field.transform, "Braises d'impact", sparks,
                    300, 0.8f);
            }
            return field;
        }

        /// <summary>
        /// One impact's objects and the epoch of the last landing it has seen; -1 means none yet.
        /// </summary>
        private sealed class Spot
        {
            public RoadObject Impact;
            public float3 Center;
            public float3 From;
            public Transform Marker;
            public Transform Projectile;
            public Transform Rubble;
            public int Last = -1;
        }

        private static Transform Child(Transform parent, string name, Mesh mesh, Material material,
            float3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go.transform;
        }

        // Deterministic, so the generator test does not flutter.
        private static Mesh RubbleMesh(Rng random, bool bombs)
        {
            var shape = new MeshBuilder();
            for (int i = 0; i < 13; i++)
            {
                float angle = random.Range(0f, Mathf.PI * 2);

                // The middle of it slumps into the crater, so it reads as a pile.
                float distance = i == 0 ? 0 : random.Range(0.4f, 3.2f * 0.8f);
                float size = (i == 0 ? 1.5f : random.Range(0.5f, 1.0f))
                    * (1.2f - distance / 3.2f * 0.5f);
                var at = new float3(math.cos(angle) * distance, 0, math.sin(angle) * distance);
                if (bombs)
                {
                    shape.AddSphere(at, new float3(size, size * 0.55f, size), 7, 5);
                }
                else
                {
                    shape.AddBox(at, new float3(size, size * 0.7f, size * 0.9f),
                        random.Range(0f, 90f), new float2(1, 1), float2.zero);
                }
            }
            return shape.ToMesh("Gravats");
        }

        private static ParticleSystem Burst(Transform parent, string name, Material material,
            int max, float gravity)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var particles = go.AddComponent<ParticleSystem>();
            // A new system may already run with defaults; it is stopped and cleared before being
            // reconfigured.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            // World space, so the dust stays where the rock fell.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            var emission = particles.emission;
            // No emission of its own: every particle comes from Emit at a landing.
            emission.enabled = false;
            var shape = particles.shape;
            shape.enabled = false;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            particles.Play();
            return particles;
        }

        private void Update()
        {
            Step(Clock?.Invoke() ?? Time.time);
        }

        /// <summary>Where every rock is, for a given moment of the race. Here so the tests can ask.</summary>
        public void Step(float time)
        {
            foreach (var spot in _spots)
            {
                var impact = spot.Impact;
                float until = impact.ImpactIn(time);
                // Flight lasts 2.5 s before the impact, so a rock is shown only while fewer than
                // that remain; a negative race time shows nothing.
                bool flying = time >= 0 && until < 2.5f;

                var (epoch, since) = impact.ImpactAt(time);
                // Runs from 0 at launch to 1 on landing; with 1.25 s left it is 0.5, the top of
                // the arc.
                float arc = 1 - until / 2.5f;

                spot.Marker.gameObject.SetActive(flying);
                spot.Projectile.gameObject.SetActive(flying);
                if (flying)
                {
                    // The bright disc swells for the whole two and a half seconds, so a driver who sees
                    // it has time to think about it.
                    float pulse = _bombs ? 1 + 0.08f * math.sin(time * 18) : 1;
                    // Grows from 35% to full size as the rock falls; bombs also throb by 8% at
                    // about three pulses a second.
                    spot.Marker.localScale = Vector3.one * (math.lerp(0.35f, 1, arc) * pulse);
                    spot.Projectile.position = math.lerp(spot.From, spot.Center, arc)
                        + RoadObjectBuilder.Up * (12 * arc * (1 - arc));
                    spot.Projectile.rotation = Quaternion.Euler(arc * 540, arc * 220, 0);
                }

                // Rubble shows for 8 s after each landing and never before the first one.
                bool settled = epoch >= 0 && since < 8;
                spot.Rubble.gameObject.SetActive(settled);
                if (settled)
                {
                    // It sinks into the road over its last second and a half.
                    float settling = math.saturate((since - 6.5f) / 1.5f);
                    spot.Rubble.position = spot.Center - RoadObjectBuilder.Up * (settling * 0.9f);
                }

                // Only a change of epoch counts as a landing, so dust bursts once per impact
                // rather than every frame.
                if (epoch >= 0 && epoch != spot.Last)
                {
                    // On the first epoch seen, a landing older than half a second gets no burst,
                    // so starting or seeking into a race does not puff dust over rubble that is
                    // already lying there.
                    if (spot.Last >= 0 || since < 0.5f) Land(spot.Center);
                    spot.Last = epoch;
                }
            }
        }

        private void Land(float3 at)
        {
            Landed++;

            // Mobile platforms emit less than half the particles per landing.
            bool compact = Application.isMobilePlatform;
            // Seeded from the landing count, so the same sequence of landings throws the same
            // particles on every run.
            var random = new System.Random(Landed * 7919);
            float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);

            if (_dust != null)
            {
                for (int i = 0; i < (compact ? 10 : 22); i++)
                {
                    float angle = Range(0, Mathf.PI * 2);
                    float speed = Range(2, 6);
                    _dust.Emit(new ParticleSystem.EmitParams
                    {
                        position = at + new float3(math.cos(angle), 0.3f, math.sin(angle)),
                        velocity = new Vector3(math.cos(angle) * speed, Range(1, 4), math.sin(angle) * speed),
                        startSize = Range(2, 4.5f), startLifetime = Range(1.2f, 2.2f),
                        startColor = _bombs
                            ? new Color(0.25f, 0.22f, 0.22f, 0.8f) : new Color(0.62f, 0.56f, 0.48f, 0.8f),
                    }, 1);
                }
            }
            if (_sparks != null)
            {
                for (int i = 0; i < (compact ? 16 : 40); i++)
                {
                    float angle = Range(0, Mathf.PI * 2);
                    float speed = Range(4, 11);
                    _sparks.Emit(new ParticleSystem.EmitParams
                    {
                        position = at + new float3(0, 0.4f, 0),
                        velocity = new Vector3(math.cos(angle) * speed, Range(5, 12), math.sin(angle) * speed),
                        startSize = Range(0.3f, 0.7f), startLifetime = Range(0.8f, 1.5f),
                        startColor = new Color(1, 0.6f, 0.2f, 1),
                    }, 1);
                }
            }
        }
    }

    /// <summary>
    /// Balls that cross the road on the race's schedule. Each rises out of the road, rolls across it
    /// while bouncing, and sinks again at the end; a kart can shove it on the way.
    /// </summary>
    public sealed class BeachBalls : MonoBehaviour, IRaceClocked
    {
        public float Radius { get; private set; } = 1.1f;
        public Func<float> Clock { get; set; }

        private readonly List<(RoadObject ball, ScheduledBody body, float3 center, float3 rightward, float3 tangent)> _balls
            = new List<(RoadObject, ScheduledBody, float3, float3, float3)>();

        public static BeachBalls Create(Transform root, TrackLayout layout, List<RoadObject> balls,
            Material material, int wallLayer, float radius = 1.1f)
        {
            var go = new GameObject("Ballons");
            go.transform.SetParent(root, false);
            var field = go.AddComponent<BeachBalls>();
            field.Radius = radius;

            var sphere = new MeshBuilder();
            sphere.AddSphere(float3.zero, new float3(radius), 20, 14);
            var mesh = sphere.ToMesh("Ballon");

            // A bigger ball is a steel one: much heavier, and with less bounce.
            bool steel = radius > 1.11f;
            var physicsMaterial = new PhysicsMaterial(steel ? "Boule d'acier" : "Ballon")
            {
                bounciness = steel ? 0.35f : 0.8f, bounceCombine = PhysicsMaterialCombine.Maximum,
                dynamicFriction = 0.3f, staticFriction = 0.3f,
            };
            foreach (var ball in balls)
            {
                var ballObject = new GameObject("Ballon");
                ballObject.transform.SetParent(go.transform, false);
                RoadObjectBuilder.Part(ballObject.transform, "Ballon", mesh, material);
                ballObject.AddComponent<SphereCollider>().radius = radius;

                // Heavy and damped, so a kart shoves it rather than scattering it.
                var body = ScheduledBody.Add(ballObject, steel ? 400 : 8, steel ? 15 : 22, false, physicsMaterial);
                // A knocked ball stays with the physics and never steers back to its path.
                body.ReturnsHome = false;
                body.TurnTime = 0.15f;
                if (!steel) body.Body.linearDamping = 0.6f;

                float3 on = layout.TangentAt(ball.Start);
                var sideways = math.normalizesafe(math.cross(new float3(0, 1, 0), on));
                // Holds the road point at the ball's start, the road's rightward direction and its
                // tangent; offset is measured along the rightward one.
                field._balls.Add((ball, body, layout.PositionAt(ball.Start), sideways, on));
                ballObject.SetActive(false);
            }
            return field;
        }

        private void FixedUpdate()
        {
            Step(Clock?.Invoke() ?? Time.time);
        }

        public void Step(float time)
        {
            foreach (var (ball, body, center, sideways, on) in _balls)
            {
                var (present, offset, t) = ball.BallAt(time);
                if (body.gameObject.activeSelf != present)
                {
                    body.gameObject.SetActive(present);
                    if (present)
                    {
                        // On appearing it is put straight at its place, so Follow never sees a
                        // jump from wherever it was hidden.
                        body.Snap(center + sideways * offset, Quaternion.identity);
                    }
                }
                if (!present) continue;

                // It rises out of the road at the start, sinks back at the end, and bounces on the way.
                float onRoad = math.saturate(math.min(t, 1 - t) / 0.08f);
                // Four bounces of up to 0.5 m over one crossing.
                float settle = 0.5f * math.abs(math.sin(t * Mathf.PI * 4));
                float riseBy = Radius * onRoad + settle;

                var target = center + sideways * offset + new float3(0, riseBy, 0);

                // It rolls the way it goes: the distance covered over the radius, about the road's tangent.
                float progress = (offset - ball.From) * math.sign(ball.To - ball.From);
                float3 rolling = on * -math.sign(ball.To - ball.From);

                // Never scaled below 5%, so the collider does not vanish entirely.
                body.transform.localScale = Vector3.one * math.max(onRoad, 0.05f);
                body.Follow(target, Quaternion.AngleAxis(math.degrees(progress / Radius), (Vector3)rolling));
            }
        }
    }
}
