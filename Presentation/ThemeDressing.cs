using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Race;
using ZaltaRel.Track;
using ZaltaRel.Vehicles;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Dresses what already exists — the parts, the cars and the track are finished by then and
    /// must not depend on a theme. Building the themed equipment of a car once would mean a rebuild
    /// and re-listing; instead a binding event applies the settings each car flips on.
    /// Materials are copies: the asset's originals are shared by every kit part in the scene.
    /// </summary>
    public sealed class ThemeDressing : MonoBehaviour
    {
        readonly Dictionary<Material, Material> _toonCache = new();
        readonly Dictionary<Material, Material> _glossCache = new();
        TrackTheme _theme;
        RaceDirector _director;
        int _dressed;

        public void Initialize(RaceDirector director, TrackTheme theme)
        {
            _theme = theme;
            _director = director;
            if (director == null) { return; }
            director.BindingAdded += OnBindingAdded;
            // Cars bound before Initialize ran never raise BindingAdded for this listener, so the
            // existing bindings are replayed here. The subscription comes first, which leaves no
            // gap in which a new binding could be missed.
            foreach (ParticipantBinding binding in director.Bindings) { OnBindingAdded(binding); }
        }

        void OnBindingAdded(ParticipantBinding binding)
        {
            // Only vehicles that are Unity components have a GameObject to dress; any other
            // IVehicle implementation is passed over.
            if (binding.Vehicle is Component c) { Dress(c.gameObject); }
        }

        public void Dress(GameObject car)
        {
            CarVisual visual = car.GetComponent<CarVisual>();
            if (_theme.CarLamps && visual != null) { visual.AddLamps(); }

            // Gloss must work on whatever material the kit part arrives with, so it rewrites
            // them at spawn rather than relying on the authored materials being shaded Lit.
            if (_theme.CarGloss > 0f)
            {
                foreach (Renderer r in car.GetComponentsInChildren<Renderer>())
                {
                    // Disabled renderers keep the materials they arrived with, so a part enabled
                    // later shows unglossed or untoned paint.
                    if (!r.enabled) { continue; }
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) { mats[i] = Glossy(mats[i]); }
                    // sharedMaterials hands back a copy of the array, so the edited array has to
                    // be assigned back or nothing changes.
                    r.sharedMaterials = mats;
                }
            }

            // Toon rewrites the materials cars are made of — which always exist — and nothing
            // around them.
            if (_theme.CarLook == CarLook.Toon && _theme.ToonTemplate != null)
            {
                // This runs after the gloss pass, so it receives the glossy copies, and the toon
                // cache is then keyed by those copies.
                foreach (Renderer r in car.GetComponentsInChildren<Renderer>())
                {
                    if (!r.enabled) { continue; }
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) { mats[i] = Toon(mats[i]); }
                    r.sharedMaterials = mats;
                }
            }

            // Neon is a property of the skin rather than a gimmick any theme should apply by
            // default: a skin that brings an HDR material with emission earned this by being
            // built for that atmosphere, and the rest of the themes should not inherit it just
            // because one of them needed it. Left null, the kit's own exhaust glow is what shows.
            if (_theme.TrailMaterial != null && visual != null)
            {
                CarTrails.Attach(
                    car.transform,
                    visual.TaillightAnchors,
                    _theme.TrailMaterial,
                    visual.TaillightWidths);
            }

            if (_theme.Headlights && visual != null)
            {
                Headlights.Attach(visual, _theme.TrailMaterial);
            }

            if (_theme.Dust != null && car.GetComponent<IVehicle>() is IVehicle vehicle)
            {
                SurfaceDust.Attach(car, vehicle, _theme.Dust, _theme.DustColor);
            }

            // Under the car it lights the ramp the car is driving on, which is what a cartoon
            // night track is for. Skipped on mobile — one realtime light per car is GPU work
            // the neon does not pay for there.
            if (_theme.Underglow && !Application.isMobilePlatform && _theme.LightColors.Length > 0)
            {
                GameObject node = new("Néon sous caisse");
                node.transform.SetParent(car.transform, false);
                node.transform.localPosition = new Vector3(0f, 0.15f, 0f);
                Light glow = node.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.range = 9f;
                glow.intensity = 6f;
                // Each car dressed so far advances the palette by one, wrapping with the modulo.
                // With three colours, the first car takes index 1, the second index 2 and the
                // third index 0, so neighbouring cars on the grid differ while the palette has
                // more than one colour.
                glow.color = _theme.LightColors[(_dressed + 1) % _theme.LightColors.Length];
                glow.shadows = LightShadows.None;
            }
            // The counter advances for every car dressed, even when no underglow was added, so
            // palette picks follow join order rather than the number of lights made.
            _dressed++;
        }

        Material Toon(Material source)
        {
            if (source == null || source.shader.name.Contains("Unlit")) // UI and sky have their own opinions
            {
                return source;
            }
            // The cache is keyed by source material, so every kit part sharing one material ends
            // up sharing one toon copy, rather than each car making its own.
            if (_toonCache.TryGetValue(source, out Material made))
            {
                return made;
            }
            made = new Material(_theme.ToonTemplate) { name = source.name + " (toon)" };
            // The template is assumed to use the URP property names, so legacy _MainTex and _Color
            // values are moved into _BaseMap and _BaseColor.
            if (source.HasProperty("_BaseMap")) { made.SetTexture("_BaseMap", source.GetTexture("_BaseMap")); }
            else if (source.HasProperty("_MainTex")) { made.SetTexture("_BaseMap", source.mainTexture); }
            if (source.HasProperty("_BaseColor")) { made.SetColor("_BaseColor", source.GetColor("_BaseColor")); }
            else if (source.HasProperty("_Color")) { made.SetColor("_BaseColor", source.color); }
            // Emission belongs to the skin's own materials — their neon edges, their lights —
            // not to the template, which has none and must not change.
            if (source.IsKeywordEnabled("_EMISSION") && source.HasProperty("_EmissionColor"))
            {
                made.SetColor("_EmissionColor", source.GetColor("_EmissionColor"));
            }
            _toonCache[source] = made;
            return made;
        }

        Material Glossy(Material source)
        {
            // Only materials with a _Smoothness property can be glazed; anything else passes
            // through unchanged.
            if (source == null || !source.HasProperty("_Smoothness") || source.shader.name.Contains("Unlit"))
            {
                return source;
            }
            if (_glossCache.TryGetValue(source, out Material glossy))
            {
                return glossy;
            }
            glossy = new Material(source) { name = source.name + " (vernis)" };
            glossy.SetFloat("_Smoothness", _theme.CarGloss);
            // A glaze on a metallic paint reads differently from one on a dielectric: the fresnel
            // approximation gets its headroom from metal, not from smoothness alone.
            if (glossy.HasProperty("_Metallic")) { glossy.SetFloat("_Metallic", Mathf.Max(glossy.GetFloat("_Metallic"), 0.25f)); }
            _glossCache[source] = glossy;
            return glossy;
        }

        void OnDestroy()
        {
            if (_director != null) { _director.BindingAdded -= OnBindingAdded; }
            // The copies were created with new Material and are owned here, so they are destroyed
            // along with this component. The cars that still reference them show missing materials
            // after this point.
            foreach (Material made in _toonCache.Values) { Object.Destroy(made); }
            foreach (Material made in _glossCache.Values) { Object.Destroy(made); }
        }
    }

    /// <summary>Trails behind the taillight anchors that emit only above <see cref="MinSpeed"/>.</summary>
    public sealed class CarTrails : MonoBehaviour
    {
        const float MinSpeed = 4f;
        readonly List<TrailRenderer> _trails = new();
        Rigidbody _body;

        public static void Attach(
            Transform car,
            IReadOnlyList<Vector3> anchors,
            Material material,
            IReadOnlyList<float> widths = null)
        {
            CarTrails trailer = car.gameObject.AddComponent<CarTrails>();
            trailer._body = car.GetComponent<Rigidbody>();
            for (int i = 0; i < anchors.Count; i++)
            {
                Vector3 source = anchors[i];
                // The trail opens one exhaust tip wide: a lamp-width ribbon behind a cylinder
                // exhaust leaves a visible gap between the tip and where the trail begins.
                float width = widths != null && i < widths.Count ? Mathf.Clamp(widths[i] * 0.9f, 0.22f, 1.8f) : 0.22f;
                GameObject node = new("Traînée");
                node.transform.SetParent(car, false);
                node.transform.localPosition = source;
                TrailRenderer trail = node.AddComponent<TrailRenderer>();
                trail.sharedMaterial = material;
                trail.time = 0.35f;
                trail.minVertexDistance = 0.25f;
                // The ribbon narrows linearly to zero and fades out over 0.35 s, so its length
                // grows with speed.
                trail.widthCurve = AnimationCurve.Linear(0f, width, 1f, 0f);
                trail.colorGradient = new Gradient
                {
                    colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }
                };
                trail.shadowCastingMode = ShadowCastingMode.Off;
                trail.receiveShadows = false;
                // Trails start switched off and only Update turns them on, which keeps a car
                // parked on the grid from drawing a smear.
                trail.emitting = false;
                trailer._trails.Add(trail);
            }
        }

        void Update()
        {
            // Squared magnitudes are compared, so the threshold is 16 for 4 m/s. A car without a
            // Rigidbody never emits a trail.
            bool moving = _body != null && _body.linearVelocity.sqrMagnitude > MinSpeed * MinSpeed;
            foreach (TrailRenderer trail in _trails) { trail.emitting = moving; }
        }
    }

    /// <summary>
    /// Materials for the things that travel: the boxes on the grid, the projectiles in flight,
    /// the bursts when something connects. An asset rather than literals because emission is
    /// an HDR colour — placed in the wrong group it does nothing, and a flat pink sphere on a
    /// road is how that failure looks during a race.
    /// </summary>
    [CreateAssetMenu(menuName = "ZaltaRel/Visuels des armes", fileName = "WeaponVisuals")]
    public sealed class WeaponVisuals : ScriptableObject
    {
        [Tooltip("Boîte à objets si l'ambiance n'en fournit pas.")]
        public Material ItemBox;
        public Material Missile, Rocket, Mine, Bolt;
        [Tooltip("Traînées des projectiles (additif).")]
        public Material Trail;
        [Tooltip("Étincelles et éclats (particules additives).")]
        public Material Burst;
        [Tooltip("Bouffées de fumée (particules fondues).")]
        public Material Puff;
        [Tooltip("Bulle du bouclier (transparente).")]
        public Material Shield;
    }
}
