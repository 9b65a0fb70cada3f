/*
 * Drives per-frame visual effects for boss vehicles, plus a drift and boost model that runs
 * without the engine. The three MonoBehaviours act in Update: one only rotates its object, one
 * toggles a trail while its vehicle boosts, and BossFx runs one of six behaviours chosen by the
 * Mode given to Set, with Slow and Trail as optional extra setup. DriftModel is advanced by its
 * caller through Step each tick, and releasing a charged drift grants boost time and raises
 * Boosted.
 */
using UnityEngine;
using UnityEngine.Rendering;
using ZaltaRel.Core;

namespace ZaltaRel.Vehicles
{
    // Spins the crown a boss wears.
    public sealed class BossCrownSpin : MonoBehaviour
    {
        /// <summary>
        /// Rotates about the world up axis at 50 degrees per second, scaled by frame time so the
        /// speed doesn't depend on frame rate.
        /// </summary>
        void Update() => transform.Rotate(0f, 50f * Time.deltaTime, 0f, Space.World);
    }

    // Emits the trail only while the followed vehicle is boosting.
    public sealed class BossTrail : MonoBehaviour
    {
        private IVehicle _vehicle;
        private TrailRenderer _trail;

        /// <summary>
        /// Until both references are set, Update does nothing and the trail keeps whatever emitting
        /// flag it already had.
        /// </summary>
        public void Follow(IVehicle vehicle, TrailRenderer trail)
        {
            _vehicle = vehicle;
            _trail = trail;
        }

        void Update()
        {
            if (_trail != null && _vehicle != null)
            {
                _trail.emitting = _vehicle.State.IsBoosting;
            }
        }
    }

    // Animates a boss's extra parts: pulsing, blinking or rainbow emission, spinning,
    // and visibility or trails driven by the vehicle's boost and speed.
    public sealed class BossFx : MonoBehaviour
    {
        public enum Mode
        {
            Pulse,
            Blink,
            Spin,
            Rainbow,
            Boosting,
            TrailMoving
        }

        private Mode _mode;
        private Color _color;
        private IVehicle _vehicle;
        private TrailRenderer _trail;
        private Renderer[] _renderers;
        /// <summary>
        /// Degrees per second for Spin mode; Slow lowers it to 40.
        /// </summary>
        private float _spinSpeed = 360f;
        /// <summary>
        /// Property IDs are looked up once and shared by all instances, so SetColor never does a
        /// string lookup per frame.
        /// </summary>
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int BaseId = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Until this is called, _mode is Pulse and _color is the default transparent black, so the
        /// pulse emits black.
        /// </summary>
        public void Set(Mode mode, Color color, IVehicle vehicle)
        {
            _mode = mode;
            _color = color;
            _vehicle = vehicle;
        }

        /// <summary>Slows the spin to 40 degrees a second.</summary>
        public void Slow() => _spinSpeed = 40f;

        /// <summary>Adds a thin, short-lived trail that starts switched off.</summary>
        public void Trail(float width, float time, Material material)
        {
            _trail = gameObject.AddComponent<TrailRenderer>();
            // Width and lifetime are capped at 0.1 and 0.35 whatever the caller passes.
            _trail.startWidth = Mathf.Min(width, 0.1f);
            _trail.time = Mathf.Min(time, 0.35f);
            _trail.endWidth = 0f;
            _trail.minVertexDistance = 0.4f;
            _trail.sharedMaterial = material;
            _trail.shadowCastingMode = ShadowCastingMode.Off;
            _trail.emitting = false;
        }

