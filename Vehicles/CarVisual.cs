using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZaltaRel.Core;
using KitFeature = ZaltaRel.Core.BossKit;

namespace ZaltaRel.Vehicles
{
    /// <summary>
    /// Visual shell of a car, including under Ghost (mirrored runs must be seen).
    /// Builds from an imported model, or from a placeholder box.
    /// </summary>
    public sealed class CarVisual : MonoBehaviour
    {
        /// <summary>When true, boss cars leave a light trail behind them.</summary>
        public static bool EnableBossTrail;
        /// <summary>Max visual steer angle for front wheels, in degrees (no suspension).</summary>
        [SerializeField, Tooltip("Braquage visuel maximal des roues avant, en degrés (sans suspension pilotée).")]
        private float _maxSteerAngle = 25f;

        [SerializeField, Tooltip("Remplace les matériaux « Headlight » des modèles.")]
        private Material _headlight;

        [SerializeField, Tooltip("Remplace les matériaux « Taillight » des modèles.")]
        private Material _taillight;

        [SerializeField, Tooltip("Fumée de pneus en dérapage.")]
        private Material _smoke;

        [SerializeField, Tooltip("Étincelles de dérapage et flamme du turbo (additif).")]
        private Material _spark;

        /// <summary>Driven suspension, when present: gives the steer angle and each wheel's travel.</summary>
        private ISuspensionView _suspension;

        /// <summary>True once the model brings its own lamp materials; AddLamps then adds none.</summary>
        private bool _hasLampMaterials;

        /// <summary>Visual model (placed under the body), null while the body is a placeholder.</summary>
        public Transform Model => _model;

        /// <summary>Car body drawn by this shell: the visual pivot when a model is built, the car's own transform otherwise.</summary>
        public Transform Body => _pivot != null ? _pivot : transform;

        private Rigidbody _body;

        private Transform _model;

        private Transform _pivot;

        private float _steer;

        /// <summary>Applies a lateral yaw to the visual body, to express car-to-car contact snappiness.</summary>
        /// <param name="degrees">Target yaw, under the simulated body.</param>
        public void SetYawOffset(float degrees)
        {
            if (_pivot != null)
            {
                _pivot.localRotation = Quaternion.Euler(0f, degrees, 0f);
            }
        }

        /// <summary>Taillight anchors in body space. The real geometry when the model declares some, estimated points otherwise.</summary>
        public IReadOnlyList<Vector3> TaillightAnchors => _taillightAnchors;

        private readonly List<Vector3> _taillightAnchors = new();

        private readonly List<Vector3> _headlightAnchors = new();

        /// <summary>Width of each lamp's Taillight submesh, along the body (0 when the anchor is estimated). Feeds the lit tail bar's length.</summary>
        public IReadOnlyList<float> TaillightWidths => _taillightWidths;

        private readonly List<float> _taillightWidths = new();

        /// <summary>The car's enabled renderers (those of the model when there is one, otherwise the shell's placeholder).</summary>
        public IEnumerable<Renderer> Renderers =>
            GetComponentsInChildren<Renderer>().Where(r => r.enabled);

        /// <summary>Wheel centres, in the car's space. Empty if unknown.</summary>
        public IReadOnlyList<Vector3> WheelCenters => _wheelCenters;

        private readonly List<Vector3> _wheelCenters = new();

        /// <summary>Wheel radius used for the spin (the last wheel measured).</summary>
        public float WheelRadius => _wheelRadius;

        private float _wheelRadius = 0.35f;

        /// <summary>Radius of each wheel (the last known radius when the wheel has no renderer).</summary>
        public IReadOnlyList<float> WheelRadii => _wheelRadii;

        private readonly List<float> _wheelRadii = new();

        /// <summary>Visible body bounds, in transform's space, for effects.</summary>
        public Bounds BodyBounds => VisibleBounds();

        /// <summary>
        /// Builds the body from the car's model (otherwise a placeholder painted with the paint's colour).
        /// </summary>
        /// <param name="car">Car definition (model, paint key).</param>
        /// <param name="livery">Livery index.</param>
        public void Build(CarDefinition car, int livery = 0)
        {
            // A car that declares its own boss livery wins. Otherwise the chosen livery counts
            // only when it is itself a boss livery, and -1 means no boss.
            var bossCup = car.BossLivery >= 0 ? car.BossLivery : Core.Bosses.IsBossLivery(livery) ? livery : -1;
            if (bossCup >= 0)
            {
                livery = bossCup;
            }
            var paint = Liveries.Get(livery);
            // The "original" paint keeps the car's own placeholder colour. Any other paint gives
            // an explicit RGB colour.
            var color = paint.IsOriginal ? car.PlaceholderColor : new Color(paint.R, paint.G, paint.B);
            // The rigidbody and suspension are read here, so Update only animates cars that have
            // gone through Build.
            _body = GetComponent<Rigidbody>();
            _suspension = GetComponent<ISuspensionView>();
            if (car.Model == null)
            {
                BuildPlaceholder(color);
                AttachEffects();
                return;
            }

            // Placeholder renderers already on the prefab are hidden, not destroyed. The Renderers
            // property lists only enabled ones, so it then reflects only the model.
            foreach (var placeholder in GetComponentsInChildren<Renderer>())
            {
                placeholder.enabled = false;
            }

            // The pivot is reused when Build runs again, so a second build does not stack another
            // body node. Earlier models stay parented under it.
            if (_pivot == null)
            {
                _pivot = new GameObject("Carrosserie").transform;
                _pivot.SetParent(transform, false);
            }
            _model = Instantiate(car.Model, _pivot).transform;
            _model.name = "Modèle";
            // Fit runs before the lamp, wheel and bounds queries below, because all of them read
            // positions in the car's space.
            Fit(_model, car.ModelLength);

            var block = new MaterialPropertyBlock();
            block.SetColor(BaseColorId, color);

            // Texture repainting is used only for a non-original paint, on models that are not
            // tinted and that declare a paint key. Tinted models are coloured through the property
            // block instead.
            var useRecolorKey = !paint.IsOriginal && !car.TintModel && car.HasPaintKey;
            foreach (var modelRenderer in _model.GetComponentsInChildren<Renderer>())
            {
                var materials = modelRenderer.sharedMaterials;
                for (var slot = 0; slot < materials.Length; slot++)
                {
                    var name = materials[slot] != null ? materials[slot].name : "";
                    if (name.StartsWith("Headlight") && _headlight != null)
                    {
                        materials[slot] = _headlight;
                        _hasLampMaterials = true;
                    }
                    else if (name.StartsWith("Taillight") && _taillight != null)
                    {
                        materials[slot] = _taillight;
                        _hasLampMaterials = true;
                        // The anchor is computed while the slot index still matches the mesh's
                        // submesh, before the materials array is written back.
                        AddTaillights(modelRenderer, slot);
                    }
                    else if (useRecolorKey && materials[slot] != null)
                    {
                        materials[slot] = Repainted(materials[slot], car.PaintKey, car.PaintKeyGrey, color);
                    }
                }

                // sharedMaterials returns a copy, so the edited array must be assigned back to
                // take effect.
                modelRenderer.sharedMaterials = materials;
                if (!car.TintModel)
                {
                    continue;
                }
                // Only slots whose material name starts with "Body" get the tint, so glass, tyres
                // and lamps keep their colours. The property block is per slot and leaves the
                // shared material untouched.
                for (var slot = 0; slot < materials.Length; slot++)
                {
                    if (materials[slot] != null && materials[slot].name.StartsWith("Body"))
                    {
                        modelRenderer.SetPropertyBlock(block, slot);
                    }
                }
            }

            // Estimated taillights are added only when no Taillight submesh supplied real anchors.
            if (_taillightAnchors.Count == 0)
            {
                AddDefaultTaillights();
            }
            FindWheels(_model);
            if (bossCup >= 0)
            {
                // The boss look is indexed by the boss livery, while the cup number is that livery
                // minus 100. This assumes boss liveries are numbered from 100.
                AddBossKit(Core.Bosses.LookOfLivery(bossCup), bossCup - 100);
            }
            AttachEffects();
        }

