using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using SurfaceType = ZaltaRel.Core.TrackSurface;

namespace ZaltaRel.Presentation
{
    /// <summary>Son physique d'une voiture réelle : moteur strident, crissement, pneus,
    /// turbo et chocs. Les sonorités dépendent de la taille de la voiture, les positions
    /// viennent uniquement des snapshots de simulation et la spatialisation diffère
    /// selon qu'il s'agit d'un participant local ou distant.</summary>
    public sealed class CarAudio : MonoBehaviour
    {
        private const float SilentLevel = 0.002f;
        private const float ImpactCooldown = 0.12f;
        private static readonly float[] ImpactPitches = { 1.0f, 0.93f, 1.06f, 0.97f };

        private IVehicle _vehicle;
        private SoundBank _sounds;
        private SoundSettings _settings;
        private AudioSource _engine;
        private AudioSource _skid;
        private AudioSource _rumble;
        private AudioSource _boost;
        private AudioSource _impact;
        private float _voice = 1.0f;
        private float _maxSpeed;
        private float _lastSpeed;
        private float _load;
        private float _pitch;
        private float _skidLevel;
        private float _rumbleLevel;
        private float _localMix = 1.0f;
        private float _lastImpactTime = float.NegativeInfinity;
        private float _airTime;
        private bool _wasBoosting;
        private bool _touchedGround;
        private int _seed;
        private int _impactCount;
        private float _gain = 1.0f;
        private float _gainTarget = 1.0f;
        private float _gainSpeed = 1.0f;

        public IVehicle Vehicle => _vehicle;
        public bool IsLocal { get; private set; }
        public AudioSource EngineSource => _engine;
        internal AudioSource SkidSource => _skid;
        internal AudioSource RumbleSource => _rumble;
        public float Rpm { get; private set; }
        internal int BoostCount { get; private set; }
        internal int ImpactCount => _impactCount;

        /// <summary>Ajoute le son à une voiture. La voix règle la hauteur du moteur ;
        /// une graine propre au participant décale le cycle du moteur.</summary>
        public static CarAudio Attach(GameObject car, IVehicle vehicle, SoundBank sounds,
                                      bool local, float maxSpeedKmh, float voice, int seed)
        {
            var audio = car.AddComponent<CarAudio>();
            audio._vehicle = vehicle;
            audio._sounds = sounds;
            audio._settings = sounds.Settings;
            audio.IsLocal = local;
            // Speeds arrive in km/h and are stored in m/s. A zero or negative max falls back to
            // the reference speed, and anything under 10 km/h is raised to 10, so the later speed
            // / _maxSpeed never divides by zero. Example: 180 km/h gives 50 m/s.
            audio._maxSpeed = Mathf.Max(maxSpeedKmh > 0 ? maxSpeedKmh : sounds.Settings.ReferenceSpeedKmh, 10) / 3.6f;
            audio._voice = voice;
            audio._seed = seed;
            audio.Build();
            return audio;
        }

        /// <summary>Quand plusieurs voitures locales existent en split-screen, chacune
        /// joue une part du volume total : l'ensemble reste au niveau d'une seule.</summary>
        internal void SetLocalMix(float mix) => _localMix = mix;

        private void Build()
        {
            int priority = IsLocal ? _settings.LocalPriority : _settings.RemotePriority;
            // Remote cars on mobile get no skid or rumble loop unless the setting allows it. _skid
            // and _rumble can then be null, which Loop tolerates.
            bool effectLoops = IsLocal || !Application.isMobilePlatform
                || _settings.RemoteEffectLoopsOnMobile;
            _engine = Source(_sounds.Engine, true, priority);
            if (effectLoops)
            {
                _skid = Source(_sounds.Skid, true, priority + 24);
                _rumble = Source(_sounds.Rumble, true, priority + 28);
            }
            _boost = Source(_sounds.Boost, false, priority + 8);
            // Impacts sit 8 below the base priority and skid and rumble sit above it. Unity plays
            // lower numbers first, so under voice stealing impacts survive longest and the effect
            // loops are dropped first.
            _impact = Source(_sounds.Impact, false, priority - 8);
            _pitch = _settings.MinEnginePitch * _voice;
            _engine.pitch = _pitch;
            // The engine starts at the idle volume, with no rpm and no load, before the first
            // Update runs.
            _engine.volume = EngineVolume(0, 0);
            _engine.Play();
            // Décalage propre au participant : deux voitures au ralenti ne sont jamais
            // au même point du cycle du moteur.
            _engine.timeSamples = Offset(_sounds.Engine);
        }

        private AudioSource Source(AudioClip clip, bool loop, int priority)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.clip = clip;
            s.loop = loop;
            // Values outside 0..256 are clamped. A remote priority near the top cannot overflow
            // once the +24 or +28 offsets are added.
            s.priority = Mathf.Clamp(priority, 0, 256);
            s.volume = 0;
            s.spatialBlend = IsLocal ? _settings.LocalSpatialBlend : _settings.RemoteSpatialBlend;
            // A local car moves with the listener, so Doppler shift on it would only add pitch
            // wobble. It is disabled there.
            s.dopplerLevel = IsLocal ? 0 : _settings.DopplerLevel;
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.minDistance = _settings.MinDistance;
            s.maxDistance = _settings.MaxDistance;
            s.spread = IsLocal ? 0 : 40f;
            return s;
        }

