using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZaltaRel.Track
{
    /// <summary>Animaux libres des circuits : chacun suit une courbe fermée, à sa hauteur.</summary>
    public sealed class Wildlife : MonoBehaviour
    {
        /// <summary>Un tracé fermé : une ellipse (centre, rayons, orientation) dont la hauteur ondule.</summary>
        public struct Route
        {
            /// <summary>Le point du tracé à cet angle, à sa hauteur.</summary>
            public float3 At(float angle)
            {
                // Ellipse in local space: X uses the first radius, Z the second, before the yaw is
                // applied.
                var local = new float3(
                    math.cos(angle) * Radii.x, 0f, math.sin(angle) * Radii.y);
                // Only X and Z come from the rotated ellipse; Y is overwritten on the next line,
                // so Center.y has no effect.
                var p = Center + math.mul(quaternion.RotateY(Yaw), local);
                // The height wave runs twice per lap, so the animal climbs and dips twice on each
                // loop.
                p.y = Height + Rise * math.sin(angle * 2f + Phase);
                return p;
            }

            public float3 Center;
            public float2 Radii;
            public float Yaw;
            public float Height;
            public float Rise;
            public float Speed;
            public float Phase;
            /// <summary>
            /// Multiplies the angular step in Place; its sign sets the travel direction and 0 stops
            /// the animal.
            /// </summary>
            public float Direction;
        }

        private sealed class Mover
        {
            public Transform View;
            public Route Path;
            public float Angle;
        }

        private struct Flap
        {
            public Transform Part;
            public Quaternion Rest;
            public Vector3 Axis;
            public float Degrees;
            public float Hertz;
            public float Phase;
        }

        private struct Jelly
        {
            public Transform View;
            public Vector3 Anchor;
            public Vector3 Scale;
            public float Phase;
        }

        readonly List<Mover> _movers = new();
        readonly List<Flap> _flaps = new();
        readonly List<Jelly> _jellies = new();

        /// <summary>Un animal de plus, qui suit son tracé.</summary>
        public void AddMover(Transform view, Route path)
        {
            // Starts at the route's phase angle, so animals sharing a route are spread around the
            // loop.
            var mover = new Mover { View = view, Path = path, Angle = path.Phase };
            _movers.Add(mover);
            // A zero-time step places and orients the animal right away instead of waiting for the
            // first Update.
            Place(mover, 0f);
        }

        /// <summary>Un membre qui bat autour de son axe (ailes…).</summary>
        public void AddFlap(Transform part, Vector3 axis, float degrees, float hertz, float phase)
        {
            // Rest is captured now, so each swing is applied relative to the pose the limb has
            // when it is registered.
            _flaps.Add(new Flap
            {
                Part = part,
                Rest = part.localRotation,
                Axis = axis,
                Degrees = degrees,
                Hertz = hertz,
                Phase = phase
            });
        }

        /// <summary>Une boule gélatineuse : elle monte et retombe en s'écrasant, autour de sa place, à son rythme.</summary>
        public void AddJelly(Transform view, float phase)
        {
            // Anchor and scale are captured now; later moves and squashes are always computed from
            // them, so the drift never accumulates.
            _jellies.Add(new Jelly
            {
                View = view,
                Anchor = view.position,
                Scale = view.localScale,
                Phase = phase
            });
        }

        void Update()
        {
            var dt = Time.deltaTime;
            var t = Time.time;
            foreach (var mover in _movers)
            {
                Place(mover, dt);
            }

            foreach (var flap in _flaps)
            {
                // The phase is in cycles rather than radians; for example a phase of 0.5 puts the
                // limb half a beat behind.
                flap.Part.localRotation = flap.Rest * Quaternion.AngleAxis(
                    flap.Degrees * Mathf.Sin((t * flap.Hertz + flap.Phase) * 2f * Mathf.PI),
                    flap.Axis);
            }

            foreach (var jelly in _jellies)
            {
                // Sur le premier quart du cycle, montée rapide en s'écrasant ; puis lente
                // redescente. La boule dérive doucement autour de sa place.
                var cycle = Mathf.Repeat(t * 0.45f + jelly.Phase, 1f);
                // Squash is 0 at the start and end of the rise and peaks at cycle 0.125, so the
                // shape is round again at the top.
                var squash = cycle < 0.25f ? Mathf.Sin(cycle / 0.25f * Mathf.PI) : 0f;
                // Height climbs from 0 to 1 over the first quarter, then falls back to 0 over the
                // remaining three quarters.
                var height = cycle < 0.25f ? cycle / 0.25f : 1f - (cycle - 0.25f) / 0.75f;
                jelly.View.position = jelly.Anchor + new Vector3(
                    Mathf.Sin(t * 0.13f + jelly.Phase * 6f) * 2f,
                    height * 1.6f,
                    Mathf.Cos(t * 0.11f + jelly.Phase * 4f) * 2f);
                jelly.View.localScale = new Vector3(
                    jelly.Scale.x * (1f - 0.18f * squash),
                    jelly.Scale.y * (1f + 0.12f * squash),
                    jelly.Scale.z * (1f - 0.18f * squash));
            }
        }

        static void Place(Mover mover, float dt)
        {
            var route = mover.Path;
            // L'allure (m/s) devient une vitesse angulaire sur le rayon moyen de l'ellipse.
            var radius = math.max(1f, (route.Radii.x + route.Radii.y) * 0.5f);
            // Angle grows without wrapping; At only uses it through sin and cos, so this stays
            // continuous.
            mover.Angle += route.Direction * route.Speed * dt / radius;
            var point = route.At(mover.Angle);
            // On regarde un peu plus loin sur l'ovale, dans le sens de la marche.
            var ahead = route.At(mover.Angle + route.Direction * 0.02f);
            mover.View.position = point;
            var heading = (Vector3)(ahead - point);
            // A zero Direction or zero radii make ahead equal point, and LookRotation needs a
            // non-zero vector, so the rotation is left unchanged.
            if (heading.sqrMagnitude > 1e-6f)
            {
                mover.View.rotation = Quaternion.LookRotation(heading);
            }
        }
    }

    /// <summary>Le poulpe géant : il surgit en fin de course et ondule de ses tentacules.</summary>
    public sealed class GiantOctopus : MonoBehaviour, IRaceLaps, IRaceClocked
    {
        /// <summary>Affiche le poulpe tout de suite, déjà sorti.</summary>
        public static bool DevForce;

        /// <summary>Course libre (moins de deux tours) : délai avant son apparition, en secondes.</summary>
        public const float FreeRunDelay = 40f;

        /// <summary>Durée de sa montée, en secondes.</summary>
        public const float RiseSeconds = 6f;

        public Transform Body;

        public System.Func<int> LeaderLap { get; set; }
        public int Laps { get; set; }
        public System.Func<float> Clock { get; set; }
        /// <summary>
        /// Not read anywhere in this class.
        /// </summary>
        public float Abscissa;

        /// <summary>Ses réveils : au dernier tour (ou à FreeRunDelay en course libre), une seule fois.</summary>
        public static bool Shows(int leaderLap, int laps, float raceTime)
            => laps < 2 ? raceTime >= FreeRunDelay : leaderLap >= laps;

        public void Configure(Vector3 home, Vector3 hidden)
        {
            _home = home;
            _hidden = hidden;
            // Starts hidden and invisible; Update will not show it until Shows becomes true.
            transform.position = hidden;
            SetVisible(false);
        }

        public void AddBone(Transform bone, float reach, float phase)
        {
            _bones.Add((bone, bone.localRotation, reach, phase));
        }

        public Renderer[] Renderers = System.Array.Empty<Renderer>();

        private void SetVisible(bool visible)
        {
            foreach (var renderer in Renderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = visible;
                }
            }
        }

        void Update()
        {
            // A negative _shownAt means not yet shown. Once set it is never reset, so the
            // appearance happens only once.
            if (_shownAt < 0f)
            {
                // With no clock, -1 keeps a free run from ever passing the delay.
                var raceTime = Clock != null ? Clock() : -1f;
                if (!DevForce && (LeaderLap == null || !Shows(LeaderLap(), Laps, raceTime)))
                {
                    return;
                }
                // In force mode the start is backdated by the rise time, so the octopus appears
                // fully risen straight away.
                _shownAt = DevForce ? Time.time - RiseSeconds : Time.time;
                SetVisible(true);
            }

            var now = Time.time;
            var rise = Mathf.Clamp01((now - _shownAt) / RiseSeconds);
            // Smoothstep easing: the rise starts and ends gently; halfway through, rise 0.5 gives
            // eased 0.5.
            var eased = rise * rise * (3f - 2f * rise);
            transform.position = Vector3.Lerp(_hidden, _home, eased);
            transform.localScale = Vector3.one * Mathf.Lerp(0.35f, 1f, eased);
            // Tentacles thrash harder while surfacing (7°) and settle to 2.5° once fully up.
            var amplitude = Mathf.Lerp(7f, 2.5f, eased);
            foreach (var (bone, rest, reach, phase) in _bones)
            {
                // Subtracting reach shifts the wave's phase along the tentacle, so bones further
                // out lag and the motion travels outward.
                var wave = Mathf.Sin(now * 1.4f - reach * 5f + phase);
                bone.localRotation = rest * Quaternion.Euler(
                    wave * amplitude * (0.3f + reach),
                    0f,
                    Mathf.Cos(now * 0.9f + phase) * amplitude * 0.4f * reach);
            }

            if (Body != null)
            {
                Body.localRotation = Quaternion.Euler(
                    Mathf.Sin(now * 0.7f) * 3f,
                    Mathf.Sin(now * 0.4f) * 6f,
                    0f);
            }
        }

        /// <summary>
        /// Each bone keeps its rest rotation, reach and phase; the rotations in Update are applied
        /// on top of the rest pose.
        /// </summary>
        private readonly List<(Transform, Quaternion, float, float)> _bones = new();
        private float _shownAt = -1f;
        private Vector3 _home;
        private Vector3 _hidden;
    }
}