        private static readonly Dictionary<Color, Material> BossMaterials = new();

        private Material BossMaterial(Color color, float glow)
        {
            // Glow is stored in the alpha channel of the key, so the same colour at two glow
            // levels gets two materials. The cache is static and shared by every car.
            var key = new Color(color.r, color.g, color.b, glow);
            if (BossMaterials.TryGetValue(key, out var shared) && shared != null)
            {
                return shared;
            }
            // The boss material is cloned from the headlight material, which is why AddBossKit
            // does nothing without one.
            shared = new Material(_headlight) { name = "Boss" };
            shared.SetColor(BaseColorId, color);
            if (shared.HasProperty("_EmissionColor"))
            {
                shared.SetColor("_EmissionColor", color * glow);
            }
            return BossMaterials[key] = shared;
        }

        private void AddBossKit(BossLook look, int cup = -1)
        {
            if (_headlight == null)
            {
                return;
            }
            // skipThin leaves out axle tips and aerials, so decorations sit on the bodywork rather
            // than on slender protrusions.
            var body = LocalBounds(_model != null ? _model : transform, transform, true);
            var parent = _pivot != null ? _pivot : transform;
            var accent = new Color(look.AccentR, look.AccentG, look.AccentB);
            var gold = BossMaterial(new Color(1f, 0.78f, 0.2f), 1.6f);
            var glow = BossMaterial(accent, 2.2f);
            var trim = BossMaterial(accent, 0.6f);
            var size = body.size;
            var roof = body.max.y;

            // Shared crown: gold rim, five points and pearls, spinning overall.
            void Add(string name, Vector3 center, Vector3 scale, Material material,
                PrimitiveType shape = PrimitiveType.Cube, Transform into = null)
            {
                var piece = GameObject.CreatePrimitive(shape);
                // DestroyImmediate removes the collider within this same frame, so decoration
                // pieces never take part in physics contacts.
                DestroyImmediate(piece.GetComponent<Collider>());
                piece.name = name;
                piece.layer = gameObject.layer;
                piece.transform.SetParent(into != null ? into : parent, false);
                piece.transform.localPosition = center;
                piece.transform.localScale = scale;
                var renderer = piece.GetComponent<Renderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            // Boss effects are tied to this car's own vehicle.
            var owner = GetComponent<IVehicle>();
            GameObject Fx(string name, Vector3 at, BossFx.Mode mode, Color color)
            {
                var made = new GameObject(name) { layer = gameObject.layer };
                made.transform.SetParent(parent, false);
                made.transform.localPosition = at;
                made.AddComponent<BossFx>().Set(mode, color, owner);
                return made;
            }
            var gem = BossMaterial(new Color(1f, 0.8f, 0.2f), 3f);

            var crown = new GameObject("Couronne").transform;
            crown.SetParent(parent, false);
            crown.localPosition = new Vector3(body.center.x, roof + 0.1f, body.center.z - size.z * 0.05f);
            crown.gameObject.AddComponent<BossCrownSpin>();
            // The crown radius follows the car's width but stays between 0.26 and 0.42. For
            // example, a 1.8 m wide car gives 1.8 * 0.22 = 0.396.
            var radius = Mathf.Clamp(size.x * 0.22f, 0.26f, 0.42f);
            Add("Anneau", Vector3.zero, new Vector3(radius * 2f, 0.08f, radius * 2f), gem,
                PrimitiveType.Cylinder, crown);
            for (var i = 0; i < 5; i++)
            {
                // The five points are 72° apart, placed at 85% of the radius so they sit on the
                // ring.
                var angle = i * Mathf.PI * 2f / 5f;
                Add("Pointe", new Vector3(Mathf.Cos(angle) * radius * 0.85f, 0.2f,
                        Mathf.Sin(angle) * radius * 0.85f), new Vector3(0.1f, 0.3f, 0.1f), gem,
                    PrimitiveType.Cube, crown);
                Add("Perle", new Vector3(Mathf.Cos(angle) * radius * 0.85f, 0.38f,
                        Mathf.Sin(angle) * radius * 0.85f), new Vector3(0.11f, 0.11f, 0.11f), gem,
                    PrimitiveType.Sphere, crown);
            }
            // Kit features are bit flags, so a look can combine several of them.
            if ((look.Kit & KitFeature.Spoiler) != 0)
            {
                // Spoiler light and wide, on its feet, bolted on tall cars (trucks, hatchbacks).
                var rear = body.min.z + size.z * 0.07f;
                var deck = body.min.y + size.y * 0.7f;
                Add("Aileron", new Vector3(body.center.x, deck + 0.1f, rear),
                    new Vector3(size.x * 0.78f, 0.04f, Mathf.Max(0.22f, size.z * 0.07f)), trim);
                for (var side = -1; side <= 1; side += 2)
                {
                    Add("Pied d'aileron", new Vector3(body.center.x + side * size.x * 0.28f, deck + 0.02f, rear),
                        new Vector3(0.05f, 0.16f, 0.1f), trim);
                }
            }
            if ((look.Kit & KitFeature.Rails) != 0)
            {
                Add("Rampe", new Vector3(body.center.x, roof + 0.04f, body.center.z + size.z * 0.12f),
                    new Vector3(size.x * 0.6f, 0.07f, 0.12f), glow);
            }
            if ((look.Kit & KitFeature.Stripes) != 0)
            {
                for (var side = -1; side <= 1; side += 2)
                {
                    Add("Bande", new Vector3(body.center.x + side * (size.x * 0.5f + 0.01f),
                            body.min.y + size.y * 0.42f, body.center.z),
                        new Vector3(0.02f, 0.08f, size.z * 0.62f), glow);
                }
            }

            var podium = BossMaterial(new Color(0.95f, 0.95f, 0.97f), 0.8f);
            var atRoof = new Vector3(body.center.x, roof + 0.05f, body.center.z);
            // Cup numbers with no case here get no cup-specific piece. They still get the crown,
            // the kit features and, when in range, the name plate.
            switch (cup)
            {
                case 0: // pulsing neons under the body
                    var fx = Fx("Néons pulsés", new Vector3(body.center.x, body.min.y + 0.06f, body.center.z),
                        BossFx.Mode.Pulse, accent);
                    Add("Néons", Vector3.zero, new Vector3(size.x * 0.88f, 0.012f, size.z * 0.72f),
                        glow, PrimitiveType.Cube, fx.transform);
                    break;
                case 1: // a surfboard on the roof
                    Add("Planche de surf", atRoof + new Vector3(0f, 0.12f, 0f),
                        new Vector3(size.x * 0.32f, 0.05f, size.z * 0.85f), podium);
                    Add("Bande de la planche", atRoof + new Vector3(0f, 0.15f, 0f),
                        new Vector3(size.x * 0.08f, 0.02f, size.z * 0.8f), glow);
                    break;
                case 2: // flames out the back
                    var flames = Fx("Flammes", new Vector3(body.center.x,
                        body.min.y + size.y * 0.25f, body.min.z - 0.15f), BossFx.Mode.Boosting, accent);
                    for (var side = -1; side <= 1; side += 2)
                    {
                        Add("Flamme", new Vector3(side * size.x * 0.25f, 0f, -0.15f),
                            new Vector3(0.14f, 0.14f, 0.5f), BossMaterial(new Color(1f, 0.45f, 0.1f), 4f),
                            PrimitiveType.Capsule, flames.transform);
                    }
                    // Capsules are built upright along Y. A 90° turn about X lays each flame along
                    // Z, pointing out the back.
                    foreach (Transform flame in flames.transform)
                    {
                        flame.localRotation = Quaternion.Euler(90f, 0f, 0f);
                    }
                    break;
                case 3: // snow spraying behind the car
                    Fx("Gerbe de neige", new Vector3(body.center.x, body.min.y + 0.15f, body.min.z),
                            BossFx.Mode.TrailMoving, new Color(0.95f, 0.97f, 1f))
                        .GetComponent<BossFx>().Trail(size.x * 0.9f, 0.5f, podium);
                    break;
                case 4: // a siren turning on the roof
                    var lamp = Fx("Gyrophare", atRoof + new Vector3(0f, 0.12f, size.z * 0.15f),
                        BossFx.Mode.Spin, accent);
                    Add("Socle", Vector3.zero, new Vector3(0.22f, 0.08f, 0.22f), podium,
                        PrimitiveType.Cylinder, lamp.transform);
                    Add("Feu", new Vector3(0f, 0.12f, 0f), new Vector3(0.36f, 0.12f, 0.1f),
                        BossMaterial(new Color(1f, 0.5f, 0.05f), 5f), PrimitiveType.Cube, lamp.transform);
                    break;
                case 5: // petals strewn behind
                    Fx("Pétales", new Vector3(body.center.x, roof - 0.1f, body.min.z),
                            BossFx.Mode.TrailMoving, new Color(1f, 0.7f, 0.85f))
                        .GetComponent<BossFx>().Trail(size.x * 0.35f, 1.2f,
                            BossMaterial(new Color(1f, 0.7f, 0.85f), 1.5f));
                    break;
                case 6: // a pennant on a pole and shields on the flanks
                    Add("Hampe", new Vector3(body.min.x + 0.15f, roof + 0.45f, body.min.z + 0.3f),
                        new Vector3(0.04f, 0.5f, 0.04f), BossMaterial(new Color(0.55f, 0.35f, 0.15f), 0.3f),
                        PrimitiveType.Cylinder);
                    Add("Fanion", new Vector3(body.min.x + 0.15f, roof + 0.8f, body.min.z + 0.05f),
                        new Vector3(0.02f, 0.3f, 0.5f), trim);
                    for (var side = -1; side <= 1; side += 2)
                    {
                        Add("Écu", new Vector3(body.center.x + side * (size.x * 0.5f + 0.02f),
                                body.min.y + size.y * 0.5f, body.center.z),
                            new Vector3(0.03f, size.y * 0.3f, size.y * 0.3f), gold);
                    }
                    break;
                case 7: // an antenna with a glowing ball
                    Add("Antenne", new Vector3(body.max.x - 0.12f, roof + 0.4f, body.min.z + 0.25f),
                        new Vector3(0.025f, 0.45f, 0.025f), podium, PrimitiveType.Cylinder);
                    Add("Boule", new Vector3(body.max.x - 0.12f, roof + 0.88f, body.min.z + 0.25f),
                        new Vector3(0.14f, 0.14f, 0.14f), glow, PrimitiveType.Sphere);
                    break;
                case 8: // a blinking cloud above the car
                    var cloud = Fx("Nuage", atRoof + new Vector3(0f, 0.3f, 0f), BossFx.Mode.Blink,
                        new Color(1f, 0.95f, 0.5f));
                    for (var i = -1; i <= 1; i++)
                    {
                        Add("Bouffée", new Vector3(i * 0.22f, i == 0 ? 0.08f : 0f, 0f),
                            Vector3.one * (i == 0 ? 0.42f : 0.32f),
                            BossMaterial(new Color(0.85f, 0.85f, 0.95f), 0.5f), PrimitiveType.Sphere, cloud.transform);
                    }
                    break;
                case 9: // pulsing data bands on the roof
                    var data = Fx("Données", atRoof + new Vector3(0f, 0.02f, 0f), BossFx.Mode.Pulse,
                        accent);
                    for (var i = -1; i <= 1; i++)
                    {
                        Add("Bande de données", new Vector3(i * size.x * 0.18f, 0f, 0f),
                            new Vector3(0.05f, 0.02f, size.z * 0.55f),
                            BossMaterial(new Color(0.1f, 1f, 0.5f), 2f), PrimitiveType.Cube, data.transform);
                    }
                    break;
                case 10: // blinking lamps on the roof
                    var lamps = Fx("Lampes de bumper", new Vector3(body.center.x,
                        roof + 0.08f, body.min.z + size.z * 0.2f), BossFx.Mode.Blink,
                        new Color(1f, 0.15f, 0.15f));
                    for (var side = -1; side <= 1; side += 2)
                    {
                        Add("Lampe", new Vector3(side * size.x * 0.3f, 0f, 0f), Vector3.one * 0.18f,
                            BossMaterial(new Color(1f, 0.2f, 0.2f), 3f), PrimitiveType.Sphere, lamps.transform);
                    }
                    break;
                case 11: // a periscope on the roof
                    var periscope = Fx("Périscope", atRoof, BossFx.Mode.Spin, accent);
                    periscope.GetComponent<BossFx>().Slow();
                    Add("Tube", new Vector3(0f, 0.3f, 0f), new Vector3(0.08f, 0.3f, 0.08f), trim,
                        PrimitiveType.Cylinder, periscope.transform);
                    Add("Tête", new Vector3(0f, 0.6f, 0.08f), new Vector3(0.12f, 0.1f, 0.24f), trim,
                        PrimitiveType.Cube, periscope.transform);
                    break;
                case 12: // stripes across the roof and roof lights
                    for (var i = -2; i <= 2; i++)
                    {
                        Add("Rayure", atRoof + new Vector3(0f, 0.01f, i * size.z * 0.15f),
                            new Vector3(size.x * 0.75f, 0.015f, 0.12f),
                            BossMaterial(new Color(0.05f, 0.05f, 0.05f), 0f));
                    }
                    for (var side = -1; side <= 1; side += 2)
                    {
                        Add("Phare de toit", atRoof + new Vector3(side * size.x * 0.18f, 0.1f, size.z * 0.3f),
                            new Vector3(0.16f, 0.16f, 0.08f), BossMaterial(new Color(1f, 0.97f, 0.85f), 4f),
                            PrimitiveType.Cylinder);
                    }
                    break;
                case 13: // an aurora bar on the roof
                    var aurora = Fx("Aurore", atRoof + new Vector3(0f, 0.05f, -size.z * 0.1f),
                        BossFx.Mode.Rainbow, accent);
                    Add("Rampe aurore", Vector3.zero, new Vector3(size.x * 0.7f, 0.07f, 0.14f),
                        BossMaterial(accent, 2f), PrimitiveType.Cube, aurora.transform);
                    break;
                case 14: // a slowly spinning hologram ring
                    var ring = Fx("Anneau holographique", atRoof + new Vector3(0f, 0.75f, 0f),
                        BossFx.Mode.Spin, accent);
                    ring.GetComponent<BossFx>().Slow();
                    Add("Anneau", Vector3.zero, new Vector3(size.x * 0.8f, 0.015f, size.x * 0.8f),
                        BossMaterial(accent, 3f), PrimitiveType.Cylinder, ring.transform);
                    break;
                case 15: // a trail of stars behind
                    Fx("Traînée d'étoiles", new Vector3(body.center.x, roof, body.min.z),
                            BossFx.Mode.TrailMoving, Color.white)
                        .GetComponent<BossFx>().Trail(0.25f, 1.5f, BossMaterial(new Color(1f, 1f, 0.9f), 4f));
                    break;
                case 16: // a radar dish on the roof
                    Add("Mât", atRoof + new Vector3(size.x * 0.2f, 0.2f, -size.z * 0.2f),
                        new Vector3(0.04f, 0.2f, 0.04f), podium, PrimitiveType.Cylinder);
                    Add("Parabole", atRoof + new Vector3(size.x * 0.2f, 0.45f, -size.z * 0.2f),
                        new Vector3(0.45f, 0.12f, 0.45f), podium, PrimitiveType.Sphere);
                    break;
                case 17: // logs piled on the body
                    for (var i = 0; i < 3; i++)
                    {
                        Add("Rondin", new Vector3(body.center.x, body.min.y + size.y * 0.55f + (i == 2 ? 0.16f : 0f),
                                body.min.z + size.z * 0.2f + (i == 2 ? 0f : (i - 0.5f) * 0.32f)),
                            new Vector3(0.16f, size.x * 0.4f, 0.16f),
                            BossMaterial(new Color(0.45f, 0.28f, 0.12f), 0f), PrimitiveType.Cylinder);
                    }
                    // Lay the logs across the body.
                    foreach (Transform log in parent)
                    {
                        if (log.name == "Rondin")
                        {
                            log.localRotation = Quaternion.Euler(0f, 0f, 90f);
                        }
                    }
                    break;
                case 18: // a golden cup on the roof
                    Add("Pied du trophée", atRoof + new Vector3(0f, 0.55f, size.z * 0.12f),
                        new Vector3(0.2f, 0.05f, 0.2f), gold, PrimitiveType.Cylinder);
                    Add("Tige du trophée", atRoof + new Vector3(0f, 0.68f, size.z * 0.12f),
                        new Vector3(0.06f, 0.1f, 0.06f), gold, PrimitiveType.Cylinder);
                    Add("Coupe du trophée", atRoof + new Vector3(0f, 0.86f, size.z * 0.12f),
                        new Vector3(0.28f, 0.22f, 0.28f), gold, PrimitiveType.Sphere);
                    break;
                case 19: // piping along the flanks and a rainbow trail
                    for (var side = -1; side <= 1; side += 2)
                    {
                        Add("Liseré", new Vector3(body.center.x + side * (size.x * 0.5f + 0.015f),
                                body.min.y + size.y * 0.22f, body.center.z),
                            new Vector3(0.02f, 0.05f, size.z * 0.9f), gold);
                    }
                    var rainbow = Fx("Arc-en-ciel", new Vector3(body.center.x,
                        body.min.y + size.y * 0.4f, body.min.z), BossFx.Mode.TrailMoving, Color.white);
                    rainbow.GetComponent<BossFx>().Trail(size.x * 0.6f, 0.8f,
                        BossMaterial(new Color(1f, 0.5f, 0.9f), 3f));
                    // A second BossFx on the same object adds a colour-cycling rainbow on top of
                    // the trail.
                    rainbow.AddComponent<BossFx>().Set(BossFx.Mode.Rainbow, Color.white, owner);
                    break;
            }

            // Name sign at the bumper: a dark plate with the boss' name in gold, so the player knows who they face.
            var cups = Core.Campaign.Cups;
            // The plate appears only for cups that exist in the campaign, so a boss with an
            // out-of-range cup still gets its kit but no name.
            if (cup >= 0 && cup < cups.Count)
            {
                var bossName = Core.BotRoster.NemesisFor(cups[cup].Title).Name.ToUpperInvariant();
                var plateWidth = Mathf.Clamp(size.x * 0.55f, 0.6f, 1.1f);
                var plateAt = body.min.y + size.y * 0.32f;
                Add("Plaque", new Vector3(body.center.x, plateAt, body.min.z - 0.015f),
                    new Vector3(plateWidth, 0.18f, 0.02f),
                    BossMaterial(new Color(0.06f, 0.04f, 0.1f), 0f), PrimitiveType.Cube);
                var label = new GameObject("Nom du boss") { layer = gameObject.layer };
                label.transform.SetParent(parent, false);
                // The text sits 1.5 cm behind the plate's centre. The plate is 2 cm deep, so the
                // text is 0.5 cm beyond its rear face and is not buried inside it.
                label.transform.localPosition = new Vector3(body.center.x, plateAt, body.min.z - 0.03f);
                label.transform.localRotation = Quaternion.identity;
                var text = label.AddComponent<TMPro.TextMeshPro>();
                text.text = bossName;
                text.alignment = TMPro.TextAlignmentOptions.Center;
                text.rectTransform.sizeDelta = new Vector2(plateWidth * 0.92f, 0.16f);
                // Auto-sizing between 0.1 and 1.6 fits long names inside the plate's width.
                text.enableAutoSizing = true;
                text.fontSizeMin = 0.1f;
                text.fontSizeMax = 1.6f;
                text.color = new Color(1f, 0.82f, 0.25f);
                text.fontStyle = TMPro.FontStyles.Bold;
            }

            if (EnableBossTrail)
            {
                var vehicle = GetComponent<IVehicle>();
                if (vehicle != null)
                {
                    var line = new GameObject("Traînée du boss") { layer = gameObject.layer };
                    // The trail is parented to the car itself, not the pivot, so the yaw offset
                    // does not swing it.
                    line.transform.SetParent(transform, false);
                    line.transform.localPosition = new Vector3(body.center.x, body.min.y + size.y * 0.35f, body.min.z);
                    var trail = line.AddComponent<TrailRenderer>();
                    trail.time = 0.7f;
                    trail.startWidth = size.x * 0.5f;
                    trail.endWidth = 0f;
                    trail.minVertexDistance = 0.4f;
                    trail.sharedMaterial = BossMaterial(accent, 3f);
                    trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // The trail starts off. Emission is left to BossTrail, which follows the
                    // vehicle.
                    trail.emitting = false;
                    line.AddComponent<BossTrail>().Follow(vehicle, trail);
                }
            }

            if ((look.Kit & KitFeature.GlowUnder) != 0)
            {
                Add("Néons", new Vector3(body.center.x, body.min.y + 0.05f, body.center.z),
                    new Vector3(size.x * 0.88f, 0.01f, size.z * 0.72f), glow);
            }
        }

        private void AttachEffects()
        {
            // Effects need both materials and a vehicle. A shell without an IVehicle, such as a
            // ghost, gets no smoke or sparks.
            if (_smoke == null || _spark == null || GetComponent<IVehicle>() == null)
            {
                return;
            }
            // Only wheels behind the visible centre count as rear wheels for smoke and sparks.
            var rear = _wheelCenters.Where(c => c.z < VisibleBounds().center.z).ToList();
            CarEffects.Attach(gameObject, GetComponent<IVehicle>(), rear, _smoke, _spark, VisibleBounds());
        }

        /// <summary>
        /// Makes a model forward-facing (+Z), scales it, and centres it on the X/Z plane with
        /// its base at zero. Used in particular to correct the Kenney `prototype` models, which face -Z.
        /// </summary>
        /// <param name="model">Oriented then moved model.</param>
        /// <param name="targetLength">Target length along Z.</param>
        public static void Fit(Transform model, float targetLength)
        {
            // The transform is reset first, so the bounds are measured on the raw model and not on
            // a previous fit.
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            model.localScale = Vector3.one;
            // Wheels included.
            var bounds = LocalBounds(model);

            // Some exports group meshes under a 90° rotation node: their "long" side
            // is X, not Z. Turn by multiples of 90° so depth becomes the forward axis.
            var sideways = bounds.size.x > bounds.size.z;
            var front = FrontMarker(model, bounds.center);
            float yaw;
            if (sideways)
            {
                // For a sideways model, the turn direction is chosen so the marked front ends up
                // on +Z.
                yaw = front.x > 0f ? -90f : 90f;
            }
            else
            {
                yaw = front.z >= 0f ? 0f : 180f; // a model whose front is behind its centre is turned around
            }
            model.localRotation = Quaternion.Euler(0f, yaw, 0f);

            bounds = LocalBounds(model); // wheels included
            // The scale brings the length along Z to the target. The 0.01 floor avoids dividing by
            // zero for an empty or flat model. Example: a 2 m long model with a 4 m target is
            // scaled by 2.
            var scale = targetLength / Mathf.Max(bounds.size.z, 0.01f);
            model.localScale = Vector3.one * scale;
            bounds = LocalBounds(model);
            // The bounds are measured again after scaling, then shifted so the model is centred on
            // X and Z and sits on y = 0.
            model.localPosition = new Vector3(-bounds.center.x, -bounds.min.y, -bounds.center.z);
        }

        private readonly List<Wheel> _wheels = new();

        /// <summary>Replay override of spin speed (m/s of forward travel); null uses the live velocity.</summary>
        private float? _replaySpeed;

        /// <summary>Replay override of the front-wheel steer angle, in degrees; used while a replay speed is set.</summary>
        private float _replaySteer;

        /// <summary>Forces wheel spin and steering for a visual rewind (Replay), since the shell has no physics then.</summary>
        /// <param name="speed">Forward speed in m/s, can be negative.</param>
        /// <param name="steerDegrees">Front-wheel steer angle in degrees.</param>
        public void ReplayMotion(float speed, float steerDegrees)
        {
            _replaySpeed = speed;
            _replaySteer = steerDegrees;
        }

        private void Update()
        {
            if (_wheels.Count == 0 || _body == null)
            {
                return;
            }

            // Forward speed is the velocity projected on the car's own forward axis, so sliding
            // sideways does not spin the wheels. A replay speed, when set, replaces it entirely,
            // including a negative one for reversing.
            float forward = _replaySpeed ?? Vector3.Dot(_body.linearVelocity, transform.forward);
            float steerAngle;
            if (_replaySpeed.HasValue)
            {
                // During a replay the physics body is not moving the car, so the recorded steer is
                // used as it stands.
                steerAngle = _replaySteer; // Replay rewinds the steer too, without the physics
            }
            else if (_suspension != null)
            {
                steerAngle = _suspension.SteerAngle; // the driven geometry owns the angle
            }
            else
            {
                var yawRate = _body.angularVelocity.y;
                // Without driven suspension the steer is guessed from the yaw rate. Below 0.5 m/s
                // it stays at zero so a car spinning in place does not flap its wheels. The
                // divisor grows with speed: at 20 m/s, 20 * 0.15 = 3, so a yaw rate of 0.6 rad/s
                // gives 0.6 * 2.5 / 3 = 0.5, half the maximum angle.
                var steer = Mathf.Abs(forward) > 0.5f
                    ? Mathf.Clamp(yawRate * 2.5f / Mathf.Max(Mathf.Abs(forward) * 0.15f, 1f), -1f, 1f)
                    : 0f;
                // Frame-rate independent smoothing: the fraction 1 - e^(-10·dt) closes about 15%
                // of the gap at 60 fps and about 28% at 30 fps, so both reach the target in the
                // same real time.
                _steer = Mathf.Lerp(_steer, steer, 1f - Mathf.Exp(-10f * Time.deltaTime));
                steerAngle = _steer * _maxSteerAngle;
            }
            // Wheel spin in degrees for this frame is the travel divided by the radius. At 10 m/s
            // with a 0.35 m radius and dt = 1/60, that is 10 / 0.35 * 57.3 / 60 ≈ 27°. The 0.05
            // floor keeps a tiny measured radius from producing a huge spin.
            var spin = forward / Mathf.Max(_wheelRadius, 0.05f) * Mathf.Rad2Deg * Time.deltaTime;

            for (var i = 0; i < _wheels.Count; i++)
            {
                var wheel = _wheels[i];
                // The angle is wrapped so it never grows without bound over a long race.
                wheel.Spin = (wheel.Spin + spin) % 360f;
                // The wheel's parent is used as the frame because localRotation is expressed in
                // the parent's space.
                var frame = wheel.Transform.parent; // turn in the shell's space explicitly, not the world axes
                // The axle and up axes are taken from the car and expressed in the wheel's parent
                // frame. This keeps the spin around the car's right axis and the steer around its
                // up axis, whatever rotation the imported model's nodes carry.
                var axleInFrame = frame.InverseTransformDirection(transform.right);
                var frameNormal = frame.InverseTransformDirection(transform.up);
                var steering = wheel.Steers
                    ? Quaternion.AngleAxis(steerAngle, frameNormal)
                    : Quaternion.identity;
                // The order matters: the mounting rotation is applied first, then the spin around
                // the axle, then the steer. Steering last turns the already spinning wheel,
                // instead of tilting the spin axis.
                wheel.Transform.localRotation = steering
                    * Quaternion.AngleAxis(wheel.Spin, axleInFrame)
                    * wheel.Rest;

                if (_suspension != null)
                {
                    // Rise and fall with the wheel travel, so the cover rides the ground instead of floating.
                    wheel.Transform.localPosition = wheel.RestPosition
                        + frame.InverseTransformVector(transform.up * _suspension.WheelOffset(i));
                }
                // Wheel is a struct, so the updated copy must be written back or the accumulated
                // spin is lost.
                _wheels[i] = wheel;
            }
        }

        /// <summary>Hue distance within which a texel counts as the paint key's (or grey key's) colour.</summary>
        private const float PaintHueTolerance = 0.045f;

        private static readonly Dictionary<(Material source, Color32 key, Color32 grey, Color32 paint), Material> Repaints = new();

        /// <summary>Shortest distance between two hues, wrapping around the colour wheel.</summary>
        private static float HueGap(float a, float b)
        {
            var gap = Mathf.Abs(a - b);
            return Mathf.Min(gap, 1f - gap);
        }

        /// <summary>A copy of the material whose body texture is repainted to the livery, or the material untouched when not applicable.</summary>
        private static Material Repainted(Material source, Color key, Color grey, Color paint)
        {
            // The texture must be CPU-readable to be repainted. Otherwise the material is used
            // unchanged.
            if (source.mainTexture is not Texture2D texture || !texture.isReadable)
            {
                return source;
            }
            // The key is made of Color32 values, so colours that differ only below 8-bit precision
            // share one cached repaint.
            var cached = (source, (Color32)key, (Color32)grey, (Color32)paint);
            if (Repaints.TryGetValue(cached, out var shared) && shared != null)
            {
                return shared;
            }

            var pixels = texture.GetPixels32();
            Color.RGBToHSV(key, out var keyHue, out _, out var keyValue);
            Color.RGBToHSV(grey, out var greyHue, out var greySat, out var greyValue);
            // A grey key with zero alpha means there is no grey key.
            var hasGrey = grey.a > 0f;
            var retinted = 0;
            for (var i = 0; i < pixels.Length; i++)
            {
                var src = pixels[i];
                Color.RGBToHSV(src, out var hue, out var sat, out var value);
                float ratio;
                // The grey key is checked first. Its texels are brightness-matched within 0.9–1.2
                // of the reference and must be close in saturation.
                if (hasGrey && HueGap(hue, greyHue) < PaintHueTolerance
                    && Mathf.Abs(sat - greySat) < 0.05f && value > greyValue * 0.9f && value < greyValue * 1.2f)
                {
                    ratio = value / Mathf.Max(greyValue, 0.01f); // grey key texels: shaded relative to the grey reference
                }
                else if (sat >= 0.25f && value >= 0.12f && HueGap(hue, keyHue) <= PaintHueTolerance)
                {
                    // The ratio keeps the texel's shading. A texel at half the key's brightness
                    // becomes half-bright paint, clamped to 1.
                    ratio = value / Mathf.Max(keyValue, 0.01f);
                }
                else
                {
                    continue; // shadows, glass, rubber and chrome keep their own colours
                }
                pixels[i] = new Color(Mathf.Clamp01(paint.r * ratio), Mathf.Clamp01(paint.g * ratio),
                    Mathf.Clamp01(paint.b * ratio), src.a / 255f);
                retinted++;
            }
            // A texture with no matching texel is not copied. That case is not cached either, so
            // it is scanned again on the next build.
            if (retinted == 0)
            {
                return source;
            }

            // The copy keeps mipmaps only if the source had them. It is made non-readable after
            // Apply to free the CPU copy.
            var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, texture.mipmapCount > 1)
            {
                name = texture.name + " repeinte",
                filterMode = texture.filterMode,
                wrapMode = texture.wrapMode,
            };
            copy.SetPixels32(pixels);
            copy.Apply(generateMipMaps: true, makeNoLongerReadable: true);
            var repainted = new Material(source)
            {
                name = source.name + " repeint",
                mainTexture = copy,
            };
            Repaints[cached] = repainted;
            return repainted;
        }

        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        private void BuildPlaceholder(Color color)
        {
            var block = new MaterialPropertyBlock();
            block.SetColor(BaseColorId, color);
            foreach (var renderer in GetComponentsInChildren<Renderer>())
            {
                if (renderer.name.StartsWith("Trim"))
                {
                    continue; // trim parts keep their shared material
                }
                renderer.SetPropertyBlock(block);
            }
            AddDefaultTaillights();
            FindWheels(transform);
        }

