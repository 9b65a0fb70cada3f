/*
 * Builds a code-made HUD canvas holding one PlayerHud per split-screen view, a shared standings
 * panel, a centre banner and a hidden frame-rate readout, then refreshes them each frame.
 * Initialize must run first, because Update and Rebuild read the director, split controller and
 * canvas it stores. It subscribes Rebuild to the split controller's ViewsChanged event and calls
 * it once, so the HUD set always follows the current views. Ghost settings from ShowGhost are kept
 * in fields so each rebuild reapplies them to the new PlayerHud objects, and OnDestroy removes the
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.Input;
using ZaltaRel.Race;
using ZaltaRel.Presentation;
using TMPro;
using UnityEngine;

namespace ZaltaRel.UI
{
    /// <summary>
    /// Minimal prototype-debug HUD: speedometer + item slot + status row plus a shared top bar (ranking or
    /// mission objective). Built in code.
    /// </summary>
    public sealed class HudRoot : MonoBehaviour
    {
        private readonly List<PlayerHud> _huds = new List<PlayerHud>();
        private RaceDirector _director;
        private SplitScreenController _split;
        private ZaltaRel.Players.LocalPlayerManager _players;
        private Canvas _canvas;
        private TextMeshProUGUI _shared;
        private TextMeshProUGUI _banner;
        private TextMeshProUGUI _fps;
        /// <summary>
        /// Seeded with 1/60 s so the first readings show about 60 rather than dividing by zero.
        /// </summary>
        private float _smoothedDelta = 1f / 60f;
        private TouchDriveControls _touch;

        public IReadOnlyList<PlayerHud> Huds => _huds;

        /// <summary>Text shown when the race has no viewport.</summary>
        public string EmptyMessage { get; set; } = "";

        public void Initialize(RaceDirector director, SplitScreenController split,
            ZaltaRel.Players.LocalPlayerManager players, TouchDriveControls touch = null)
        {
            _touch = touch;
            _director = director;
            _split = split;
            _players = players;

            // Every later element is parented under this canvas, so Rebuild and the banner depend
            // on it existing.
            _canvas = UiFactory.Canvas("HUD", 10, transform, false);

            // The status banner sits in the middle of the screen.
            _banner = UiFactory.Text("Bandeau", _canvas.transform, "", 34f, TextAlignmentOptions.Center,
                new Vector2(0.1f, 0.45f), new Vector2(0.9f, 0.55f), UiFactory.Secondary);

            _fps = UiFactory.Text("Images par seconde", _canvas.transform, "", 26f,
                TextAlignmentOptions.TopRight, new Vector2(0.4f, 0.94f), new Vector2(0.6f, 0.995f), Color.yellow);
            _fps.enabled = false;

            // Subscribed before the first Rebuild call, so any later layout change also rebuilds
            // the HUDs.
            split.ViewsChanged += Rebuild;
            Rebuild();
        }

        /// <summary>
        /// Last ghost settings, kept so Rebuild can hand them to HUDs created after ShowGhost was
        /// called.
        /// </summary>
        private string _ghostDriver;
        private string _ghostLine;
        private Func<float, float, float?> _ghostDelta;

        public void ShowGhost(string driver, Func<float, float, float?> delta, string line = null)
        {
            _ghostDriver = driver;
            _ghostLine = line;
            _ghostDelta = delta;
            foreach (var hud in _huds) hud.ShowGhost(driver, delta, line);
        }

        private void Rebuild()
        {
            // Old HUDs are destroyed and recreated rather than matched to views, so any per-HUD
            // state other than the ghost settings is lost on each layout change.
            foreach (var hud in _huds) Destroy(hud.gameObject);
            _huds.Clear();
            foreach (var view in _split.Views)
                _huds.Add(PlayerHud.Create(_canvas.transform, view, _director, _players, _touch));
            foreach (var hud in _huds) hud.ShowGhost(_ghostDriver, _ghostDelta, _ghostLine);

            // The text's parent is the holder rect created with it, so destroying the parent
            // removes the whole panel.
            if (_shared != null) Destroy(_shared.transform.parent.gameObject);
            _shared = null;
            if (_split.TryGetSharedPanel(out var panel))
            {
                // The ranking sits on the shared panel left over beside the viewports.
                var holder = UiFactory.Rect("Panneau partagé", _canvas.transform,
                    new Vector2(panel.X, panel.Y), new Vector2(panel.X + panel.Width, panel.Y + panel.Height));
                _shared = UiFactory.Text("Classement", holder, "", 30f,
                    TextAlignmentOptions.TopLeft, new Vector2(0.08f, 0.05f), new Vector2(0.92f, 0.92f));
            }
        }

        private void Update()
        {
            _banner.text = _split.Views.Count == 0 ? EmptyMessage : "";
            UpdateFrameRate();
            // The banner and frame rate are still updated above this point; only the standings
            // wait for a shared panel and race progress.
            if (_shared == null || _director.Progress == null) return;

            var lines = _director.Progress.Standings.Select(p =>
            {
                // A standing with no binding gets white text and an empty name, because the
                // null-conditional leaves participant null.
                var participant = _director.BindingOf(p.Id)?.Participant;
                var color = participant != null && participant.Kind == ParticipantKind.LocalHuman
                    ? "#FF52A0"
                    : "#FFFFFF";
                return $"<color={color}>{p.Rank}. {participant?.DisplayName}</color>";
            });
            _shared.text = "<b>Classement</b>\n" + string.Join("\n", lines);
        }

        /// <summary>
        /// F3 toggles the frame-rate readout. Off by default: it is tooling, not a ship-time HUD element.
        /// </summary>
        private void UpdateFrameRate()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null && keyboard.f3Key.wasPressedThisFrame) _fps.enabled = !_fps.enabled;
            // Unscaled time keeps the readout independent of the time scale. It smooths 5% per
            // frame: from 1/60 s, one 1/30 s frame moves it to about 0.0175 s, reading 57. It
            // keeps smoothing while hidden, so the value is settled when F3 shows it.
            _smoothedDelta = Mathf.Lerp(_smoothedDelta, Time.unscaledDeltaTime, 0.05f);
            if (_fps.enabled) _fps.text = $"{1f / _smoothedDelta:0} i/s · {_split.Views.Count} vue(s)";
        }

        private void OnDestroy()
        {
            // Without this, the split controller would keep calling Rebuild on a destroyed
            // component.
            if (_split != null) _split.ViewsChanged -= Rebuild;
        }
    }
}