        void Update()
        {
            // Spin, Boosting and TrailMoving return early; Pulse, Blink and Rainbow fall through
            // to the emission code below.
            switch (_mode)
            {
                case Mode.Spin:
                    transform.Rotate(0f, _spinSpeed * Time.deltaTime, 0f, Space.World);
                    return;
                case Mode.Boosting:
                    bool boosting = _vehicle != null && _vehicle.State.IsBoosting;
                    // Children are shown only while boosting; SetActive is called only when the
                    // state differs, so a steady state does no work.
                    for (int i = 0; i < transform.childCount; i++)
                    {
                        if (transform.GetChild(i).gameObject.activeSelf != boosting)
                        {
                            transform.GetChild(i).gameObject.SetActive(boosting);
                        }
                    }
                    return;
                case Mode.TrailMoving:
                    if (_trail != null)
                    {
                        // The trail emits only above 20 km/h, so it fades out when the boss slows
                        // or stops.
                        _trail.emitting = _vehicle != null && _vehicle.State.SpeedKmh > 20f;
                    }
                    return;
            }

            // Renderers are gathered once, on the first emission frame; children added later are
            // not picked up.
            if (_renderers == null)
            {
                _renderers = GetComponentsInChildren<Renderer>();
            }
            float t = Time.time;
            // Rainbow cycles hue every 4 seconds; Blink switches between bright (x4) and dim
            // (x0.3) every third of a second, half each; Pulse swings the multiplier between 0 and
            // 3 with a period of about 1.57 seconds.
            Color glow = _mode switch
            {
                Mode.Rainbow => Color.HSVToRGB(t * 0.25f % 1f, 0.8f, 1f),
                Mode.Blink => t * 3f % 1f < 0.5f ? _color * 4f : _color * 0.3f,
                _ => _color * (1.5f + 1.5f * Mathf.Sin(t * 4f))
            };
            foreach (Renderer r in _renderers)
            {
                // Renderer.material gives each renderer its own material instance, so these
                // changes don't touch the shared asset.
                r.material.SetColor(EmissionId, glow);
                if (_mode == Mode.Rainbow)
                {
                    r.material.SetColor(BaseId, glow);
                }
            }
        }
    }

    /// <summary>Manual drifts: holding the drift key while steering, above a speed
    /// threshold. The charge, growing faster the more you steer into the drift, settles
    /// into mini, super or turbo boost, worth <see cref="BoostDurations"/> of boost
    /// seconds by <see cref="Level"/>.</summary>
    public sealed class DriftModel
    {
        public const float MinSpeed = 12f;       // m/s, about 43 km/h
        public const float MinSteer = 0.35f;
        public const float WideRadius = 160f;
        public const float TightRadius = 18f;
        public const float RadiusExponent = 3f;

        /// <summary>
        /// Blends curvature, not radius, using the cube of f = (into+1)/2. For into = 0: f = 0.5,
        /// weight 0.125, curvature 0.00625 + 0.125 x 0.0493 ≈ 0.01241, radius ≈ 80.6. into = 1
        /// gives 18 and into = -1 gives 160.
        /// </summary>
        public static float RadiusForInto(float into)
        {
            float f = System.Math.Max(0f, System.Math.Min(1f, (into + 1f) * 0.5f));
            return 1f / ((1f / WideRadius) + ((1f / TightRadius) - (1f / WideRadius)) * (float)System.Math.Pow(f, RadiusExponent));
        }

        /// <summary>Inverse of RadiusForInto: the input that yields the given
        /// radius, clamped to the reachable range of the curve.</summary>
        public static float IntoForRadius(float radius)
        {
            // Radii above 160 give a negative blend and radii below 18 a blend above 1, both
            // clamped; the 0.01 floor avoids dividing by zero or by a negative radius.
            float blend = ((1f / System.Math.Max(radius, 0.01f)) - (1f / WideRadius)) / ((1f / TightRadius) - (1f / WideRadius));
            blend = System.Math.Max(0f, System.Math.Min(1f, blend));
            return (2f * (float)System.Math.Pow(blend, 1f / RadiusExponent)) - 1f;
        }
        /// <summary>
        /// Static and writable, so changing it affects every DriftModel.
        /// </summary>
        public static float EntrySeconds = 0.3f;
        /// <summary>
        /// Ascending charge thresholds for levels 1 to 3; BoostDurations holds the boost seconds
        /// for the same levels in the same order.
        /// </summary>
        public static readonly float[] LevelCharges = { 0.7f, 1.6f, 2.8f };
        public static readonly float[] BoostDurations = { 0.6f, 1f, 1.5f };