        /// <summary>Taillight lamps of one model submesh, as anchors split wherever the vertices leave a gap along the body's width.</summary>
        private void AddTaillights(Renderer renderer, int subMesh)
        {
            var filter = renderer.GetComponent<MeshFilter>();
            var mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null || !mesh.isReadable || subMesh >= mesh.subMeshCount)
            {
                // Without a readable mesh, one anchor is placed at the renderer's centre, with
                // width 0 so the tail bar uses no measured width.
                _taillightAnchors.Add(transform.InverseTransformPoint(renderer.bounds.center));
                _taillightWidths.Add(0f);
                return;
            }
            var vertices = mesh.vertices;
            var points = new List<Vector3>();
            // The HashSet removes vertices shared by several triangles before the gap search.
            foreach (var index in new HashSet<int>(mesh.GetIndices(subMesh)))
            {
                points.Add(transform.InverseTransformPoint(renderer.transform.TransformPoint(vertices[index])));
            }
            // After sorting by X, the lamps are split wherever consecutive vertices are more than
            // 0.25 m apart along the width. For example, points at x = -0.7, -0.5 and 0.5, 0.7
            // give two lamps, each 0.2 wide.
            points.Sort((a, b) => a.x.CompareTo(b.x));

            const float lampGap = 0.25f;
            int start = 0;
            // The loop runs one step past the end, so the last group is always closed.
            for (var i = 1; i <= points.Count; i++)
            {
                if (i < points.Count && points[i].x - points[i - 1].x <= lampGap)
                {
                    continue;
                }
                var low = points[start];
                var high = points[start];
                for (var j = start; j < i; j++)
                {
                    low = Vector3.Min(low, points[j]);
                    high = Vector3.Max(high, points[j]);
                }
                _taillightAnchors.Add((low + high) * 0.5f);
                _taillightWidths.Add(high.x - low.x);
                start = i;
            }
        }

