/*
 * Plays the race's event sounds: countdown and go beeps, lap and finish jingles for local
 * participants, and short-lived positional sounds for items, projectiles, boost pads, bumpers,
 * flippers and impacts. Initialize must run once with a director and a bank. It creates a 2D
 * interface source, subscribes to director, progress and item events, and attaches a CarAudio to
 * every existing binding and to each one added later. The shared car list is rebalanced by Remix
 * whenever a car joins or leaves. Update drives the countdown beeps from simulation ticks, while
 * everything else reacts to events.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Race;
using ZaltaRel.Vehicles;
using ZaltaRel.Weapons;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Presentation
{
    /// <summary>Sons <em>de la course</em> : les bips du départ, les jingles de tour,
    /// l'armement, les armes et les explosions — les sons de monde étant spatialisés à
    /// leur position de simulation. <see cref="CarAudio"/> gère le son des voitures,
    /// lui les événements.</summary>
    public sealed class RaceAudio : MonoBehaviour
    {
        private RaceDirector _director;
        private SoundBank _sounds;
        private SoundSettings _settings;
        private Func<string, CarDefinition> _carLookup;
        private AudioSource _source;
        private readonly List<CarAudio> _cars = new List<CarAudio>();
        private RaceProgressTracker _progress;
        /// <summary>
        /// Starts at int.MaxValue so the first whole second seen in a countdown always passes the
        /// "seconds &lt; _lastBeep" test; OnPhaseChanged resets it for each new countdown.
        /// </summary>
        private int _lastBeep = int.MaxValue;

        /// <summary>Sons de voiture attachés aux participants de la course.</summary>
        public IReadOnlyList<CarAudio> Cars => _cars;
        /// <summary>
        /// These counters only record how many times each sound was requested; WeaponSounds counts
        /// every world sound that gets past At's null-clip check, not only weapons.
        /// </summary>
        internal int CountdownBeeps { get; private set; }
        internal int GoBeeps { get; private set; }
        internal int LapJingles { get; private set; }
        internal int FinishJingles { get; private set; }
        internal int WeaponSounds { get; private set; }

        public void Initialize(RaceDirector director, SoundBank sounds,
                               Func<string, CarDefinition> carLookup = null)
        {
            _director = director;
            _sounds = sounds;
            _settings = sounds.Settings;
            _carLookup = carLookup;

            // The interface source is fully 2D (blend 0), has Unity's highest priority (0) and
            // ignores reverb zones, so beeps and jingles sound the same wherever the listener is.
            _source = gameObject.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0;
            _source.priority = 0;
            _source.bypassReverbZones = true;

            director.BindingAdded += OnBindingAdded;
            director.BindingRemoved += OnBindingRemoved;
            director.PhaseChanged += OnPhaseChanged;
            director.BoostPadTaken += OnBoostPad;
            director.ImpactLanded += OnImpact;
            director.BumperHit += OnBumper;
            director.FlipperLaunched += OnFlipper;
            _progress = director.Progress;
            if (_progress != null)
            {
                _progress.LapCompleted += OnLapCompleted;
                _progress.Finished += OnFinished;
            }
            // Bindings that existed before the subscription are replayed through OnBindingAdded so
            // that cars spawned earlier also get a CarAudio.
            foreach (var binding in director.Bindings) OnBindingAdded(binding);

            var items = director.Items;
            if (items != null)
            {
                items.ItemUsed += (id, item) =>
                {
                    // Nitro plays at 0.7 and other items at 0.8; UseSound returns null for any
                    // unmapped item, and At then plays nothing.
                    At(id, UseSound(item), item == ItemType.Nitro ? 0.7f : 0.8f);
                };
                items.ProjectileRemoved += (projectile, exploded) =>
                {
                    // Only exploding projectiles are heard. Rockets use the explosion quieter
                    // (0.6) and higher (pitch 1.25), while every other projectile uses 0.9 at
                    // normal pitch.
                    if (!exploded) return;
                    bool rocket = projectile.Type == ItemType.Rockets;
                    At(projectile.Position, _sounds.Explosion,
                       rocket ? 0.6f : 0.9f, rocket ? 1.25f : 1f);
                };
                items.Hit += (id, result, source) =>
                {
                    // Hit results other than Blocked or Blown make no sound.
                    if (result == HitResult.Blocked) At(id, _sounds.ShieldBlock, 0.9f);
                    else if (result == HitResult.Blown)
                    {
                        At(id, _sounds.Impact, 0.8f);
                        if (IsLocal(id)) Haptics.Pulse(70, 0.9f);
                    }
                };
                items.KnockedOut += id =>
                {
                    // A knockout reuses the impact clip at full volume and pitch 0.7; the lower
                    // pitch also stretches its playback and the destroy delay in At.
                    At(id, _sounds.Impact, 1f, 0.7f);
                    if (IsLocal(id)) Haptics.Pulse(220, 1f);
                };
                items.ItemGranted += (id, item) =>
                {
                    // The roulette plays through the 2D interface source, and only when a local
                    // participant receives an item.
                    if (IsLocal(id)) Play(_sounds.ItemRoulette);
                };
            }
        }

        /// <summary>
        /// Nitro and Magnet share the boost whoosh; unlisted items return null.
        /// </summary>
        private AudioClip UseSound(ItemType item)
        {
            switch (item)
            {
                case ItemType.Missile: return _sounds.MissileLaunch;
                case ItemType.Rockets: return _sounds.RocketShot;
                case ItemType.Mine: return _sounds.MineDrop;
                case ItemType.Shockwave: return _sounds.Shockwave;
                case ItemType.Shield: return _sounds.ShieldUp;
                case ItemType.Nitro: return _sounds.Boost;
                case ItemType.LeaderBolt: return _sounds.BoltZap;
                case ItemType.Repair: return _sounds.Repair;
                case ItemType.Magnet: return _sounds.Boost;
                default: return null;
            }
        }

        private void At(ParticipantId id, AudioClip clip, float volume, float pitch = 1f)
        {
            // Participants without a binding are ignored. Local ones get a partly 2D sound through
            // the overload below.
            var binding = _director.BindingOf(id);
            if (binding != null)
                At(binding.Vehicle.State.Position, clip, volume, pitch, binding.IsLocal);
        }

        /// <summary>Un son de monde à sa position de simulation, éphémère.</summary>
        private void At(float3 position, AudioClip clip, float volume,
                        float pitch = 1f, bool local = false)
        {
            if (clip == null) return;
            WeaponSounds++;
            // Each sound gets its own GameObject placed at the simulation position, so several
            // sounds can overlap without sharing a source.
            var go = new GameObject("Son") { transform = { position = position } };
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            // A blend of 0.3 keeps a local car's own events audible whatever the camera distance,
            // while remote events are fully 3D.
            source.spatialBlend = local ? 0.3f : 1f;
            source.minDistance = 12;
            source.maxDistance = 300;
            source.pitch = pitch;
            source.volume = volume * _settings.MasterVolume * _settings.EffectsVolume;
            source.Play();
            // Lower pitch stretches playback: a 1 s clip at pitch 0.7 lasts about 1.43 s, plus a
            // 0.1 s margin. Pitch is floored at 0.1 so the delay stays finite.
            Destroy(go, clip.length / Mathf.Max(pitch, 0.1f) + 0.1f);
        }

        /// <summary>
        /// Boost pads and flippers (below) reuse the boost clip at pitches 1.3 and 1.45 so the two
        /// stay distinguishable.
        /// </summary>
        private void OnBoostPad(ParticipantBinding binding)
            => At(binding.Vehicle.State.Position, _sounds.Boost, 0.55f, 1.3f, binding.IsLocal);

        private void OnBumper(float3 at) => At(at, _sounds.ShieldBlock, 0.8f, 1.6f);

        private void OnFlipper(ParticipantBinding binding)
            => At(binding.Vehicle.State.Position, _sounds.Boost, 0.7f, 1.45f, binding.IsLocal);

        private void OnImpact(float3 at) => At(at, _sounds.Explosion, 0.75f, 0.7f);

        private void OnBindingAdded(ParticipantBinding binding)
        {
            // CarAudio needs a GameObject, so only vehicles that are Unity components get car
            // audio; the null comparison uses Unity's overload to reject destroyed components.
            if (!(binding.Vehicle is Component component) || component == null) return;
            // Without a lookup or a known car, a max speed of 0 makes CarAudio fall back to the
            // reference speed, and VoiceOf uses a neutral 1.
            var car = _carLookup?.Invoke(binding.Participant.CarId);
            // The participant id seeds both the voice jitter and the engine loop's start offset.
            int seed = binding.Participant.Id.Value;
            var audio = CarAudio.Attach(
                component.gameObject, binding.Vehicle, _sounds,
                binding.IsLocal, car != null ? car.MaxSpeedKmh : 0,
                VoiceOf(car, seed), seed);
            _cars.Add(audio);
            Remix();
        }

        private void OnBindingRemoved(ParticipantBinding binding)
        {
            // Drops the entry whose Vehicle is the same reference as the leaving binding's, along
            // with any destroyed entries. The CarAudio component itself stays on its GameObject.
            _cars.RemoveAll(car => car == null || ReferenceEquals(car.Vehicle, binding.Vehicle));
            Remix();
        }

        /// <summary>Plus la voiture est légère, plus son moteur est aigu. Un léger
        /// alea de la graine différencie encore deux caisses identiques.</summary>
        private static float VoiceOf(CarDefinition car, int seed)
        {
            // 1200 kg gives 1.0. At 600 kg, 2^0.3 ≈ 1.23 is clamped to 1.15; at 2400 kg, 0.5^0.3 ≈
            // 0.81 is clamped to 0.85. Masses below 300 kg count as 300.
            float byMass = car != null
                ? Mathf.Clamp(Mathf.Pow(1200f / Mathf.Max(car.MassKg, 300f), 0.3f), 0.85f, 1.15f)
                : 1f;
            // C# % can be negative for negative seeds, so adding 7 and taking % 7 again gives
            // 0..6. Minus 3 gives ±3 %. For example, seed 1: 37 % 7 = 2, giving 0.99.
            float jitter = 1f + (((seed * 37) % 7 + 7) % 7 - 3) * 0.01f;
            return byMass * jitter;
        }

        /// <summary>Split-screen : plusieurs voitures « locales », mais une seule
        /// écoute. Leur volume est réparti pour garder l'ensemble inchangé.</summary>
        private void Remix()
        {
            int locals = 0;
            foreach (var car in _cars)
                if (car != null && car.IsLocal) locals++;
            // Two local cars get about 0.71 each and three get about 0.58, so the sum of the
            // squared mixes stays 1, the same as a single car.
            float mix = locals > 1 ? 1f / Mathf.Sqrt(locals) : 1f;
            foreach (var car in _cars)
                if (car != null && car.IsLocal) car.SetLocalMix(mix);
        }

        private void Update()
        {
            // The countdown logic runs only during the Countdown phase.
            if (_director == null || _director.Phase != RacePhase.Countdown) return;
            // Compte à rebours en ticks fixes : le « 3… 2… 1… » reste calé sur la
            // seconde, quelle que soit la cadence d'affichage.
            int seconds = Mathf.CeilToInt(_director.TicksToSeconds(
                              _director.Flow.CountdownRemainingTicks(_director.Tick)) - 0.001f);
            // Subtracting 0.001 before the ceiling keeps a value such as 2.0000001 from counting
            // as 3. Each second from CountdownBeeps down to 1 beeps once, and 0 is left to the go
            // beep.
            if (seconds >= 1 && seconds <= _settings.CountdownBeeps && seconds < _lastBeep)
            {
                Play(_sounds.CountdownBeep);
                CountdownBeeps++;
            }
            // Keeping the minimum, including values above CountdownBeeps, means each second beeps
            // once across many frames and a rising value never beeps again.
            _lastBeep = Mathf.Min(_lastBeep, seconds);
        }

        private void OnPhaseChanged(RacePhase phase)
        {
            if (phase == RacePhase.Countdown) _lastBeep = int.MaxValue;
            // At the finish, every car's sound fades out over 1.5 s.
            if (phase == RacePhase.Finished)
                foreach (var car in _cars)
                    if (car != null) car.Fade(false, 1.5f);
            // The go beep plays only when the rules had a countdown.
            if (phase == RacePhase.Racing && _director.Rules.CountdownSeconds > 0)
            {
                Play(_sounds.GoBeep);
                GoBeeps++;
            }
        }

        private void OnLapCompleted(ParticipantId id, int lap)
        {
            if (!IsLocal(id)) return;
            int laps = _progress.Laps;
            // A lap count of 0 means no lap limit, so every lap plays the normal jingle.
            if (laps > 0 && lap >= laps) return; // le Finished arrivera juste après
            // With 3 laps, lap 1 plays the lap jingle, lap 2 plays the final-lap jingle, and lap 3
            // is skipped above.
            Play(laps > 0 && lap == laps - 1 ? _sounds.FinalLapJingle : _sounds.LapJingle);
            LapJingles++;
        }

        private void OnFinished(ParticipantId id)
        {
            if (!IsLocal(id)) return;
            Play(_sounds.FinishJingle);
            FinishJingles++;
        }

        /// <summary>
        /// A missing binding counts as not local.
        /// </summary>
        private bool IsLocal(ParticipantId id) => _director.BindingOf(id)?.IsLocal == true;

        private void Play(AudioClip clip)
        {
            // Interface sounds are scaled by InterfaceVolume rather than EffectsVolume.
            if (clip != null) _source.PlayOneShot(clip, _settings.MasterVolume * _settings.InterfaceVolume);
        }

        private void OnDestroy()
        {
            if (_director != null)
            {
                _director.BindingAdded -= OnBindingAdded;
                _director.BindingRemoved -= OnBindingRemoved;
                _director.PhaseChanged -= OnPhaseChanged;
                _director.BoostPadTaken -= OnBoostPad;
                _director.ImpactLanded -= OnImpact;
                _director.BumperHit -= OnBumper;
                _director.FlipperLaunched -= OnFlipper;
            }
            if (_progress != null)
            {
                _progress.LapCompleted -= OnLapCompleted;
                _progress.Finished -= OnFinished;
            }
        }
    }
}
