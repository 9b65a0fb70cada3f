using ZaltaRel.Core;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.Track;
using ZaltaRel.Vehicles;
using ZaltaRel.Weapons;
using UnityEngine;

namespace ZaltaRel.App
{
    /// <summary>
    /// La configuration du jeu (Resources/GameConfig) : règles du terrain de jeu, ambiances par
    /// indice de thème, fiches des voitures, réglages des armes, de l'écran partagé, des visuels
    /// d'armes et des sons, chacun désigné par son chemin dans Resources ; et les prefabs du
    /// circuit et de la voiture.
    /// </summary>
    [CreateAssetMenu(menuName = "ZaltaRel/Configuration", fileName = "GameConfig")]
    public sealed class GameConfig : ScriptableObject
    {
        [SerializeField] RaceRules _playgroundRules = new RaceRules();
        [Tooltip("Ambiances, une par indice de thème (TrackParams.Theme).")]
        [SerializeField] string[] _themes = new string[0];
        [Tooltip("Dossier des fiches de voitures, une par identifiant.")]
        [SerializeField] string _cars = "Cars";
        [Tooltip("Voitures de la circulation d'en face.")]
        [SerializeField] string[] _trafficCars = new string[0];
        [SerializeField] string _weapons;
        [SerializeField] string _splitScreen;
        [SerializeField] string _weaponVisuals;
        [SerializeField] string _sounds;

        GameObject _prefabs;
        TrackBuilder _trackPrefab;
        GameObject _carPrefab;

        public static GameConfig Load() => Resources.Load<GameConfig>("GameConfig");

        public RaceRules PlaygroundRules => _playgroundRules;
        public string[] TrafficCars => _trafficCars;
        public WeaponSettings Weapons => Resources.Load<WeaponSettings>(_weapons);
        public SplitScreenSettings SplitScreen => Resources.Load<SplitScreenSettings>(_splitScreen);
        public WeaponVisuals WeaponVisuals => Resources.Load<WeaponVisuals>(_weaponVisuals);
        public SoundSettings Sounds => Resources.Load<SoundSettings>(_sounds);

        /// <summary>Le nombre de thèmes : les indices de 0 à ThemeCount - 1.</summary>
        public int ThemeCount => _themes.Length;

        /// <summary>L'ambiance du thème de ce circuit ; nulle pour un thème inconnu.</summary>
        public TrackTheme ThemeFor(TrackSeed seed) =>
            seed.Params.Theme < _themes.Length ? Resources.Load<TrackTheme>(_themes[seed.Params.Theme]) : null;

        /// <summary>La fiche d'une voiture ; nulle pour un identifiant inconnu.</summary>
        public CarDefinition FindCar(string id) =>
            string.IsNullOrEmpty(id) ? null : Resources.Load<CarDefinition>(_cars + "/" + id);

        /// <summary>Un circuit nu : le constructeur de piste et ses réglages par défaut.</summary>
        public TrackBuilder TrackPrefab
        {
            get
            {
                if (_trackPrefab == null)
                {
                    var track = new GameObject("Circuit");
                    track.transform.SetParent(Prefabs, false);
                    _trackPrefab = track.AddComponent<TrackBuilder>();
                }
                return _trackPrefab;
            }
        }

        /// <summary>
        /// Une voiture, sur la couche des véhicules : son contrôleur, sa boîte de collision et une
        /// silhouette provisoire (caisse et quatre roues) que <see cref="CarVisual"/> habille.
        /// </summary>
        public GameObject CarPrefab
        {
            get
            {
                if (_carPrefab != null)
                {
                    return _carPrefab;
                }
                _carPrefab = new GameObject("Voiture") { layer = LayerMask.NameToLayer("Vehicle") };
                _carPrefab.transform.SetParent(Prefabs, false);
                _carPrefab.AddComponent<BoxCollider>();
                _carPrefab.AddComponent<RaycastCarController>();
                Part("Caisse", PrimitiveType.Cube, new Vector3(0f, 0.75f, 0f), new Vector3(1.8f, 0.7f, 4.2f), Quaternion.identity);
                foreach (var (x, z) in new[] { (-0.85f, 1.35f), (0.85f, 1.35f), (-0.85f, -1.35f), (0.85f, -1.35f) })
                {
                    Part("Wheel", PrimitiveType.Cylinder, new Vector3(x, 0.35f, z), new Vector3(0.7f, 0.15f, 0.7f), Quaternion.Euler(0f, 0f, 90f));
                }
                return _carPrefab;
            }
        }

        /// <summary>Une pièce de la silhouette, sans collision : seule la boîte de la voiture heurte.</summary>
        void Part(string name, PrimitiveType shape, Vector3 at, Vector3 scale, Quaternion turn)
        {
            var part = GameObject.CreatePrimitive(shape);
            DestroyImmediate(part.GetComponent<Collider>());
            part.name = name;
            part.layer = _carPrefab.layer;
            part.transform.SetParent(_carPrefab.transform, false);
            part.transform.localPosition = at;
            part.transform.localRotation = turn;
            part.transform.localScale = scale;
        }

        /// <summary>
        /// Les prefabs attendent sous un parent inactif, comme des actifs : rien ne s'y éveille,
        /// seules leurs copies vivent.
        /// </summary>
        Transform Prefabs
        {
            get
            {
                if (_prefabs == null)
                {
                    _prefabs = new GameObject("Prefabs");
                    _prefabs.SetActive(false);
                    DontDestroyOnLoad(_prefabs);
                }
                return _prefabs.transform;
            }
        }
    }
}
