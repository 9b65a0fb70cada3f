using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.Input;
using ZaltaRel.Players;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.Vehicles;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZaltaRel.App
{
    /// <summary>
    /// Le contexte du jeu, créé une fois et gardé d'une scène à l'autre : la configuration, les
    /// participants et les joueurs de ce poste, la campagne et l'arsenal du joueur (gardés dans
    /// les PlayerPrefs), l'épreuve en cours et les sons.
    /// </summary>
    public sealed partial class AppContext : MonoBehaviour
    {
        const string ProgressPref = "rd.campagne", ArsenalPref = "rd.arsenal", NamePref = "rd.nom.", CarPref = "rd.voiture.";
        static AppContext _instance;
        Rng _seeds;
        SoundBank _sounds;

        public GameConfig Config { get; private set; }
        public ParticipantRegistry Registry { get; private set; }
        public LocalPlayerManager LocalPlayers { get; private set; }
        /// <summary>Les commandes du joueur tactile ; nul sans écran tactile.</summary>
        public TouchInputSource TouchInput { get; private set; }
        public CampaignProgress Progress { get; private set; }
        public Arsenal Arsenal { get; private set; }
        /// <summary>L'épreuve de campagne courue ; nul hors campagne.</summary>
        public CampaignEvent CurrentEvent { get; set; }
        /// <summary>Le fantôme contre lequel on court ; nul sans fantôme.</summary>
        public RaceReplay Ghost { get; set; }
        /// <summary>La course rapide choisie au lobby, que la scène de course monte ; nulle avant la première.</summary>
        public RaceSetup Race { get; set; }
        /// <summary>Synthétisés au premier besoin.</summary>
        public SoundBank Sounds => _sounds ??= new SoundBank(Config.Sounds);

        public static AppContext EnsureExists()
        {
            if (_instance != null)
            {
                return _instance;
            }
            _instance = new GameObject("Contexte").AddComponent<AppContext>();
            DontDestroyOnLoad(_instance.gameObject);
            return _instance;
        }

        void Awake()
        {
            Config = GameConfig.Load();
            Registry = new ParticipantRegistry();
            Progress = CampaignProgress.Parse(PlayerPrefs.GetString(ProgressPref, ""));
            Arsenal = Arsenal.Parse(PlayerPrefs.GetString(ArsenalPref, ""));
            _seeds = new Rng((ulong)System.DateTime.UtcNow.Ticks);
            LocalPlayers = gameObject.AddComponent<LocalPlayerManager>();
            LocalPlayers.Initialize(Registry, NameOf, CarOf);
            // Le niveau de graphismes gardé dans les réglages vaut dès le démarrage.
            GraphicsQuality.Apply();
            StartOnline();
        }

        /// <summary>Le nom d'une place locale, celui saisi ou « Joueur n ».</summary>
        public static string NameOf(int slot) => PlayerPrefs.GetString(NamePref + slot, PlayerNames.Default(slot));

        /// <summary>La voiture choisie pour une place, la première de la flotte de départ sinon.</summary>
        static string CarOf(int slot) => PlayerPrefs.GetString(CarPref + slot, Campaign.StartingCars[0]);

        /// <summary>Garde le nom et la voiture d'une place locale pour les prochaines parties.</summary>
        public void Remember(Participant participant)
        {
            PlayerPrefs.SetString(NamePref + participant.LocalSlot, participant.DisplayName);
            PlayerPrefs.SetString(CarPref + participant.LocalSlot, participant.CarId);
            PlayerPrefs.Save();
        }

        public static void Load(string sceneName) => SceneManager.LoadScene(sceneName);

        /// <summary>Garde la campagne et l'arsenal.</summary>
        public void Save()
        {
            PlayerPrefs.SetString(ProgressPref, Progress.Serialize());
            PlayerPrefs.SetString(ArsenalPref, Arsenal.Serialize());
            PlayerPrefs.Save();
        }

        /// <summary>Avec un écran tactile, le joueur du doigt a sa place d'office.</summary>
        public void EnsureTouchPlayer()
        {
            if (TouchInput != null || !TouchMode.Enabled)
            {
                return;
            }
            TouchInput = new TouchInputSource();
            LocalPlayers.Join(TouchInput, ControlSchemes.Touch);
        }

        public TrackSeed NewSeed() => TrackSeed.Random(_seeds);

        /// <summary>La fiche d'une voiture ; une voiture inconnue roule comme la première de la flotte.</summary>
        public CarDefinition CarFor(string carId) => Config.FindCar(carId) ?? Config.FindCar(Campaign.StartingCars[0]);

        /// <summary>
        /// La voiture d'un bot dans une course de cette famille. Les fiches des voitures ne disent
        /// pas leur famille : le bot garde la sienne.
        /// </summary>
        public string BotCar(string carId, VehicleClass raceClass) => carId;

        /// <summary>
        /// La famille de véhicules de la course. Sans famille sur les fiches, chaque joueur garde
        /// sa voiture.
        /// </summary>
        public void ApplyClass(VehicleClass raceClass)
        {
        }

        /// <summary>Une épreuve de Coupe arme les bots selon la Coupe ; sinon au niveau des joueurs.</summary>
        public Loadout BotLoadout() => CurrentEvent?.Cup != null
            ? BotArsenal.ForCup(Bosses.CupIndex(CurrentEvent.Cup))
            : BotArsenal.Matching(LocalPlayers.Players.Select(p => p.Participant.Loadout));

        /// <summary>La place des joueurs sur la grille : 0, derrière les bots.</summary>
        public int StartPlace() => 0;
    }
}