        private void AddDefaultTaillights()
        {
            var bounds = VisibleBounds();
            // Two estimated lamps sit at 70% of each side's extent and 42% of the height, on the
            // rear face.
            _taillightAnchors.Add(new Vector3(bounds.min.x * 0.7f, bounds.min.y + bounds.size.y * 0.42f, bounds.min.z));
            _taillightAnchors.Add(new Vector3(bounds.max.x * 0.7f, bounds.min.y + bounds.size.y * 0.42f, bounds.min.z));
            _taillightWidths.Add(0f);
            _taillightWidths.Add(0f);
        }

        /// <summary>
        /// Lamp glow correct on Ghost and placeholder (on imported models, materials brought lamps).
        /// </summary>
        public void AddLamps()
        {
            // Models whose own materials already glow get no added lamps. Both lamp materials are
            // required.
            if (_hasLampMaterials || _headlight == null || _taillight == null)
            {
                return;
            }
            var bounds = VisibleBounds();
            var height = bounds.min.y + bounds.size.y * 0.42f;
            foreach (var x in new[] { bounds.min.x * 0.68f, bounds.max.x * 0.68f })
            {
                Lamp("Phare", new Vector3(x, height, bounds.max.z - 0.02f), _headlight);
                Lamp("Feu arrière", new Vector3(x, height, bounds.min.z + 0.02f), _taillight);
            }
        }