        /// <summary>Position dans le cycle du moteur selon la graine du participant.</summary>
        private int Offset(AudioClip clip)
            => clip != null && clip.samples > 0 ? (int)((uint)(_seed * 7919 + 1237) % (uint)clip.samples) : 0;

        /// <summary>Fondu progressif de tout le son (fin de course).</summary>
        public void Fade(bool on, float seconds)
        {
            _gainTarget = on ? 1 : 0;
            // Seconds are floored at 0.05 so a zero duration cannot divide by zero. The fade runs
            // on unscaled time, so it still completes while the game is paused or slowed.
            _gainSpeed = 1f / Mathf.Max(0.05f, seconds);
        }

        private void Update()
        {
            _gain = Mathf.MoveTowards(_gain, _gainTarget, Time.unscaledDeltaTime * _gainSpeed);
            var dt = Time.deltaTime;
            // The gain is updated before this early return, so a fade keeps progressing even when
            // dt is zero.
            if (dt <= 0 || _vehicle == null) return;
            var state = _vehicle.State;
            var velocity = (Vector3)state.Velocity;
            var speed = velocity.magnitude;

            // Accélération longitudinale bornée : l'à-coup du 100 → 0 par exemple
            // ressemble au moteur qui revient en charge sans hurler pour autant.
            float rate = (speed - _lastSpeed) / dt;
            _lastSpeed = speed;
            // The speed change is normalised so that 8 m/s² counts as full load, then clamped to
            // -1..1. It is smoothed with a frame-rate-independent exponential of about 6/s.
            _load = Mathf.Lerp(_load, Mathf.Clamp(rate / 8, -1, 1),
                               1 - Mathf.Exp(-6 * dt));

            // Choc d'atterrissage : retour au sol après plus de 0,35 s en l'air,
            // une fois que la voiture a déjà touché le sol (pas au démarrage).
            bool hardLanding = state.IsGrounded && _airTime > 0.35f;
            // The landing test reads _airTime from the previous frame, so it must be computed
            // before _airTime is reset below. Air time only accumulates after the first ground
            // contact, so a spawn in mid-air does not trigger a landing.
            _touchedGround |= state.IsGrounded;
            _airTime = state.IsGrounded || !_touchedGround ? 0 : _airTime + dt;
            // En l'air depuis un moment : le moteur s'emballe un peu.
            bool airborne = _airTime > 0.15f;

            // Régime moteur : vitesse bornée par le régime de la boîte. A chaque
            // palier la vitesse chute un peu puis remonte : le régime « scie » sans
            // s'arrêter.
            float ratio = speed / _maxSpeed;
            Rpm = Mathf.Clamp01(EngineRpm(ratio, _settings.Gears, _settings.GearDrop)
                                + (airborne ? 0.15f : 0));
            // Voice scales only the rpm-based pitch. The load and boost terms are added unscaled,
            // so they shift every car's pitch by the same amount.
            float target = Mathf.Lerp(_settings.MinEnginePitch, _settings.MaxEnginePitch, Rpm)
                           * _voice + _load * _settings.LoadPitch
                           + (state.IsBoosting ? _settings.BoostPitch : 0);
            _pitch = Mathf.Lerp(_pitch, target, 1 - Mathf.Exp(-10 * dt));
            _engine.pitch = _pitch;
            _engine.volume = EngineVolume(Rpm, _load) * _gain;
            if (!_engine.isPlaying && _engine.isActiveAndEnabled) _engine.Play();

            float masterGain = _settings.MasterVolume * _settings.EffectsVolume * _gain;
            float speedRatio = Mathf.Clamp01(speed / _maxSpeed);

            // Crissement : glissement latéral excessif par rapport à l'axe du véhicule.
            bool nearGround = state.IsGrounded;
            bool offAsphalt = state.Surface != SurfaceType.Asphalt;
            float skidTarget = 0;
            if (nearGround && speed > 4)
            {
                // The vehicle's local +X axis is projected here. How much of the velocity lies on
                // that axis drives the skid.
                var right = (Vector3)math.mul(state.Rotation, new float3(1, 0, 0));
                float lateral = Mathf.Abs(Vector3.Dot(velocity, right));
                skidTarget = Mathf.InverseLerp(_settings.SkidSlipSpeed,
                                               _settings.SkidFullSlipSpeed, lateral);
                if (state.IsDrifting) skidTarget = Mathf.Max(skidTarget, 0.7f);
                if (offAsphalt) skidTarget *= 0.35f; // hors asphalte, le crissement s'étouffe
            }
            Loop(_skid, ref _skidLevel, skidTarget, masterGain * 0.8f, 0.9f + 0.25f * speedRatio, dt);

            // Hors asphalte, le sol gronde sous les roues.
            float dirtTarget = nearGround && offAsphalt ? Mathf.Clamp01(speed / 12f) : 0;
            Loop(_rumble, ref _rumbleLevel, dirtTarget, masterGain * 0.9f,
                 0.8f + 0.5f * speedRatio, dt);

            // Départ du turbo : un seul effet, déjà volumineux en lui-même.
            if (state.IsBoosting && !_wasBoosting)
            {
                _boost.volume = masterGain;
                _boost.Play();
                BoostCount++;
            }
            _wasBoosting = state.IsBoosting;

            // Atterrissage après un vol : le choc se joue ici, pas dans OnCollisionEnter.
            if (hardLanding) PlayImpact(0.35f);
        }

