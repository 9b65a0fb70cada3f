/*
 * Stores one circuit ambiance as a Unity asset: materials, lighting, fog, weather, decor, car
 * styling, music name and some driving values. Designers fill the private serialized fields in the
 * inspector, grouped by Header and explained by Tooltip, and code reads them through read-only
 * getters; the class has no setters and no method that changes state. Most getters return their
 * field untouched, null materials and empty arrays included. A few derive their result: LakeWater
 * falls back to Water, Relief and Gravity replace non-positive values, Cows needs three materials,
 * and ObstacleStyle and RoadSpecial drop to None when their material array is empty.
 */
using System.Runtime.CompilerServices;
using ZaltaRel.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Adds a create-menu entry under ZaltaRel that makes a new theme asset named with the Theme_
    /// prefix, so each ambiance lives in its own asset file.
    /// </summary>
    [CreateAssetMenu(menuName = "ZaltaRel/Ambiance de circuit", fileName = "Theme_")]
    public sealed class TrackTheme : ScriptableObject
    {
        [Header("Identité")]
        [SerializeField] string _displayName = "Ambiance";
        public string DisplayName => _displayName;

        [Header("Piste")]
        [SerializeField] Material _ground;
        [SerializeField] Material _road;
        [SerializeField] Material _wall;
        [Tooltip("Bandeau sur le haut des murs (néon) ; vide = aucun.")]
        [SerializeField] Material _wallTopInner;
        [SerializeField] Material _wallTopOuter;
        [Tooltip("Bandeaux des murs : défilement de leur texture le long de la piste, en carreaux par seconde (0 = fixe).")]
        [SerializeField] float _wallTopScroll;
        [Tooltip("Vibreurs en bord de route ; vide = aucun.")]
        [SerializeField] Material _kerb;
        [Tooltip("Bas-côtés en terre entre la route et les murs.")]
        [SerializeField] Material _shoulder;
        [Tooltip("Poussière soulevée dans la terre (particules).")]
        [SerializeField] Material _dust;
        /// <summary>
        /// The default colour carries an alpha of 0.6, and DustColor returns it with that alpha
        /// intact.
        /// </summary>
        [SerializeField] Color _dustColor = new(0.6f, 0.5f, 0.38f, 0.6f);
        [SerializeField] Material _startLine;
        [Tooltip("Boîtes à objets ; vide = celles des visuels d'armes.")]
        [SerializeField] Material _itemBox;

        [Header("Décor")]
        [SerializeField] DecorStyle _decor;
        /// <summary>
        /// Range only bounds the inspector slider, so a value written to the asset by other means
        /// reaches DecorDensity unclamped.
        /// </summary>
        [Range(0f, 2f)][SerializeField] float _decorDensity = 1f;
        [Tooltip("Ville : façades à fenêtres. Campagne : troncs.")]
        [SerializeField] Material _decorPrimary;
        [Tooltip("Ville : enseignes néon. Campagne : feuillages.")]
        [SerializeField] Material[] _decorAccents = new Material[0];
        [Tooltip("Ville : poteaux. Campagne : collines.")]
        [SerializeField] Material[] _decorSecondary = new Material[0];
        [Tooltip("Ville : têtes de lampadaires. Campagne : nuages.")]
        [SerializeField] Material _decorLight;
        [Tooltip("Lampadaires : une vraie lumière tous les N (0 = aucune, ignoré sur mobile).")]
        [SerializeField] int _realLightEvery = 2;
        /// <summary>
        /// Starts with a single colour, but an asset may hold any number, even none, and
        /// LightColors returns the array at whatever length is stored.
        /// </summary>
        [SerializeField] Color[] _lightColors = new[] { new Color(1f, 0.75f, 0.5f) };

        [Header("Ciel et lumière")]
        [SerializeField] Material _skybox;
        [SerializeField] Color _ambientSky = new(0.5f, 0.6f, 0.8f);
        [SerializeField] Color _ambientEquator = new(0.4f, 0.4f, 0.45f);
        [SerializeField] Color _ambientGround = new(0.2f, 0.2f, 0.2f);
        [SerializeField] Color _sunColor = Color.white;
        [SerializeField] float _sunIntensity = 1.2f;
        [SerializeField] Vector3 _sunAngles = new(50f, -30f, 0f);
        [SerializeField] bool _sunShadows = true;
        [Tooltip("Motif projeté par le soleil (caustiques sous l'eau) ; vide = aucun.")]
        [SerializeField] Texture2D _sunCookie;
        [Tooltip("Taille d'un carreau du motif (m) et dérive (m/s).")]
        [SerializeField] float _sunCookieSize = 18f;
        [SerializeField] Vector2 _sunCookieDrift = new(0.6f, 0.35f);
        [SerializeField] Color _fogColor = new(0.7f, 0.8f, 0.9f);
        [Tooltip("Densité du brouillard exponentiel ; 0 = pas de brouillard.")]
        [SerializeField] float _fogDensity = 0.002f;
        [SerializeField] VolumeProfile _postProcessing;
        [Tooltip("Capture une fois les reflets du décor (route mouillée).")]
        [SerializeField] bool _captureReflections;

        [Header("Voitures")]
        [SerializeField] CarLook _carLook;
        [Tooltip("Matériau cartoon servant de modèle quand le rendu est « Toon ».")]
        [SerializeField] Material _toonTemplate;
        [Tooltip("Traînées lumineuses des feux arrière ; vide = aucune.")]
        [SerializeField] Material _trailMaterial;
        [Tooltip("Éclairage sous caisse coloré (couleurs des lumières ci-dessus), ignoré sur mobile.")]
        [SerializeField] bool _underglow;
        [Tooltip("Lissé imposé aux carrosseries (reflets du décor) ; 0 = celui du modèle.")]
        [SerializeField][Range(0f, 1f)] float _carGloss;
        [Tooltip("Phares et feux lumineux ajoutés aux modèles qui n'en ont pas.")]
        [SerializeField] bool _carLamps;
        [Tooltip("Les phares éclairent la route devant chaque voiture (circuits de nuit).")]
        [SerializeField] bool _headlights;

        [Header("Son")]
        [Tooltip("Musique de course : Resources/Musique/course-<nom> (et -climax au dernier tour) ; vide = silence.")]
        [SerializeField] string _raceMusic;
        /// <summary>
        /// Returns the bare name, without the Resources path or any check for an empty string.
        /// </summary>
        public string RaceMusic => _raceMusic;

        [Header("Ouvrages (circuits v2)")]
        [Tooltip("Rivière sous les ponts : eau, canal, lit asséché ou glace.")]
        [SerializeField] Material _water;
        [Tooltip("Berges de la rivière.")]
        [SerializeField] Material _bank;
        [Tooltip("Lac au cœur du circuit quand la boucle laisse la place (berges ci-dessus).")]
        [SerializeField] bool _innerLake;
        [Tooltip("Eau du lac (vide : celle de la rivière) : l'oasis du désert, dont les rivières sont à sec.")]
        [SerializeField] Material _lakeWater;
        [Tooltip("PC seulement : matériau de l'eau à reflet planaire (shader ZaltaRel/PlanarWater), posé quand une vue s'en approche ; vide = aucun.")]
        [SerializeField] Material _waterReflective;
        [Tooltip("Circulation hors course (autoroute) : voitures et camions dans notre sens et en face.")]
        [SerializeField] bool _traffic;
        [Tooltip("Piles, tablier et remblais des ponts ; vide = matériau des murs.")]
        [SerializeField] Material _structure;
        [Tooltip("Sous les collines : talus en pente couverts du sol des bas-côtés (sinon des murs droits : ville, remparts).")]
        [SerializeField] bool _slopedEmbankments = true;
        [Tooltip("Piste flottante (espace) : ni sol ni support, un tablier continu sous la chaussée ; une voiture qui tombe est remise en piste.")]
        [SerializeField] bool _floatingTrack;
        /// <summary>
        /// Read through Relief, which replaces a zero or negative value with 1.
        /// </summary>
        [Tooltip("Relief des circuits (1 : collines ordinaires ; plus : montagnes russes).")]
        [SerializeField] float _relief = 1f;
        [Tooltip("Gravité de l'ambiance en m/s² (0 : celle de la Terre ; la Lune : 1,62).")]
        [SerializeField] float _gravity;
        /// <summary>
        /// Also the fallback that Gravity returns when the serialized field is zero or negative.
        /// </summary>
        public const float EarthGravity = 9.81f;
        [Tooltip("Poches : à l'extérieur de quelques virages, le mur recule et la terre s'étend (décor qui s'en écarte).")]
        [SerializeField] bool _pockets;
        [Tooltip("Prés clôturés au bord de la piste, où les bêtes de l'ambiance (vaches, cerfs…) se promènent.")]
        [SerializeField] bool _meadows;
        [SerializeField] TunnelStyle _tunnelStyle;
        [Tooltip("Colline ou bâtiment au-dessus d'un tunnel ; vide = matériau du sol.")]
        [SerializeField] Material _tunnelShell;
        [Tooltip("Parois et voûte intérieures ; vide = matériau des murs.")]
        [SerializeField] Material _tunnelInner;
        [Tooltip("Rampes lumineuses au plafond des tunnels (émissif).")]
        [SerializeField] Material _tunnelLight;
        [Tooltip("Ville néon : barres de lumière sous les tabliers des ponts (matériau des rampes), bandeaux des murs et liseré aux portails des tunnels.")]
        [SerializeField] bool _litStructures;
        [Tooltip("Plaques de verglas sur la route (station de ski).")]
        [SerializeField] bool _icePatches;
        [Tooltip("Piste ouverte (savane) : pas de murs sauf sur les portions en hauteur et dans les tunnels, des piquets aux bords ; le tour reste validé par les points de contrôle.")]
        [SerializeField] bool _openTrack;
        [Tooltip("Coulées de lave qui montent pendant la course sur une partie de la route (volcan).")]
        [SerializeField] bool _lavaFlows;
        public Material Water => _water;
        public Material Bank => _bank;
        public bool InnerLake => _innerLake;
        public bool Traffic => _traffic;
        /// <summary>
        /// Falls back to the river material: with no lake water set, LakeWater returns Water; the
        /// comparison uses Unity's null test, so a destroyed material also triggers the fallback.
        /// </summary>
        public Material LakeWater => _lakeWater != null ? _lakeWater : _water;
        public Material WaterReflective => _waterReflective;
        public Material Structure => _structure;
        public bool SlopedEmbankments => _slopedEmbankments;
        public bool FloatingTrack => _floatingTrack;
        /// <summary>
        /// Guards against an unset or negative field: 0 or -2 both give 1, while 2.5 passes through
        /// as 2.5.
        /// </summary>
        public float Relief => _relief <= 0f ? 1f : _relief;
        /// <summary>
        /// Zero means Earth: a field of 0 or -3 returns 9.81, and a Moon theme with 1.62 returns
        /// 1.62.
        /// </summary>
        public float Gravity => _gravity > 0f ? _gravity : EarthGravity;
        public bool Pockets => _pockets;
        public bool Meadows => _meadows;

        public TunnelStyle TunnelStyle => _tunnelStyle;
        public Material TunnelShell => _tunnelShell;
        public Material TunnelInner => _tunnelInner;
        public Material TunnelLight => _tunnelLight;
        public bool LitStructures => _litStructures;

        [Header("Aménagements de la route")]
        [Tooltip("Plaques d'accélération (flèches lumineuses) ; vide = aucune.")]
        [SerializeField] Material _boostPad;
        [Tooltip("Tremplins (rayures) ; vide = aucun.")]
        [SerializeField] Material _ramp;
        [Tooltip("Flaques ; vide = aucune.")]
        [SerializeField] Material _puddle;
        public Material BoostPadMaterial => _boostPad;
        public Material RampMaterial => _ramp;
        public Material PuddleMaterial => _puddle;

        /// <summary>
        /// True only when a puddle material is assigned; this follows the same null test as
        /// PuddleMaterial, so both agree on whether puddles exist.
        /// </summary>
        public bool HasPuddles => _puddle != null;
        [Tooltip("Vaches, ou zèbres (savane).")]
        [SerializeField] CowStyle _cowStyle;
        [Tooltip("Vaches au bord de la route (campagne) : robe tachetée, rose (museau), sombre (cornes, sabots).")]
        [SerializeField] Material[] _cowMaterials = new Material[0];
        /// <summary>
        /// Needs three or more materials, one per role the tooltip lists; with 0, 1 or 2, or a null
        /// array, it is false, while CowStyle is still returned regardless.
        /// </summary>
        public bool Cows => _cowMaterials != null && _cowMaterials.Length >= 3;
        public Material[] CowMaterials => _cowMaterials;
        public CowStyle CowStyle => _cowStyle;

        [Header("Sol et météo")]
        [Tooltip("Part du ralentissement des bas-côtés (1 = terre ; sable 0,6 : ralentit moins ; neige > 1).")]
        [SerializeField] float _shoulderSlowdown = 1f;
        [Tooltip("Adhérence des bas-côtés (1 = terre ; sable, neige : moins).")]
        [SerializeField] float _shoulderGrip = 1f;
        /// <summary>
        /// Returned unclamped, unlike Relief and Gravity, so a zero or negative slowdown or grip
        /// goes through as stored.
        /// </summary>
        public float ShoulderSlowdown => _shoulderSlowdown;
        public float ShoulderGrip => _shoulderGrip;
        [Tooltip("Aspect des plaques de verglas.")]
        [SerializeField] Material _ice;
        [SerializeField] Weather _weather;
        /// <summary>
        /// As with decor density, Range bounds only the inspector; WeatherDensity returns the
        /// stored value unchanged.
        /// </summary>
        [Range(0f, 2f)][SerializeField] float _weatherDensity = 1f;
        [Tooltip("Particules de neige ou de pluie.")]
        [SerializeField] Material _weatherMaterial;
        public bool IcePatches => _icePatches;
        public bool OpenTrack => _openTrack;
        public bool LavaFlows => _lavaFlows;

        /// <summary>
        /// A new theme starts with the Splash effect.
        /// </summary>
        [SerializeField] PuddleEffect _puddleEffect = PuddleEffect.Splash;
        public PuddleEffect PuddleEffect => _puddleEffect;

        public Material Ice => _ice;
        public Weather Weather => _weather;
        public float WeatherDensity => _weatherDensity;
        public Material WeatherMaterial => _weatherMaterial;

        /// <summary>
        /// Cones is only the starting value: ObstacleStyle ignores it while no obstacle material is
        /// assigned.
        /// </summary>
        [SerializeField] ObstacleStyle _obstacleStyle = ObstacleStyle.Cones;
        [Tooltip("Matériaux des obstacles : couleur principale, puis détail.")]
        [SerializeField] Material[] _obstacleMaterials = new Material[0];
        /// <summary>
        /// A null or empty material array yields None whatever style is stored, so an asset left on
        /// Cones without materials shows no obstacles; with one or more materials the stored style
        /// comes back.
        /// </summary>
        public ObstacleStyle ObstacleStyle => _obstacleMaterials == null || _obstacleMaterials.Length == 0
            ? ObstacleStyle.None : _obstacleStyle;
        public Material[] ObstacleMaterials => _obstacleMaterials;

        /// <summary>
        /// Gates RoadSpecial below the same way obstacle materials gate ObstacleStyle.
        /// </summary>
        [SerializeField] Material[] _specialMaterials = new Material[0];
        [Tooltip("Aménagement propre à l'ambiance (voir RoadSpecial pour l'ordre des matériaux).")]
        [SerializeField] RoadSpecial _roadSpecial;

        /// <summary>
        /// The getters from here on return their fields unchanged: no fallback, clamp or copy, so
        /// callers receive null materials, empty arrays and out-of-range numbers as stored.
        /// </summary>
        public Color DustColor => _dustColor;
        public Material Ground => _ground;
        public Material Road => _road;
        public Material Wall => _wall;
        public Material WallTopInner => _wallTopInner;
        public Material WallTopOuter => _wallTopOuter;
        public float WallTopScroll => _wallTopScroll;
        public Material Kerb => _kerb;
        public Material Shoulder => _shoulder;
        public Material Dust => _dust;
        public Material StartLine => _startLine;
        public Material ItemBox => _itemBox;
        public DecorStyle Decor => _decor;
        public float DecorDensity => _decorDensity;
        public Material DecorPrimary => _decorPrimary;
        public Material[] DecorAccents => _decorAccents;
        public Material[] DecorSecondary => _decorSecondary;
        public Material DecorLight => _decorLight;
        public int RealLightEvery => _realLightEvery;
        public Color[] LightColors => _lightColors;
        public Material Skybox => _skybox;
        public Color AmbientSky => _ambientSky;
        public Color AmbientEquator => _ambientEquator;
        public Color AmbientGround => _ambientGround;

        public Color SunColor => _sunColor;
        public float SunIntensity => _sunIntensity;
        public Vector3 SunAngles => _sunAngles;
        public bool SunShadows => _sunShadows;
        public Texture2D SunCookie => _sunCookie;
        public float SunCookieSize => _sunCookieSize;
        public Vector2 SunCookieDrift => _sunCookieDrift;
        public Color FogColor => _fogColor;
        public float FogDensity => _fogDensity;
        public VolumeProfile PostProcessing => _postProcessing;
        public bool CaptureReflections => _captureReflections;

        public CarLook CarLook => _carLook;
        public Material ToonTemplate => _toonTemplate;
        public Material TrailMaterial => _trailMaterial;
        public bool Underglow => _underglow;
        public float CarGloss => _carGloss;
        public bool CarLamps => _carLamps;
        public bool Headlights => _headlights;

        /// <summary>
        /// Returns None when the special material array is null or empty, whatever special is
        /// stored; otherwise the stored value, with the materials read through SpecialMaterials.
        /// </summary>
        public RoadSpecial RoadSpecial => _specialMaterials == null || _specialMaterials.Length == 0
            ? RoadSpecial.None : _roadSpecial;
        public Material[] SpecialMaterials => _specialMaterials;
    }
}
