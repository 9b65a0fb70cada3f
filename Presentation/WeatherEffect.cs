/*
 * Puts a weather particle system under each camera, choosing its look from the track theme's
 * Weather value. AttachTo serves a single camera and keeps its system in _single. Attach
 * subscribes to the split-screen controller's ViewsChanged, and each Refresh builds one system for
 * every view that does not have one yet. Create sends cherries and autumn to Petals and volcano to
 * Embers; every other value gets the rain setup, or the snow setup when the value is Snow.
 * OnDestroy removes what was built and unsubscribes.
 */
using System.Collections.Generic;
using ZaltaRel.Track;
using UnityEngine;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Un système de particules devant chaque caméra, selon la météo du thème de piste.
    /// En écran partagé, les vues ajoutées en cours de partie reçoivent aussi le leur.
    /// </summary>
    public sealed class WeatherEffect : MonoBehaviour
    {
        private SplitScreenController _split;
        private TrackTheme _theme;
        private ParticleSystem _single;

        /// <summary>
        /// One system per split-screen view. Refresh uses the key to skip views already served, so
        /// entries are only ever added here and are cleared in OnDestroy.
        /// </summary>
        private readonly Dictionary<PlayerView, ParticleSystem> _systems = new();

        /// <summary>
        /// Single-camera path: _split stays null, so nothing subscribes to ViewsChanged and Refresh
        /// never runs for this instance. The camera and theme must be non-null, since both are read
        /// at once.
        /// </summary>
        public static WeatherEffect AttachTo(Camera camera, TrackTheme theme, Transform root)
        {
            WeatherEffect w = new GameObject("Météo").AddComponent<WeatherEffect>();
            w.transform.SetParent(root, false);
            w._theme = theme;
            w._single = w.Create(camera.transform);
            return w;
        }

        public static WeatherEffect Attach(SplitScreenController split, TrackTheme theme, Transform root)
        {
            WeatherEffect w = new GameObject("Météo").AddComponent<WeatherEffect>();
            w.transform.SetParent(root, false);
            w._split = split;
            w._theme = theme;
            // Subscribing before the first Refresh means views added later also get a system,
            // while the immediate call covers the views that already exist.
            split.ViewsChanged += w.Refresh;
            w.Refresh();
            return w;
        }

        private void Refresh()
        {
            foreach (PlayerView view in _split.Views)
            {
                // Null views, views without a camera and views already in the dictionary are
                // skipped, so repeated ViewsChanged events never stack a second system on the same
                // camera.
                if (view == null || view.Camera == null || _systems.ContainsKey(view)) continue;
                _systems[view] = Create(view.Camera.transform);
            }
        }

        private ParticleSystem Create(Transform camera)
        {
            // Autumn reuses the petal setup with leaves set to true, which gives larger,
            // orange-to-olive particles.
            if (_theme.Weather == Weather.Cherries || _theme.Weather == Weather.Autumn)
                return Petals(camera, _theme.Weather == Weather.Autumn);
            if (_theme.Weather == Weather.Volcano) return Embers(camera);
            bool snow = _theme.Weather == Weather.Snow;
            GameObject host = new GameObject(snow ? "Neige" : "Pluie");
            host.transform.SetParent(camera, false);
            // In camera-local space the emitter sits 6 units up and 14 ahead, so precipitation
            // falls into the area in front of the view.
            host.transform.localPosition = new Vector3(0f, 6f, 14f);
            ParticleSystem p = host.AddComponent<ParticleSystem>();
            // The freshly added system is stopped and cleared so its modules are set while it is
            // idle; Play at the end of the method starts it with the final settings.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Mobile halves both the particle cap and the rate. For example, rain at density 1 on
            // mobile gives 1400 × 0.5 = 700 max particles and 550 per second; the int cast
            // truncates any fraction.
            float mobile = Application.isMobilePlatform ? 0.5f : 1f;

            ParticleSystem.MainModule main = p.main;
            // World simulation lets particles already emitted keep falling in place while the
            // emitter moves with the camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.loop = true;
            main.playOnAwake = true;
            main.startLifetime = snow ? 4.5f : 1.1f;
            // Particles start with no speed; falling comes from the gravity modifier and, for
            // rain, the constant velocity below.
            main.startSpeed = 0f;
            main.gravityModifier = snow ? 0.12f : 2.2f;
            main.startSize = snow ? new ParticleSystem.MinMaxCurve(0.07f, 0.16f)
                : new ParticleSystem.MinMaxCurve(0.025f, 0.04f);
            main.startColor = snow ? new Color(1f, 1f, 1f, 0.9f) : new Color(0.75f, 0.82f, 0.95f, 0.45f);
            main.maxParticles = (int)((snow ? 900 : 1400) * mobile * _theme.WeatherDensity);

            ParticleSystem.EmissionModule emission = p.emission;
            emission.rateOverTime = (snow ? 180f : 1100f) * mobile * _theme.WeatherDensity;

            ParticleSystem.ShapeModule shape = p.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(44f, 2f, 44f);

            ParticleSystem.NoiseModule noise = p.noise;
            // Noise drives only snow's drift; for rain its strength and frequency are set but have
            // no effect while it is disabled.
            noise.enabled = snow;
            noise.strength = 0.6f;
            noise.frequency = 0.25f;

            if (!snow)
            {
                ParticleSystem.VelocityOverLifetimeModule velocity = p.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.World;
                // A constant −14 downward and −1 sideways, on top of gravity 2.2, gives rain a
                // slight slant.
                velocity.x = new ParticleSystem.MinMaxCurve(-1f, -1f);
                velocity.y = new ParticleSystem.MinMaxCurve(-14f, -14f);
                velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            }

            ParticleSystemRenderer r = host.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = _theme.WeatherMaterial;
            // Stretch mode with velocityScale 0.06 and lengthScale 3 draws rain as streaks along
            // its velocity; snow uses flat billboards with no velocity stretch.
            r.renderMode = snow ? ParticleSystemRenderMode.Billboard : ParticleSystemRenderMode.Stretch;
            r.velocityScale = snow ? 0f : 0.06f;
            r.lengthScale = snow ? 1f : 3f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            p.Play();
            return p;
        }

        // Pétales de cerisier (ou feuilles d'automne) qui tombent lentement en tournant.
        private ParticleSystem Petals(Transform camera, bool leaves = false)
        {
            GameObject host = new GameObject(leaves ? "Feuilles" : "Pétales");
            host.transform.SetParent(camera, false);
            // The petal emitter sits 5 units up, and its box is 6 units tall, so petals start at
            // varied heights instead of one layer.
            host.transform.localPosition = new Vector3(0f, 5f, 14f);
            ParticleSystem p = host.AddComponent<ParticleSystem>();
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            float mobile = Application.isMobilePlatform ? 0.5f : 1f;

            ParticleSystem.MainModule main = p.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 6f;
            main.startSpeed = 0f;
            main.gravityModifier = 0.04f;
            main.startSize = leaves ? new ParticleSystem.MinMaxCurve(0.2f, 0.38f)
                : new ParticleSystem.MinMaxCurve(0.12f, 0.22f);
            // Start rotation is a random angle between 0 and 2π radians, so petals do not all face
            // the same way.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = leaves
                ? new ParticleSystem.MinMaxGradient(new Color(0.95f, 0.62f, 0.15f, 0.95f),
                    new Color(0.7f, 0.75f, 0.2f, 0.95f))
                : new ParticleSystem.MinMaxGradient(new Color(1f, 0.72f, 0.84f, 0.95f),
                    new Color(1f, 0.88f, 0.93f, 0.95f));
            // At density 1 on desktop this caps petals at 700; on mobile at 350.
            main.maxParticles = (int)(700f * mobile * _theme.WeatherDensity);

            ParticleSystem.EmissionModule emission = p.emission;
            emission.rateOverTime = 110f * mobile * _theme.WeatherDensity;

            ParticleSystem.ShapeModule shape = p.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(44f, 6f, 44f);

            ParticleSystem.NoiseModule noise = p.noise;
            noise.enabled = true;
            noise.strength = 1.2f;
            noise.frequency = 0.2f;

            // Tournoiement : les pétales ne tombent pas droit.
            ParticleSystem.RotationOverLifetimeModule spin = p.rotationOverLifetime;
            spin.enabled = true;
            // A random spin between −2 and 2 radians per second around z keeps each petal turning
            // at its own rate and direction.
            spin.z = new ParticleSystem.MinMaxCurve(-2f, 2f);

            ParticleSystemRenderer r = host.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = _theme.WeatherMaterial;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            p.Play();
            return p;
        }

        // Braises qui montent depuis le bas de l'écran.
        private ParticleSystem Embers(Transform camera)
        {
            GameObject host = new GameObject("Braises");
            host.transform.SetParent(camera, false);
            // Embers start 1.5 units below the camera and 14 ahead, since the negative gravity
            // makes them rise into view.
            host.transform.localPosition = new Vector3(0f, -1.5f, 14f);
            ParticleSystem p = host.AddComponent<ParticleSystem>();
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            float mobile = Application.isMobilePlatform ? 0.5f : 1f;

            ParticleSystem.MainModule main = p.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Each ember lives a random 3 to 5 seconds, so they fade out at different heights.
            main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            main.startSpeed = 0f;
            main.gravityModifier = -0.06f;      // elles montent
            main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.18f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.5f, 0.1f) * 2.2f, new Color(1f, 0.8f, 0.3f) * 2.2f);   // HDR
            main.maxParticles = (int)(500f * mobile * _theme.WeatherDensity);

            ParticleSystem.EmissionModule emission = p.emission;
            emission.rateOverTime = 100f * mobile * _theme.WeatherDensity;

            ParticleSystem.ShapeModule shape = p.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(44f, 3f, 44f);

            ParticleSystem.NoiseModule noise = p.noise;
            noise.enabled = true;
            noise.strength = 1f;
            noise.frequency = 0.3f;

            ParticleSystem.ColorOverLifetimeModule fade = p.colorOverLifetime;  // s'éteignent en montant
            fade.enabled = true;
            Gradient g = new Gradient();
            g.colorKeys = new[]
            {
                new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
            };
            // Alpha rises from 0 to 1 over the first 20% of life, then falls back to 0 at the end,
            // so embers neither pop in nor vanish abruptly.
            g.alphaKeys = new[]
            {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f)
            };
            fade.color = new ParticleSystem.MinMaxGradient(g);

            ParticleSystemRenderer r = host.GetComponent<ParticleSystemRenderer>();
            // Every system reads the theme's shared material, so the same material asset is used
            // across all views.
            r.sharedMaterial = _theme.WeatherMaterial;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            p.Play();
            return p;
        }

        /// <summary>
        /// Destroying this component also removes the systems it put under the cameras and
        /// unsubscribes from the split controller, so no later ViewsChanged calls Refresh on a
        /// destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            // In split mode _single is never assigned, and in single-camera mode _systems stays
            // empty, so only one of these two cleanups has anything to remove.
            if (_single != null) Destroy(_single.gameObject);
            foreach (ParticleSystem system in _systems.Values)
                if (system != null) Destroy(system.gameObject);
            _systems.Clear();
            if (_split != null) _split.ViewsChanged -= Refresh;
        }
    }
}
