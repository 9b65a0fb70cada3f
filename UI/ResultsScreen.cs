/*
 * Builds and runs the race results panel. Initialize must run first: it builds a canvas with its
 * texts, three star slots, a hidden unlock card and, when touch or a mouse is in use, a row of
 * launcher buttons wired to the given callbacks, and it leaves the canvas disabled. Show fills the
 * standings table from a RaceDirector and enables the canvas. ShowReward fills the time, objective
 * and gain lines, then starts a coroutine that lights the stars one by one and afterwards the
 * unlock card. The video, standing and workshop rows are created the first time they are asked for
 * and are hidden by empty text; the text properties let a test read what is on screen without
 * rendering.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ZaltaRel.Race;
using ZaltaRel.Presentation;
using ZaltaRel.Input;

namespace ZaltaRel.UI
{
    /// <summary>The numbers behind a race result: stars, time, rank, the next objective, the stars gained,
    /// the boss line and the unlocks.</summary>
    public sealed class RaceReward
    {
        /// <summary>
        /// Count of earned stars. Reveal lights slot i when i &lt; Stars, so a value above 3 lights
        /// all three slots and a value of 0 or less lights none.
        /// </summary>
        public int Stars;
        /// <summary>
        /// Null means the player did not finish in time, and ShowReward shows "Pas arrivé à temps"
        /// in place of rank and time.
        /// </summary>
        public float? Time;
        public bool Record;
        public int Rank;
        /// <summary>
        /// Read only when Objective is null; it builds the "next star" line around Stars + 1.
        /// </summary>
        public int? NextStarRank;
        public string Objective;
        public bool Solo;
        /// <summary>
        /// Only a positive value produces the gain line, and that line also quotes Total.
        /// </summary>
        public int Gained;
        public int Total;
        public string BossLine;
        /// <summary>
        /// Starts as an empty array because ShowReward and Reveal read Count with no null check, so
        /// this must stay non-null.
        /// </summary>
        public IReadOnlyList<string> Unlocks = System.Array.Empty<string>();
    }

    /// <summary>
    /// Tableau d'arrivée (classement + étoiles).
    /// </summary>
    public sealed class ResultsScreen : MonoBehaviour
    {
        /// <summary>
        /// Null until Initialize runs; Root, ShowVideoStatus, ShowStanding and ShowWorkshop
        /// dereference it, so they need Initialize first.
        /// </summary>
        private Canvas _canvas;
        private TextMeshProUGUI _table;
        private TextMeshProUGUI _note;
        /// <summary>Ferraille gagnée, bas du panneau.</summary>
        private TextMeshProUGUI _scrap;
        private TextMeshProUGUI _time;       // the player's time, above the stars
        private TextMeshProUGUI _next;       // the next star's objective, below them
        private TextMeshProUGUI _gain;       // what it adds up to
        private TextMeshProUGUI _unlockText;
        private RectTransform _unlockCard;
        /// <summary>
        /// Fixed at three slots; Initialize and Reveal both index 0 to 2.
        /// </summary>
        private readonly TextMeshProUGUI[] _stars = new TextMeshProUGUI[3];
        private UiAudio _audio;

        public Transform Root => _canvas.transform;
        public bool IsShown => (_canvas != null) && _canvas.enabled;
        /// <summary>
        /// Reset to 0 when a reveal starts and raised once per earned star as it pops, so it trails
        /// Stars while the animation runs.
        /// </summary>
        public int StarsRevealed { get; private set; }
        /// <summary>
        /// True only after Reveal has switched the card on, which happens when there are unlocks.
        /// </summary>
        public bool UnlocksShown => _unlockCard != null && _unlockCard.gameObject.activeSelf;
        private const string Gold = "#FFD040";
        private static readonly Color NextColor = new Color(1f, 0.32f, 0.62f, 0.8f);
        private Image _backdrop;
        private TouchButton _nextButton;
        /// <summary>
        /// The next-race button is subscribed once, with a lambda that reads this flag at each
        /// press, so ShowNext(label, false) blocks the callback without unsubscribing it.
        /// </summary>
        private bool _nextEnabled = true;
        private TextMeshProUGUI _video;
        private TouchButton _standing;
        /// <summary>
        /// Swapped by each ShowStanding call; the button's single subscription reads this field, so
        /// repeated calls never stack handlers.
        /// </summary>
        private System.Action _standingPressed;
        private TouchButton _workshop;
        /// <summary>
        /// Same pattern as _standingPressed, for the workshop row.
        /// </summary>
        private System.Action _workshopPressed;

        /// <summary>0 efface le fond.</summary>
        public void SetBackdropAlpha(float alpha)
        {
            // Only alpha changes; the RGB matches the backdrop colour Initialize gives the panel.
            if (_backdrop != null) _backdrop.color = new Color(0.04f, 0.03f, 0.08f, alpha);
        }

        public void SetVisible(bool visible)
        {
            // Does nothing before Initialize has created the canvas.
            if (_canvas != null) _canvas.enabled = visible;
        }

        /// <summary>
        /// <paramref name="replay"/> — bouton qui relit la course ;
        /// <paramref name="share"/> — partage le résultat ;
        /// <paramref name="quit"/> — quitte le jeu ;
        /// <paramref name="next"/> — lance la course suivante.
        /// </summary>
        public void Initialize(bool touch, System.Action rematch, System.Action leave,
            string leaveLabel = "Lobby", string help = null, string rematchLabel = "Revanche",
            UiAudio audio = null, System.Action replay = null, System.Action share = null,
            System.Action quit = null, System.Action next = null)
        {
            _audio = audio;
            _canvas = UiFactory.Canvas("Résultats", 20, transform, touch);
            var root = _canvas.transform;
            _backdrop = UiFactory.Panel("Fond", root, Vector2.zero, Vector2.one,
                new Color(0.04f, 0.03f, 0.08f, 0.95f));

            UiFactory.Text("Titre", root, "Résultats", 90,
                TextAlignmentOptions.Center, new Vector2(0.1f, 0.82f), new Vector2(0.9f, 0.95f), UiFactory.Accent)
                .Portrait(new Vector2(0.05f, 0.915f), new Vector2(0.95f, 0.975f));

            _table = UiFactory.Text("Classement", root, "", 40,
                TextAlignmentOptions.Top, new Vector2(0.04f, 0.2f), new Vector2(0.58f, 0.8f), null)
                .PhoneLandscape(new Vector2(0.03f, 0.38f), new Vector2(0.58f, 0.82f))
                .Portrait(new Vector2(0.04f, 0.40f), new Vector2(0.96f, 0.60f));

            // Auto-sizing between 18 and 40 lets a long standings list shrink to fit rather than
            // overflow its box.
            _table.enableAutoSizing = true;
            _table.fontSizeMin = 18;
            _table.fontSizeMax = 40;

            _note = UiFactory.Text("Bilan", root, "", 44,
                TextAlignmentOptions.Top, new Vector2(0.6f, 0.2f), new Vector2(0.96f, 0.8f), null)
                .Portrait(new Vector2(0.04f, 0.6f), new Vector2(0.96f, 0.83f));

            // Ferraille de course — bas du panneau
            _scrap = UiFactory.Text("Ferraille", root, "", 32,
                TextAlignmentOptions.Bottom, new Vector2(0.04f, 0.2f), new Vector2(0.58f, 0.37f), new Color(1f, 0.8f, 0.3f))
                .Portrait(new Vector2(0.04f, 0.27f), new Vector2(0.96f, 0.335f));
            _scrap.enableAutoSizing = true;
            _scrap.fontSizeMin = 18;
            _scrap.fontSizeMax = 32;

            // Landscape slots are 0.12 wide starting at x 0.6, so slot 2 spans 0.84–0.96; the
            // portrait slots are 0.2 wide, spanning 0.2–0.4, 0.4–0.6 and 0.6–0.8.
            for (int i = 0; i < 3; i++)
            {
                float x = 0.6f + i * 0.12f;
                _stars[i] = UiFactory.Text($"Étoile {i + 1}", root, "", 190,
                    TextAlignmentOptions.Center, new Vector2(x, 0.58f), new Vector2(x + 0.12f, 0.82f), null)
                    .Portrait(new Vector2(0.2f + i * 0.2f, 0.7f), new Vector2(0.4f + i * 0.2f, 0.83f));
                // No wrapping and overflow mode let the size-190 glyph spill outside its box
                // instead of breaking or being cut off.
                _stars[i].textWrappingMode = TextWrappingModes.NoWrap;
                _stars[i].overflowMode = TextOverflowModes.Overflow;
            }

            _time = UiFactory.Text("Temps", root, "", 64,
                TextAlignmentOptions.Center, new Vector2(0.6f, 0.49f), new Vector2(0.96f, 0.59f), null)
                .Portrait(new Vector2(0.04f, 0.655f), new Vector2(0.96f, 0.705f));
            _next = UiFactory.Text("Étoile suivante", root, "", 32,
                TextAlignmentOptions.Center, new Vector2(0.6f, 0.44f), new Vector2(0.96f, 0.49f), UiFactory.Dim)
                .Portrait(new Vector2(0.04f, 0.63f), new Vector2(0.96f, 0.655f));
            _gain = UiFactory.Text("Étoiles gagnées", root, "", 44,
                TextAlignmentOptions.Center, new Vector2(0.6f, 0.38f), new Vector2(0.96f, 0.44f), null)
                .Portrait(new Vector2(0.04f, 0.6f), new Vector2(0.96f, 0.63f));

            _unlockCard = (RectTransform)UiFactory.Panel("Débloqué", root, new Vector2(0.61f, 0.21f), new Vector2(0.95f, 0.37f),
                new Color(1f, 0.32f, 0.62f, 0.9f))
                .Portrait(new Vector2(0.08f, 0.338f), new Vector2(0.92f, 0.398f)).transform;
            _unlockText = UiFactory.Text("Déblocages", _unlockCard, "", 44,
                TextAlignmentOptions.Center, new Vector2(0.04f, 0.04f), new Vector2(0.96f, 0.96f), null);
            _unlockText.enableAutoSizing = true;
            _unlockText.fontSizeMin = 24;
            _unlockText.fontSizeMax = 46;
            // Starts hidden; only Reveal shows it, after the stars.
            _unlockCard.gameObject.SetActive(false);

            // The launcher row is built only for touch or a usable mouse; otherwise the panel gets
            // nothing but a help line at the bottom.
            if (touch || PointerTarget.Enabled)
            {
                // A next-race callback switches the row to five columns and caps button label
                // sizes at 30. Slots are replay 0, rematch 1, next 2, then leave, with quit or
                // share after it; rematch turns dim white when next is present, so the next race
                // looks like the primary action.
                bool five = next != null;
                // Each pair is the (low, high) y range of a portrait row; Bottom and Top combine
                // it with an x value.
                var upper = (0.095f, 0.165f);
                var lower = (0.02f, 0.09f);
                // REMATCH looks armed (the hub's play pink), unless the next race takes that role.
                if (rematch != null) Action(rematchLabel, UiIcon.Restart, 1,
                    five ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 0.32f, 0.62f, 0.7f), size: 32f)
                    .Portrait(Bottom(five ? 0.355f : 0.51f, upper), Top(five ? 0.645f : 0.96f, upper)).Pressed += rematch;
                if (next != null)
                {
                    _nextButton = Action("Course suivante", UiIcon.Play, 2, NextColor, size: 32f)
                        .Portrait(Bottom(0.67f, upper), Top(0.96f, upper));
                    // The gate is read at press time, so a later ShowNext can disable the button.
                    _nextButton.Pressed += () => { if (_nextEnabled) next(); };
                }
                // LOBBY steps back with a softer play icon; leaving online gets the exit icon.
                var back = leaveLabel == "Campagne" ? UiIcon.Campaign : leaveLabel == "Quitter" ? UiIcon.LeaveOnline : UiIcon.PlayQuiet;
                // With five columns leave takes slot 3; without next it takes 2 after a rematch,
                // or 1. With neither rematch nor next, leave is instead one centred wide button at
                // x 0.4–0.6, and this slot goes unused.
                int leaveSlot = five ? 3 : (rematch != null ? 2 : 1);
                (rematch != null || five ? Action(leaveLabel, back, leaveSlot, new Color(1f, 1f, 1f, 0.25f))
                                         : TouchButton.CreateWide(root, leaveLabel, back, new Vector2(0.4f, 0.04f), new Vector2(0.6f, 0.15f), new Color(1f, 1f, 1f, 0.25f), 40f))
                    .Portrait(Bottom(0.04f, lower), Top(0.49f, lower)).Pressed += leave;
                // The quit gets the neutral exit plate of the leave row, beside it.
                if (quit != null)
                {
                    Action("Quitter", UiIcon.LeaveOnline, five ? 4 : 3, new Color(1f, 1f, 1f, 0.12f), size: 30f)
                        .Portrait(Bottom(0.51f, lower), Top(0.96f, lower)).Pressed += quit;
                }
                if (replay != null)
                {
                    Action("Revoir ma course", UiIcon.Play, 0,
                        new Color(0.26f, 0.85f, 1f, 0.45f), size: 30f)
                        .Portrait(Bottom(0.04f, upper), Top(five ? 0.33f : 0.49f, upper)).Pressed += replay;
                }
                if (share != null)
                {
                    Action("Partager", UiIcon.Join, five ? 4 : 3,
                        new Color(0.26f, 0.85f, 1f, 0.45f), size: 30f)
                        .Portrait(Bottom(0.51f, lower), Top(0.96f, lower)).Pressed += share;
                }
                // The controller hint is the default only off touch; a touch screen with no help
                // text given shows no help line.
                if (!touch && help == null) help = "Valider : revanche sur un nouveau circuit · Annuler : retour au lobby";
                if (help != null)
                {
                    UiFactory.Text("Aide", root, help, 26, TextAlignmentOptions.Center,
                        new Vector2(0.05f, 0.15f), new Vector2(0.95f, 0.20f), UiFactory.Dim)
                        .Portrait(new Vector2(0.04f, 0.17f), new Vector2(0.96f, 0.205f));
                }

                /// <summary>A launch button in column <paramref name="slot"/> of the row; with five columns
                /// the label shrinks.</summary>
                TouchButton Action(string label, UiIcon icon, int slot, Color color, float size = 32f)
                {
                    // Col spaces columns 0.195 apart when five is set, else 0.24: slot 2 spans
                    // 0.41–0.59 with five columns and 0.52–0.72 with four.
                    var (l, r) = Col(slot);
                    // In the five-column row a requested size of 32 becomes 30, while 30 stays 30.
                    return TouchButton.CreateWide(root, label, icon, new Vector2(l, 0.04f), new Vector2(r, 0.15f), color, five ? Mathf.Min(size, 30f) : size);
                }

                // Column i of the launcher row: four across, five when there is a next race.
                (float l, float r) Col(int i) => five
                    ? (0.02f + i * 0.195f, 0.2f + i * 0.195f)
                    : (0.04f + i * 0.24f, 0.24f + i * 0.24f);
            }
            else
            {
                // Without touch or mouse, the help line is always shown, falling back to the
                // controller hint.
                UiFactory.Text("Aide", root, help ?? "Valider : revanche sur un nouveau circuit · Annuler : retour au lobby", 30,
                    TextAlignmentOptions.Center, new Vector2(0.05f, 0.04f), new Vector2(0.95f, 0.14f), UiFactory.Dim);
            }
            // Hidden until the results are shown.
            _canvas.enabled = false;
        }

        /// <summary>Sets the "Course suivante" launcher's <paramref name="label"/> and whether it can be pressed;
        /// a disabled one is greyed with a lock icon.</summary>
        public void ShowNext(string label, bool enabled)
        {
            // Does nothing when Initialize received no next-race callback.
            if (_nextButton == null) return;
            _nextEnabled = enabled;
            // Shrink the label to fit the plate rather than clip it.
            if (!_nextButton.Label.enableAutoSizing)
            {
                // Done only on the first call: the current font size becomes the ceiling, and
                // later calls skip this because auto-sizing is already on.
                _nextButton.Label.fontSizeMax = _nextButton.Label.fontSize;
                _nextButton.Label.fontSizeMin = 14f;
                _nextButton.Label.enableAutoSizing = true;
            }
            _nextButton.Label.text = label;
            _nextButton.SetIdleColor(enabled ? NextColor : new Color(1f, 1f, 1f, 0.12f));
            _nextButton.Label.color = enabled ? Color.white : UiFactory.Dim;
            // An enabled button shows the nitro icon, a disabled one the lock.
            if (_nextButton.Icon != null) _nextButton.Icon.sprite = UiIcons.For(enabled ? UiIcon.Nitro : UiIcon.Lock);
        }
        /// <summary>Le libellé de "Course suivante" en cours (vide sans bouton) — vérifiable en test sans UI.</summary>
        public string NextText => _nextButton != null ? _nextButton.Label.text : "";

        /// <summary>Encart d'information — vide = masqué.</summary>
        public void ShowNote(string note)
        {
            // Shares _note with the boss line, so a later ShowReward overwrites this.
            _note.text = note ?? "";
        }

        /// <summary>"Revoir ma course" : l'état de la relecture.</summary>
        public void ShowVideoStatus(string text)
        {
            // Created on first use, top right of the panel; later calls only change the text.
            if (_video == null)
            {
                // Top right of the panel.
                _video = UiFactory.Text("Vidéo", _canvas.transform, "", 30, TextAlignmentOptions.TopRight,
                    new Vector2(0.55f, 0.88f), new Vector2(0.98f, 0.98f), new Color(0.26f, 0.85f, 1f))
                    .Portrait(new Vector2(0.04f, 0.875f), new Vector2(0.96f, 0.91f));
                _video.enableAutoSizing = true;
                _video.fontSizeMin = 18;
                _video.fontSizeMax = 30;
            }
            _video.text = text ?? "";
        }

        /// <summary>The viewer's channel position row — text empty hides it. The handler is called when
        /// the row is pressed.</summary>
        public void ShowStanding(string text, System.Action pressed)
        {
            // Built and subscribed once; later calls only replace the handler and text.
            if (_standing == null)
            {
                _standing = TouchButton.Create(_canvas.transform, "",
                    new Vector2(0.60f, 0.805f), new Vector2(0.985f, 0.88f),
                    new Color(0.26f, 0.85f, 1f, 0.22f), 28)
                    .Portrait(new Vector2(0.04f, 0.835f), new Vector2(0.96f, 0.87f));
                _standing.Label.enableAutoSizing = true;
                _standing.Label.fontSizeMin = 16;
                _standing.Label.fontSizeMax = 28;
                _standing.Label.margin = new Vector4(12, 0, 12, 0);
                _standing.Pressed += () => _standingPressed?.Invoke();
            }
            _standingPressed = pressed;
            _standing.Label.text = text ?? "";
            // Null or empty text hides the row, but the handler is still replaced.
            _standing.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>Row text; empty when hidden — what a headless viewer reads as "not showing".</summary>
        public string StandingText => _standing != null && _standing.gameObject.activeSelf ? _standing.Label.text : "";

        /// <summary>Ligne de ferraille, bas du panneau.</summary>
        public void ShowScrap(string text)
        {
            _scrap.text = text ?? "";
        }

        /// <summary>Un bouton vers l'atelier sous la ferraille ; texte vide = masqué.</summary>
        public void ShowWorkshop(string text, bool canBuy, System.Action pressed)
        {
            // The clear colour given here is replaced by SetIdleColor on every call below.
            if (_workshop == null)
            {
                _workshop = TouchButton.Create(_canvas.transform, "",
                    new Vector2(0.04f, 0.205f), new Vector2(0.58f, 0.270f),
                    Color.clear, 28)
                    .Portrait(new Vector2(0.04f, 0.21f), new Vector2(0.96f, 0.265f));
                _workshop.Label.enableAutoSizing = true;
                _workshop.Label.fontSizeMin = 16;
                _workshop.Label.fontSizeMax = 28;
                _workshop.Label.margin = new Vector4(12, 0, 12, 0);
                _workshop.Pressed += () => _workshopPressed?.Invoke();
            }
            _workshopPressed = pressed;
            // Gold when there is something to take, dim when not.
            _workshop.SetIdleColor(canBuy ? new Color(0.30f, 0.20f, 0.02f, 0.85f) : new Color(0.08f, 0.06f, 0.14f, 0.6f));
            _workshop.Label.color = canBuy ? new Color(1f, 0.85f, 0.4f) : new Color(1f, 1f, 1f, 0.85f);
            _workshop.Label.text = text ?? "";
            // One flag drives both the button's visibility and the scrap line's bottom anchor,
            // which rises from 0.20 to 0.28 to clear the 0.205–0.270 workshop row; only anchorMin
            // moves, so the line's top stays put.
            bool shown = !string.IsNullOrEmpty(text);
            _workshop.gameObject.SetActive(shown);
            // The scrap line moves up when the workshop line shows (or back down when it doesn't).
            (_scrap.transform as RectTransform).anchorMin = new Vector2(0.04f, shown ? 0.28f : 0.20f);
        }
        /// <summary>
        /// Empty when the row is hidden or was never created.
        /// </summary>
        public string WorkshopText => _workshop != null && _workshop.gameObject.activeSelf ? _workshop.Label.text : "";

        public string ScrapText => _scrap != null ? _scrap.text : "";

        public void ShowReward(RaceReward reward)
        {
            // A null reward changes nothing, leaving earlier texts and any running reveal as they
            // were.
            if (reward == null) return;

            // The boss line replaces any earlier note, and null clears it. In the time line, a
            // non-Solo reward with Time 83.4, Rank 2 and Record set reads as the ordinal of 2, a
            // dot separator, the formatted time and a small "record !"; Solo drops the ordinal.
            _note.text = reward.BossLine ?? "";
            // Solo: the player's own time. Race: rank and time.
            _time.text = reward.Time is float seconds
                ? (reward.Solo ? "" : UiFactory.Ordinal(reward.Rank) + "  ·  ") + UiFactory.FormatTime(seconds) + (reward.Record ? "  <size=70%><color=#42D9FF>record !</color></size>" : "")
                : "<color=#FFFFFF99><size=70%>Pas arrivé à temps</size></color>";
            // Objective wins when set. Otherwise, with Stars 1 and NextStarRank 2, the line is
            // UiFactory.Stars(2, 3) + " en finissant " + the ordinal of 2; with neither set the
            // line is empty.
            _next.text = reward.Objective ?? (reward.NextStarRank is int next ? UiFactory.Stars(reward.Stars + 1, 3) + " en finissant " + UiFactory.Ordinal(next) : "");
            // With Gained 2 and Total 14 this reads "+2 ★" in gold, then "14 ★ au total".
            _gain.text = reward.Gained > 0 ? $"<color={Gold}>+{reward.Gained} ★</color>  ·  {reward.Total} ★ au total" : "";
            // Unlocks are listed one per line under the header, but the card stays hidden until
            // Reveal reaches it.
            _unlockText.text = reward.Unlocks.Count > 0
                ? "<size=80%>DÉBLOQUÉ !</size>\n" + string.Join("\n", reward.Unlocks) : "";
            // Cancels a reveal still running from an earlier reward so two coroutines never write
            // the same stars; it also stops any other coroutine on this component.
            StopAllCoroutines();
            StartCoroutine(Reveal(reward));
        }

        private IEnumerator Reveal(RaceReward reward)
        {
            // Clears the previous reveal's state so a repeated ShowReward starts from blank slots.
            StarsRevealed = 0;
            _unlockCard.gameObject.SetActive(false);
            foreach (var star in _stars) star.text = "";
            // Wait counts unscaled time, so the reveal still advances while the game's time scale
            // is zero.
            yield return Wait(0.5f);
            // Unearned slots appear at once as dim outlines with no sound or pop. With Stars 2,
            // the sequence is two pops of 0.25 s, each followed by 0.15 s, and then the third slot
            // shows instantly.
            for (int i = 0; i < 3; i++)
            {
                bool earned = i < reward.Stars;
                _stars[i].text = earned ? $"<color={Gold}>★</color>" : "<color=#FFFFFF33>☆</color>";
                if (earned)
                {
                    StarsRevealed++;
                    _audio?.Play(UiSound.Star);
                    yield return Pop(_stars[i].rectTransform, from: 2.2f, seconds: 0.25f);
                    yield return Wait(0.15f);
                }
            }
            // With no unlocks the coroutine ends here and the card stays hidden.
            if (reward.Unlocks.Count == 0) yield break;
            yield return Wait(0.3f);
            _unlockCard.gameObject.SetActive(true);
            _audio?.Play(UiSound.Unlock);
            // The card grows from 0.6 scale to full size over 0.3 s.
            yield return Pop(_unlockCard, 0.6f, 0.3f);
        }

        /// <summary>Scale-in from <paramref name="from"/>, easing out.</summary>
        private static IEnumerator Pop(RectTransform target, float from, float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
            {
                // Cubic ease-out: halfway through, u = 1 − 0.5³ = 0.875, so a pop from 2.2 is at
                // scale 2.2 − 1.2 × 0.875 = 1.15.
                float u = 1 - Mathf.Pow(1 - t / seconds, 3);
                target.localScale = Vector3.one * Mathf.Lerp(from, 1f, u);
                yield return null;
            }
            // The loop exits before t reaches seconds, so this snaps the scale to exactly 1.
            target.localScale = Vector3.one;
        }

        private static IEnumerator Wait(float seconds)
        {
            // A positive duration takes at least one frame; zero or negative returns at once.
            for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime) yield return null;
        }

        /// <summary>
        /// Bottom and Top build portrait anchors from an x and a row's low or high y.
        /// </summary>
        private static Vector2 Bottom(float x, (float lo, float hi) row) => new(x, row.lo);
        private static Vector2 Top(float x, (float lo, float hi) row) => new(x, row.hi);

        public void Show(RaceDirector director)
        {
            // The table lists rows in the order of Standings; the reference is the last
            // participant in that order who has finished.
            var standings = director.Progress.Standings;
            var reference = standings.LastOrDefault(p => p.Finished);
            // Null when nobody has finished yet, which turns off every estimate below.
            float? referenceTime = reference != null ? director.FinishTime(reference.Id) : null;
            float now = director.RaceTime;

            IEnumerable<string> lines = standings.Select(progress =>
            {
                var participant = director.BindingOf(progress.Id)?.Participant;
                // Null for anyone not yet finished. Such a row gets an estimated finish from Gaps
                // only when a reference time exists and RaceTime is positive; otherwise it reads
                // "non classé".
                float? time = director.FinishTime(progress.Id);
                // Local human players' rows are pink; everyone else's are white.
                string color = participant != null && participant.Kind == ZaltaRel.Core.ParticipantKind.LocalHuman
                    ? "#FF52A0" : "#FFFFFF";

                string status = director.IsBoss(progress.Id) ? " <size=70%><color=#FFD040>BOSS</color></size>" : "";

                // An ETA is labelled as such, so it is not read as a measured time.
                float? eta = time == null && referenceTime != null && now > 0f
                    ? director.Gaps.EstimatedFinish(reference.Id, referenceTime.Value, progress.Progress, now) : null;
                string finish = time is float seconds
                    ? $"<color=#FFFFFF99>{UiFactory.FormatTime(seconds)}</color>"
                    : eta is float estimated
                        ? $"<color=#FFFFFF99>≈ {UiFactory.FormatTime(estimated)} <size=75%><color=#FFFFFF77>estimé</color></size></color>"
                        : $"<color=#FFFFFF99>non classé</color>";
                // A row reads ordinal rank, display name, any boss tag, then the time. A
                // participant with no binding leaves the name blank.
                return $"<color={color}>{UiFactory.Ordinal(progress.Rank)}  {participant?.DisplayName}</color>{status}   {finish}";
            });

            _table.text = string.Join("\n", lines);
            // The canvas is enabled even when the standings are empty, which leaves the table
            // blank.
            _canvas.enabled = true;
        }

        /// <summary>Texte du classement courant (vide hors course) — vérifiable en test sans UI.</summary>
        public string TableText => _table != null ? _table.text : "";
    }
}