        private void Lamp(string name, Vector3 localPosition, Material material)
        {
            var dot = GameObject.CreatePrimitive(PrimitiveType.Cube);
            dot.name = name;
            DestroyImmediate(dot.GetComponent<Collider>());
            dot.transform.SetParent(_pivot != null ? _pivot : transform, false);
            dot.transform.localPosition = localPosition;
            dot.transform.localScale = new Vector3(0.36f, 0.12f, 0.06f);
            var renderer = dot.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Bounds of the shell's renderers (the model's when there is one), in transform's space.
        /// </summary>
        private Bounds VisibleBounds()
        {
            return LocalBounds(_model != null ? _model : transform, transform);
        }

        private void FindWheels(Transform root)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>())
            {
                // The name match is case-insensitive, so "Wheel_FL" and "wheel" both match.
                if (!t.name.ToLowerInvariant().Contains("wheel"))
                {
                    continue;
                }
                // Only leaf wheels rotate: a parent node's local axes
                // do not match the visible axle, which spun the whole chassis sideways.
                if (t.GetComponent<Renderer>() == null && t.childCount == 0)
                {
                    continue; // geometry-less node: nothing to spin
                }
                // A node that has a wheel-named child is a group, and only its innermost wheel is
                // animated.
                if (t.GetComponentsInChildren<Transform>().Any(c => c != t && c.name.ToLowerInvariant().Contains("wheel")))
                {
                    continue;
                }
                var centre = transform.InverseTransformPoint(
                    t.GetComponent<Renderer>() != null ? t.GetComponent<Renderer>().bounds.center : t.position);
                // Anything higher than 1.2 m or within 0.3 m of the centre line is rejected,
                // because it cannot be a side wheel.
                if (centre.y > 1.2f || Mathf.Abs(centre.x) < 0.3f)
                {
                    continue; // a rear wing or an air span is not a wheel
                }
                _wheels.Add(new Wheel
                {
                    Transform = t,
                    Rest = t.localRotation,
                    RestPosition = t.localPosition,
                    // The front axle is the one ahead of the centre (+Z).
                    Steers = centre.z > 0f,
                });
                _wheelCenters.Add(centre);
                if (t.GetComponent<Renderer>() != null)
                {
                    // Wheel radius is the half-height of the renderer's bounds in world units.
                    // Later wheels overwrite it, so the last measured wheel drives the spin for
                    // all.
                    _wheelRadius = t.GetComponent<Renderer>().bounds.extents.y;
                }
                _wheelRadii.Add(t.GetComponent<Renderer>() != null ? t.GetComponent<Renderer>().bounds.extents.y : _wheelRadius);
            }
        }

        /// <summary>
        /// Offset from the given centre to the mid-point of the model's front markers (nodes named front, _fl or _fr,
        /// and headlight renderers), in its local space; forward when unmarked.
        /// </summary>
        private static Vector3 FrontMarker(Transform model, Vector3 center)
        {
            var points = new List<Vector3>();
            foreach (var t in model.GetComponentsInChildren<Transform>())
            {
                var name = t.name.ToLowerInvariant();
                // A name containing "front", or ending in "_fl" or "_fr", marks the front.
                // Headlight materials add more points.
                if (name.Contains("front") || name.EndsWith("_fl") || name.EndsWith("_fr"))
                {
                    points.Add(PointOf(t, model));
                }
            }
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
            {
                if (renderer.sharedMaterials.Any(m => m != null && m.name.StartsWith("Headlight")))
                {
                    points.Add(model.InverseTransformPoint(renderer.bounds.center));
                }
            }
            if (points.Count == 0)
            {
                // Vector3.forward gives z > 0, so an unmarked model keeps its yaw of 0.
                return Vector3.forward; // an unmarked model keeps the Kenney default
            }
            var total = points.Aggregate(Vector3.zero, (sum, p) => sum + p);
            return total / points.Count - center;
        }

        /// <summary>Position of a transform's renderer centre if it has one, its own position otherwise, in the given transform's space.</summary>
        private static Vector3 PointOf(Transform t, Transform space)
        {
            var renderer = t.GetComponent<Renderer>();
            return space.InverseTransformPoint(renderer != null ? renderer.bounds.center : t.position);
        }

        /// <summary>
        /// Bounds of the root's renderers, in the root's local space (the parent's by default, so a model being placed by
        /// its parent is measured without its own position and scale).
        /// </summary>
        /// <param name="root">Measured object.</param>
        /// <param name="space">Transform the bounds are expressed in; the parent when null.</param>
        /// <param name="skipThin">Ignore dangling bits.</param>
        private static Bounds LocalBounds(Transform root, Transform space = null, bool skipThin = false)
        {
            // When no space is given, bounds are taken in the parent's space, so the model's own
            // offset and scale are included.
            space = space != null ? space : root.parent != null ? root.parent : root;
            var renderers = root.GetComponentsInChildren<Renderer>();
            var result = new Bounds(Vector3.zero, Vector3.zero);
            var first = true;
            foreach (var renderer in renderers)
            {
                // Renderers without a MeshFilter mesh, such as skinned or text renderers, are not
                // measured.
                var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                // Bodywork bounds: ignore dangling bits (axle tips, slender aerials).
                if (skipThin)
                {
                    var size = Vector3.Scale(mesh.bounds.size, renderer.transform.lossyScale);
                    // A piece narrower than 25 cm on X or Z is treated as a dangling part and
                    // skipped.
                    if (Mathf.Abs(size.x) < 0.25f || Mathf.Abs(size.z) < 0.25f)
                    {
                        continue;
                    }
                }
                // All eight corners are transformed, because a rotated box's extremes are not its
                // min and max.
                foreach (var corner in Corners(mesh.bounds))
                {
                    var point = space.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                    if (first)
                    {
                        result = new Bounds(point, Vector3.zero);
                        first = false;
                    }
                    else
                    {
                        result.Encapsulate(point);
                    }
                }
            }
            // With no measured mesh, the result is an empty box at the origin.
            return result;
        }

        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            for (var i = 0; i < 8; i++)
            {
                yield return new Vector3(
                    (i % 2 == 0) ? b.min.x : b.max.x,
                    (i / 2 % 2 == 0) ? b.min.y : b.max.y,
                    (i / 4 == 0) ? b.min.z : b.max.z);
            }
        }

        private struct Wheel
        {
            /// <summary>Wheel transform, spun and steered in its parent's space.</summary>
            public Transform Transform;
            /// <summary>Initial rotation (mounting orientation).</summary>
            public Quaternion Rest;
            /// <summary>Initial position (moves with the suspension).</summary>
            public Vector3 RestPosition;
            /// <summary>Whether the wheel steers.</summary>
            public bool Steers;
            /// <summary>Accumulated spin angle, in degrees.</summary>
            public float Spin;
        }
    }
}