        private float EngineVolume(float rpm, float load)
            => _settings.MasterVolume * _settings.EngineVolume * _localMix
               * Mathf.Clamp01(0.5f + 0.35f * rpm + 0.15f * Mathf.Max(load, 0));

        /// <summary>Régime moteur vu dans un palier de boîte : la vitesse recommence à
        /// chaque palier (la voici qui remonte derrière le changement de rapport) sans
        /// jamais retomber à l'arrêt, et le dernier palier tient la vitesse maxi.</summary>
        internal static float EngineRpm(float speedRatio, int gears, float gearDrop)
        {
            float ratio = Mathf.Clamp01(speedRatio);
            if (gears <= 1) return ratio;
            // Example with 4 gears and a drop of 0.3 at ratio 0.6: scaled is 2.4, gear 2, inGear
            // 0.4, so rpm is 0.42 + 0.12 = 0.54. At ratio 1 the gear is capped at the last one, so
            // inGear is 1 and rpm is 1.
            float scaled = ratio * gears;
            float gear = Mathf.Min(Mathf.Floor(scaled), gears - 1);
            float inGear = Mathf.Clamp01(scaled - gear);
            return ratio * (1f - gearDrop) + gearDrop * inGear;
        }

        /// <summary>Une boucle dont le volume ET le ton suivent une cible propre à l'effet
        /// (crissement, roulement) : monter est franc, descendre est doux.</summary>
        private static void Loop(AudioSource source, ref float level, float target,
                                 float volume, float pitch, float dt)
        {
            if (source == null) return;
            // The level rises at 12/s and falls at 5/s.
            level = Mathf.MoveTowards(level, target, (target > level ? 12f : 5f) * dt);
            // Below the silent threshold the source is stopped rather than left playing at
            // near-zero volume, which frees the voice.
            if (level <= SilentLevel)
            {
                if (source.isPlaying) source.Stop();
                return;
            }
            source.volume = level * volume;
            source.pitch = pitch;
            if (!source.isPlaying) source.Play();
        }

        private void OnCollisionEnter(Collision collision)
        {
            float impact = collision.relativeVelocity.magnitude;
            // The impact speed is projected onto the first contact normal, so scraping along a
            // wall does not count as a hit.
            if (collision.contactCount > 0)
                impact = Mathf.Abs(Vector3.Dot(collision.relativeVelocity,
                                               collision.GetContact(0).normal));
            if (impact < _settings.ImpactMinSpeed) return;
            var other = collision.rigidbody != null ? collision.rigidbody.GetComponent<CarAudio>() : null;
            if (other != null && other != this)
            {
                // Priorité au joueur local ; à égalité, l'identifiant d'instance le plus petit joue.
                if (other.IsLocal && !IsLocal) return;
                // When two cars collide, both receive the event. This tie-break makes exactly one
                // of them play the sound.
                if (other.IsLocal == IsLocal && other.GetInstanceID() < GetInstanceID()) return;
            }
            float strength = Mathf.InverseLerp(_settings.ImpactMinSpeed, _settings.ImpactFullSpeed, impact);
            PlayImpact(strength);
            // La manette vibre lors d'un choc du joueur.
            if (IsLocal && strength > 0.4f)
                Haptics.Pulse(Mathf.RoundToInt(Mathf.Lerp(25, 60, strength)), Mathf.Lerp(0.4f, 0.8f, strength));
        }

        private void PlayImpact(float strength)
        {
            // The cooldown uses scaled time. The landing check and collisions share the same
            // cooldown, so they cannot double up.
            if (Time.time - _lastImpactTime < ImpactCooldown) return;
            _lastImpactTime = Time.time;
            // The four-entry pitch table cycles so that repeated hits do not sound identical.
            // Stronger hits play at a lower pitch.
            _impact.pitch = Mathf.Lerp(1.15f, 0.85f, strength) * ImpactPitches[_impactCount % ImpactPitches.Length];
            _impact.PlayOneShot(_sounds.Impact, _settings.MasterVolume * _settings.EffectsVolume * Mathf.Lerp(0.35f, 1f, strength));
            _impactCount++;
        }
    }
}