        public bool IsDrifting { get; private set; }
        public float Age { get; private set; }
        public float Engage
        {
            get
            {
                if (!IsDrifting) return 0f;
                // Ramps from 0 to 1 over EntrySeconds, eased with smoothstep 3k²−2k³; at Age 0.15
                // s, k is 0.5 and Engage is 0.5. A non-positive EntrySeconds engages fully at
                // once.
                float k = EntrySeconds <= 0f ? 1f : System.Math.Min(1f, Age / EntrySeconds);
                return k * k * (3f - 2f * k);
            }
        }
        /// <summary>-1 drifting left, +1 drifting right.</summary>
        public int Direction { get; private set; }
        public float Charge { get; private set; }
        public float BoostRemaining { get; private set; }
        public bool IsBoosting => BoostRemaining > 0f;

        public int Level
        {
            get
            {
                // Counts the thresholds reached, stopping at the first unmet one; a Charge of 1.7
                // passes 0.7 and 1.6 but not 2.8, giving Level 2.
                int n = 0;
                while (n < LevelCharges.Length && Charge >= LevelCharges[n]) n++;
                return n;
            }
        }

        /// <summary>Fired on release: the boost level (1-3) just applied.</summary>
        public event System.Action<int> Boosted;

        /// <param name="steer">Positive steers right.</param>
        public void Step(float dt, bool driftHeld, float steer, float speed, bool grounded)
        {
            // Boost time counts down on every step, drifting or not, and never goes below zero.
            BoostRemaining = System.Math.Max(0f, BoostRemaining - dt);
            if (!IsDrifting)
            {
                // Direction locks to the sign of steer at entry and stays fixed for the whole
                // drift.
                if (driftHeld && grounded && speed > MinSpeed && System.Math.Abs(steer) >= MinSteer)
                {
                    IsDrifting = true;
                    Direction = System.Math.Sign(steer);
                    Charge = 0f;
                    Age = 0f;
                }
                // The entry step itself adds no charge.
                return;
            }

            Age += dt;
            // Release is checked before the speed test, so letting go at low speed still pays out.
            if (!driftHeld)
            {
                Release();
                return;
            }
            // Once drifting, the drift survives down to 60% of MinSpeed (7.2 m/s); below that the
            // charge is discarded with no boost.
            if (speed < MinSpeed * 0.6f)
            {
                Cancel();
                return;
            }
            // Airborne, the drift is held but charge does not grow.
            if (!grounded)
            {
                return;
            }
            // into is +1 when steering fully into the drift and -1 when counter-steering.
            float into = System.Math.Max(-1f, System.Math.Min(1f, steer * Direction));
            // The charge rate runs from 0.5 per second when counter-steering to 1.3 fully into the
            // drift; at neutral steer it is 0.9, reaching level 1 (0.7) in about 0.78 s.
            Charge += dt * (0.5f + 0.8f * ((into + 1f) * 0.5f));
        }

        /// <summary>Grants boost time, keeping whichever remaining time is longer.</summary>
        public void AddBoost(float seconds) => BoostRemaining = System.Math.Max(BoostRemaining, seconds);

        /// <summary>
        /// Drops any drift without paying out and clears the remaining boost.
        /// </summary>
        public void Reset()
        {
            Cancel();
            BoostRemaining = 0f;
        }

        private void Release()
        {
            // Level is read before Cancel zeroes Charge.
            int level = Level;
            Cancel();
            if (level > 0)
            {
                // AddBoost keeps the longer of the current and new time, so boosts don't stack.
                AddBoost(BoostDurations[level - 1]);
                Boosted?.Invoke(level);
            }
        }

        private void Cancel()
        {
            IsDrifting = false;
            Direction = 0;
            Charge = 0f;
            Age = 0f;
        }
    }
}
