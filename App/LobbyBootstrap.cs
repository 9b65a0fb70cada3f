/*
 * Runs the lobby scene: Start builds the screen, car previews and audio, restores the previous
 * race's circuit, rules and tuning, and subscribes to the screen, local-player, network and
 * keyboard events. Each frame Update hands input to exactly one consumer, in priority order: the
 * feedback form, the friends overlay, an open text entry, the per-player garage cards, or the
 * shared home/options/campaign menus. Menu input is read as gestures from each keyboard half and
 * the gamepads, either per player or merged. Per-slot ready flags and join frames are shared
 * between the join/leave handlers, the cards and the step to race options. Starting a race stores
 * a RaceSetup in the context and loads the race scene; OnDestroy undoes the subscriptions made in
 * Start.
 */
using System;
using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.Input;
using ZaltaRel.Players;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.UI;
using ZaltaRel.Vehicles;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ZaltaRel.App
{
    /// <summary>
    /// Bootstrap du lobby, la première scène : l'accueil et les réglages, le garage où les joueurs
    /// de ce poste prennent place et choisissent voiture, peinture et nom, puis les options de la
    /// course rapide. L'écran montre et signale ; c'est ici qu'on décide.
    /// </summary>
    public sealed partial class LobbyBootstrap : MonoBehaviour
    {
        /// <summary>Les tours proposés pour une course rapide.</summary>
        const int MinLaps = 1, MaxLaps = 9;

        // Haut, bas, gauche, droite, valider, retour, pour chaque moitié du clavier.
        static readonly Key[][] LeftKeys = { new[] { Key.W, Key.Z }, new[] { Key.S }, new[] { Key.A, Key.Q }, new[] { Key.D }, new[] { Key.Space, Key.E }, new[] { Key.Escape } };
        /// <summary>
        /// Row order must match the pressed indices in Gestures and the button order in its Pad
        /// helper: 0 up, 1 down, 2 left, 3 right, 4 validate, 5 back; any key listed in a row
        /// counts for that gesture.
        /// </summary>
        static readonly Key[][] RightKeys = { new[] { Key.UpArrow }, new[] { Key.DownArrow }, new[] { Key.LeftArrow }, new[] { Key.RightArrow }, new[] { Key.Enter, Key.NumpadEnter }, new[] { Key.Backspace } };

        AppContext _context;
        LobbyScreen _screen;
        CarPreviewStage _previews;
        UiAudio _audio;
        LobbyStage _stage;
        /// <summary>
        /// True when the context has a touch input; it turns on the on-screen keyboard and the
        /// touch steering setting, and drops the physical-key hint from the entry prompt.
        /// </summary>
        bool _touch;
        CarDefinition[] _garage;
        /// <summary>
        /// Indexed by local slot, not by position in the player list; reset on join, on leave, and
        /// for every slot when Back leaves Options.
        /// </summary>
        readonly bool[] _ready = new bool[ParticipantRegistry.MaxLocalSlots];
        /// <summary>
        /// Frame on which each slot joined; Update skips that slot's card on that frame so the
        /// press that joined does not also act on the card.
        /// </summary>
        readonly int[] _joinedAt = new int[ParticipantRegistry.MaxLocalSlots];
        // La course rapide en préparation : circuit, règles et réglage du champ.
        TrackSeed _seed;
        RaceRules _rules;
        RaceTuning _tuning;
        // La saisie ouverte : le nom d'une place, ou un code de circuit.
        NameEntry _name;
        int _nameSlot;
        JoinCodeEntry _code;
        string _entryError;
        /// <summary>
        /// The game keyboard whose events are already hooked; ShowKeyboard compares against it so
        /// handlers are not added twice to the same keyboard.
        /// </summary>
        GameKeyboard _keys;
        /// <summary>
        /// Native keyboard opened on request; UpdateEntry polls its text and status each frame and
        /// drops it once it is no longer visible.
        /// </summary>
        TouchScreenKeyboard _system;

        public LobbyScreen View => _screen;

        void Start()
        {
            _context = AppContext.EnsureExists();
            // Parented under this object, so the UI event system is destroyed along with the
            // lobby.
            new GameObject("EventSystem", typeof(EventSystem)).transform.SetParent(transform, false);
            // Les bots de la dernière course laissent leurs places aux joueurs ; la grille d'une partie en réseau reste.
            if (!_context.Net.IsOnline) _context.Registry.RemoveAll(ParticipantKind.Bot);
            _context.EnsureTouchPlayer();
            // Read after EnsureTouchPlayer so a touch player created there is already seen.
            _touch = _context.TouchInput != null;
            // Le lobby rouvre sur les options de la dernière course.
            var last = _context.Race;
            // Without a previous race, a fresh seed, default rules and default tuning are used.
            _seed = last?.Seed ?? _context.NewSeed();
            _rules = last?.Rules ?? new RaceRules();
            _tuning = last?.Tuning ?? RaceTuning.Default;
            // Starting cars plus cars granted by unlocks; Distinct removes repeated ids, and ids
            // the config cannot resolve are dropped by the null filter.
            _garage = Campaign.StartingCars
                .Concat(Campaign.Unlocks.Where(u => u.Kind == "voiture").Select(u => u.Value))
                .Distinct().Select(_context.Config.FindCar).Where(car => car != null).ToArray();

            _audio = UiAudio.Create(transform, _context.Sounds);
            if (CarPreviewStage.Supported)
            {
                // One preview texture per possible local player; when previews are unsupported
                // _previews stays null and every use checks for it.
                _previews = CarPreviewStage.Create(transform, _context.LocalPlayers.MaxPlayers, 640, 400, UiFactory.PanelDark);
            }
            _screen = new GameObject("Lobby").AddComponent<LobbyScreen>();
            _screen.transform.SetParent(transform, false);
            _screen.Initialize(_context.LocalPlayers, _touch, slot => _previews != null ? _previews.Texture(slot) : null,
                FillHome, FillCard, FillOptions);
            _screen.BackPressed += Back;
            _screen.StartPressed += StartRace;
            _screen.EntrySubmitPressed += SubmitEntry;
            _screen.EntryCancelPressed += CloseEntry;
            _screen.EntryTextPressed += ShowKeyboard;
            _screen.VideosPressed += ShowVideos;
            _context.LocalPlayers.PlayerJoined += OnJoined;
            _context.LocalPlayers.PlayerLeft += OnLeft;
            // Hooks the network race start and the local ready/loadout callbacks before any player
            // acts.
            JoinOnline();
            if (Keyboard.current != null)
            {
                // Typed characters feed whichever entry is open; removed again in OnDestroy.
                Keyboard.current.onTextInput += OnText;
            }
            // The track must be shown before the first stage, and the campaign and account parts
            // start last, once the screen exists.
            ShowTrack();
            Show(LobbyStage.Home);
            StartCampaign();
            StartAccount();
        }

        void FillHome(MenuList home)
        {
            home.Add("Course rapide", validate: () => Show(LobbyStage.Garage), icon: UiIcon.QuickRace);
            home.Add("Campagne", validate: ShowCups, icon: UiIcon.Campaign);
            home.Add("Atelier", validate: ShowWorkshop, icon: UiIcon.Workshop);
            FillOnline(home);
            // Each step changes the volume by 0.1 and is saved at once, so a quit right after
            // still keeps it.
            home.Add("Effets sonores", () => Percent(SoundSettings.PlayerEffects), step => { SoundSettings.PlayerEffects += step * 0.1f; PlayerPrefs.Save(); });
            home.Add("Musique", () => Percent(SoundSettings.PlayerMusic), step => { SoundSettings.PlayerMusic += step * 0.1f; PlayerPrefs.Save(); });
            home.Add("Graphismes", () => GraphicsQuality.Label, GraphicsQuality.Step);
            home.Add("Vibrations", () => Haptics.Label, _ => Haptics.Toggle(), visible: () => Haptics.Supported);
            home.Add("Aide au pilotage", () => DrivingAid.Label, DrivingAid.Step);
            home.Add("Volant tactile", () => SteeringSensitivity.Label, SteeringSensitivity.Step, visible: () => _touch);
            FillAccount(home);
            home.Add("Bug ou demande", validate: OpenFeedback, icon: UiIcon.Bug);
            home.Add("Quitter", validate: Application.Quit, icon: UiIcon.Quit);
        }

        void FillCard(int slot, MenuList card)
        {
            // Looked up on every call, since the player in a slot can leave or change while the
            // card exists.
            Participant Of() => _context.LocalPlayers.GetBySlot(slot)?.Participant;
            // Once a player is ready, car, paint and name are locked until they are unready again.
            bool Free() => !_ready[slot];
            // Cycles only through garage cars the player owns; Choose then saves the choice and
            // tells the network.
            card.Add("Voiture", () => _context.CarFor(Of()?.CarId).DisplayName, step => Choose(slot, p =>
                p.CarId = Next(_garage.Where(c => _context.Progress.HasCar(c.Id)).Select(c => c.Id).ToArray(), p.CarId, step)),
                enabled: Free, icon: UiIcon.Car);
            card.Add("Peinture", () => Liveries.Get(Of()?.LiveryIndex ?? 0).Name, step => Choose(slot, p =>
                p.LiveryIndex = Next(Enumerable.Range(0, Liveries.All.Length).Where(_context.Progress.HasLivery).ToArray(), p.LiveryIndex, step)),
                enabled: Free, icon: UiIcon.Paint);
            card.Add("Nom", () => Of()?.DisplayName, validate: () => OpenName(slot), enabled: Free, icon: UiIcon.Name);
            card.Add("Prêt", () => _ready[slot] ? "oui" : "non", validate: () => SetReady(slot, !_ready[slot]), icon: UiIcon.Ready);
        }

        void FillOptions(MenuList options)
        {
            options.Add("Ambiance", () => _context.Config.ThemeFor(_seed)?.DisplayName, step =>
            {
                var owned = Enumerable.Range(0, _context.Config.ThemeCount).Where(_context.Progress.HasTheme).ToArray();
                // Cycles only through owned themes; the theme index is stored in the seed as a
                // byte.
                _seed = _seed.WithTheme((byte)Next(owned, _seed.Params.Theme, step));
                _audio.Play(UiSound.Theme);
                ShowTrack();
            }, icon: UiIcon.Theme);
            // ◄ ► tire un nouveau circuit, Valider en fait taper le code.
            options.Add("Circuit", () => _seed.ToCode(), _ =>
            {
                // Left and right roll a whole new circuit but keep the current theme.
                _seed = _context.NewSeed().WithTheme(_seed.Params.Theme);
                _audio.Play(UiSound.Reroll);
                ShowTrack();
            }, () => Open(new JoinCodeEntry(), null, -1), icon: UiIcon.Track);
            // Clamped, not wrapped: at 9 laps a right step stays at 9.
            options.Add("Tours", () => _rules.Laps.ToString(), step => _rules.Laps = Mathf.Clamp(_rules.Laps + step, MinLaps, MaxLaps), icon: UiIcon.Laps);
            // Each option rebuilds the whole tuning through Tune, keeping the two values it does
            // not change.
            options.Add("Difficulté", () => _tuning.Level.Label(), step => Tune(Next(DifficultyLevels.Choices, _tuning.Level, step), _tuning.HumanCatchUp, _tuning.Power), icon: UiIcon.Difficulty);
            options.Add("Coup de pouce", () => _tuning.HumanCatchUp ? "oui" : "non", _ => Tune(_tuning.Level, !_tuning.HumanCatchUp, _tuning.Power), icon: UiIcon.CatchUp);
            options.Add("Puissance", () => $"Classe {_tuning.Power * 100f:0}", step => Tune(_tuning.Level, _tuning.HumanCatchUp, Next(_context.Progress.PowerClasses().ToArray(), _tuning.Power, step)), icon: UiIcon.Power);
            options.Add("Objets", () => _rules.Items ? "oui" : "non", _ => _rules.Items = !_rules.Items, icon: UiIcon.ItemEmpty);
            options.Add("Démarrer", validate: StartRace, icon: UiIcon.Play);
        }

        void Update()
        {
            // The form reads the keyboard itself, so only gamepads are passed to it and nothing
            // else in the lobby runs.
            if (FeedbackOpen)
            {
                DriveFeedback();
                return;
            }
            // La page Amis, par-dessus, prend les touches.
            if (FriendsOverlay.IsOpen) return;
            var players = _context.LocalPlayers;
            // An entry is open when either a name or a code entry exists.
            bool typing = _name != null || _code != null;
            // Runs before the typing check, so the online roster and host settings stay in sync
            // while a name or code is typed.
            UpdateOnline();
            // On prend ou quitte une place au garage seulement, et pas en tapant un nom.
            players.AcceptJoins = _stage == LobbyStage.Garage && !typing;
            if (typing)
            {
                UpdateEntry();
                return;
            }
            if (_stage == LobbyStage.Garage)
            {
                // Chacun mène sa carte avec ses commandes, à partir de l'image qui suit son arrivée.
                foreach (var player in players.Players.ToArray())
                {
                    // Iterates a snapshot of the players, so the list can change during the loop
                    // without breaking it.
                    if (_joinedAt[player.Slot] < Time.frameCount) Drive(_screen.CardMenu(player.Slot), Gestures(player));
                }
                // With nobody seated, a back press from any device returns to Home.
                if (players.Players.Count == 0 && Gestures(null).back) Back();
                _screen.RefreshGarage(p => _context.CarFor(p.Participant.CarId), _garage, slot => _ready[slot],
                    "Appuie sur une touche (ZQSD ou flèches) ou un bouton de manette pour rejoindre");
                // Empty slots get a null car, which clears their preview.
                for (int slot = 0; _previews != null && slot < players.MaxPlayers; slot++)
                {
                    var participant = players.GetBySlot(slot)?.Participant;
                    _previews.Show(slot, participant != null ? _context.CarFor(participant.CarId) : null, participant?.LiveryIndex ?? 0);
                }
            }
            else
            {
                // Outside the garage all devices share one list; the campaign gets first use of
                // the gestures, and Home and Options are driven only if it declines them.
                var gestures = Gestures(null);
                if (gestures.back) Back();
                else if (!DriveCampaign(gestures)) Drive(_stage == LobbyStage.Home ? _screen.Home : _screen.Options, gestures);
            }
            _screen.Refresh();
        }

        /// <summary>
        /// A null list is skipped; the confirm sound plays only when the list reports that
        /// validation did something.
        /// </summary>
        void Drive(MenuList list, (int move, int step, bool validate, bool back) gestures)
        {
            if (list == null) return;
            if (gestures.move != 0) list.Move(gestures.move);
            if (gestures.step != 0) list.StepValue(gestures.step);
            if (gestures.validate && list.Validate()) _audio.Play(UiSound.Confirm);
        }

        /// <summary>
        /// Les gestes de menu d'un joueur sur ses commandes (déplacer, régler, valider, retour) ;
        /// sans joueur, ceux de tous les claviers et manettes, pour une liste commune.
        /// </summary>
        internal static (int move, int step, bool validate, bool back) Gestures(LocalPlayer player)
        {
            // One flag per gesture, in the key-table order; the helpers OR into it, so any source
            // pressing a gesture sets it.
            var pressed = new bool[6];
            void Keys(Key[][] keys)
            {
                var keyboard = Keyboard.current;
                for (int i = 0; keyboard != null && i < keys.Length; i++)
                    pressed[i] |= keys[i].Any(key => keyboard[key].wasPressedThisFrame);
            }
            void Pad(Gamepad pad)
            {
                if (pad == null) return;
                ButtonControl[] buttons = { pad.dpad.up, pad.dpad.down, pad.dpad.left, pad.dpad.right, pad.buttonSouth, pad.buttonEast };
                for (int i = 0; i < buttons.Length; i++) pressed[i] |= buttons[i].wasPressedThisFrame;
            }
            // No player merges both keyboard halves and every gamepad; a player reads only their
            // own scheme, and any other scheme leaves all flags false.
            switch (player?.Scheme)
            {
                case null:
                    Keys(LeftKeys);
                    Keys(RightKeys);
                    foreach (var pad in Gamepad.all) Pad(pad);
                    break;
                case ControlSchemes.KeyboardLeft: Keys(LeftKeys); break;
                case ControlSchemes.KeyboardRight: Keys(RightKeys); break;
                case ControlSchemes.Gamepad: Pad((player.Input as GamepadInputSource)?.Device); break;
            }
            // Example: only up pressed gives Axis(0, 1) = 0 - 1 = -1; pressing both directions
            // cancels to 0.
            int Axis(int minus, int plus) => (pressed[plus] ? 1 : 0) - (pressed[minus] ? 1 : 0);
            return (Axis(0, 1), Axis(2, 3), pressed[4], pressed[5]);
        }

        void Show(LobbyStage stage)
        {
            _stage = stage;
            // Home gets an empty title.
            _screen.ShowStage(stage, stage == LobbyStage.Garage ? "Garage" : stage == LobbyStage.Options ? "Course rapide"
                : stage == LobbyStage.Cups ? "Campagne" : stage == LobbyStage.Workshop ? "Atelier" : "");
            _screen.ShowHint(stage == LobbyStage.Garage
                ? "Chacun ses commandes : haut/bas, gauche/droite, Espace, Entrée ou A pour valider · Maintenir Échap, Retour arrière ou B : quitter sa place"
                : "Haut/bas : choisir · Gauche/droite : changer · Entrée : valider" + (stage == LobbyStage.Home ? "" : " · Échap : retour"));
        }

        /// <summary>
        /// The campaign handles back first; from Options every ready flag is cleared so players
        /// confirm again in the garage, and from Home nothing happens.
        /// </summary>
        void Back()
        {
            if (BackFromCampaign()) return;
            if (_stage == LobbyStage.Options)
            {
                Array.Clear(_ready, 0, _ready.Length);
                Show(LobbyStage.Garage);
            }
            else if (_stage == LobbyStage.Garage)
            {
                Show(LobbyStage.Home);
            }
        }

        void OnJoined(LocalPlayer player)
        {
            _ready[player.Slot] = false;
            _joinedAt[player.Slot] = Time.frameCount;
            _audio.Play(UiSound.Join);
        }

        void OnLeft(LocalPlayer player)
        {
            _ready[player.Slot] = false;
            _audio.Play(UiSound.Leave);
        }

        /// <summary>
        /// A slot without a player is ignored; otherwise the change is remembered in the context
        /// and announced to the network.
        /// </summary>
        void Choose(int slot, Action<Participant> change)
        {
            var player = _context.LocalPlayers.GetBySlot(slot);
            if (player == null) return;
            change(player.Participant);
            _context.Remember(player.Participant);
            _context.Net.LocalPlayersChanged();
        }

        /// <summary>Quand tous les joueurs sont prêts, on passe aux options de la course.</summary>
        void SetReady(int slot, bool ready)
        {
            _ready[slot] = ready;
            _context.Net.LocalPlayersChanged();
            var players = _context.LocalPlayers.Players;
            if (players.Count > 0 && players.All(p => _ready[p.Slot]))
            {
                // Une épreuve de campagne attendait les joueurs : elle part.
                if (_pendingEvent != null) StartEvent(_pendingEvent);
                else Show(LobbyStage.Options);
            }
        }

        void Tune(DifficultyLevel level, bool catchUp, float power)
        {
            // « Auto » part de son niveau de départ, puis suit les résultats (voir RaceBootstrap).
            float bots = level != DifficultyLevel.Auto ? (byte)level
                : _tuning.Level == DifficultyLevel.Auto ? _tuning.BotLevel : AdaptiveDifficulty.Start;
            _tuning = new RaceTuning(level, bots, catchUp, power);
        }

        static T Next<T>(T[] choices, T current, int step)
        {
            // Empty choices leave the value unchanged, and a current value not in the list counts
            // as index 0.
            if (choices.Length == 0) return current;
            int at = Math.Max(0, Array.IndexOf(choices, current));
            // Wraps both ways: with 3 choices, at 0 and step -1, (-1 % 3 + 3) % 3 = 2, the last
            // one.
            return choices[((at + step) % choices.Length + choices.Length) % choices.Length];
        }

        /// <summary>
        /// Example: 0.7 becomes "70 %".
        /// </summary>
        static string Percent(float volume) => $"{Mathf.RoundToInt(volume * 100f)} %";

        void ShowTrack()
        {
            var config = _context.Config;
            _screen.ShowTrack(config.TrackPrefab.PreviewLayout(_seed, config.ThemeFor(_seed)), _seed.ToCode());
        }

        void StartRace()
        {
            // « Démarrer » se montre aussi sans joueur : il ne part alors pas.
            if (_context.LocalPlayers.Players.Count == 0) return;
            _context.CurrentEvent = null;
            // Online, StartNetRace returns true whether the host launched the race or a client
            // waits for the host's start.
            if (StartNetRace()) return;
            _context.Race = new RaceSetup(_seed, _rules) { Tuning = _tuning };
            AppContext.Load(RaceBootstrap.Scene);
        }

        // --- Saisie d'un nom ou d'un code de circuit ---------------------------------------

        void OpenName(int slot)
        {
            var participant = _context.LocalPlayers.GetBySlot(slot)?.Participant;
            if (participant != null) Open(null, new NameEntry(participant.DisplayName), slot);
        }

        /// <summary>
        /// As called here, exactly one of code and name is set; the previous error is cleared and
        /// the on-screen keyboard is offered.
        /// </summary>
        void Open(JoinCodeEntry code, NameEntry name, int slot)
        {
            _code = code;
            _name = name;
            _nameSlot = slot;
            _entryError = null;
            ShowKeyboard();
        }

        /// <summary>Le clavier à l'écran, pour qui n'a que le doigt ou la souris.</summary>
        void ShowKeyboard()
        {
            // The on-screen keyboard is for touch or pointer use only; keyboard-only play types
            // through OnText.
            if (!_touch && !PointerTarget.Enabled) return;
            var keys = _screen.ShowGameKeyboard(_name != null ? GameKeyboard.Layout.Name : GameKeyboard.Layout.Code);
            if (keys == _keys) return;
            _keys = keys;
            keys.Typed += OnText;
            keys.Erased += () => { _name?.Backspace(); _code?.Backspace(); };
            keys.Pasted += text => { _name?.Paste(text); _code?.Paste(text); };
            keys.Submitted += SubmitEntry;
            // The native keyboard starts with the current text, which UpdateEntry then pastes back
            // each frame.
            keys.SystemKeyboardWanted += () => _system = TouchScreenKeyboard.Open(_name?.Text ?? _code?.Text ?? "");
        }

        /// <summary>
        /// Only the open entry is non-null, so each character reaches just one of them.
        /// </summary>
        void OnText(char c)
        {
            _name?.Type(c);
            _code?.Type(c);
        }

        void UpdateEntry()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.backspaceKey.wasPressedThisFrame)
            {
                _name?.Backspace();
                _code?.Backspace();
            }
            if (_system != null)
            {
                _name?.Paste(_system.text);
                _code?.Paste(_system.text);
                var status = _system.status;
                if (status != TouchScreenKeyboard.Status.Visible) _system = null;
                // Done submits; any other status other than Visible just drops the native keyboard
                // and leaves the entry open.
                if (status == TouchScreenKeyboard.Status.Done) SubmitEntry();
            }
            if (keyboard != null && (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)) SubmitEntry();
            else if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) CloseEntry();
            // Enter or Escape may have closed the entry just above; in that case nothing is drawn.
            if (_name == null && _code == null) return;
            _screen.ShowEntry(_name != null ? "Ton nom" : _joining ? "Adresse de l'hôte ou code de la partie" : "Code du circuit", _name?.Text ?? _code.Text, _entryError,
                _touch ? "" : "Entrée : valider · Échap : annuler");
        }

        void SubmitEntry()
        {
            // A host address being entered is handled by the network part; failures there keep the
            // entry open with its error.
            if (SubmitJoin()) return;
            if (_code != null)
            {
                // An unparsable code keeps the entry open with an error message; a valid one
                // replaces the seed and redraws the track.
                if (!TrackSeed.TryParse(_code.Text, out var seed))
                {
                    _entryError = "Ce code ne donne aucun circuit : il a la forme RD3-xxxx-xxxx-xxxx-x";
                    return;
                }
                _seed = seed;
                ShowTrack();
            }
            // Un nom vide rend à la place son nom d'origine.
            var name = _name;
            if (name != null) Choose(_nameSlot, p => p.DisplayName = name.Submit() ?? PlayerNames.Default(_nameSlot));
            CloseEntry();
        }

        /// <summary>
        /// Also ends join mode and hides both the entry prompt and the game keyboard.
        /// </summary>
        void CloseEntry()
        {
            _name = null;
            _code = null;
            _joining = false;
            _system = null;
            _screen.ShowEntry(null, null, null, null);
            _screen.ShowGameKeyboard(null);
        }

        void OnDestroy()
        {
            // Start may not have run before destruction.
            if (_context == null) return;
            // Stops accepting joins and detaches the handlers Start added to the players, network
            // and keyboard, so none of them call into a destroyed lobby.
            _context.LocalPlayers.AcceptJoins = false;
            _context.LocalPlayers.PlayerJoined -= OnJoined;
            _context.LocalPlayers.PlayerLeft -= OnLeft;
            _context.Net.RaceStartReceived -= StartOnline;
            if (Keyboard.current != null) Keyboard.current.onTextInput -= OnText;
        }
    }
}
