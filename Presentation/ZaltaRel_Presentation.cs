using System;
using ZaltaRel.Core;
using ZaltaRel.Race;
using ZaltaRel.Track;
using ZaltaRel.Vehicles;
using ZaltaRel.Weapons;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Monnaie sonore : tous les volumes du jeu (master * moteurs/effets/interface), les
    /// plages de hauteur des moteurs, la spatialisation des voitures, les seuils des effets
    /// (glisse -> crissement, impact -> choc) et l'échantillonnage des sons fabriqués. Les
    /// voitures des joueurs locaux restent presque 2D (un seul auditeur en 3D, elles sont
    /// partout à l'écran partagé) mais gardent leur portée.
    /// </summary>
    [CreateAssetMenu(menuName = "ZaltaRel/Réglages du son", fileName = "SoundSettings")]
    public sealed class SoundSettings : ScriptableObject
    {
        [Header("Volumes")]
        [SerializeField, Range(0f, 1f)] private float _masterVolume = 0.8f;
        [SerializeField, Range(0f, 1f), Tooltip("Moteurs de toutes les voitures.")]
        private float _engineVolume = 0.55f;
        [SerializeField, Range(0f, 1f), Tooltip("Pneus, terre, turbo, chocs.")]
        private float _effectsVolume = 0.8f;
        [SerializeField, Range(0f, 1f), Tooltip("Menus, compte à rebours, jingles de tour et d'arrivée.")]
        private float _interfaceVolume = 0.7f;

        [Header("Moteur")]
        [SerializeField, Range(0.3f, 1.5f), Tooltip("Hauteur au ralenti (1 = 90 Hz).")]
        private float _minEnginePitch = 0.7f;
        [SerializeField, Range(1f, 3f), Tooltip("Hauteur à la vitesse de pointe.")]
        private float _maxEnginePitch = 2.1f;
        [SerializeField, Range(1, 6), Tooltip("Rapports simulés ; 1 = le régime monte d'une traite.")]
        private int _gears = 4;
        [SerializeField, Range(0f, 0.5f), Tooltip("Chute de régime au passage d'un rapport (part de la plage).")]
        private float _gearDrop = 0.2f;
        [SerializeField, Range(0f, 0.3f), Tooltip("Hauteur en plus quand la voiture accélère (en moins quand elle ralentit).")]
        private float _loadPitch = 0.08f;
        [SerializeField, Range(0f, 0.5f), Tooltip("Hauteur en plus pendant un turbo.")]
        private float _boostPitch = 0.12f;
        [SerializeField, Tooltip("Vitesse de pointe de référence (km/h) si la voiture est inconnue.")]
        private float _referenceSpeedKmh = 160f;

        [Header("Spatialisation")]
        [SerializeField, Range(0f, 1f), Tooltip("Voitures des joueurs locaux : presque 2D, audibles où que soit l'auditeur unique (écran partagé).")]
        private float _localSpatialBlend = 0.2f;
        [SerializeField, Range(0f, 1f), Tooltip("Autres voitures (bots, joueurs distants) : en 3D.")]
        private float _remoteSpatialBlend = 1f;
        [SerializeField, Tooltip("Distance en deçà de laquelle une voiture est entendue à plein volume, en mètres.")]
        private float _minDistance = 12f;
        [SerializeField, Tooltip("Au-delà, le volume ne baisse plus, en mètres.")]
        private float _maxDistance = 300f;
        [SerializeField, Range(0f, 1f), Tooltip("Effet Doppler des autres voitures (« nyaaoum » en dépassant).")]
        private float _dopplerLevel = 0.4f;

        [Header("Voix (0 = la plus prioritaire, 256 = la moins)")]
        [SerializeField, Range(0, 256)] private int _localPriority = 32;
        [SerializeField, Range(0, 256)] private int _remotePriority = 128;
        [SerializeField, Tooltip("Sur mobile, les autres voitures n'ont que moteur, turbo et chocs (ni pneus ni terre).")]
        private bool _remoteEffectLoopsOnMobile = false;

        [Header("Effets")]
        [SerializeField, Tooltip("Glisse latérale à partir de laquelle les pneus crissent, en m/s.")]
        private float _skidSlipSpeed = 3.5f;
        [SerializeField, Tooltip("Glisse latérale du crissement à plein volume, en m/s.")]
        private float _skidFullSlipSpeed = 9f;
        [SerializeField, Tooltip("Vitesse d'impact (selon la normale) en deçà de laquelle un choc est muet, en m/s.")]
        private float _impactMinSpeed = 2.5f;
        [SerializeField, Tooltip("Vitesse d'impact du choc à plein volume, en m/s.")]
        private float _impactFullSpeed = 16f;
        [SerializeField, Range(0, 5), Tooltip("Bips du compte à rebours : les dernières secondes.")]
        private int _countdownBeeps = 3;

        [Header("Synthèse")]
        [SerializeField, Tooltip("Fréquence d'échantillonnage des sons fabriqués, en Hz (mono).")]
        private int _sampleRate = 22050;

        private const string EffectsPref = "rd.son.effets";
        private const string MusicPref = "rd.son.musique";

        // Les curseurs du menu Réglages, enregistrés d'une partie à l'autre ; l'interface passe
        // par PlayerMusic.
        public static float PlayerEffects { get => PlayerPrefs.GetFloat(EffectsPref, 1f); set => PlayerPrefs.SetFloat(EffectsPref, Mathf.Clamp01(value)); }
        public static float PlayerMusic { get => PlayerPrefs.GetFloat(MusicPref, 1f); set => PlayerPrefs.SetFloat(MusicPref, Mathf.Clamp01(value)); }

        public float MasterVolume => _masterVolume;
        /// <summary>
        /// Engine and effects volumes follow the player's effects slider. The interface volume
        /// follows the music slider.
        /// </summary>
        public float EngineVolume => _engineVolume * PlayerEffects;
        public float EffectsVolume => _effectsVolume * PlayerEffects;
        public float InterfaceVolume => _interfaceVolume * PlayerMusic;

        public float MinEnginePitch => _minEnginePitch;
        /// <summary>
        /// The top pitch is never below the idle pitch, even if the inspector values are swapped.
        /// </summary>
        public float MaxEnginePitch => Mathf.Max(_maxEnginePitch, _minEnginePitch);
        public int Gears => _gears;
        public float GearDrop => _gearDrop;
        public float LoadPitch => _loadPitch;
        public float BoostPitch => _boostPitch;
        /// <summary>
        /// The reference top speed is kept at 10 km/h or more.
        /// </summary>
        public float ReferenceSpeedKmh => Mathf.Max(_referenceSpeedKmh, 10f);

        public float LocalSpatialBlend => _localSpatialBlend;
        public float RemoteSpatialBlend => _remoteSpatialBlend;
        public float MinDistance => _minDistance;
        /// <summary>
        /// The far distance stays at least 1 m beyond the near distance.
        /// </summary>
        public float MaxDistance => Mathf.Max(_maxDistance, _minDistance + 1f);
        public float DopplerLevel => _dopplerLevel;
        public int LocalPriority => _localPriority;
        public int RemotePriority => _remotePriority;
        public bool RemoteEffectLoopsOnMobile => _remoteEffectLoopsOnMobile;

        public float SkidSlipSpeed => _skidSlipSpeed;
        /// <summary>
        /// The full-volume slip is kept at least 0.1 m/s above the threshold, so the range between
        /// them is never empty. The same applies to impacts below.
        /// </summary>
        public float SkidFullSlipSpeed => Mathf.Max(_skidFullSlipSpeed, _skidSlipSpeed + 0.1f);
        public float ImpactMinSpeed => _impactMinSpeed;
        public float ImpactFullSpeed => Mathf.Max(_impactFullSpeed, _impactMinSpeed + 0.1f);
        public int CountdownBeeps => _countdownBeeps;
        /// <summary>
        /// The sample rate is clamped to 8000–48000 Hz whatever the inspector value.
        /// </summary>
        public int SampleRate => Mathf.Clamp(_sampleRate, 8000, 48000);

        /// <summary>Plafond de la hauteur du moteur.</summary>
        public float EnginePitchCeiling => (MaxEnginePitch + _loadPitch + _boostPitch) * 1.2f;

        public static SoundSettings CreateDefault()
        {
            // The defaults are the field initialisers, and the instance is not saved as an asset.
            var settings = CreateInstance<SoundSettings>();
            settings.name = "SoundSettings (défaut)";
            return settings;
        }
    }

    /// <summary>
    /// Les sons hors voitures (menus, compte à rebours, jingles de tour et d'arrivée), joués
    /// une fois. Une seule source 2D.
    /// </summary>
    public sealed class UiAudio : MonoBehaviour
    {
        private SoundBank _sounds;
        private AudioSource _source;

        /// <summary>Le dernier son joué — les tests vérifient qui réagit à quel signal.</summary>
        internal UiSound? LastPlayed { get; private set; }
        internal int PlayedCount { get; private set; }

        public static UiAudio Create(Transform parent, SoundBank sounds)
        {
            var go = new GameObject("Sons d'interface");
            go.transform.SetParent(parent, false);
            var audio = go.AddComponent<UiAudio>();
            audio._sounds = sounds;
            audio._source = go.AddComponent<AudioSource>();
            audio._source.playOnAwake = false;
            audio._source.spatialBlend = 0f;
            audio._source.priority = 0;
            audio._source.bypassReverbZones = true;
            // Les sons d'interface doivent sonner aussi quand l'auditeur est en pause.
            audio._source.ignoreListenerPause = true;
            // The source stays disabled until the first sound is played.
            audio._source.enabled = false;
            return audio;
        }

        public void Play(UiSound sound)
        {
            var clip = _sounds?.Ui(sound);
            // When there is no bank or no clip for this sound, nothing plays and the counters stay
            // as they are.
            if (clip == null)
                return;
            var settings = _sounds.Settings;
            _source.enabled = true;
            // The final volume is master × interface × the player's music slider. With the
            // defaults, 0.8 × 0.7 × 1 = 0.56.
            _source.PlayOneShot(clip, settings.MasterVolume * settings.InterfaceVolume);
            LastPlayed = sound;
            PlayedCount++;
        }
    }

    /// <summary>
    /// Fabrication des caméras URP une par une (pas d'asset).
    /// </summary>
    public static class CameraFactory
    {
        public const float BackgroundDepth = -100f;

        public static void SetVolumeMask(Camera camera, int mask)
        {
            camera.GetUniversalAdditionalCameraData().volumeLayerMask = mask;
        }

        public static Camera CreateBase(string name, Transform parent, float depth, bool postProcessing = false)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var camera = go.AddComponent<Camera>();
            camera.depth = depth;
            // Layer 30 is excluded from every base camera built here.
            camera.cullingMask = ~(1 << 30); // toutes les couches sauf la 30
            camera.GetUniversalAdditionalCameraData().renderType = CameraRenderType.Base;
            if (postProcessing)
                // Caméras de course : marquées pour que la qualité graphique puisse couper
                // leur post traitement.
                go.AddComponent<PostProcessingWanted>();
            // The marker is added before the initial setting, so a later GraphicsQuality.Apply
            // finds this camera and can turn post processing back on or off.
            SetPostProcessing(camera, postProcessing && GraphicsQuality.PostProcessing);
            return camera;
        }

        /// <summary>
        /// Allume ou coupe la pile post d'une caméra, et son anticrénelage FXAA avec elle.
        /// </summary>
        public static void SetPostProcessing(Camera camera, bool on)
        {
            if (camera == null)
                return;
            var data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = on;
            // Turning post processing off also drops FXAA, because the two are always switched
            // together.
            data.antialiasing = on ? AntialiasingMode.FastApproximateAntialiasing : AntialiasingMode.None;
        }

        /// <summary>
        /// Caméra d'arrière-plan : une couleur unie, sans rien de la scène.
        /// </summary>
        public static Camera CreateBackground(string name, Transform parent, Color color, float depth = BackgroundDepth)
        {
            var camera = CreateBase(name, parent, depth);
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = color;
            // The mask is set after CreateBase has set it to everything except layer 30, so the
            // camera draws only its clear colour.
            camera.cullingMask = 0; // un fond : rien de la scène dedans
            return camera;
        }
    }

    /// <summary>
    /// L'aperçu 3D des voitures du menu : loin sous la scène (à partir de y = −1000),
    /// chaque modèle construit par CarVisual sur un plateau qui tourne lentement, vu par une
    /// caméra qui rend sur sa propre texture (une par place).
    /// </summary>
    public sealed class CarPreviewStage : MonoBehaviour
    {
        private const float Spacing = 60f;
        private const float DegreesPerSecond = 40f;

        private Slot[] _slots;

        /// <summary>
        /// Sans périphérique graphique, l'aperçu 3D est sauté.
        /// </summary>
        public static bool Supported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

        public static CarPreviewStage Create(Transform parent, int count, int width, int height, Color background)
        {
            var stage = new GameObject("Aperçus des voitures").AddComponent<CarPreviewStage>();
            stage.transform.SetParent(parent, false);
            // The stage sits 1000 m below the scene, and each slot is 60 m from the next. With a
            // far clip plane of 25, no preview camera can see a neighbouring car.
            stage.transform.position = new Vector3(0f, -1000f, 0f);
            stage._slots = new Slot[count];
            var light = new GameObject("Lumière").AddComponent<Light>();
            light.transform.SetParent(stage.transform, false);
            light.type = LightType.Directional;
            light.intensity = 1.3f;
            light.transform.rotation = Quaternion.Euler(40f, -35f, 0f);
            for (var i = 0; i < count; i++)
            {
                var root = new GameObject($"Place {i + 1}").transform;
                root.SetParent(stage.transform, false);
                root.localPosition = new Vector3(i * Spacing, 0f, 0f);
                var turntable = new GameObject("Plateau").transform;
                turntable.SetParent(root, false);
                turntable.localRotation = Quaternion.Euler(0f, 150f + i * 25f, 0f);
                // Each slot gets its own depth (-110, -111, …), all below the background depth of
                // -100. The cameras stay disabled until Show gives them a car.
                var camera = CameraFactory.CreateBase($"Caméra {i + 1}", root, -110f - i);
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = background;
                camera.fieldOfView = 26f;
                camera.nearClipPlane = 0.3f;
                camera.farClipPlane = 25f;
                camera.transform.localPosition = new Vector3(0f, 1.85f, -7.1f);
                camera.transform.LookAt(root.position + new Vector3(0f, 0.5f, 0f));
                // This is one texture per slot with a 16-bit depth buffer. It is released in
                // OnDestroy.
                var texture = new RenderTexture(width, height, 16, RenderTextureFormat.ARGB32) {name = $"Aperçu {i + 1}"};
                camera.targetTexture = texture;
                camera.enabled = false;
                stage._slots[i] = new Slot {Turntable = turntable, Camera = camera, Texture = texture};
            }
            return stage;
        }

        public RenderTexture Texture(int slot) => _slots[slot].Texture;

        /// <summary>La voiture immobile, vue de profil.</summary>
        public void ProfileView()
        {
            // With Spin off, Update no longer rotates the turntables, so the 90° profile holds.
            Spin = false;
            foreach (var slot in _slots)
            {
                // Vue de profil : le plateau tourné de 90°, la caméra plus reculée, au niveau
                // du centre de la voiture.
                slot.Turntable.localRotation = Quaternion.Euler(0f, 90f, 0f);
                slot.Camera.fieldOfView = 28f;
                slot.Camera.transform.localPosition = new Vector3(0f, 0.9f, -8.6f);
                slot.Camera.transform.LookAt(slot.Turntable.position + new Vector3(0f, 0.9f, 0f));
            }
        }

        /// <summary>La voiture et son camouflage à une place (rien à null) ; le modèle n'est reconstruit que s'il change.</summary>
        public void Show(int slot, CarDefinition car, int livery = 0)
        {
            var view = _slots[slot];
            // The camera is switched on or off even when the car is unchanged. An empty slot stops
            // rendering.
            view.Camera.enabled = car != null;
            // This skips rebuilding the model when both the car and the livery are the same as
            // before.
            if (view.Car == car && view.Livery == livery)
                return;
            view.Car = car;
            view.Livery = livery;
            // Destroy takes effect at the end of the frame. The new model is parented alongside
            // the old one until then.
            if (view.Model != null)
                UnityEngine.Object.Destroy(view.Model);
            if (car == null)
                return;
            view.Model = new GameObject(car.DisplayName);
            view.Model.transform.SetParent(view.Turntable, false);
            var visual = view.Model.AddComponent<CarVisual>();
            visual.Build(car, livery);
        }

        private void Update()
        {
            foreach (var slot in _slots)
                if (slot.Model != null && Spin)
                    slot.Turntable.Rotate(0f, DegreesPerSecond * Time.unscaledDeltaTime, 0f, Space.Self);
        }

        private void OnDestroy()
        {
            if (_slots == null)
                return;
            foreach (var slot in _slots)
                if (slot.Texture != null)
                {
                    // The texture is detached from the camera before it is released and destroyed.
                    slot.Camera.targetTexture = null;
                    slot.Texture.Release();
                    UnityEngine.Object.Destroy(slot.Texture);
                }
        }

        private sealed class Slot
        {
            public Transform Turntable;
            public Camera Camera;
            public RenderTexture Texture;
            public CarDefinition Car;
            public int Livery;
            public GameObject Model;
        }

        public bool Spin = true;
    }

    /// <summary>
    /// Caméra-poursuiteur : derrière et au-dessus de la voiture, dans l'axe de sa traînée
    /// de vitesse, avec un élan (la position glisse vers la cible, le regard aussi) pour
    /// que les changements de trajectoire paraissent naturels.
    /// </summary>
    public sealed class ChaseCameraRig : MonoBehaviour
    {
        private Transform _target;
        private Transform _heading;
        private SplitScreenSettings _settings;
        private Func<VehicleState> _state;
        private Func<bool> _lookBack;
        private Camera _camera;
        private float _fovBoost;
        private float _shake;
        private bool _wasLookingBack;
        private CarVisual _visual;

        public float BaseFieldOfView { get; set; } = 60f;

        /// <summary>
        /// Écran portrait (fenêtre plus haute que large) : 0 paysage, 1 bien portrait.
        /// </summary>
        private float Portraitness => _camera != null
            ? Mathf.InverseLerp(0.95f, 0.5f, _camera.aspect)
            : 0f;

        /// <summary>
        /// En portrait, la caméra de poursuite s'écarte : plus haut, plus reculé, un grand
        /// angle, et elle regarde plus loin devant (voir DesiredRotation).
        /// </summary>
        public static float PortraitRise = 6.5f;
        public static float PortraitBack = 0.45f;
        public static float PortraitAhead = 14f;
        public static float PortraitFieldOfView = 76f;

        public void Follow(Transform target, SplitScreenSettings settings, bool snap, Func<VehicleState> state = null, Func<bool> lookBack = null)
        {
            _target = target;
            _visual = target != null ? target.GetComponent<CarVisual>() : null;
            _heading = _visual != null ? _visual.Body : target;
            // This resets the cached height excess so the next car is measured again.
            _tall = -1f;
            _settings = settings;
            _state = state;
            _lookBack = lookBack;
            _camera = GetComponent<Camera>();
            if (snap && target != null)
                transform.SetPositionAndRotation(DesiredPosition(Heading(), false), DesiredRotation(DesiredPosition(Heading(), false), Heading(), false));
        }

        /// <summary>
        /// Shakes do not add up. A weaker shake arriving during a stronger one is absorbed.
        /// </summary>
        public void Shake(float amount) => _shake = Mathf.Max(_shake, amount);

        private void LateUpdate()
        {
            if (_target == null || _settings == null)
                return;
            var dt = Time.deltaTime;
            var lookBack = _lookBack != null && _lookBack();
            var heading = Heading();
            var goal = DesiredPosition(heading, lookBack);
            // Le passage avant/arrière se fait d'un coup : on part de la caméra, pas
            // du point où elle se serait traînée par-dessus la voiture.
            var cut = lookBack || _wasLookingBack; // aussi la frame de reprise
            _wasLookingBack = lookBack;
            // The exponential factor makes the smoothing independent of frame rate. For example,
            // with a stiffness of 5 at 60 fps (dt ≈ 0.0167), the camera covers about 8% of the gap
            // each frame and about 99% of it in one second, whatever the frame rate.
            var position = cut ? goal : Vector3.Lerp(transform.position, goal, 1f - Mathf.Exp(-_settings.PositionStiffness * dt));
            // During a cut, the rotation uses the look-back aim directly. Otherwise the slerp
            // always aims forward, since any look-back frame is already a cut.
            var rotation = cut ? DesiredRotation(position, heading, lookBack) : Quaternion.Slerp(transform.rotation, DesiredRotation(position, heading, false), 1f - Mathf.Exp(-_settings.RotationStiffness * dt));
            if (_shake > 0.01f)
            {
                // The shake offsets the position inside a sphere of radius 0.35 × shake and then
                // decays by 2.5 per second. A shake of 1 dies out in about 0.4 s.
                position += UnityEngine.Random.insideUnitSphere * (_shake * 0.35f);
                _shake = Mathf.MoveTowards(_shake, 0f, dt * 2.5f);
            }
            transform.SetPositionAndRotation(position, rotation);
            if (_camera != null && _state != null)
            {
                var s = _state();
                // Speed is measured against 200 km/h, so anything faster counts as 1.
                var speed01 = Mathf.Clamp01(s.SpeedKmh / 200f);
                // The boost share eases toward 0 or 1 at a rate of 6 per second, so the boost
                // widening fades in and out instead of snapping.
                _fovBoost = Mathf.Lerp(_fovBoost, s.IsBoosting ? 1f : 0f, 1f - Mathf.Exp(-6f * dt));
                // The field of view is the base (or the portrait angle) plus up to 10° for speed
                // and 8° for boost. For example, a base of 60 in landscape at 100 km/h while fully
                // boosting gives 60 + 5 + 8 = 73.
                _camera.fieldOfView = Mathf.Lerp(BaseFieldOfView, PortraitFieldOfView, Portraitness) + speed01 * 10f + _fovBoost * 8f;
            }
        }

        private Vector3 Heading()
        {
            var transformHeading = (_heading != null ? _heading : _target).forward;
            var fallback = Vector3.ProjectOnPlane(transformHeading, Vector3.up).normalized;
            // Le corps va là où il pointe ; quand la voiture roule assez vite vers l'avant,
            // l'axe suit aussi en partie la vitesse.
            if (_state == null)
                return fallback;
            var motion = Vector3.ProjectOnPlane(_state().Velocity, Vector3.up);
            // 25 is 5 m/s squared, about 18 km/h. Below that speed, or when moving against the
            // body's facing (reversing, spinning out), the camera follows the body alone. This
            // keeps it from swinging round behind a car that is backing up.
            if (motion.sqrMagnitude < 25f || Vector3.Dot(motion, fallback) < 0f)
                return fallback;
            // At 0.45, the camera's axis sits a little under halfway between where the car points
            // and where it is actually going.
            return Vector3.Slerp(fallback, motion.normalized, 0.45f).normalized;
        }

        private float _tall = -1f;

        /// <summary>
        /// De combien la voiture dépasse-t-elle une voiture ordinaire en hauteur ? La caméra
        /// monte et recule d'autant pour les grands véhicules ; les voitures ordinaires n'ont
        /// aucune marge.
        /// </summary>
        private float Tall()
        {
            // The height excess is computed once per target, on the first call where the body
            // bounds are non-empty. -1 marks "not yet known", which is why Follow resets it.
            if (_tall < 0f && _visual != null && _visual.BodyBounds.size.y > 0.1f)
                _tall = Mathf.Clamp(_visual.BodyBounds.size.y - OrdinaryHeight, 0f, 1.5f);
            return Mathf.Max(0f, _tall);
        }

        private const float OrdinaryHeight = 1.6f;

        private Vector3 DesiredPosition(Vector3 heading, bool lookBack)
        {
            var speed01 = _state != null ? Mathf.Clamp01(_state().SpeedKmh / 200f) : 0f;
            var tall = Tall();
            // The trail lengthens by up to 15% with speed, plus 1.3 m per metre of extra height.
            // For example, a Distance of 6 at full speed with no extra height gives 6.9 m.
            var trail = _settings.Distance * (1f + 0.15f * speed01) + tall * 1.3f;
            // A fully portrait screen pushes the camera back a further 45%.
            trail *= 1f + PortraitBack * Portraitness;
            // In look-back mode, the camera sits in front of the car at 90% of the trail and looks
            // rearward.
            return _target.position + heading * (lookBack ? trail * 0.9f : -trail)
                + Vector3.up * (_settings.Height + tall * 0.9f + PortraitRise * Portraitness);
        }

        private Quaternion DesiredRotation(Vector3 from, Vector3 heading, bool lookBack)
        {
            // Le regard vise un point devant la voiture (derrière elle en vue arrière).
            // À mesure que la caméra monte en portrait elle s'éloigne de la voiture : regarder
            // plus loin devant elle laisse moins de voiture dans le champ.
            var ahead = _settings.LookAhead + PortraitAhead * Portraitness;
            if (lookBack)
                ahead = -ahead;
            // The aim point is 1 m above the car's origin, raised by 40% of any extra height.
            var point = _target.position + heading * ahead + Vector3.up * (1f + Tall() * 0.4f);
            return Quaternion.LookRotation(point - from, Vector3.up);
        }
    }

    /// <summary>La qualité graphique du menu Paramètres.</summary>
    public static class GraphicsQuality
    {
        private const string Pref = "rd.qualite";

        /// <summary>Un appareil mobile de moins de 4500 Mo est en qualité basse.</summary>
        public const int LowMemoryMb = 4500;

        public static GraphicsLevel Choice
        {
            // The stored value is clamped, so an out-of-range preference still maps to one of the
            // four levels.
            get => (GraphicsLevel) Mathf.Clamp(PlayerPrefs.GetInt(Pref, 0), 0, 3);
            set => PlayerPrefs.SetInt(Pref, (int) value);
        }

        public static GraphicsLevel Effective => Choice != GraphicsLevel.Auto
            ? Choice
            : AutoLevel(Application.isMobilePlatform, SystemInfo.systemMemorySize);

        /// <summary>
        /// Niveau pur du mode Automatique : un mobile dont la mémoire connue est sous LowMemoryMb
        /// est en qualité basse, tout le reste en moyenne.
        /// </summary>
        public static GraphicsLevel AutoLevel(bool mobile, int memoryMb) => mobile && memoryMb > 0 && memoryMb < LowMemoryMb
            ? GraphicsLevel.Low
            : GraphicsLevel.Medium;

        /// <summary>Qualité basse : plus de post traitement — plus de rendu intermédiaire, plus de passes.</summary>
        public static bool PostProcessing => Effective != GraphicsLevel.Low;

        public static string Name(GraphicsLevel level) => level switch
        {
            GraphicsLevel.Low => "basse",
            GraphicsLevel.Medium => "moyenne",
            GraphicsLevel.High => "haute",
            _ => "automatique",
        };

        public static string Label => Choice == GraphicsLevel.Auto ? "auto (" + Name(Effective) + ")" : Name(Choice);

        public static void Step(int step)
        {
            // This cycles through the four values. Adding 3 modulo 4 steps back by one, so 0 goes
            // to 3 and 3 goes forward to 0.
            Choice = (GraphicsLevel) (((int) Choice + (step < 0 ? 3 : 1)) % 4);
            PlayerPrefs.Save();
            Apply();
        }

        private static UniversalRenderPipelineAsset _asset;
        private static float _baseScale, _baseShadowDistance, _baseLodBias;
        private static int _baseMsaa, _baseShadowResolution;

        /// <summary>
        /// Applique la qualité effective : le post traitement des caméras de course, puis les
        /// réglages du pipeline URP actif (échelle de rendu, MSAA, ombres, LOD). En éditeur, on ne
        /// touche pas au pipeline.
        /// </summary>
        public static void Apply()
        {
            ApplyPostProcessing();
            // Post processing on the cameras is still switched in the editor. Only the pipeline
            // asset is left alone.
            if (Application.isEditor)
                return;
            var asset = UniversalRenderPipeline.asset;
            if (asset == null)
                return;
            // The baseline values are read only when the pipeline asset changes. Repeated Apply
            // calls therefore scale from the originals rather than compounding (lodBias × 1.5
            // twice would give × 2.25).
            if (asset != _asset)
            {
                _asset = asset;
                _baseScale = asset.renderScale;
                _baseMsaa = asset.msaaSampleCount;
                _baseShadowDistance = asset.shadowDistance;
                _baseShadowResolution = asset.mainLightShadowmapResolution;
                _baseLodBias = QualitySettings.lodBias;
            }
            bool mobile = Application.isMobilePlatform;
            switch (Effective)
            {
                case GraphicsLevel.Low:
                    asset.renderScale = mobile ? 0.65f : 0.8f;
                    asset.msaaSampleCount = 1;
                    // A shadow distance of 0 turns off main light shadows entirely at low quality.
                    asset.shadowDistance = 0f;
                    asset.mainLightShadowmapResolution = 512;
                    QualitySettings.lodBias = _baseLodBias * 0.6f;
                    break;
                case GraphicsLevel.High:
                    asset.renderScale = 1.0f;
                    asset.msaaSampleCount = mobile ? 2 : 4;
                    asset.shadowDistance = _baseShadowDistance * 1.3f;
                    // The shadow map resolution doubles but is capped. For example, a base of 2048
                    // gives 4096 on desktop but stays at 2048 on mobile.
                    asset.mainLightShadowmapResolution = Mathf.Min(_baseShadowResolution * 2, mobile ? 2048 : 4096);
                    QualitySettings.lodBias = _baseLodBias * 1.5f;
                    break;
                default:
                    asset.renderScale = _baseScale;
                    asset.msaaSampleCount = _baseMsaa;
                    asset.shadowDistance = _baseShadowDistance;
                    asset.mainLightShadowmapResolution = _baseShadowResolution;
                    QualitySettings.lodBias = _baseLodBias;
                    break;
            }
        }

        private static void ApplyPostProcessing()
        {
            foreach (var wanted in UnityEngine.Object.FindObjectsByType<PostProcessingWanted>(FindObjectsSortMode.None))
                CameraFactory.SetPostProcessing(wanted.GetComponent<Camera>(), PostProcessing);
        }
    }

    /// <summary>Marque une caméra qui veut le post traitement ; on le lui coupe en qualité basse.</summary>
    public sealed class PostProcessingWanted : MonoBehaviour { }

    /// <summary>
    /// Le réglage des vibrations, et le compte des vibrations demandées sur Android.
    /// </summary>
    public static class Haptics
    {
        private const string Pref = "rd.vibrations";

        /// <summary>Vibrations demandées (compteur pour les tests).</summary>
        public static int Pulses { get; private set; }

        /// <summary>
        /// Vibration is on by default until the player turns it off.
        /// </summary>
        public static bool Enabled { get => PlayerPrefs.GetInt(Pref, 1) == 1; set => PlayerPrefs.SetInt(Pref, value ? 1 : 0); }

        public static bool Supported => Application.platform == RuntimePlatform.Android;

        public static string Label => Enabled ? "oui" : "non";

        public static void Toggle()
        {
            Enabled = !Enabled;
            // The setting is saved at once, so it survives a crash or a forced quit.
            PlayerPrefs.Save();
            if (Enabled)
                Pulse(60, 0.8f);
        }

        public static void Pulse(int milliseconds, float strength)
        {
            // Pulses counts only requests that are enabled and on Android.
            if (!Enabled || !Supported)
                return;
            Pulses++;
        }
    }
}
