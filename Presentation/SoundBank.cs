/*
 * Synthesizes every clip once at construction from an AudioSynth and wraps each sample array in a
 * mono, non-streamed AudioClip. The clips are exposed as properties, plus a map of interface
 * sounds keyed by UiSound. Every clip is also recorded in one list, which feeds All and
 * TotalSamples and lets Dispose destroy them all and empty both collections. After Dispose, the
 * properties still return the destroyed clips.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZaltaRel.Presentation
{
    /// <summary>Banque des sons du jeu. Chaque voix est synthétisée UNE fois, de façon
    /// déterministe, puis partagée entre toutes les instances : une seule allocation
    /// pour chaque son, quel que soit le nombre de voitures. Aucun son dans le projet.</summary>
    public sealed class SoundBank : IDisposable
    {
        /// <summary>
        /// Every clip made by Clip, in creation order.
        /// </summary>
        private readonly List<AudioClip> _clips = new List<AudioClip>();
        /// <summary>
        /// Keys missing from this map make Ui return null.
        /// </summary>
        private readonly Dictionary<UiSound, AudioClip> _ui = new Dictionary<UiSound, AudioClip>();

        public SoundBank(SoundSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            Settings = settings;
            var synth = new AudioSynth(settings.SampleRate);
            // The rate is read back from the synth rather than from settings, so the clips match
            // the rate the samples were actually generated at.
            SampleRate = synth.SampleRate;

            Engine = Clip("Moteur", synth.EngineLoop(settings.EnginePitchCeiling));
            Skid = Clip("Crissement", synth.SkidLoop());
            Rumble = Clip("Terre", synth.RumbleLoop());
            Boost = Clip("Turbo", synth.BoostWhoosh());
            Impact = Clip("Choc", synth.Impact());
            MissileLaunch = Clip("Missile", synth.MissileLaunch());
            RocketShot = Clip("Roquette", synth.RocketShot());
            MineDrop = Clip("Mine", synth.MineDrop());
            Explosion = Clip("Explosion", synth.Explosion());
            Shockwave = Clip("Onde de choc", synth.Shockwave());
            ShieldUp = Clip("Bouclier", synth.ShieldUp());
            ShieldBlock = Clip("Bouclier touché", synth.ShieldBlock());
            BoltZap = Clip("Éclair", synth.BoltZap());
            Repair = Clip("Réparation", synth.Repair());
            ItemRoulette = Clip("Objet obtenu", synth.ItemRoulette());
            CountdownBeep = Clip("Bip", synth.CountdownBeep());
            GoBeep = Clip("Partez", synth.GoBeep());
            LapJingle = Clip("Tour", synth.LapJingle());
            FinalLapJingle = Clip("Dernier tour", synth.FinalLapJingle());
            FinishJingle = Clip("Arrivée", synth.FinishJingle());

            // Interface sounds live in the map rather than in properties so callers can look them
            // up by UiSound value.
            _ui[UiSound.Join] = Clip("Rejoindre", synth.UiJoin());
            _ui[UiSound.Leave] = Clip("Quitter", synth.UiLeave());
            _ui[UiSound.Confirm] = Clip("Valider", synth.UiConfirm());
            _ui[UiSound.Reroll] = Clip("Nouvelle graine", synth.UiReroll());
            _ui[UiSound.Theme] = Clip("Ambiance", synth.UiTheme());
            _ui[UiSound.Star] = Clip("Étoile", synth.UiStar());
            _ui[UiSound.Unlock] = Clip("Déblocage", synth.UiUnlock());
        }

        public SoundSettings Settings { get; }
        public int SampleRate { get; }

        // Boucles des véhicules
        public AudioClip Engine { get; }
        public AudioClip Skid { get; }
        public AudioClip Rumble { get; }
        // Effets ponctuels des voitures
        public AudioClip Boost { get; }
        public AudioClip Impact { get; }
        // Armes, objets et boucliers
        public AudioClip MissileLaunch { get; }
        public AudioClip RocketShot { get; }
        public AudioClip MineDrop { get; }
        public AudioClip Explosion { get; }
        public AudioClip Shockwave { get; }
        public AudioClip ShieldUp { get; }
        public AudioClip ShieldBlock { get; }
        public AudioClip BoltZap { get; }
        public AudioClip Repair { get; }
        // Déroulement de la course
        public AudioClip ItemRoulette { get; }
        public AudioClip CountdownBeep { get; }
        public AudioClip GoBeep { get; }
        public AudioClip LapJingle { get; }
        public AudioClip FinalLapJingle { get; }
        public AudioClip FinishJingle { get; }

        public IReadOnlyList<AudioClip> All => _clips;
        public int TotalSamples { get; private set; }

        /// <summary>Clip d'une action d'interface, null si aucun son ne lui est associé.</summary>
        public AudioClip Ui(UiSound sound) => _ui.TryGetValue(sound, out var clip) ? clip : null;

        private AudioClip Clip(string name, float[] samples)
        {
            // One channel and stream false, so the whole array is loaded at once with SetData from
            // offset 0.
            var clip = AudioClip.Create(name, samples.Length, 1, SampleRate, false);
            clip.SetData(samples, 0);
            // Keeps the clips alive through Resources.UnloadUnusedAssets, since no scene asset
            // references these runtime-created clips.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _clips.Add(clip);
            // Clips are mono, so this total equals the number of floats held across all clips.
            TotalSamples += samples.Length;
            return clip;
        }

        public void Dispose()
        {
            foreach (var clip in _clips)
            {
                // Entries already destroyed elsewhere are skipped.
                if (clip == null) continue;
                // Destroy is used during play; outside play mode DestroyImmediate is used instead,
                // since deferred destruction is not available in the editor.
                if (Application.isPlaying) UnityEngine.Object.Destroy(clip);
                else UnityEngine.Object.DestroyImmediate(clip);
            }
            _clips.Clear();
            _ui.Clear();
        }
    }
}
