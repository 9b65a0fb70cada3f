/*
 * Builds the whole lobby interface once in Initialize, then lets a coordinator drive it. The
 * coordinator shows content through the Show*, Refresh* and Layout* calls, and user actions come
 * back only as events such as BackPressed, StartPressed, CupSwiped and BlueprintPressed. ShowStage
 * keeps one stage panel active. RefreshGarage lays out one card per occupied player slot, ShowCups
 * places the cup cards as a coverflow using the drag that Update tracks, and ShowEntry with
 * ShowGameKeyboard raises a text-entry panel over everything. Some state is shared between calls:
 * ShowStage records the stage that ShowOnline reads, and ShowOnline sets _rosterColumn, which
 * RefreshGarage reads. So ShowOnline should run before RefreshGarage for the card widths to match
 * the roster. Cup taps are deferred: a cup button only records its index, and Update decides on
 * release whether the gesture was a tap or a swipe.
 */
using ZaltaRel.Core;
using ZaltaRel.Input;
using ZaltaRel.Players;
using ZaltaRel.Vehicles;
using ZaltaRel.Weapons;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ZaltaRel.UI
{
    /// <summary>
    /// Public lobby screen: it shows whatever it is asked to show, sends back what it is told and
    /// leaves every decision to the coordinator.
    /// </summary>
    public sealed class LobbyScreen : MonoBehaviour
    {
        /// <summary>
        /// Five statistic labels. Their count sets the size of every Card stat array and the range
        /// of k in Stat, where 0 is top speed and 4 is off-road. StatColors is indexed in parallel,
        /// so both arrays must keep the same length.
        /// </summary>
        private static readonly string[] StatNames = { "Vitesse", "Accélération", "Maniabilité", "Solidité", "Tout-terrain" };
        private static readonly Color[] StatColors =
        {
            new Color(1f, 0.32f, 0.62f), new Color(1f, 0.6f, 0.25f), new Color(0.26f, 0.85f, 1f),
            new Color(0.5f, 1f, 0.55f),  new Color(0.85f, 0.65f, 0.4f),
        };

        /// <summary>
        /// Set in Initialize and queried for slot occupancy, MaxPlayers and leave progress; every
        /// member that touches it needs Initialize to have run first.
        /// </summary>
        private LocalPlayerManager _players;
        /// <summary>
        /// When true, the hint line is blanked, card headers drop the control-scheme label and the
        /// footer stays transparent over a backdrop; it is also passed to every MenuList.
        /// </summary>
        private bool _touch;
        /// <summary>
        /// Visible only when RefreshGarage receives a non-empty freeText while fewer players are
        /// seated than MaxPlayers.
        /// </summary>
        private GameObject _joinStrip;
        private TextMeshProUGUI _joinText;

        private TextMeshProUGUI _title, _subtitle, _hint, _online, _entry;
        private TextMeshProUGUI _seed, _trackInfo, _roster, _campaignInfo;
        private Image _entryPanel, _background, _header, _footer;
        private TrackPreview _preview;
        private GameObject _homePanel, _garagePanel, _optionsPanel, _campaignPanel, _rosterPanel, _cupsPanel;
        private RawImage _trackImage, _eventImage;
        private TextMeshProUGUI _cupsInfo;
        private TrackPreview _eventPreview;
        private GameObject _back;
        /// <summary>
        /// Last stage given to ShowStage; ShowOnline uses it so the tall roster column appears only
        /// on the garage.
        /// </summary>
        private LobbyStage _shownStage;

        /// <summary>
        /// Four slots at most; slots at or beyond players.MaxPlayers stay null, and every loop over
        /// this array skips null entries.
        /// </summary>
        private readonly Card[] _cards = new Card[4];
        public MenuList Home { get; private set; }
        public MenuList Options { get; private set; }
        public MenuList Campaign { get; private set; }
        public MenuList Workshop { get; private set; }
        public event Action BackPressed;
        public event Action StartPressed;
        private GameObject _workshopPanel;
        private TextMeshProUGUI _workshopInfo, _workshopScrap;
        private Image _workshopIcon;
        private TouchButton _start;

        /// <summary>
        /// The shown flag toggles the button, while enabled only changes the idle alpha, 0.95
        /// against 0.30. The Pressed subscription is untouched, so StartPressed still fires when
        /// dimmed and the handler must decide whether to act.
        /// </summary>
        public void ShowStart(bool shown, bool enabled)
        {
            if (_start == null) return;
            _start.gameObject.SetActive(shown);
            _start.SetIdleColor(enabled ? new Color(0.16f, 0.78f, 0.36f, 0.95f) : new Color(0.16f, 0.78f, 0.36f, 0.30f));
        }
        /// <summary>
        /// False before Initialize, because _start is still null then.
        /// </summary>
        public bool StartShown => _start != null && _start.gameObject.activeSelf;
        public event Action EntryCancelPressed;
        public event Action EntrySubmitPressed;
        public event Action EntryTextPressed;

        /// <summary>
        /// Lets another input source, such as a key press, raise the same events as the on-screen
        /// Valider and Annuler buttons.
        /// </summary>
        public void PressEntryButton(bool submit)
        {
            if (submit) EntrySubmitPressed?.Invoke(); else EntryCancelPressed?.Invoke();
        }

        /// <summary>
        /// Reads _entryPanel directly, so it is valid only after Initialize.
        /// </summary>
        public bool EntryShown => _entryPanel.gameObject.activeSelf;

        public event Action WorkshopPressed;
        public event Action VideosPressed;

        public event Action<int> CupSwiped;
        public event Action<int> CupPressed;
        public event Action<int> CupHovered;

        // The cups are cards along a coverflow: the focused one in front at full size, the neighbours
        // to either side smaller.
        private readonly List<CupCard> _cupCards = new List<CupCard>();
        /// <summary>
        /// Index of the cup whose button was pressed during the current gesture, or -1. Update
        /// consumes it on release.
        /// </summary>
        private int _pendingCup = -1;

        /// <summary>
        /// Live drag measured in card widths: horizontal travel divided by 30% of the screen width,
        /// and zero until travel passes 2% of the width. Example at 1920 px: a 288 px drag gives
        /// 288 / 576 = 0.5 card, and anything under 38.4 px gives 0.
        /// </summary>
        private float DragCards => _dragging && Mathf.Abs(_dragLast.x - _dragStart.x) > Screen.width * 0.02f
            ? (_dragLast.x - _dragStart.x) / (Screen.width * 0.3f) : 0f;
        private bool _dragging;
        private Vector2 _dragStart, _dragLast;
        private Image _cupsProgress;

        /// <summary>
        /// Tracks one gesture at a time on the cups panel. While that panel is hidden, the drag and
        /// pending cup are reset, so a press begun elsewhere can never fire a cup later.
        /// </summary>
        private void Update()
        {
            if (_cupsPanel == null || !_cupsPanel.activeInHierarchy) { _dragging = false; _pendingCup = -1; return; }

            var touch = Touchscreen.current;
            bool pressed, released;
            Vector2 position;
            // The touch branch is taken while a finger is down and on its release frame; otherwise
            // the generic Pointer device is used.
            if (touch != null && (touch.primaryTouch.press.isPressed || touch.primaryTouch.press.wasReleasedThisFrame))
            {
                pressed = touch.primaryTouch.press.wasPressedThisFrame;
                released = touch.primaryTouch.press.wasReleasedThisFrame;
                position = touch.primaryTouch.position.ReadValue();
                // On the release frame the last position recorded while the finger was held is
                // reused, so the swipe is measured to the last tracked point.
                if (!released) _dragLast = position; else position = _dragLast;
            }
            else
            {
                var pointer = Pointer.current;
                // No pointer device at all: nothing to track this frame.
                if (pointer == null) return;
                pressed = pointer.press.wasPressedThisFrame;
                released = pointer.press.wasReleasedThisFrame;
                position = pointer.position.ReadValue();
                _dragLast = position;
            }
            if (pressed) { _dragging = true; _dragStart = position; }
            // Only a release ends a gesture; frames in between just keep _dragLast current for
            // DragCards.
            if (!_dragging || !released) return;
            _dragging = false;

            var delta = position.x - _dragStart.x;
            // The pending cup is taken and cleared before the gesture is judged, so it is consumed
            // whether the gesture turns out a swipe or a tap.
            var picked = _pendingCup;
            _pendingCup = -1;

            // A swipe needs horizontal travel above 6% of the screen width and greater than the
            // vertical travel. At 1000 px that means more than 60 px sideways, and more sideways
            // than up or down.
            if (Mathf.Abs(delta) > Screen.width * 0.06f && Mathf.Abs(delta) > Mathf.Abs(position.y - _dragStart.y))
            {
                // The sign is reversed, so dragging right gives a negative step toward earlier
                // cups. The size is travel over 30% of the width, rounded, at least 1. Example at
                // 1000 px: +700 px gives round(2.33) = 2, so CupSwiped(-2); -100 px gives
                // round(0.33) = 0, raised to 1, so CupSwiped(+1).
                CupSwiped?.Invoke(-(int)Mathf.Sign(delta) * Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(delta) / (Screen.width * 0.3f))));
                return;
            }
            // Not a swipe: the gesture counts as a tap on whichever cup button recorded itself, if
            // any.
            if (picked >= 0) CupPressed?.Invoke(picked);
        }
        public event Action ObjectivePressed;

        /// <summary>
        /// The index is 0 to 3, in the order of the holds array in BuildBlueprint.
        /// </summary>
        public event Action<int> BlueprintPressed;
        private GameObject _blueprint;
        private RawImage _blueprintImage;

        /// <summary>Builds every panel once; the views then only show what they ask for.</summary>
        public void Initialize(LocalPlayerManager players, bool touch, Func<int, Texture> previews, Action<MenuList> fillHome, Action<int, MenuList> fillCard, Action<MenuList> fillOptions)
        {
            // Both fields are stored before any building, because CreateCard reads _touch when it
            // creates each card's menu.
            _players = players;
            _touch = touch;

            var canvas = UiFactory.Canvas("Lobby", 0, transform, touch);
            var root = canvas.transform;

            // The background, header and footer colours set here are replaced by SetBackdrop; the
            // header and footer start fully transparent.
            _background = UiFactory.Panel("Fond", root, Vector2.zero, Vector2.one, new Color(0.04f, 0.03f, 0.08f));
            _header = UiFactory.Panel("Bandeau du haut", root, new Vector2(0f, 0.78f), Vector2.one, new Color(0.02f, 0.015f, 0.05f, 0f)).Portrait(new Vector2(0f, 0.825f), Vector2.one);
            _footer = UiFactory.Panel("Bandeau du bas", root, Vector2.zero, new Vector2(1f, 0.068f), new Color(0.02f, 0.015f, 0.05f, 0f));

            // The title auto-sizes between 40 and 104 and is drawn with a four-corner colour
            // gradient.
            _title = UiFactory.Text("Titre", root, "ZALTAREL", 104, TextAlignmentOptions.Center, new Vector2(0.2f, 0.86f), new Vector2(0.8f, 0.99f), Color.white).Portrait(new Vector2(0.2f, 0.905f), new Vector2(0.8f, 0.965f));
            _title.enableAutoSizing = true; _title.fontSizeMin = 40f; _title.fontSizeMax = 104f;
            _title.fontStyle = FontStyles.Bold | FontStyles.Italic; _title.characterSpacing = 6f;
            _title.enableVertexGradient = true;
            _title.colorGradient = new VertexGradient(new Color(1f, 0.55f, 0.8f), new Color(1f, 0.32f, 0.62f), new Color(0.3f, 0.85f, 1f), new Color(1f, 0.4f, 0.7f));
            _subtitle = UiFactory.Text("Sous-titre", root, "", 32, TextAlignmentOptions.Center, new Vector2(0.1f, 0.79f), new Vector2(0.9f, 0.86f), UiFactory.Dim).Portrait(new Vector2(0.03f, 0.865f), new Vector2(0.97f, 0.905f));
            _online = UiFactory.Text("En ligne", root, "", 26, TextAlignmentOptions.Center, new Vector2(0.04f, 0.74f), new Vector2(0.96f, 0.8f)).Portrait(new Vector2(0.03f, 0.828f), new Vector2(0.97f, 0.865f));

            // One panel per stage: the coordinator shows whichever the flow is at, so no stage ever
            // needs to know what the others look like.
            _homePanel = UiFactory.Rect("Accueil", root, Vector2.zero, Vector2.one).gameObject;
            // Version label taken from Application.version through GameVersion.Parse and shown
            // only on the home panel.
            UiFactory.Text("Version", _homePanel.transform, GameVersion.Parse(Application.version).Label, 20, TextAlignmentOptions.TopLeft, new Vector2(0.01f, 0.95f), new Vector2(0.3f, 0.995f), UiFactory.Dim).Portrait(new Vector2(0.02f, 0.967f), new Vector2(0.6f, 0.997f));
            // The menu is created empty and then handed to fillHome, so the caller decides its
            // items.
            Home = new MenuList(_homePanel.transform, new Vector2(0.3f, 0.14f), new Vector2(0.7f, 0.72f), touch, 38f, 0.135f);
            Home.Root.PhoneLandscape(new Vector2(0.24f, 0.02f), new Vector2(0.76f, 0.84f)).Portrait(new Vector2(0.07f, 0.30f), new Vector2(0.93f, 0.70f));
            fillHome(Home);

            _garagePanel = UiFactory.Rect("Garage", root, Vector2.zero, Vector2.one).gameObject;
            // Only slots below MaxPlayers get a card. The previews callback may be null or return
            // null, and the card then has no preview image.
            for (var slot = 0; slot < _cards.Length; slot++)
                if (slot < players.MaxPlayers) { _cards[slot] = CreateCard(_garagePanel.transform, slot, previews?.Invoke(slot)); fillCard(slot, _cards[slot].Menu); }
            _joinStrip = UiFactory.Panel("Rejoindre", _garagePanel.transform, new Vector2(0.18f, 0.07f), new Vector2(0.82f, 0.122f), UiFactory.PanelDark).Round(18f).gameObject;
            _joinText = UiFactory.Text("Rejoindre", _joinStrip.transform, "", 22, TextAlignmentOptions.Center, new Vector2(0.02f, 0f), new Vector2(0.98f, 1f), UiFactory.Dim);
            _joinText.enableAutoSizing = true; _joinText.fontSizeMin = 14f; _joinText.fontSizeMax = 22f;
            // Hidden until RefreshGarage decides a join offer applies.
            _joinStrip.SetActive(false);

            _optionsPanel = UiFactory.Rect("Course", root, Vector2.zero, Vector2.one).gameObject;
            Options = new MenuList(_optionsPanel.transform, new Vector2(0.06f, 0.14f), new Vector2(0.6f, 0.72f), touch, 32f, 0.125f);
            Options.Root.PhoneLandscape(new Vector2(0.03f, 0.03f), new Vector2(0.6f, 0.78f)).Portrait(new Vector2(0.04f, 0.45f), new Vector2(0.96f, 0.815f));
            fillOptions(Options);
            // A dark rounded panel behind the track view. The vector TrackPreview and the masked
            // image then share roughly the same rectangle, and ShowTrackImage shows one or the
            // other.
            UiFactory.Panel("Fond du tracé", _optionsPanel.transform, new Vector2(0.64f, 0.275f), new Vector2(0.95f, 0.72f), UiFactory.PanelDark).Round(28f).Portrait(new Vector2(0.06f, 0.18f), new Vector2(0.94f, 0.445f));
            _preview = TrackPreview.Create(_optionsPanel.transform, new Vector2(0.65f, 0.42f), new Vector2(0.94f, 0.71f), 5f, UiFactory.Secondary).Portrait(new Vector2(0.08f, 0.27f), new Vector2(0.92f, 0.44f));
            _trackImage = TrackImage(_optionsPanel.transform, new Vector2(0.65f, 0.415f), new Vector2(0.94f, 0.71f));
            ((RectTransform)_trackImage.transform.parent).Portrait(new Vector2(0.08f, 0.27f), new Vector2(0.92f, 0.44f));
            _seed = UiFactory.Text("Graine", _optionsPanel.transform, "", 28, TextAlignmentOptions.Center, new Vector2(0.64f, 0.285f), new Vector2(0.95f, 0.345f), UiFactory.Secondary).Portrait(new Vector2(0.06f, 0.185f), new Vector2(0.94f, 0.22f));
            _trackInfo = UiFactory.Text("Infos du tracé", _optionsPanel.transform, "", 24, TextAlignmentOptions.Center, new Vector2(0.64f, 0.345f), new Vector2(0.95f, 0.415f), UiFactory.Dim).Portrait(new Vector2(0.06f, 0.22f), new Vector2(0.94f, 0.268f));
            // Created visible at full strength; ShowStart later shows, hides or dims it.
            _start = TouchButton.CreateWide(_optionsPanel.transform, "DÉMARRER", UiIcon.Play, new Vector2(0.64f, 0.1f), new Vector2(0.95f, 0.255f), new Color(0.16f, 0.78f, 0.36f, 0.95f), 52f).Portrait(new Vector2(0.12f, 0.07f), new Vector2(0.88f, 0.165f));
            _start.Label.fontStyle = FontStyles.Bold;
            _start.Pressed += () => StartPressed?.Invoke();

            _campaignPanel = UiFactory.Rect("Campagne", root, Vector2.zero, Vector2.one).gameObject;
            Campaign = new MenuList(_campaignPanel.transform, new Vector2(0.05f, 0.13f), new Vector2(0.55f, 0.73f), touch, 30f, 0.125f);
            Campaign.Root.PhoneLandscape(new Vector2(0.03f, 0.03f), new Vector2(0.52f, 0.78f)).Portrait(new Vector2(0.04f, 0.43f), new Vector2(0.96f, 0.815f));
            UiFactory.Panel("Fond du détail", _campaignPanel.transform, new Vector2(0.58f, 0.13f), new Vector2(0.95f, 0.73f), UiFactory.PanelDark).Round(28f).PhoneLandscape(new Vector2(0.54f, 0.03f), new Vector2(0.98f, 0.78f)).Portrait(new Vector2(0.04f, 0.07f), new Vector2(0.96f, 0.42f));
            _eventPreview = TrackPreview.Create(_campaignPanel.transform, new Vector2(0.6f, 0.38f), new Vector2(0.93f, 0.715f), 4f, UiFactory.Secondary).PhoneLandscape(new Vector2(0.56f, 0.5f), new Vector2(0.96f, 0.765f)).Portrait(new Vector2(0.06f, 0.235f), new Vector2(0.94f, 0.41f));
            _eventImage = TrackImage(_campaignPanel.transform, new Vector2(0.595f, 0.375f), new Vector2(0.935f, 0.715f));
            ((RectTransform)_eventImage.transform.parent).PhoneLandscape(new Vector2(0.555f, 0.495f), new Vector2(0.965f, 0.77f)).Portrait(new Vector2(0.06f, 0.235f), new Vector2(0.94f, 0.41f));
            _campaignInfo = UiFactory.Text("Détail", _campaignPanel.transform, "", 25, TextAlignmentOptions.TopLeft, new Vector2(0.605f, 0.14f), new Vector2(0.93f, 0.37f)).PhoneLandscape(new Vector2(0.56f, 0.04f), new Vector2(0.97f, 0.485f)).Portrait(new Vector2(0.07f, 0.08f), new Vector2(0.93f, 0.23f));
            // Phones allow a larger maximum font, 30 against 25, in the campaign detail.
            _campaignInfo.enableAutoSizing = true; _campaignInfo.fontSizeMin = 14f; _campaignInfo.fontSizeMax = UiScale.Phone ? 30f : 25f;

            _workshopPanel = UiFactory.Rect("Atelier", root, Vector2.zero, Vector2.one).gameObject;
            // The row height of 1/9 is the list layout; LayoutWorkshop switches between it and 0.2
            // for the plan layout.
            Workshop = new MenuList(_workshopPanel.transform, new Vector2(0.05f, 0.13f), new Vector2(0.55f, 0.73f), touch, 28f, 1f / 9f);
            Workshop.Root.PhoneLandscape(new Vector2(0.03f, 0.03f), new Vector2(0.55f, 0.78f));
            UiFactory.Panel("Fond du détail", _workshopPanel.transform, new Vector2(0.58f, 0.13f), new Vector2(0.95f, 0.73f), UiFactory.PanelDark).Round(28f).Portrait(new Vector2(0.04f, 0.07f), new Vector2(0.96f, 0.42f));
            _workshopScrap = UiFactory.Text("Ferraille", _workshopPanel.transform, "", 40, TextAlignmentOptions.Center, new Vector2(0.6f, 0.62f), new Vector2(0.93f, 0.71f), new Color(1f, 0.8f, 0.3f)).Portrait(new Vector2(0.06f, 0.355f), new Vector2(0.94f, 0.41f));
            _workshopIcon = UiFactory.Panel("Icône", _workshopPanel.transform, new Vector2(0.715f, 0.47f), new Vector2(0.815f, 0.61f), Color.white).Portrait(new Vector2(0.4f, 0.27f), new Vector2(0.6f, 0.35f));
            _workshopIcon.preserveAspect = true;
            _workshopInfo = UiFactory.Text("Détail", _workshopPanel.transform, "", 25, TextAlignmentOptions.TopLeft, new Vector2(0.605f, 0.15f), new Vector2(0.93f, 0.46f));
            _workshopInfo.enableAutoSizing = true;
            // Adds the blueprint overlay inside the workshop panel; LayoutWorkshop shows or hides
            // it.
            BuildBlueprint(_workshopPanel.transform, touch);
            _workshopInfo.fontSizeMin = 16f; _workshopInfo.fontSizeMax = 25f;

            _cupsPanel = UiFactory.Rect("Coupes", root, Vector2.zero, Vector2.one).gameObject;
            // Objective button along the bottom of the cups panel. Its frame hosts the summary
            // text and the overall progress bar that ShowCupsInfo fills.
            var objective = TouchButton.Create(_cupsPanel.transform, "", new Vector2(0.15f, 0.068f), new Vector2(0.85f, 0.155f), UiFactory.PanelDark, 40f, UiIcon.None)
                .PhoneLandscape(new Vector2(0.03f, 0.015f), new Vector2(0.97f, 0.15f))
                .Portrait(UiScale.Phone ? new Vector2(0.03f, 0.02f) : new Vector2(0.04f, 0.07f), UiScale.Phone ? new Vector2(0.97f, 0.19f) : new Vector2(0.96f, 0.15f));
            objective.Pressed += () => ObjectivePressed?.Invoke();
            PointerTarget.Attach(objective.GetComponent<Image>());
            var objectiveFrame = objective.GetComponent<Image>();
            _cupsInfo = UiFactory.Text("Bilan des coupes", objectiveFrame.transform, "", 26, TextAlignmentOptions.Center, new Vector2(0.02f, 0.12f), new Vector2(0.98f, 1f));
            _cupsInfo.enableAutoSizing = true; _cupsInfo.fontSizeMin = 14f; _cupsInfo.fontSizeMax = 26f;
            _cupsProgress = UiFactory.Bar("Progression globale", objectiveFrame.transform, new Vector2(0.03f, 0.06f), new Vector2(0.97f, 0.12f), new Color(1f, 0.82f, 0.25f));
            _cupsInfo.enableAutoSizing = true; _cupsInfo.fontSizeMin = 18f; _cupsInfo.fontSizeMax = 30f;

            // Roster panel, hidden until ShowOnline receives text to show; its anchors are
            // rewritten there.
            _rosterPanel = UiFactory.Panel("Partie", root, new Vector2(0.705f, 0.08f), new Vector2(0.97f, 0.74f), UiFactory.PanelDark).Round(24f).gameObject;
            _roster = UiFactory.Text("Joueurs", _rosterPanel.transform, "", 26, TextAlignmentOptions.TopLeft, new Vector2(0.06f, 0.03f), new Vector2(0.95f, 0.96f));
            _roster.enableAutoSizing = true; _roster.fontSizeMin = 13f; _roster.fontSizeMax = 26f;
            _rosterPanel.SetActive(false);

            _hint = UiFactory.Text("Aide", root, "", 22, TextAlignmentOptions.Center, new Vector2(0.04f, 0.004f), new Vector2(0.96f, 0.064f), UiFactory.Dim);
            _hint.enableAutoSizing = true; _hint.fontSizeMin = 14f; _hint.fontSizeMax = 22f;

            // A screen without a keyboard has no Back/Cancel key: a phone needs an on-screen button.
            if (touch || PointerTarget.Enabled)
            {
                var back = TouchButton.CreateWide(root, "Retour", UiIcon.Back, new Vector2(0.015f, 0.885f), new Vector2(0.16f, 0.975f), new Color(0.08f, 0.06f, 0.14f, 0.55f), 32f)
                    .Portrait(new Vector2(0.02f, 0.905f), new Vector2(0.19f, 0.962f));
                back.Pressed += () => BackPressed?.Invoke();
                _back = back.gameObject;
                TouchButton.CreateWide(_cupsPanel.transform, "Atelier", UiIcon.Workshop, new Vector2(0.84f, 0.86f), new Vector2(0.985f, 0.94f), new Color(0.08f, 0.06f, 0.14f, 0.55f), 32f)
                    .Portrait(new Vector2(0.52f, 0.775f), new Vector2(0.96f, 0.822f)).Pressed += () => WorkshopPressed?.Invoke();
                TouchButton.CreateWide(_cupsPanel.transform, "Mes vidéos", UiIcon.Play, new Vector2(0.66f, 0.86f), new Vector2(0.83f, 0.94f), new Color(0.08f, 0.06f, 0.14f, 0.55f), 30f)
                    .Portrait(new Vector2(0.04f, 0.775f), new Vector2(0.48f, 0.822f)).Pressed += () => VideosPressed?.Invoke();
            }

            // Entry panel. With pointer entry the typed text is lifted to start at 0.3 of the
            // panel's height, leaving room for the two buttons below.
            _entryPanel = UiFactory.Panel("Saisie", root, new Vector2(0.15f, 0.26f), new Vector2(0.85f, 0.64f), new Color(0.08f, 0.06f, 0.14f, 0.97f)).Round(30f).Portrait(new Vector2(0.04f, 0.5f), new Vector2(0.96f, 0.75f));
            var pointerEntry = touch || PointerTarget.Enabled;
            _entry = UiFactory.Text("Texte saisi", _entryPanel.transform, "", 40, TextAlignmentOptions.Center, new Vector2(0.05f, pointerEntry ? 0.3f : 0.08f), new Vector2(0.95f, 0.92f));
            if (pointerEntry)
            {
                // A transparent button over the text area. It is moved to first sibling so it sits
                // behind the text, and a tap on the text raises EntryTextPressed.
                var edit = TouchButton.Create(_entryPanel.transform, "", new Vector2(0.05f, 0.3f), new Vector2(0.95f, 0.92f), Color.clear, 40f, UiIcon.None);
                edit.Pressed += () => EntryTextPressed?.Invoke();
                edit.transform.SetAsFirstSibling();
                var cancel = TouchButton.CreateWide(_entryPanel.transform, "Annuler", UiIcon.Back, new Vector2(0.06f, 0.06f), new Vector2(0.42f, 0.26f), new Color(1f, 1f, 1f, 0.18f), 34f);
                var submit = TouchButton.CreateWide(_entryPanel.transform, "Valider", UiIcon.Ready, new Vector2(0.58f, 0.06f), new Vector2(0.94f, 0.26f), new Color(1f, 0.32f, 0.62f, 0.75f), 34f);
                cancel.Pressed += () => EntryCancelPressed?.Invoke();
                submit.Pressed += () => EntrySubmitPressed?.Invoke();
            }
            // Hidden until ShowEntry is given non-null text.
            _entryPanel.gameObject.SetActive(false);
        }

        /// <summary>A circuit image, cut to the panel with a mask.</summary>
        private static RawImage TrackImage(Transform parent, Vector2 min, Vector2 max)
        {
            // A rounded frame with a Mask whose own graphic is not drawn, so the child raw image
            // is clipped to the frame's rounded shape.
            var frame = UiFactory.Panel("Cadre de l'image", parent, min, max, Color.white).Round(20f);
            frame.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var image = UiFactory.Rect("Image du circuit", frame.transform, Vector2.zero, Vector2.one).gameObject.AddComponent<RawImage>();
            // The image ignores raycasts, so it never takes a tap meant for a button it covers.
            image.raycastTarget = false;
            // The frame starts hidden; SetTrackImage shows it once a texture arrives.
            frame.gameObject.SetActive(false);
            return image;
        }

        /// <summary>
        /// Shows the frame only for a non-null texture, then sets the UV rect so the picture fills
        /// the frame's aspect, cropping the excess width or height evenly on both sides.
        /// </summary>
        private static void SetTrackImage(RawImage image, Texture texture)
        {
            var frame = image.transform.parent.gameObject;
            frame.SetActive(texture != null);
            if (texture == null) return;
            image.texture = texture;

            // Cropped to the frame's own shape.
            var rect = ((RectTransform)frame.transform).rect;
            // A zero-height frame or texture would divide by zero, so the UV rect is left as it
            // was.
            if (rect.height <= 0f || texture.height <= 0) return;
            var panel = rect.width / rect.height;
            var picture = (float)texture.width / texture.height;
            // Example: a 400×200 frame (panel 2) with a 1024×1024 texture (picture 1) gives (0,
            // 0.25, 1, 0.5), the full width and the middle half of the height. A 100×200 frame
            // (0.5) gives (0.25, 0, 0.5, 1).
            image.uvRect = panel >= picture
                ? new Rect(0f, 0.5f - picture / panel * 0.5f, 1f, picture / panel)
                : new Rect(0.5f - panel / picture * 0.5f, 0f, panel / picture, 1f);
        }

        /// <summary>
        /// Builds one slot's card: header, free text, a details group with an optional preview, car
        /// name, five stat rows, menu, ready label and leave bar. Its final LayoutCard call sets
        /// the first real positions.
        /// </summary>
        private Card CreateCard(Transform parent, int slot, Texture preview)
        {
            var card = new Card { Root = UiFactory.Panel($"Place {slot + 1}", parent, new Vector2(0.06f, 0.13f), new Vector2(0.94f, 0.74f), UiFactory.PanelDark).Round(28f).gameObject };
            var root = card.Root.transform;
            card.Header = UiFactory.Text("En-tête", root, "", 28, TextAlignmentOptions.Center, new Vector2(0.02f, 0.92f), new Vector2(0.98f, 1f));
            card.Free = UiFactory.Text("Libre", root, "", 26, TextAlignmentOptions.Center, new Vector2(0.05f, 0.3f), new Vector2(0.95f, 0.7f), UiFactory.Dim);
            card.Details = UiFactory.Rect("Voiture", root, Vector2.zero, Vector2.one).gameObject;
            var details = card.Details.transform;
            if (preview != null)
            {
                card.Preview = UiFactory.Rect("Aperçu", details, Vector2.zero, Vector2.one).gameObject.AddComponent<RawImage>();
                card.Preview.texture = preview;
                card.Preview.raycastTarget = false;
            }
            card.CarName = UiFactory.Text("Nom", details, "", 26, TextAlignmentOptions.Center, Vector2.zero, Vector2.one, UiFactory.Secondary);
            card.CarName.enableAutoSizing = true;
            card.CarName.fontSizeMin = 18f;
            for (var i = 0; i < StatNames.Length; i++)
            {
                // Rows start with full-size anchors; LayoutCard gives each its real band.
                var row = UiFactory.Rect(StatNames[i], details, Vector2.zero, Vector2.one);
                card.StatRows[i] = row;
                card.StatLabels[i] = UiFactory.Text(StatNames[i], row, StatNames[i], 20, TextAlignmentOptions.Left, new Vector2(0f, 0f), new Vector2(0.42f, 1f), UiFactory.Dim);
                card.StatLabels[i].enableAutoSizing = true; card.StatLabels[i].fontSizeMax = 20f; card.StatLabels[i].fontSizeMin = 12f;
                card.StatLabels[i].textWrappingMode = TextWrappingModes.NoWrap;
                // A horizontal bar, not a stack of slivers: each line lines up with its label.
                card.Stats[i] = UiFactory.Bar(StatNames[i], row, new Vector2(0.44f, 0.25f), new Vector2(1f, 0.75f), StatColors[i]);
            }
            // Reads _touch, which is why Initialize stores it before building cards.
            card.Menu = new MenuList(details, new Vector2(0.03f, 0.02f), new Vector2(0.97f, 0.36f), _touch, 24f, 0.25f);
            card.Ready = UiFactory.Text("Prêt", root, "", 44, TextAlignmentOptions.Center, new Vector2(0f, 0.36f), new Vector2(1f, 0.46f), UiFactory.Accent);
            card.LeaveBar = UiFactory.Bar("Départ", root, new Vector2(0.1f, 0.005f), new Vector2(0.9f, 0.015f), UiFactory.Accent);
            LayoutCard(card, true);
            return card;
        }

        /// <summary>Lays a slot out wide (landscape) or tall (portrait phone) without rebuilding it.</summary>
        private static void LayoutCard(Card card, bool wide, bool portrait = false)
        {
            // In wide mode x is packed into the left half, 0.02 to 0.48; for example x = 0.97
            // becomes 0.02 + 0.4462 = 0.4662. Otherwise it is unchanged.
            float X(float x) => wide ? 0.02f + x * 0.46f : x;                        // pack to the left half
            // In wide mode the band from 0.36 to 0.92 is stretched onto 0.03 to 0.91: y = 0.92
            // gives 0.91, y = 0.36 gives 0.03, and y = 0.545 gives about 0.321.
            float Y(float y) => wide ? (y - 0.36f) / (0.92f - 0.36f) * 0.88f + 0.03f : y; // stretch the middle of the original band
            void Place(RectTransform rect, float x0, float y0, float x1, float y1) { rect.anchorMin = new Vector2(X(x0), Y(y0)); rect.anchorMax = new Vector2(X(x1), Y(y1)); }
            // Skips work when nothing changed. Wide is nullable and starts null, so the first call
            // always lays out.
            if (card.Wide == wide && card.Portrait == portrait) return;
            card.Wide = wide;
            card.Portrait = portrait;

            if (card.Preview != null) Place(card.Preview.rectTransform, 0.03f, 0.66f, 0.97f, 0.92f);
            Place(card.CarName.rectTransform, 0.03f, 0.59f, 0.97f, 0.66f);
            card.CarName.fontSizeMax = wide || portrait ? 36f : 26f;
            for (var i = 0; i < StatNames.Length; i++)
            {
                // Stat rows step down from 0.545 by 0.037 and are 0.035 tall each; row 4 spans
                // 0.397 to 0.432 before any wide remapping.
                var y = 0.545f - i * 0.037f;
                Place(card.StatRows[i], 0.06f, y, 0.94f, y + 0.035f);
                card.StatLabels[i].fontSizeMax = wide || portrait ? 26f : 17f;
            }
            // Wide moves the menu to the right part of the card, 0.52 to 0.97; otherwise it is a
            // strip along the bottom, 0.02 to 0.36.
            card.Menu.SetArea(wide ? new Vector2(0.52f, 0.06f) : new Vector2(0.03f, 0.02f), wide ? new Vector2(0.97f, 0.88f) : new Vector2(0.97f, 0.36f));
            card.Menu.SetFontSize(wide || portrait ? 34f : 24f);
        }

        /// <summary>
        /// Widgets for one garage slot. Wide stays null until LayoutCard first runs, and the stat
        /// arrays are sized by StatNames.
        /// </summary>
        private sealed class Card
        {
            public GameObject Root;
            public TextMeshProUGUI Header, Free, CarName, Ready;
            public RawImage Preview;
            public Image LeaveBar;
            public GameObject Details;
            public MenuList Menu;
            public bool? Wide;
            public bool Portrait;
            public readonly Image[] Stats = new Image[StatNames.Length];
            public readonly RectTransform[] StatRows = new RectTransform[StatNames.Length];
            public readonly TextMeshProUGUI[] StatLabels = new TextMeshProUGUI[StatNames.Length];
        }

        /// <summary>
        /// Widgets for one coverflow cup, filled by CreateCupCard and updated by ShowCups.
        /// </summary>
        private sealed class CupCard
        {
            public Image Panel, Trophy, Bar;
            public TextMeshProUGUI Title, Power, Stars, Events, Status;
            public RawImage Image;
        }

        /// <summary>
        /// Returns null for an out-of-range slot and for slots that got no card.
        /// </summary>
        public MenuList CardMenu(int slot) => slot >= 0 && slot < _cards.Length ? _cards[slot]?.Menu : null;

        /// <summary>
        /// Switches between an opaque lobby and a see-through one; the footer stays transparent on
        /// touch screens even over a backdrop.
        /// </summary>
        public void SetBackdrop(bool backdrop)
        {
            // Over the road the lobby must not paint the asphalt away: the track reads "under"
            // a fading dark panel, exactly like under a fading black screen.
            _background.color = backdrop ? new Color(0.02f, 0.015f, 0.05f, 0.25f) : new Color(0.04f, 0.03f, 0.08f);
            _header.color = new Color(0.02f, 0.015f, 0.05f, backdrop ? 0.6f : 0f);
            _footer.color = new Color(0.02f, 0.015f, 0.05f, backdrop && !_touch ? 0.6f : 0f);
        }

        /// <summary>
        /// Exactly one of the six stage panels is active, and any other stage value hides all six.
        /// The roster panel is not touched here.
        /// </summary>
        public void ShowStage(LobbyStage stage, string subtitle)
        {
            _homePanel.SetActive(stage == LobbyStage.Home);
            _garagePanel.SetActive(stage == LobbyStage.Garage);
            _optionsPanel.SetActive(stage == LobbyStage.Options);
            _campaignPanel.SetActive(stage == LobbyStage.Campaign);
            _cupsPanel.SetActive(stage == LobbyStage.Cups);
            _workshopPanel.SetActive(stage == LobbyStage.Workshop);
            _shownStage = stage;
            // Back is hidden on Home and shown elsewhere; ShowBack can override this afterwards.
            if (_back != null) _back.SetActive(stage != LobbyStage.Home);
            _subtitle.text = subtitle ?? "";
        }

        public void ShowBack(bool shown)
        {
            if (_back != null) _back.SetActive(shown);
        }

        /// <summary>
        /// False when no back button was built.
        /// </summary>
        public bool BackShown => _back != null && _back.activeSelf;

        /// <summary>Fills the garage: one card per local player, in slot order.</summary>
        public void RefreshGarage(Func<LocalPlayer, CarDefinition> carOf, CarDefinition[] garage, Func<int, bool> ready, string freeText, Func<LocalPlayer, string> locked = null, Func<LocalPlayer, string> nameOf = null)
        {
            // Counts slots that have both a card and a seated player; this count drives the card
            // widths and the join offer.
            var count = 0;
            for (var slot = 0; slot < _cards.Length; slot++) if (_cards[slot] != null && _players.GetBySlot(slot) != null) count++;
            var offering = !string.IsNullOrEmpty(freeText) && count < _players.MaxPlayers;
            _joinStrip.SetActive(offering);
            _joinText.text = offering ? freeText : "";
            var portrait = Orientation.Portrait;
            // When the roster sits in a tall column, cards end at 0.69 so they stay left of it.
            var cardsRight = _rosterColumn ? 0.69f : 0.965f;
            var join = (RectTransform)_joinStrip.transform;
            join.anchorMin = new Vector2(_rosterColumn ? 0.05f : 0.18f, 0.07f);
            join.anchorMax = new Vector2(_rosterColumn ? 0.69f : 0.82f, 0.122f);
            // Cards are lifted when the join strip is shown so they do not cover it.
            var slotBottom = offering ? 0.135f : 0.08f;

            var index = 0;
            for (var slot = 0; slot < _cards.Length; slot++)
            {
                var card = _cards[slot];
                if (card == null) continue;
                var local = _players.GetBySlot(slot);
                card.Root.SetActive(local != null);
                if (local == null) continue;

                var rect = (RectTransform)card.Root.transform;
                // Slot width is (cardsRight - 0.02) / count. Example with no roster column and two
                // players: 0.4725 each, so card 0 spans 0.035 to 0.4925 and card 1 spans 0.5075 to
                // 0.965.
                var width = (cardsRight - 0.035f + 0.015f) / Mathf.Max(1, count);
                // A single player gets fixed, wider bounds rather than the shared formula.
                var left = count <= 1 ? (_rosterColumn ? 0.035f : 0.06f) : 0.035f + index * width;
                var right = count <= 1 ? (_rosterColumn ? cardsRight : 0.94f) : left + width - 0.015f;
                // In portrait every shown card spans the full width, 0.04 to 0.96.
                if (portrait) { left = 0.04f; right = 0.96f; }
                // In portrait the bottom moves up to 0.14 while the roster strip is visible.
                rect.anchorMin = new Vector2(left, portrait ? (_rosterPanel.activeSelf ? 0.14f : 0.075f) : slotBottom);
                rect.anchorMax = new Vector2(right, portrait ? 0.82f : 0.74f);
                // The wide card layout is used only for a single player in landscape.
                LayoutCard(card, count <= 1 && !portrait, portrait);
                // Index counts only shown cards, so empty slots leave no gaps.
                index++;
                card.Details.SetActive(true);
                card.Free.gameObject.SetActive(false);
                // The name comes from nameOf when it returns a value, else from the participant;
                // without touch the control-scheme label is appended smaller.
                card.Header.text = $"<color=#FF52A0>{(nameOf?.Invoke(local) ?? local.Participant.DisplayName)}</color>" +
                                   (_touch ? "" : $"  <size=60%><color=#FFFFFF88>{ControlSchemes.Label(local.Scheme)}</color></size>");
                card.LeaveBar.fillAmount = _players.LeaveProgress(local);
                var isReady = ready(slot);
                card.Ready.text = isReady ? "PRÊT !" : "";
                // The menu focus is hidden while the slot is ready.
                card.Menu.ShowFocus = !isReady;

                var car = carOf(local);
                if (card.Preview != null) card.Preview.enabled = car != null;
                // A non-null locked reason greys the preview and adds the reason in red under the
                // car name.
                var why = locked?.Invoke(local);
                if (card.Preview != null) card.Preview.color = why != null ? new Color(0.35f, 0.35f, 0.4f, 1f) : Color.white;
                card.CarName.text = car == null ? "" : why != null ? $"{car.DisplayName}\n<size=75%><color=#FF8080>{why}</color></size>" : car.DisplayName;
                // With no car every bar is empty; otherwise each bar comes from Stat against the
                // whole garage.
                for (var i = 0; i < StatNames.Length; i++) card.Stats[i].fillAmount = car != null ? Stat(car, garage, i) : 0f;
                card.Menu.Refresh();
            }
        }

        /// <summary>Relative score of one statistic against the whole garage (0..1).</summary>
        private static float Stat(CarDefinition car, CarDefinition[] garage, int k)
        {
            // k picks the statistic: 0 top speed, 1 acceleration, 2 handling, 3 toughness, and any
            // other value off-road.
            float Value(CarDefinition o) => k switch
            {
                0 => o.MaxSpeedKmh, 1 => o.AccelerationKmhPerSecond, 2 => o.Handling, 3 => o.Toughness, _ => o.OffRoad
            };
            var lo = float.MaxValue;
            var hi = float.MinValue;
            // Null garage entries are skipped when finding the range.
            foreach (var other in garage)
            {
                if (other == null) continue;
                lo = Mathf.Min(lo, Value(other));
                hi = Mathf.Max(hi, Value(other));
            }
            // A flat range, which includes an empty or all-null garage since lo then exceeds hi,
            // gives 0.6. Otherwise the range maps onto 0.15 to 1. Example: speeds 150, 180 and
            // 210, car at 180: t = 0.5, giving 0.575; the slowest car gets 0.15.
            return hi - lo < 0.0001f ? 0.6f : Mathf.Lerp(0.15f, 1f, (Value(car) - lo) / (hi - lo));
        }

        /// <summary>
        /// A null layout keeps the previous preview shape but clears the length text. Length is
        /// divided by 1000 and shown with a km suffix, for example 2345 as 2.35 km.
        /// </summary>
        public void ShowTrack(TrackLayout layout, string seedText)
        {
            if (layout != null) _preview.SetLayout(layout);
            _trackInfo.text = layout != null ? $"{layout.Length / 1000f:0.00} km" : "";
            _seed.text = seedText ?? "";
        }

        /// <summary>
        /// Either the picture or the vector preview is visible, never both.
        /// </summary>
        public void ShowTrackImage(Texture image)
        {
            SetTrackImage(_trackImage, image);
            _preview.gameObject.SetActive(image == null);
        }
        public void ShowCampaignInfo(string text) => _campaignInfo.text = text ?? "";

        /// <summary>
        /// The picture wins; the vector preview appears only when there is a layout and no picture.
        /// </summary>
        public void ShowCampaignTrack(TrackLayout layout, Texture image)
        {
            SetTrackImage(_eventImage, image);
            _eventPreview.gameObject.SetActive(image == null && layout != null);
            if (layout != null && image == null) _eventPreview.SetLayout(layout);
        }
        /// <summary>
        /// Progress is clamped to 0..1 before filling the overall bar.
        /// </summary>
        public void ShowCupsInfo(string text, float progress = 0f)
        {
            _cupsInfo.text = text ?? "";
            if (_cupsProgress != null) _cupsProgress.fillAmount = Mathf.Clamp01(progress);
        }

        /// <summary>Places the cup cards around the focused one, following a drag in progress.</summary>
        public void ShowCups(IReadOnlyList<CupView> cups, int focus)
        {
            while (_cupCards.Count < cups.Count) _cupCards.Add(CreateCupCard(_cupCards.Count, cups.Count));
            // Cards are grown on demand and never removed; cards beyond the current list are
            // hidden by the shown test.
            for (var i = 0; i < _cupCards.Count; i++)
            {
                var card = _cupCards[i];
                // Offset in card units from the focus, shifted by the live drag. Dragging right
                // adds a positive drag, so every card slides right.
                var offset = i - focus + DragCards;
                var distance = Mathf.Abs(offset);
                // Only cards within 2.4 cards of the focus are shown.
                var shown = i < cups.Count && distance <= 2.4f;
                card.Panel.gameObject.SetActive(shown);
                if (!shown) continue;

                var cup = cups[i];
                var rect = (RectTransform)card.Panel.transform;
                var portrait = Orientation.Portrait;
                // Landscape moves 0.3 of the width for the first card, then 0.16 per card for up
                // to 1.4 more. Distance 2 gives 0.46, centring the card at 0.96. Portrait's first
                // step is 0.74.
                var shift = portrait
                    ? (distance <= 1f ? distance * 0.74f : 0.74f + Mathf.Min(distance - 1f, 1.4f) * 0.3f)
                    : (distance <= 1f ? distance * 0.3f : 0.3f + Mathf.Min(distance - 1f, 1.4f) * 0.16f);
                var centre = 0.5f + Mathf.Sign(offset) * shift;
                var half = portrait ? 0.4f : 0.17f;
                rect.anchorMin = new Vector2(centre - half, portrait ? 0.2f : 0.16f);
                rect.anchorMax = new Vector2(centre + half, portrait ? 0.76f : 0.8f);
                // Scale is 1 at the focus, 0.72 one card away and 0.5 from two cards on.
                rect.localScale = Vector3.one * (distance <= 1f ? Mathf.Lerp(1f, 0.72f, distance) : Mathf.Lerp(0.72f, 0.5f, Mathf.Min(distance - 1f, 1f)));
                // Draw order puts the focused card in front and the adjacent cards just behind it;
                // farther cards keep their order.
                if (distance < 0.5f) rect.SetAsLastSibling();
                else if (distance < 1.5f) rect.SetSiblingIndex(Mathf.Max(0, rect.parent.childCount - 2));

                // Rounded so that, during a drag, a card within half a step of the focus already
                // takes the focused colour and image.
                distance = Mathf.RoundToInt(distance);
                card.Panel.color = distance == 0f ? new Color(0.12f, 0.08f, 0.22f, 0.95f) : new Color(0.06f, 0.05f, 0.12f, 0.85f);
                card.Title.text = cup.Hidden ? "???" : cup.Title;
                card.Title.color = cup.Locked ? UiFactory.Dim : Color.white;
                card.Power.text = cup.Hidden ? "" : cup.PowerName;
                // Only the focused, unlocked cup shows its picture; the trophy then moves to the
                // top-right corner instead of the centre.
                var image = distance == 0f && !cup.Locked ? cup.Image : null;
                SetTrackImage(card.Image, image);
                card.Trophy.sprite = UiIcons.For(cup.Locked ? UiIcon.Lock : UiIcon.Trophy);
                card.Trophy.color = cup.Locked ? new Color(1f, 1f, 1f, 0.75f) : TrophyColor(cup.Trophy);
                var trophy = card.Trophy.rectTransform;
                trophy.anchorMin = image != null ? new Vector2(0.78f, 0.62f) : new Vector2(0.3f, 0.42f);
                trophy.anchorMax = image != null ? new Vector2(0.96f, 0.78f) : new Vector2(0.7f, 0.74f);
                // Hidden cups show nothing, locked ones show their status text, and the rest show
                // stars against the maximum.
                card.Stars.text = cup.Hidden ? "" : cup.Locked ? cup.Status : $"<color=#FFD040>★</color> {cup.Stars} / {cup.MaxStars}";
                // The bar's parent is the Barre wrapper from CreateCupCard, so a locked cup hides
                // the bar and its background together.
                card.Bar.transform.parent.gameObject.SetActive(!cup.Locked);
                // A cup with no maximum stars shows an empty bar rather than dividing by zero.
                card.Bar.fillAmount = cup.MaxStars > 0 ? (float)cup.Stars / cup.MaxStars : 0f;
                card.Events.text = cup.Locked ? "" : $"{cup.EventsDone} / {cup.Events} épreuves" + (cup.Trophy != CupTrophy.None ? " · trophée " + TrophyName(cup.Trophy) : "");
                card.Status.text = cup.Locked ? "" : cup.Status ?? "";
            }
        }

        /// <summary>Title minus the "Coupe" name (which is not distinctive enough in a narrow panel).</summary>
        public static string ShortCupTitle(string title)
        {
            // Longer prefixes come before Coupe de and Coupe, so that Coupe de la X loses all of
            // Coupe de la. Example: Coupe des volcans becomes Volcans. A title equal to a prefix
            // fails the length check and is returned unchanged.
            foreach (var prefix in new[] { "Coupe des ", "Coupe du ", "Coupe de la ", "Coupe de l'", "Coupe de ", "Coupe " })
                if (title.StartsWith(prefix, StringComparison.Ordinal) && title.Length > prefix.Length)
                    return char.ToUpper(title[prefix.Length]) + title.Substring(prefix.Length + 1);
            return title;
        }

        /// <summary>
        /// Gold, silver and bronze get metal colours; every other value gets a slate grey.
        /// </summary>
        public static Color TrophyColor(CupTrophy trophy) =>
            trophy == CupTrophy.Gold ? new Color(1f, 0.82f, 0.25f) :
            trophy == CupTrophy.Silver ? new Color(0.85f, 0.88f, 0.95f) :
            trophy == CupTrophy.Bronze ? new Color(0.86f, 0.55f, 0.30f) : new Color(0.45f, 0.48f, 0.58f);

        /// <summary>
        /// Gives the French adjective for gold, silver or bronze, and an empty string for any other
        /// value.
        /// </summary>
        public static string TrophyName(CupTrophy trophy) =>
            trophy == CupTrophy.Gold ? "d'or" : trophy == CupTrophy.Silver ? "d'argent" : trophy == CupTrophy.Bronze ? "de bronze" : "";

        /// <summary>Grid layout for <paramref name="count"/> cups: width and height in cells.</summary>
        public static (int cols, int rows) CupGrid(int count)
        {
            // One column up to 4 cups, two up to 8, three beyond, with rows rounded up. 7 gives
            // (2, 4), 10 gives (3, 4) and 0 gives (1, 0).
            var cols = count <= 4 ? 1 : count <= 8 ? 2 : 3;
            return (cols, (count + cols - 1) / cols);
        }

        private CupCard CreateCupCard(int index, int count)
        {
            // Cards start on a single row sized for the count at creation; ShowCups rewrites their
            // anchors on every call.
            var cols = Mathf.Max(count, 1);
            var rows = 1;
            var row = index / cols;
            var column = index % cols;
            var inRow = row == rows - 1 ? count - cols * (rows - 1) : cols;
            var width = 0.9f / Mathf.Max(cols, 1);
            // Short rows are centred on their own, so a partial row reads as a group.
            var left = 0.5f + (column - inRow * 0.5f) * width + 0.01f;
            var right = left + width - 0.02f;
            var height = (0.605f - 0.012f * (rows - 1)) / rows;
            var top = rows == 1 ? 0.74f : 0.745f - row * (height + 0.012f);
            var bottom = rows == 1 ? 0.15f : top - height;

            var card = new CupCard();
            var button = TouchButton.Create(_cupsPanel.transform, "",
                new Vector2(left, bottom), new Vector2(right, top), UiFactory.PanelDark, 40f, UiIcon.None);
            // A press only records the index; Update turns it into CupPressed on release unless
            // the gesture was a swipe.
            button.Pressed += () => _pendingCup = index;
            var pointer = PointerTarget.Attach(button.GetComponent<Image>());
            // Hover is reported at once, with no tap or swipe test.
            if (pointer != null) pointer.Hovered += () => CupHovered?.Invoke(index);
            // Both helpers take x from the fixed range 0.04 to 0.97 and y from their first
            // argument.
            Vector2 Min(float tall, float small) => new Vector2(0.04f, tall);
            Vector2 Max(float tall, float small) => new Vector2(0.97f, tall);
            card.Panel = button.GetComponent<Image>();
            card.Panel.Round(30f);
            var root = card.Panel.transform;
            card.Title = UiFactory.Text("Coupe", root, "", 38, TextAlignmentOptions.Center, Min(0.85f, 0.72f), Max(0.97f, 0.95f));
            card.Title.fontStyle = FontStyles.Bold; card.Title.textWrappingMode = TextWrappingModes.NoWrap; card.Title.enableAutoSizing = true; card.Title.fontSizeMin = 18f; card.Title.fontSizeMax = 38f;
            card.Power = UiFactory.Text("Puissance", root, "", 24, TextAlignmentOptions.Center, Min(0.76f, 0.58f), Max(0.85f, 0.72f), UiFactory.Secondary);
            card.Trophy = UiFactory.Panel("Trophée", root, new Vector2(0.18f, 0.38f), new Vector2(0.82f, 0.75f), Color.white); card.Trophy.preserveAspect = true;
            // The image frame is moved to the trophy's sibling index, placing it just before the
            // trophy, so the trophy is drawn over the picture.
            card.Image = TrackImage(root, new Vector2(0.06f, 0.4f), new Vector2(0.94f, 0.74f)); card.Image.transform.parent.SetSiblingIndex(card.Trophy.transform.GetSiblingIndex());
            card.Stars = UiFactory.Text("Étoiles", root, "", 34, TextAlignmentOptions.Center, Min(0.26f, 0.40f), Max(0.37f, 0.58f));
            card.Bar = UiFactory.Bar("Progression", root, new Vector2(0.12f, 0.22f), new Vector2(0.88f, 0.25f), new Color(1f, 0.82f, 0.25f));
            var bounds = UiFactory.Rect("Barre", root, Vector2.zero, Vector2.one);
            // The child named Progression fond and the bar are reparented under one Barre rect,
            // keeping their world positions, so ShowCups can hide both through the bar's parent.
            foreach (var piece in new[] { root.Find("Progression fond"), card.Bar.transform }) piece.SetParent(bounds, true);
            card.Events = UiFactory.Text("Épreuves", root, "", 24, TextAlignmentOptions.Center, Min(0.11f, 0.17f), Max(0.20f, 0.32f), UiFactory.Dim);
            card.Status = UiFactory.Text("État", root, "", 24, TextAlignmentOptions.Center, Min(0.02f, 0.02f), Max(0.12f, 0.17f), UiFactory.Accent);
            card.Status.enableAutoSizing = true; card.Status.fontSizeMin = 14f; card.Status.fontSizeMax = 24f;
            return card;
        }

        /// <summary>
        /// Null unless a keyboard exists and is currently shown.
        /// </summary>
        public GameKeyboard ShownKeyboard => _gameKeyboard != null && _gameKeyboard.IsShown ? _gameKeyboard : null;
        public string EntryText => _entry != null ? _entry.text : "";

        private GameKeyboard _gameKeyboard;
        private Image _entryShade;

        /// <summary>
        /// The keyboard is rebuilt only when the requested layout differs from the current one. A
        /// null layout hides it but keeps the instance, and the entry panel is raised while a
        /// keyboard shows.
        /// </summary>
        public GameKeyboard ShowGameKeyboard(GameKeyboard.Layout? layout)
        {
            if (layout != null && (_gameKeyboard == null || _gameKeyboard.Current != layout.Value))
            {
                if (_gameKeyboard != null) Destroy(_gameKeyboard.gameObject);
                _gameKeyboard = GameKeyboard.Create(_entryPanel.transform.parent, layout.Value);
            }
            if (_gameKeyboard != null) _gameKeyboard.Show(layout != null);
            var raised = layout != null;
            // Two anchor pairs are passed each time, and raised values move the panel up to leave
            // the lower screen to the keyboard.
            _entryPanel.GetComponent<OrientedAnchors>().Set(
                raised ? new Vector2(0.15f, 0.47f) : new Vector2(0.15f, 0.26f), raised ? new Vector2(0.85f, 0.96f) : new Vector2(0.85f, 0.64f),
                raised ? new Vector2(0.04f, 0.38f) : new Vector2(0.04f, 0.5f), raised ? new Vector2(0.96f, 0.64f) : new Vector2(0.96f, 0.75f));
            // Null when hiding, so a caller cannot keep typing into a keyboard it just hid.
            return layout == null ? null : _gameKeyboard;
        }

        /// <param name="text">Text being typed, or null to hide the panel.</param>
        public void ShowEntry(string title, string text, string error, string help)
        {
            // Null text hides the panel and the shade; any other string, even an empty one, shows
            // them.
            var showing = text != null;
            if (showing && !_entryPanel.gameObject.activeSelf)
            {
                // The shade is created once, on first opening. It blocks raycasts so taps behind
                // the entry never reach the stage panels.
                if (_entryShade == null)
                {
                    _entryShade = UiFactory.Panel("Voile de la saisie", _entryPanel.transform.parent, Vector2.zero, Vector2.one, new Color(0f, 0f, 0f, 0.72f));
                    _entryShade.raycastTarget = true;
                }
                // On opening the stack is reordered: shade, then panel, then a shown keyboard on
                // top.
                _entryShade.transform.SetAsLastSibling();
                _entryPanel.transform.SetAsLastSibling();
                if (_gameKeyboard != null && _gameKeyboard.IsShown) _gameKeyboard.transform.SetAsLastSibling();
            }
            if (_entryShade != null) _entryShade.gameObject.SetActive(showing);
            _entryPanel.gameObject.SetActive(showing);
            if (!showing) return;
            // The caret blinks on unscaled time, half a second on and half off. It changes only
            // when ShowEntry is called again, and it still runs while the time scale is zero.
            var caret = Time.unscaledTime % 1f < 0.5f ? "_" : " ";
            // Lines are the smaller title, the typed text with its caret, an optional red error
            // and a dimmer help line.
            _entry.text = $"<size=70%>{title}</size>\n<color=#42D9FF>{text}{caret}</color>\n{(string.IsNullOrEmpty(error) ? "" : $"<size=60%><color=#FF6060>{error}</color></size>\n")}<size=55%><color=#FFFFFF99>{help}</color></size>";
        }

        public void ShowOnline(string status, string column, string line)
        {
            _online.text = status ?? "";
            // The tall column is used only on the garage in landscape with a non-empty column
            // text; otherwise the one-line form is used.
            var wide = _shownStage == LobbyStage.Garage && !string.IsNullOrEmpty(column) && !Orientation.Portrait;
            var text = wide ? column : line;
            var shown = !string.IsNullOrEmpty(text);
            _rosterPanel.SetActive(shown);
            _roster.text = text ?? "";
            // Remembered for RefreshGarage, which narrows the cards and join strip while the
            // column is shown.
            _rosterColumn = wide;
            if (!shown) return;

            var rect = (RectTransform)_rosterPanel.transform;
            rect.anchorMin = wide ? new Vector2(0.705f, 0.08f) : (Orientation.Portrait ? new Vector2(0.04f, 0.075f) : new Vector2(0.06f, 0.072f));
            rect.anchorMax = wide ? new Vector2(0.97f, 0.74f) : (Orientation.Portrait ? new Vector2(0.96f, 0.13f) : new Vector2(0.60f, 0.132f));
            _roster.alignment = wide ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Center;
            _roster.rectTransform.anchorMin = wide ? new Vector2(0.06f, 0.03f) : new Vector2(0.02f, 0.05f);
            _roster.rectTransform.anchorMax = wide ? new Vector2(0.95f, 0.96f) : new Vector2(0.98f, 0.95f);
            _roster.fontSizeMax = wide ? 36f : 26f;
        }
        /// <summary>
        /// Empty while the roster panel is hidden, whatever text it last held.
        /// </summary>
        public string RosterText => _rosterPanel.activeSelf ? _roster.text : "";

        /// <summary>
        /// Touch screens never show the key hint.
        /// </summary>
        public void ShowHint(string hint) => _hint.text = _touch ? "" : hint ?? "";

        /// <summary>
        /// Refreshes the four stage menus; each card's menu is refreshed in RefreshGarage instead.
        /// </summary>
        public void Refresh()
        {
            Home.Refresh();
            Options.Refresh();
            Campaign.Refresh();
            Workshop.Refresh();
        }

        // The build plan sits over the panel: four tappable zones on the translucent vehicle art.
        private void BuildBlueprint(Transform parent, bool touch)
        {
            // The plan uses the same landscape rectangle as the workshop menu's list layout.
            var plan = UiFactory.Panel("Plan", parent, new Vector2(0.05f, 0.13f), new Vector2(0.55f, 0.73f), new Color(0.06f, 0.2f, 0.45f, 0.95f)).Round(14f).Portrait(new Vector2(0.04f, 0.43f), new Vector2(0.96f, 0.815f));
            _blueprint = plan.gameObject;
            var lines = new Color(0.55f, 0.8f, 1f, 0.18f);
            // Eleven vertical and five horizontal grid lines, none of which take raycasts, so only
            // the zones react to taps.
            for (var i = 1; i < 12; i++) UiFactory.Panel("Trait", plan.transform, new Vector2(i / 12f, 0f), new Vector2(i / 12f + 0.002f, 1f), lines).raycastTarget = false;
            for (var i = 1; i < 6; i++) UiFactory.Panel("Trait", plan.transform, new Vector2(0f, i / 6f), new Vector2(1f, i / 6f + 0.005f), lines).raycastTarget = false;
            _blueprintImage = UiFactory.Rect("Véhicule", plan.transform, new Vector2(0.02f, 0.02f), new Vector2(0.98f, 0.98f)).gameObject.AddComponent<RawImage>();
            _blueprintImage.raycastTarget = false;
            UiFactory.Panel("Cote", plan.transform, new Vector2(0.12f, 0.06f), new Vector2(0.88f, 0.07f), new Color(0.75f, 0.9f, 1f, 0.8f)).raycastTarget = false;
            (string, Vector2)[] holds =
            {
                ("Moteur", new Vector2(0.84f, 0.6f)), ("Roues", new Vector2(0.3f, 0.12f)),
                ("Arme", new Vector2(0.5f, 0.9f)), ("Mods", new Vector2(0.16f, 0.6f)),
            };
            // Each zone is 0.2 wide and 0.15 tall around its hold point; Moteur at (0.84, 0.6)
            // spans 0.74 to 0.94 and 0.525 to 0.675.
            for (var i = 0; i < holds.Length; i++)
            {
                // The loop counter is copied because a for-loop variable is shared by every
                // lambda; without the copy every zone would report 4.
                var index = i;
                var (id, centre) = holds[i];
                var zone = TouchButton.Create(plan.transform, id, centre - new Vector2(0.1f, 0.075f), centre + new Vector2(0.1f, 0.075f), new Color(1f, 0.32f, 0.63f, 0.9f), 24f, UiIcon.None);
                zone.Pressed += () => BlueprintPressed?.Invoke(index);
                PointerTarget.Attach(zone.GetComponent<Image>());
            }
        }

        public void ShowBlueprint(Texture texture) => _blueprintImage.texture = texture;

        /// <summary>
        /// Shows or hides the plan and moves the menu and detail for the current orientation. The
        /// choice is stored so OnTurned can redo it after a rotation.
        /// </summary>
        public void LayoutWorkshop(bool plan)
        {
            _workshopPlan = plan;
            _blueprint.SetActive(plan);
            var menu = (RectTransform)Workshop.GameObject.transform;
            var detail = _workshopInfo.rectTransform;
            if (Orientation.Portrait)
            {
                menu.anchorMin = plan ? new Vector2(0.06f, 0.17f) : new Vector2(0.04f, 0.43f);
                menu.anchorMax = plan ? new Vector2(0.94f, 0.35f) : new Vector2(0.96f, 0.815f);
                detail.anchorMin = new Vector2(0.07f, 0.08f);
                detail.anchorMax = new Vector2(0.93f, plan ? 0.165f : 0.265f);
            }
            else
            {
                menu.anchorMin = plan ? new Vector2(0.60f, 0.33f) : new Vector2(0.05f, 0.13f);
                menu.anchorMax = plan ? new Vector2(0.93f, 0.61f) : new Vector2(0.55f, 0.73f);
                detail.anchorMin = new Vector2(0.605f, 0.15f);
                detail.anchorMax = new Vector2(0.93f, plan ? 0.31f : 0.46f);
            }
            // The plan layout uses a few tall rows; the list layout returns to the 1/9 height set
            // in Initialize.
            Workshop.RowHeight = plan ? 0.2f : 1f / 9f;
            // The menu moves above the plan overlay so its rows stay visible and tappable.
            menu.SetAsLastSibling();
        }

        /// <summary>
        /// Set by ShowOnline, read by RefreshGarage.
        /// </summary>
        private bool _rosterColumn;
        /// <summary>
        /// Null until LayoutWorkshop first runs, which keeps OnTurned from laying out a workshop
        /// never shown.
        /// </summary>
        private bool? _workshopPlan;
        /// <summary>L'atelier montre son plan (et non toute la liste).</summary>
        public bool WorkshopPlan => _workshopPlan == true;

        /// <summary>
        /// Runs on each orientation change and reapplies the last workshop layout, if any.
        /// </summary>
        private void OnTurned()
        {
            if (_workshopPlan != null) LayoutWorkshop(_workshopPlan.Value);
        }

        /// <summary>
        /// Subscribes only while enabled and unsubscribes on disable; Orientation.Ensure runs
        /// before the subscription.
        /// </summary>
        private void OnEnable() { Orientation.Ensure(); Orientation.Changed += OnTurned; }
        private void OnDisable() => Orientation.Changed -= OnTurned;

        /// <summary>
        /// A null icon disables the image rather than drawing an empty sprite.
        /// </summary>
        public void ShowWorkshop(string scrap, string detail, Sprite icon)
        {
            _workshopScrap.text = scrap ?? "";
            _workshopInfo.text = detail ?? "";
            _workshopIcon.sprite = icon;
            _workshopIcon.enabled = icon != null;
        }
    }
}
