/*
 * Animates a castle siege around fixed positions. Create builds one arm and one hidden rock per
 * trebuchet, emit-only particle systems for impacts and arrows, and continuous fire and smoke at
 * each blaze point. Update then passes Time.time to Step. Each frame, Step swings every trebuchet
 * on its own schedule, flies its released rock along a parabola to a random point around the
 * castle and bursts dust and debris where it lands. At intervals it also fires a volley of burning
 * arrows whose direction alternates. Every random choice is drawn from one System.Random seeded in
 * Create.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using UnityEngine;
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace ZaltaRel.Track
{
    /// <summary>Le siège du château. Des trébuchets lancent des rochers sur le château. Des
    /// volées de flèches enflammées partent du château vers les machines, puis l'inverse. Des
    /// feux brûlent au château, avec leur fumée.</summary>
    public sealed class CastleSiege : MonoBehaviour
    {
        /// <summary>
        /// This gives each arrow the extra upward speed that cancels gravity over its flight; it
        /// equals Unity's default gravity, which the arrow system feels at modifier 1.
        /// </summary>
        const float Gravity = 9.81f;

        /// <summary>Balancier d'un trébuchet : <c>SwingUp</c> secondes pour lever le bras de
        /// <c>RestPitch</c> à <c>ReleasePitch</c>, <c>SwingBack</c> pour le ramener.</summary>
        const float SwingUp = 0.6f, SwingBack = 3f;
        /// <summary>
        /// These are arm angles in degrees about the arm's local X axis, applied after the facing
        /// rotation in Pose.
        /// </summary>
        const float RestPitch = -35f, ReleasePitch = 110f;

        /// <summary>Écrit dans la console chaque tir de rocher : l'instant, le départ, la cible
        /// et le sommet. Coupé par défaut.</summary>
        public static bool DevTrace;

        /// <summary>
        /// There is one entry per machine, in the order passed to Create; FirstTrebuchet and Volley
        /// read from it.
        /// </summary>
        readonly List<Trebuchet> _trebuchets = new List<Trebuchet>();
        float3 _castle;
        float _half;
        ParticleSystem _dust, _debris, _arrows;
        /// <summary>
        /// The generator is seeded once in Create, and every Range call advances it, so each
        /// outcome depends on the order of calls.
        /// </summary>
        System.Random _random;
        float _nextVolley;
        /// <summary>
        /// This flag flips after each volley and starts false, so the first volley flies toward the
        /// castle.
        /// </summary>
        bool _volleyFromCastle;

        public Vector3 Castle => _castle;

        /// <summary>
        /// Yields only rocks in flight, since a rock's object is active from release until impact.
        /// </summary>
        public IEnumerable<Transform> FlyingRocks
        {
            get
            {
                foreach (var t in _trebuchets)
                    if (t.Rock.gameObject.activeSelf) yield return t.Rock;
            }
        }

        public int ArrowCount => _arrows != null ? _arrows.particleCount : 0;
        public Vector3 FirstTrebuchet => _trebuchets.Count > 0 ? _trebuchets[0].Arm.position : _castle;

        public static CastleSiege Create(Transform root, float3 castle, float half,
            IReadOnlyList<(float3 position, float3 facing)> trebuchets, IReadOnlyList<float3> blazes,
            Material wood, Material stone, Material dust, Material fire, uint seed)
        {
            var siege = new GameObject("Siège du château").AddComponent<CastleSiege>();
            siege.transform.SetParent(root, false);
            siege._castle = castle;
            siege._half = half;
            // Masking the top bit keeps the cast to int non-negative.
            siege._random = new System.Random((int)(seed & 0x7fffffff));

            // Both meshes are built once and shared by every arm and rock.
            var armMesh = ArmMesh();
            var rock = RockMesh();

            for (int i = 0; i < trebuchets.Count; i++)
            {
                var (position, facing) = trebuchets[i];
                var arm = new GameObject("Bras de trébuchet");
                arm.transform.SetParent(siege.transform, false);
                arm.transform.position = position;
                arm.AddComponent<MeshFilter>().sharedMesh = armMesh;
                var armRenderer = arm.AddComponent<MeshRenderer>();
                armRenderer.sharedMaterial = wood;
                armRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                var rockObject = new GameObject("Rocher");
                rockObject.transform.SetParent(siege.transform, false);
                rockObject.AddComponent<MeshFilter>().sharedMesh = rock;
                var rockRenderer = rockObject.AddComponent<MeshRenderer>();
                rockRenderer.sharedMaterial = stone;
                rockRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                if (dust != null)
                {
                    var trail = rockObject.AddComponent<TrailRenderer>();
                    trail.sharedMaterial = dust;
                    trail.time = 2f;
                    trail.minVertexDistance = 1f;
                    // The trail is 5 wide at the rock and narrows to 1, fading from 0.9 alpha to
                    // clear over its 2 s.
                    trail.widthCurve = AnimationCurve.Linear(0f, 5f, 1f, 1f);
                    trail.colorGradient = new Gradient
                    {
                        colorKeys = new[]
                        {
                            new GradientColorKey(new Color(0.35f, 0.32f, 0.30f), 0f),
                            new GradientColorKey(new Color(0.6f, 0.57f, 0.52f), 1f)
                        },
                        alphaKeys = new[] { new GradientAlphaKey(0.9f, 0f), new GradientAlphaKey(0f, 1f) }
                    };
                    trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    trail.receiveShadows = false;
                }
                rockObject.SetActive(false);

                // First shots are staggered by index, at 1 s, 3.5 s and 6 s for the first three
                // machines.
                var trebuchet = new Trebuchet
                {
                    Arm = arm.transform, Rock = rockObject.transform, Facing = facing,
                    NextShot = 1f + 2.5f * i
                };
                siege._trebuchets.Add(trebuchet);
                // Sets the resting pose now, so arms are placed before the first Step.
                siege.Pose(trebuchet, RestPitch);
            }

            bool mobile = Application.isMobilePlatform;
            if (dust != null)
            {
                // Without a dust material, neither impact system exists and Impact returns at
                // once. Dust drifts slightly upward through its negative gravity modifier, while
                // debris falls at full gravity.
                siege._dust = siege.Particles("Poussière des impacts", dust, mobile ? 120 : 300, -0.03f);
                siege._debris = siege.Particles("Éclats", dust, mobile ? 80 : 200, 1f);
            }
            if (fire != null)
            {
                // Without a fire material no arrow system exists and Step never fires a volley;
                // each arrow drags a 0.45 s trail that tapers to nothing in the particle's colour.
                siege._arrows = siege.Particles("Flèches enflammées", fire, mobile ? 120 : 300, 1f);
                var trails = siege._arrows.trails;
                trails.enabled = true;
                trails.ratio = 1f;
                trails.lifetime = 0.45f;
                trails.widthOverTrail = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.Linear(0f, 1f, 1f, 0f));
                trails.inheritParticleColor = true;
                siege._arrows.GetComponent<ParticleSystemRenderer>().trailMaterial = fire;
            }
            siege._nextVolley = 4f;

            // A null blazes list counts as empty; each point gets flames, smoke or both, depending
            // on which materials were given.
            foreach (var at in blazes ?? Array.Empty<float3>())
            {
                if (fire != null) Blaze(siege.transform, at, fire, mobile);
                if (dust != null) Plume(siege.transform, at, dust, mobile);
            }
            return siege;
        }

        void Update() => Step(Time.time);

        /// <summary>
        /// All animation comes from the given time, so any caller can step it with its own clock;
        /// after each volley the next is set 3 to 5 s later.
        /// </summary>
        public void Step(float time)
        {
            foreach (var t in _trebuchets) Animate(t, time);
            if (_arrows != null && time >= _nextVolley && _trebuchets.Count > 0)
            {
                Volley(_volleyFromCastle);
                _volleyFromCastle = !_volleyFromCastle;
                _nextVolley = time + Range(3f, 5f);
            }
        }

        void Animate(Trebuchet t, float time)
        {
            // A new swing starts only once the shot is due and the previous 3.6 s swing is over;
            // the initial SwingStart of -100 lets the first shot through.
            if (time >= t.NextShot && time > t.SwingStart + SwingUp + SwingBack)
            {
                t.SwingStart = time;
                t.Released = false;
                t.NextShot = time + Range(5f, 8f);
            }

            float s = time - t.SwingStart;
            // The arm rises over 0.6 s and falls back over 3 s, both eased by smoothstep, and then
            // rests.
            float pitch = s < SwingUp
                ? lerp(RestPitch, ReleasePitch, smoothstep(0f, 1f, s / SwingUp))
                : s < SwingUp + SwingBack
                    ? lerp(ReleasePitch, RestPitch, smoothstep(0f, 1f, (s - SwingUp) / SwingBack))
                    : RestPitch;
            Pose(t, pitch);

            // The rock leaves once per swing, at 0.51 s, which is 85% of the way through the
            // upswing.
            if (!t.Released && s >= SwingUp * 0.85f && s < SwingUp + SwingBack)
            {
                t.Released = true;
                // The launch point is 14 m along the arm's local -Z, so it follows the arm's pose
                // at that moment.
                t.From = t.Arm.TransformPoint(new Vector3(0f, 0f, -14f));
                // The target lies within 70% of the castle's half size on X and Z, 6 to 16 m above
                // its centre.
                t.To = _castle + new float3(Range(-0.7f, 0.7f) * _half, Range(6f, 16f),
                    Range(-0.7f, 0.7f) * _half);
                t.FlightTime = Range(4f, 5.2f);
                t.Peak = max(t.From.y, t.To.y) + Range(35f, 55f);
                t.FlightStart = time;
                t.Rock.position = t.From;
                // Clearing the trail stops it streaking from where the rock was last hidden to the
                // new launch point.
                if (t.Rock.TryGetComponent(out TrailRenderer trail)) trail.Clear();
                t.Rock.gameObject.SetActive(true);
                if (DevTrace)
                    Debug.Log($"Siège : rocher à {time:0.0} s, de {t.From} vers {t.To}, " +
                        $"sommet {t.Peak:0} m");
            }

            if (!t.Rock.gameObject.activeSelf) return;
            float u = (time - t.FlightStart) / t.FlightTime;
            // Once the flight time has elapsed, the rock hides and its impact bursts at the
            // target.
            if (u >= 1f)
            {
                t.Rock.gameObject.SetActive(false);
                Impact(t.To);
                return;
            }
            var p = lerp(t.From, t.To, u);
            // Height is the straight line between the ends plus a parabola that is zero at both
            // ends and adds h = Peak - higher end at u = 0.5. With ends at 2 and 10 m and h = 40,
            // the midpoint is at 46 m.
            p.y = lerp(t.From.y, t.To.y, u) + 4f * (t.Peak - max(t.From.y, t.To.y)) * u * (1f - u);
            t.Rock.position = p;
            // Spin is derived from the clock alone, so it needs no stored state.
            t.Rock.rotation = Quaternion.Euler(time * 140f, time * 90f, 0f);
        }

        /// <summary>Oriente le bras du trébuchet selon sa direction et le fait pivoter de
        /// <paramref name="pitch"/> degrés autour de son axe horizontal.</summary>
        void Pose(Trebuchet t, float pitch)
        {
            // The arm is turned toward Facing with up kept vertical, then pitched about its own X
            // axis.
            t.Arm.rotation = Quaternion.LookRotation(t.Facing, Vector3.up) *
                Quaternion.Euler(pitch, 0f, 0f);
        }

        void Impact(float3 at)
        {
            // _debris is created together with _dust, so checking one covers both.
            if (_dust == null) return;
            bool mobile = Application.isMobilePlatform;
            for (int i = 0; i < (mobile ? 14 : 30); i++)
            {
                // Dust spawns up to 2.8 m around the point, moving outward at 2 to 7 m/s and
                // always upward at 1 m/s or more.
                var d = Random3() * Range(2f, 7f);
                _dust.Emit(new ParticleSystem.EmitParams
                {
                    position = (Vector3)(at + new float3(d.x * 0.4f, 0f, d.z * 0.4f)),
                    velocity = new Vector3(d.x, abs(d.y) + 1f, d.z),
                    startSize = Range(4f, 9f), startLifetime = Range(1.8f, 3f),
                    startColor = new Color(0.62f, 0.55f, 0.46f, 0.75f)
                }, 1);
            }
            for (int i = 0; i < (mobile ? 10 : 24); i++)
            {
                // Debris leaves from the exact impact point, faster at 6 to 14 m/s, with at least
                // 4 m/s upward.
                var d = Random3() * Range(6f, 14f);
                _debris.Emit(new ParticleSystem.EmitParams
                {
                    position = (Vector3)at, velocity = new Vector3(d.x, abs(d.y) + 4f, d.z),
                    startSize = Range(0.4f, 1.1f), startLifetime = Range(1.2f, 2f),
                    startColor = new Color(0.45f, 0.42f, 0.38f)
                }, 1);
            }
        }

        /// <summary>Une volée de flèches enflammées. Elle part du château vers un point derrière
        /// un trébuchet tiré au hasard, ou de ce point vers le château.</summary>
        void Volley(bool fromCastle)
        {
            var t = _trebuchets[_random.Next(_trebuchets.Count)];
            // This point lies 18 m behind the chosen machine, opposite the way it faces.
            var clear = (float3)t.Arm.position - t.Facing * 18f;
            var from = fromCastle ? _castle + new float3(0f, 11f, 0f) : clear + new float3(0f, 2f, 0f);
            var to = fromCastle ? clear : _castle + new float3(0f, 6f, 0f);
            int count = Application.isMobilePlatform ? 18 : 40;
            for (int i = 0; i < count; i++)
            {
                // Arrows start spread over a 12 m square, up to 2 m higher, and aim across a 24 m
                // square around the goal.
                var position = from + new float3(Range(-6f, 6f), Range(0f, 2f), Range(-6f, 6f));
                var target = to + new float3(Range(-12f, 12f), 0f, Range(-12f, 12f));
                // This is a ballistic solve over the 3.4 s lifetime. The displacement divided by
                // 3.4 covers the gap, and an extra 0.5 g T, about 16.7 m/s upward, cancels the
                // drop from gravity. Each arrow therefore reaches its target just as it dies.
                var velocity = (target - position) / 3.4f + new float3(0f, 0.5f * Gravity * 3.4f, 0f);
                _arrows.Emit(new ParticleSystem.EmitParams
                {
                    position = (Vector3)position, velocity = (Vector3)velocity,
                    startSize = Range(0.8f, 1.2f), startLifetime = 3.4f,
                    startColor = new Color(1f, 0.55f, 0.15f, 1f)
                }, 1);
            }
        }

        static void Blaze(Transform parent, float3 at, Material fire, bool mobile)
        {
            var flame = Continuous(parent, "Flammes du château", at, fire, mobile ? 40 : 90);
            var main = flame.main;
            // Flames live 0.6 to 1.1 s and spawn from a 2.5 m sphere around the blaze point.
            main.startLifetime = new ParticleSystem.MinMaxCurve(SwingUp, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(1.5f, 3.5f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.45f, 0.1f), new Color(1f, 0.8f, 0.3f));
            var emission = flame.emission;
            emission.rateOverTime = mobile ? 30f : 70f;
            var shape = flame.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 2.5f;
            flame.Play();
        }

        static void Plume(Transform parent, float3 at, Material dust, bool mobile)
        {
            // Smoke rises from 2 m above the flames, a few puffs per second.
            var smoke = Continuous(parent, "Fumée du château", at + new float3(0f, 2f, 0f), dust, mobile ? 30 : 60);
            var main = smoke.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(4f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(5f, 9f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.3f, 0.28f, 0.27f, 0.7f), new Color(0.5f, 0.48f, 0.45f, 0.6f));
            var emission = smoke.emission;
            emission.rateOverTime = mobile ? 3f : 6f;
            var shape = smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 8f;
            shape.radius = 1.5f;
            // Puffs grow to three times their start size and fade through 60% alpha at mid-life to
            // clear; the white keys leave the start colour unchanged.
            var size = smoke.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 3f));
            var color = smoke.colorOverLifetime;
            color.enabled = true;
            color.color = new ParticleSystem.MinMaxGradient(new Gradient
            {
                colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.5f),
                    new GradientAlphaKey(0f, 1f) }
            });
            smoke.Play();
        }

        static ParticleSystem Continuous(Transform parent, string name, float3 at, Material material, int max)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            // Pitching by -90 about X points the emitter's local forward, which is the cone's
            // emission direction, straight up.
            go.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);
            var particles = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before setup; only Blaze and Plume start it,
            // once it is configured.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            // World simulation space keeps emitted particles where they were born, even if the
            // parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return particles;
        }

        /// <summary>
        /// Builds an emit-only system: looping, emission and shape are off, so particles come only
        /// from Emit calls that set their own position, velocity, size, lifetime and colour. It
        /// plays at once so that those particles simulate.
        /// </summary>
        ParticleSystem Particles(string name, Material material, int max, float gravity)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var particles = go.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.loop = false;
            main.playOnAwake = false;
            main.maxParticles = max;
            main.gravityModifier = gravity;
            var emission = particles.emission;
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

        static Mesh ArmMesh()
        {
            var builder = new MeshBuilder();
            builder.AddBox(new float3(0f, -0.4f, -5f), new float3(0.7f, 0.8f, 18f));
            builder.AddBox(new float3(0f, -3.2f, 3.4f), new float3(2.6f, 2.6f, 2.6f));
            builder.AddBox(new float3(0f, -0.6f, 3.4f), new float3(0.4f, 0.6f, 0.4f));
            return builder.ToMesh("Bras de trébuchet");
        }

        static Mesh RockMesh()
        {
            var builder = new MeshBuilder();
            builder.AddSphere(float3.zero, new float3(3.2f, 2.7f, 3f), 9, 6);
            return builder.ToMesh("Rocher");
        }

        /// <summary>
        /// Returns a uniform value in [min, max) drawn from the shared generator.
        /// </summary>
        float Range(float min, float max) => min + (float)_random.NextDouble() * (max - min);

        /// <summary>
        /// Returns a random direction, falling back to straight up if all three components come out
        /// zero.
        /// </summary>
        float3 Random3() => normalizesafe(new float3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)),
            new float3(0f, 1f, 0f));

        /// <summary>
        /// Holds mutable per-machine state; because it is a class, the changes Animate makes
        /// through foreach variables stay in the list.
        /// </summary>
        sealed class Trebuchet
        {
            public Transform Arm, Rock;
            public float3 Facing;
            public float NextShot, SwingStart = -100f;
            public bool Released;
            public float3 From, To;
            public float FlightStart, FlightTime, Peak;
        }
    }
}
