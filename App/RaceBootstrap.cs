/*
 * Builds the race scene from the setup chosen in the lobby, or from a fresh seed if there is none,
 * and hands a pending highlight reel to the replay viewer instead. Start builds the world and
 * attaches the race record, the replay and the leaderboard. It creates pause and results and wires
 * the touch buttons, then starts the race. Update sends input to the results screen, the pause
 * menu or respawn requests, in that priority. At the results phase, OnPhase rewards the first
 * local player, retunes "Auto" difficulty and saves. Every exit goes through Leave, which restores
 * time scale and closes the record.
 */
using System;
using System.IO;
using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.Metrics;
using ZaltaRel.Net;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace ZaltaRel.App
{
    /// <summary>
    /// Bootstrap de la course : le circuit et la grille choisis au lobby, la pause (Échap, Start,
    /// le bouton tactile), et à l'arrivée les résultats, d'où l'on repart sur un nouveau circuit ou
    /// au lobby. Le relevé de la course est écrit dans un fichier.
    /// </summary>
    public sealed partial class RaceBootstrap : MonoBehaviour
    {
        /// <summary>Le nom de la scène de course.</summary>
        public const string Scene = "Race";

        AppContext _context;
        RaceSetup _setup;
        RaceWorld _world;
        RaceRecorder _recorder;
        PauseMenu _pause;
        ResultsScreen _results;

        public RaceWorld World => _world;
        public ResultsScreen Results => _results;

        void Start()
        {
            _context = AppContext.EnsureExists();
            new GameObject("EventSystem", typeof(EventSystem)).transform.SetParent(transform, false);
            _context.LocalPlayers.AcceptJoins = false;
            // WatchReel turns this component off, so Update never runs on this path, where
            // _results and _pause stay null.
            if (_context.Reel != null)
            {
                WatchReel();
                return;
            }
            // The setup is written back into the context, so "Recommencer" (Leave(Scene)) replays
            // the same track and rules, while Rematch replaces it first.
            _setup = _context.Race ??= new RaceSetup(_context.NewSeed(), new RaceRules());
            // Une course en réseau passe par son raccord : la grille et le départ viennent de l'hôte.
            var net = _context.Net;
            _world = RaceWorld.Build(_context, _setup, transform, link: net.InRace ? NetRaceLink.Create(transform, net) : null);
            // Paired with the removal in OnDestroy, so the handler is dropped when the scene goes.
            net.LobbyRequested += ToLobby;
            var campaignEvent = _context.CurrentEvent;
            // Easing scales with the event's misses: three misses give three times EasingStep.
            _recorder = RaceRecorder.Attach(_world.Director, new RaceRecorderInfo
            {
                GameVersion = Application.version,
                Platform = Application.platform.ToString(),
                Mode = campaignEvent != null ? "campagne" : "rapide",
                Theme = _world.Theme != null ? _world.Theme.DisplayName : null,
                Event = campaignEvent?.Id,
                EventKind = campaignEvent?.Kind.ToString(),
                EventLevel = campaignEvent != null ? _setup.Tuning.BotLevel : null,
                Form = campaignEvent != null ? _context.Progress.Form : null,
                Easing = campaignEvent != null ? CampaignProgress.EasingStep * _context.Progress.MissesOf(campaignEvent.Id) : null,
                InputOf = p => _context.LocalPlayers.Players.FirstOrDefault(l => l.Participant == p)?.Scheme,
            });
            // Each completed record is written to disk as JSON by Save.
            _recorder.Completed += Save;
            // RecordReplay must come first: it sets _replays, which the leaderboard handler reads
            // at the results phase to attach the ghost.
            RecordReplay();
            RaceLeaderboard();

            // On touch, campaign results get no help line.
            bool touch = _context.TouchInput != null;
            _pause = PauseMenu.Create(transform, touch);
            _results = new GameObject("Résultats").AddComponent<ResultsScreen>();
            _results.transform.SetParent(transform, false);
            // Une épreuve de campagne se rejoue telle quelle, mène à la suivante ou revient à sa coupe.
            if (campaignEvent != null) _results.Initialize(touch, RetryEvent, () => Leave("Lobby"), "Campagne", touch ? null : CampaignHelp, "Rejouer",
                UiAudio.Create(transform, _context.Sounds), replay: WatchReplay, next: NextEvent);
            else _results.Initialize(touch, Rematch, () => Leave("Lobby"), audio: UiAudio.Create(transform, _context.Sounds),
                replay: WatchReplay);
            if (_world.TouchControls != null)
            {
                _world.TouchControls.PausePressed += OpenPause;
                _world.TouchControls.RespawnPressed += () => _world.Director.RequestRespawn(TouchParticipant().Id);
            }
            _world.Director.PhaseChanged += OnPhase;
            _world.Director.StartRace();
            if (campaignEvent != null) WatchNemesis();
        }

        void Update()
        {
            var gestures = LobbyBootstrap.Gestures(null);
            // While results are shown, pause and respawn input is ignored. Validate continues the
            // campaign if an event is running, otherwise it starts a rematch.
            if (_results.IsShown)
            {
                ShowReplayStatus();
                // Valider : revanche sur un nouveau circuit, ou en campagne l'épreuve suivante · Annuler : retour au lobby.
                if (gestures.validate && _context.CurrentEvent != null) ContinueCampaign();
                else if (gestures.validate) Rematch();
                else if (gestures.back) Leave("Lobby");
                return;
            }
            // Escape or Start on any connected pad both open and close the pause.
            bool pause = Keyboard.current is { escapeKey: { wasPressedThisFrame: true } }
                || Gamepad.all.Any(pad => pad.startButton.wasPressedThisFrame);
            if (_pause.IsOpen)
            {
                // The same pause press or Back resumes, so the menu toggles.
                if (pause || gestures.back) Resume();
                else if (gestures.move != 0) _pause.Move(gestures.move);
                else if (gestures.validate) _pause.Validate();
            }
            else if (pause)
            {
                OpenPause();
            }
            foreach (var player in _context.LocalPlayers.Players)
            {
                // R, Entrée ou Y, comme le HUD l'indique : remis sur la piste.
                if (player.Input is ZaltaRel.Input.PlayerInputSource { RespawnPressed: true }) _world.Director.RequestRespawn(player.Participant.Id);
            }
            if (_world.TouchControls != null)
            {
                // The touch respawn button only appears while that player's car needs it.
                _world.TouchControls.ShowRespawn(_world.Director.BindingOf(TouchParticipant().Id)?.NeedsRespawn == true);
            }
        }

        Participant TouchParticipant() => _context.LocalPlayers.Players.First(p => p.Input == _context.TouchInput).Participant;

        void OpenPause()
        {
            // No pause over the results. Time is frozen at 0 until Resume, Leave or OnDestroy puts
            // it back to 1.
            if (_pause.IsOpen || _results.IsShown) return;
            Time.timeScale = 0f;
            _pause.Open(_setup.Seed.ToCode(),
                ("Reprendre", Resume, UiIcon.Play),
                ("Recommencer", () => Leave(Scene), UiIcon.Restart),
                ("Retour au lobby", () => Leave("Lobby"), UiIcon.Home));
        }

        void Resume()
        {
            _pause.Close();
            Time.timeScale = 1f;
        }

        /// <summary>À l'arrivée : le classement, les étoiles et la ferraille du premier joueur.</summary>
        void OnPhase(RacePhase phase)
        {
            if (phase != RacePhase.Results) return;
            var director = _world.Director;
            _results.Show(director);
            // Only the first local player, by slot, gets stars, scrap and reward. Without one,
            // only the standings show.
            var me = _context.LocalPlayers.Players.OrderBy(p => p.Slot).FirstOrDefault()?.Participant;
            var progress = me != null ? director.Progress.Get(me.Id) : null;
            if (progress == null) return;
            // The scrap summary is nullable and passed by ref, so RecordEvent can add the nemesis
            // and finale bonuses before Earn below.
            var scrap = director.Scrap?.Summary(me.Id, progress.Rank, progress.Finished);
            // Quick races get stars from rank alone. Under three stars, the rank needed for the
            // next star is shown.
            int stars = CampaignStars.ForRank(progress.Rank, progress.Finished);
            _results.ShowReward(_context.CurrentEvent != null ? RecordEvent(me, progress, ref scrap) : new RaceReward
            {
                Stars = stars,
                Time = director.FinishTime(me.Id),
                Rank = progress.Rank,
                NextStarRank = stars < 3 ? CampaignStars.RankFor(stars + 1) : null,
            });
            if (scrap is { } summary)
            {
                _context.Arsenal.Earn(summary.Total);
                _results.ShowScrap(summary.Describe());
            }
            // The label agrees with the count: 1 gives "Atelier : 1 achat possible", 3 gives
            // "Atelier : 3 achats possibles". The button is only active above zero.
            int affordable = _context.Arsenal.AffordableCount();
            _results.ShowWorkshop(affordable > 0 ? "Atelier : " + affordable + (affordable > 1 ? " achats possibles" : " achat possible") : "Atelier",
                affordable > 0, () => { _context.OpenWorkshop = true; Leave("Lobby"); });
            // « Auto » suit la place du joueur pour la course suivante.
            if (_setup.Tuning.Level == DifficultyLevel.Auto)
            {
                // _setup is the same object as _context.Race, so the new bot level carries to
                // "Recommencer" and to Rematch, which copies Tuning.
                var tuning = _setup.Tuning;
                _setup.Tuning = new RaceTuning(tuning.Level, AdaptiveDifficulty.Next(tuning.BotLevel, progress.Rank, director.Bindings.Count),
                    tuning.HumanCatchUp, tuning.Power);
            }
            // Saved after the arsenal has earned the scrap.
            _context.Save();
        }

        /// <summary>La revanche : les mêmes règles sur un nouveau circuit du même thème.</summary>
        void Rematch()
        {
            // Keeps the theme, rules and tuning, but takes a new seed.
            _context.Race = new RaceSetup(_context.NewSeed().WithTheme(_setup.Seed.Params.Theme), _setup.Rules) { Tuning = _setup.Tuning };
            Leave(Scene);
        }

        void Leave(string scene)
        {
            Time.timeScale = 1f;
            // An unfinished record is closed as an abandon before the scene changes.
            if (!_recorder.IsFinished) _recorder.Finish("abandon");
            // En réseau, on ne quitte la course que pour le salon ; l'hôte y ramène tout le monde.
            if (_context.Net.InRace)
            {
                // Any target becomes the lobby. Only the host sends everyone back, and clients
                // follow through LobbyRequested.
                scene = "Lobby";
                if (_context.Net.IsHost) _context.Net.ReturnToLobby();
            }
            AppContext.Load(scene);
        }

        void ToLobby() => Leave("Lobby");

        static void Save(RaceRecord record)
        {
            // Records go to a "courses" folder under persistentDataPath, one file per record Id.
            // CreateDirectory does nothing if the folder exists.
            var folder = Path.Combine(Application.persistentDataPath, "courses");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, record.Id + ".json");
            File.WriteAllText(path, record.ToJson());
            Debug.Log("Relevé de la course : " + path);
        }

        void OnDestroy()
        {
            // La pause ne survit pas à la scène.
            Time.timeScale = 1f;
            // The context may be null if destruction comes before Start.
            if (_context != null) _context.Net.LobbyRequested -= ToLobby;
        }
    }
}
