/*
 * Draws one local player's race overlay inside that player's viewport and refreshes it every frame
 * from the RaceDirector. Create builds every widget once, choosing landscape or portrait (touch)
 * anchors through Place, and subscribes to scrap and dodge events. Update then reads progress,
 * vehicle state and combat state and writes the text, bars, name tags, mini-map markers and
 * standings. Some widgets have more than one writer, in a fixed order: UpdateCombat sets the alert
 * before a recent dodge overrides it, and the start call or boss intro blank the standings after
 * UpdateStandings has filled them. ShowGhost switches the standings panel to a time-trial gap line
 * fed by a caller-supplied delta function.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ZaltaRel.Core;
using ZaltaRel.Input;
using ZaltaRel.Players;
using ZaltaRel.Presentation;
using ZaltaRel.Race;
using ZaltaRel.Weapons;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;

namespace ZaltaRel.UI
{
    // HUD of one player: rank, laps, speed, name, and centre messages.
    public sealed class PlayerHud : MonoBehaviour
    {
        PlayerView _view;
        RaceDirector _director;
        LocalPlayerManager _players;
        TextMeshProUGUI _rank;
        TextMeshProUGUI _lap;
        TextMeshProUGUI _speed;
        TextMeshProUGUI _name;
        TextMeshProUGUI _center;
        TextMeshProUGUI _message;
        TextMeshProUGUI _drift;
        TextMeshProUGUI _item;
        TextMeshProUGUI _alert;
        TextMeshProUGUI _scrap;
        /// <summary>
        /// How long after the green flag the boss introduction keeps showing; the same intro also
        /// shows for the whole countdown.
        /// </summary>
        const float BossMessageSeconds = 2.5f;
        // Tag shown after a boss's name.
        const string BossTag = " <size=70%><color=#FFD040>BOSS</color></size>";
        // Panel behind the message, sized with TMP's GetPreferredValues to the
        // actual text. Hidden when the text is empty.
        Image _messageBack;
        TextMeshProUGUI _standings;
        /// <summary>
        /// Name tags appear only for cars whose camera depth lies between 1 and this distance;
        /// UpdateNames also uses it to fade and shrink the tags.
        /// </summary>
        const float NameDistance = 70f;
        /// <summary>
        /// Unscaled time of the next standings refresh; ShowGhost sets it to 0 so the panel redraws
        /// on the very next frame.
        /// </summary>
        float _standingsAt;
        // Ghost: while one is set, the standings show the gap to that ride
        // instead of the other competitors.
        string _ghostDriver;
        string _ghostLine;
        /// <summary>
        /// Called with the player's progress and race time, it returns the gap to the ghost in
        /// seconds, or null when there is nothing to compare; GhostText shows zero or less in
        /// green. A non-null delta is what puts the standings in ghost mode.
        /// </summary>
        System.Func<float, float, float?> _ghostDelta;
        /// <summary>
        /// Running total of scrap shown; pickups add to it only while _scrapUntil is still ahead of
        /// Time.time.
        /// </summary>
        int _scrapShown;
        float _scrapUntil;
        /// <summary>
        /// One bar per EffectStyles entry, indexed by the Effect enum cast to int.
        /// </summary>
        readonly EffectBar[] _effects = new EffectBar[EffectStyles.Length];
        /// <summary>
        /// Reused every frame and cleared at the top of UpdateMinimap, so no new list is built per
        /// frame.
        /// </summary>
        readonly List<(float3 Position, Color Color, float Size)> _markers = new List<(float3, Color, float)>();
        /// <summary>
        /// Pool of name tags that grows on demand in UpdateNames and never shrinks; surplus tags
        /// are only deactivated.
        /// </summary>
        readonly List<TextMeshProUGUI> _names = new List<TextMeshProUGUI>();
        /// <summary>
        /// Time.time until which the dodge notice overrides the combat alert.
        /// </summary>
        float _dodgeUntil;
        Image _itemPanel;
        Image _itemIcon;
        /// <summary>
        /// A turbo bar appears only once the largest boost remaining seen has reached this value,
        /// so brief boosts do not flash a bar.
        /// </summary>
        const float TurboBarMin = 0.9f;
        // Item roulette: picked instantly, shown for a moment first.
        ItemType _shownItem;
        float _rouletteUntil;
        Image _health;
        TrackPreview _minimap;
        TouchDriveControls _touchControls;
        RearMirror _mirror;
        const float RouletteSeconds = 0.6f;
        /// <summary>
        /// The roulette draws integers from 1 to this count and casts them back to ItemType.
        /// </summary>
        static readonly int RouletteItems = System.Enum.GetValues(typeof(ItemType)).Length - 1;
        /// <summary>
        /// Mini-map colours for bots; the boss also gets a larger marker, 12 against 9.
        /// </summary>
        static readonly Color BotMarker = new Color(1f, 0.75f, 0.15f);
        static readonly Color BossMarker = new Color(1f, 0.2f, 0.25f);

        // Order matches the Effect enum; colours are part of the reading.
        static readonly (string Label, Color Color)[] EffectStyles =
        {
            ("Bouclier", new Color(0.26f, 0.85f, 1f, 0.85f)),
            ("Turbo", new Color(1f, 0.55f, 0.1f, 0.85f)),
            ("Aimant", new Color(0.85f, 0.3f, 1f, 0.85f)),
            ("Bombe collée", new Color(1f, 0.25f, 0.3f, 0.9f)),
            ("Intouchable", new Color(1f, 1f, 1f, 0.6f)),
            ("Retour en piste", new Color(0.6f, 0.6f, 0.65f, 0.75f)),
        };

        /// <summary>
        /// Values index both EffectStyles and _effects, so the enum and the styles table must keep
        /// the same order and length.
        /// </summary>
        enum Effect { Shield, Turbo, Magnet, Sticky, Invulnerable, KnockedOut }

        /// <summary>
        /// Runtime parts of one status bar. Max is the longest remaining time seen while the effect
        /// has been active, and it is the denominator of the fill.
        /// </summary>
        sealed class EffectBar
        {
            public RectTransform Root;
            public Image Fill;
            public TextMeshProUGUI Label;
            public float Max;
        }

        /// <summary>
        /// While delta is non-null the standings show the ghost gap; passing null returns to normal
        /// standings and restores the -8 line spacing set in Create. When line is given, it
        /// replaces the default "Fantôme de" caption.
        /// </summary>
        public void ShowGhost(string driver, System.Func<float, float, float?> delta, string line = null)
        {
            _ghostDriver = driver;
            _ghostLine = line;
            _ghostDelta = delta;
            // Forces UpdateStandings to redraw on the next frame instead of waiting up to a
            // quarter second.
            _standingsAt = 0f;
            // A ghost line is taller than a standings line: spread them a hair
            // apart so the wrapped rows do not run into each other.
            if (_standings != null)
                _standings.lineSpacing = delta != null ? 12f : -8f;
        }

        /// <summary>
        /// The mirror is created under the view's transform, not the HUD's, so destroying the HUD
        /// does not remove it unless it is destroyed here.
        /// </summary>
        void OnDestroy()
        {
            if (_mirror != null) Destroy(_mirror.gameObject);
        }

        /// <summary>
        /// Builds the HUD as a child rectangle of parent that covers the view's normalised
        /// viewport, creates every widget, wires the event handlers and returns the component.
        /// touchControls is used only for the first local slot.
        /// </summary>
        internal static PlayerHud Create(Transform parent, PlayerView view, RaceDirector director, LocalPlayerManager players, TouchDriveControls touchControls = null)
        {
            var rect = view.Viewport;
            var panel = UiFactory.Rect("Hud " + view.Participant.DisplayName, parent, new Vector2(rect.X, rect.Y), new Vector2(rect.X + rect.Width, rect.Y + rect.Height));
            var hud = panel.gameObject.AddComponent<PlayerHud>();
            hud._view = view;
            hud._director = director;
            hud._players = players;

            // Phones get big targets: text sizes track the viewport height, and in
            // touch mode the panels move to their portrait places.
            float scale = Mathf.Lerp(1f, 1.6f, Mathf.InverseLerp(0.5f, 1f, rect.Height));
            bool touch = TouchMode.Enabled;

            // In landscape it returns the element unchanged. In touch mode it hands the second
            // pair of anchors to OrientationExtensions.Portrait; the anchors passed to UiFactory
            // are the landscape ones.
            T Place<T>(T element, float xMin, float yMin, float xMax, float yMax) where T : Component
                => touch ? OrientationExtensions.Portrait(element, new Vector2(xMin, yMin), new Vector2(xMax, yMax)) : element;

            hud._rank = Place(UiFactory.Text("Rang", panel, "", 64 * scale, TextAlignmentOptions.TopLeft, new Vector2(0.02f, 0.7f), new Vector2(0.4f, 0.97f), UiFactory.Accent), 0.03f, 0.88f, 0.55f, 0.985f);
            hud._lap = Place(UiFactory.Text("Tour", panel, "", 34 * scale, TextAlignmentOptions.TopLeft, new Vector2(0.02f, 0.62f), new Vector2(0.4f, 0.74f)), 0.03f, 0.83f, 0.55f, 0.885f);
            hud._standings = Place(UiFactory.Text("Classement", panel, "", 25 * scale, TextAlignmentOptions.TopLeft, touch ? new Vector2(0.02f, 0.495f) : new Vector2(0.02f, 0.40f), new Vector2(0.4f, 0.655f)), 0.03f, 0.71f, 0.62f, 0.835f);
            // Wide rows on a narrow panel: let the lines shrink to fit instead of
            // wrapping (which read as jumbled columns).
            hud._standings.enableAutoSizing = true;
            // Auto-sizing range: never below 12 points and never above the scaled default of 25.
            hud._standings.fontSizeMin = 12;
            hud._standings.fontSizeMax = 25 * scale;
            // Tight spacing for standings rows; ShowGhost widens it to 12 for the ghost line and
            // sets it back to -8.
            hud._standings.lineSpacing = -8;
            hud._name = UiFactory.Text("Nom", panel, view.Participant.DisplayName, 24 * scale, TextAlignmentOptions.BottomLeft, new Vector2(0.02f, 0.1f), new Vector2(0.5f, 0.2f), UiFactory.Secondary);
            // Touch players know who they are: the name tag would sit in the receding road.
            hud._name.gameObject.SetActive(!touch);
            // Without a controller, the combat panel (bottom right) moves down next
            // to the speedometer, since the horizontal space above belongs to the
            // touch item button and the rear view. The controller's trigger shows
            // which item the player has this way. Speedometer and drift line step
            // downwards in small steps so they fit the landscape band between the
            // controller and the game image; with the controller they keep the
            // horizontal space next to it (right rail in portrait).
            var healthFrame = Place(touch ? UiFactory.Rect("Vie (cadre)", panel, new Vector2(0.24f, 0.925f), new Vector2(0.6f, 0.955f))
                                          : UiFactory.Rect("Vie (cadre)", panel, new Vector2(0.02f, 0.04f), new Vector2(0.3f, 0.08f)),
                                0.32f, 0.965f, 0.82f, 0.98f);
            // Fills the whole frame; UpdateCombat drives its fill amount and colour.
            hud._health = UiFactory.Bar("Vie", healthFrame, Vector2.zero, Vector2.one, new Color(0.3f, 1f, 0.5f));
            // Speed and drift call Portrait directly rather than through Place, because their
            // alignment and landscape anchors also differ between the two modes.
            hud._speed = touch ? OrientationExtensions.Portrait(UiFactory.Text("Vitesse", panel, "", 40 * scale, TextAlignmentOptions.TopRight, new Vector2(0.6f, 0.6f), new Vector2(0.98f, 0.75f)), new Vector2(0.55f, 0.76f), new Vector2(0.97f, 0.825f))
                               : UiFactory.Text("Vitesse", panel, "", 40 * scale, TextAlignmentOptions.BottomRight, new Vector2(0.6f, 0.03f), new Vector2(0.98f, 0.2f));
            hud._drift = touch ? OrientationExtensions.Portrait(UiFactory.Text("Dérapage", panel, "", 30 * scale, TextAlignmentOptions.TopRight, new Vector2(0.5f, 0.45f), new Vector2(0.825f, 0.6f)), new Vector2(0.35f, 0.305f), new Vector2(0.97f, 0.35f))
                               : UiFactory.Text("Dérapage", panel, "", 30 * scale, TextAlignmentOptions.BottomRight, new Vector2(0.55f, 0.2f), new Vector2(0.98f, 0.32f));
            hud._center = Place(UiFactory.Text("Départ", panel, "", 120 * scale, TextAlignmentOptions.Center, new Vector2(0.2f, 0.35f), new Vector2(0.8f, 0.75f), UiFactory.Accent), 0.05f, 0.50f, 0.95f, 0.68f);
            // Kept to one line; auto-sizing between 40 and 120 points, times scale, shrinks long
            // strings such as the start call to fit the box.
            hud._center.enableWordWrapping = false;
            hud._center.enableAutoSizing = true;
            hud._center.fontSizeMin = 40 * scale;
            hud._center.fontSizeMax = 120 * scale;
            // Created before the message text; both are moved to the end of the sibling list at
            // the end of Create, so this panel draws over the rest of the HUD but under the
            // message.
            hud._messageBack = UiFactory.Round(UiFactory.Panel("Fond du message", panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Color(0.04f, 0.02f, 0.08f, 0.9f)), 18);
            // The panel must not catch touches meant for the controls beneath it.
            hud._messageBack.raycastTarget = false;
            hud._messageBack.gameObject.SetActive(false);
            hud._message = Place(UiFactory.Text("Message", panel, "", 40 * scale, TextAlignmentOptions.Center, touch ? new Vector2(0.28f, 0.66f) : new Vector2(0.1f, 0.2f), touch ? new Vector2(0.76f, 0.88f) : new Vector2(0.9f, 0.35f)), 0.04f, 0.63f, 0.96f, 0.76f);
            hud._itemPanel = UiFactory.Panel("Objet", panel, new Vector2(0.4f, 0.83f), new Vector2(0.6f, 0.97f), new Color(0f, 0f, 0f, 0.45f));
            hud._itemIcon = UiFactory.Panel("Icône de l'objet", hud._itemPanel.transform, new Vector2(0.03f, 0.06f), new Vector2(0.37f, 0.94f), Color.white);
            hud._itemIcon.preserveAspect = true;
            // Hidden until UpdateCombat has an item sprite to show.
            hud._itemIcon.enabled = false;
            hud._item = UiFactory.Text("Nom de l'objet", hud._itemPanel.transform, "", 24 * scale, TextAlignmentOptions.Center, new Vector2(0.37f, 0f), new Vector2(1f, 1f));
            hud._alert = Place(UiFactory.Text("Alerte", panel, "", 34 * scale, TextAlignmentOptions.Center, new Vector2(0.25f, 0.68f), new Vector2(0.75f, 0.78f)), 0.05f, 0.45f, 0.95f, 0.50f);
            // Effect bars stack below the item panel (which they would overlap on touch).
            for (int i = 0; i < EffectStyles.Length; i++)
            {
                var (label, color) = EffectStyles[i];
                // Every bar starts in the same top slot; Show repositions the active ones each
                // frame.
                var bar = new EffectBar { Root = Place(UiFactory.Rect(label, panel, new Vector2(0.4f, 0.64f), new Vector2(0.6f, 0.675f)), 0.3f, 0.68f, 0.7f, 0.7f) };
                bar.Fill = UiFactory.Bar("Durée : " + label, bar.Root, Vector2.zero, Vector2.one, color);
                bar.Label = UiFactory.Text("Libellé : " + label, bar.Root, label, 20 * scale, TextAlignmentOptions.Center, Vector2.zero, Vector2.one);
                bar.Root.gameObject.SetActive(false);
                hud._effects[i] = bar;
            }

            // Scrap pickups add up while the line is shown.
            hud._scrap = touch
                ? OrientationExtensions.Portrait(UiFactory.Text("Ferraille", panel, "", 26 * scale, TextAlignmentOptions.Center, new Vector2(0.35f, 0.73f), new Vector2(0.65f, 0.79f), new Color(1f, 0.8f, 0.3f)), new Vector2(0.3f, 0.925f), new Vector2(0.84f, 0.962f))
                : UiFactory.Text("Ferraille", panel, "", 26 * scale, TextAlignmentOptions.BottomLeft, new Vector2(0.02f, 0.08f), new Vector2(0.4f, 0.12f), new Color(1f, 0.8f, 0.3f));
            // The handlers capture hud and view. Once the HUD is destroyed, Unity's overloaded
            // null comparison makes hud == null true, so a handler that is still subscribed does
            // nothing.
            if (director.Scrap != null) director.Scrap.Gained += (id, amount) =>
            {
                if (hud == null || id != view.Participant.Id) return;
                // A pickup of 5 at t=10 shows +5 until 11.8; a pickup of 3 at t=11 makes it +8 and
                // extends the line to 12.8. A pickup after expiry starts again from its own
                // amount.
                hud._scrapShown = Time.time < hud._scrapUntil ? hud._scrapShown + amount : amount;
                hud._scrapUntil = Time.time + 1.8f;
            };
            // The player who dodged sees it.
            if (director.Items != null) director.Items.Dodged += (id) => { if (hud != null && id == view.Participant.Id) hud._dodgeUntil = Time.time + 1.2f; };

            hud._minimap = touch
                ? OrientationExtensions.Portrait(TrackPreview.Create(panel, new Vector2(0.02f, 0.325f), new Vector2(0.16f, 0.49f), 3.5f * scale, new Color(1f, 1f, 1f, 0.55f)), new Vector2(0.03f, 0.585f), new Vector2(0.3f, 0.7f))
                : TrackPreview.Create(panel, new Vector2(0.80f, 0.42f), new Vector2(0.98f, 0.74f), 3.5f * scale, new Color(1f, 1f, 1f, 0.55f));
            // The track shape is set once here; only the markers change per frame.
            hud._minimap.SetLayout(director.Layout);

            // The rear mirror for the touch controls, rendered at low resolution.
            if (touchControls != null && view.Participant.LocalSlot == 0)
            {
                hud._touchControls = touchControls;
                // No mirror when there is no graphics device, as in batch runs, or when the
                // vehicle is not a Component whose transform the mirror can follow.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null
                    && view.Binding.Vehicle is Component car)
                {
                    // Renders into a 384 by 176 pixel texture, which is handed to the touch
                    // controls for display.
                    hud._mirror = RearMirror.Create(view.transform, car.transform, 384, 176);
                    touchControls.SetMirror(hud._mirror.Texture);
                }
            }

            // Back first, then the message, so the message ends up as the last child and draws on
            // top of its own panel.
            hud._messageBack.transform.SetAsLastSibling();
            hud._message.transform.SetAsLastSibling();
            return hud;
        }

        public PlayerView View => _view;

        /// <summary>
        /// Copies the participant's combat state into health, item, alert and status bars. With no
        /// combat state it shows full health, clears the alert and hides every bar.
        /// </summary>
        void UpdateCombat(Participant participant)
        {
            var combat = _director.Items?.Get(participant.Id);
            // When touch controls are linked, the touch item button replaces the on-screen item
            // panel.
            _itemPanel.gameObject.SetActive(combat != null && _touchControls == null);
            if (combat == null)
            {
                _health.fillAmount = 1;
                _alert.text = "";
                HideEffects();
                return;
            }
            float health = combat.HealthFraction;
            _health.fillAmount = health;
            // A fraction of 0.6 is green, 0.4 orange and 0.2 red; exactly 0.5 is already orange.
            _health.color = health > 0.5f ? new Color(0.3f, 1f, 0.5f) : health > 0.25f ? new Color(1f, 0.7f, 0.2f) : new Color(1f, 0.25f, 0.25f);
            // Item roulette: picking shows a short spin before the item is set.
            if (combat.Item != _shownItem)
            {
                // Only gaining an item from empty starts the spin. Swapping one item for another,
                // or using it up, shows at once.
                if (_shownItem == ItemType.None && combat.Item != ItemType.None)
                    _rouletteUntil = Time.time + RouletteSeconds;
                _shownItem = combat.Item;
            }
            // On for 0.3 s of every 0.5 s, on unscaled time so warnings keep blinking whatever the
            // time scale.
            bool blinking = Time.unscaledTime % 0.5f < 0.3f;
            if (Time.time < _rouletteUntil)
            {
                // Moves to the next value every 0.07 s of game time. If there were six items,
                // Time.time 1.0 gives floor(14.28) = 14, 14 mod 6 = 2, so value 3.
                var rolled = (ItemType)(1 + ((int)(Time.time / 0.07f) % RouletteItems));
                _itemIcon.sprite = ItemIcons.For(rolled);
                _itemIcon.enabled = true;
                _item.text = "<color=#FFFFFF88>…</color>";
                _touchControls?.ShowItem(ItemIcons.For(rolled), "…", 0);
            }
            else
            {
                // Same picture on the phone's item button.
                _touchControls?.ShowItem(ItemIcons.For(combat.Item),
                    combat.Reserve != ItemType.None ? ItemNames.Label(combat.Item) + "\n<size=70%>puis " + ItemNames.Label(combat.Reserve) + "</size>" : ItemNames.Label(combat.Item),
                    combat.Ammo);
                _itemIcon.sprite = ItemIcons.For(combat.Item);
                _itemIcon.enabled = combat.Item != ItemType.None;
                // No item shows a faint dash. An ammo count above one adds a large ×N line under
                // the name, and a reserve item is appended below that.
                _item.text = combat.Item == ItemType.None ? "<color=#FFFFFF55>—</color>" : combat.Ammo > 1 ? string.Format("{0}\n<size=130%>×{1}</size>", ItemNames.Label(combat.Item), combat.Ammo) : ItemNames.Label(combat.Item);
                // The reserve item, shown below.
                if (combat.Reserve != ItemType.None)
                    _item.text += "\n<size=70%><color=#FFFFFFAA>puis " + ItemNames.Label(combat.Reserve) + "</color></size>";
            }
            // Alert priority is KO, then a sticky bomb at the car, then an incoming missile; the
            // two warnings blink. Update may still replace any of these with the dodge notice.
            if (combat.IsKnockedOut)
                _alert.text = "<color=#FF5050>KO !</color>";
            else if (StickyOnMe(participant, out float fuse))
                _alert.text = blinking ? "<color=#FF52A0>Bombe collée ! Touche une voiture</color>" : "";
            else if (_director.Items.IsTargeted(participant.Id))
                _alert.text = blinking ? "<color=#FF5050>Missile !</color>" : "";
            else
                _alert.text = "";
            UpdateEffects(participant, combat);
        }

        /// <summary>
        /// Lays out the status bars top to bottom in enum order, skipping inactive ones; slot
        /// counts the rows already placed, so each visible bar takes the next row. A knocked-out
        /// car shows only the KO bar.
        /// </summary>
        void UpdateEffects(Participant participant, CombatState combat)
        {
            bool knocked = combat.IsKnockedOut;
            float boost = _view.Binding.Vehicle.State.BoostRemaining;
            bool stuck = StickyOnMe(participant, out float fuse);
            int slot = 0;
            Show(Effect.Shield, !knocked && combat.HasShield, combat.ShieldTime, combat.ShieldCharges > 1 ? string.Format("Bouclier ×{0}", combat.ShieldCharges) : null, ref slot);
            // A 2.0 boost shows at once and sets Max to 2, so the bar stays up as it drains below
            // 0.9. A 0.5 boost only raises Max to 0.5 through the inactive path and stays hidden.
            Show(Effect.Turbo, !knocked && boost > 0 && Mathf.Max(_effects[(int)Effect.Turbo].Max, boost) >= TurboBarMin, boost, null, ref slot);
            Show(Effect.Magnet, !knocked && combat.MagnetTime > 0, combat.MagnetTime, null, ref slot);
            // A bomb that is close but not yet attached counts as stuck for the alert, yet its
            // fuse of 0 keeps this bar hidden.
            Show(Effect.Sticky, !knocked && stuck && fuse > 0, fuse, null, ref slot);
            Show(Effect.Invulnerable, !knocked && combat.InvulnerableTime > 0, combat.InvulnerableTime, null, ref slot);
            Show(Effect.KnockedOut, knocked, combat.KnockedOutTime, null, ref slot);
        }

        // Status bars: visible only while the effect lasts, filling relative to its
        // longest duration so a short item does not drain at the gauge's rate.
        void Show(Effect effect, bool active, float remaining, string label, ref int slot)
        {
            var bar = _effects[(int)effect];
            if (!active)
            {
                bar.Max = effect == Effect.Turbo && remaining > 0 ? Mathf.Max(bar.Max, remaining) : 0;
                if (bar.Root.gameObject.activeSelf) bar.Root.gameObject.SetActive(false);
                return;
            }
            if (!bar.Root.gameObject.activeSelf) bar.Root.gameObject.SetActive(true);
            bar.Max = Mathf.Max(bar.Max, remaining);
            // The 0.01 floor avoids dividing by zero when Max and remaining are both 0.
            bar.Fill.fillAmount = Mathf.Clamp01(remaining / Mathf.Max(0.01f, bar.Max));
            bar.Label.text = label ?? EffectStyles[(int)effect].Label;
            // Stack downwards below the item panel, one row per active effect.
            float yTop = 0.675f - slot * 0.041f;
            bar.Root.anchorMin = new Vector2(0.4f, yTop - 0.035f);
            bar.Root.anchorMax = new Vector2(0.6f, yTop);
            slot++;
        }

        /// <summary>
        /// Resetting Max means that a later activation starts its fill from full again.
        /// </summary>
        void HideEffects()
        {
            foreach (var bar in _effects)
            {
                bar.Max = 0;
                if (bar.Root.gameObject.activeSelf) bar.Root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Reports whether any sticky bomb lies within 2.5 units of a point 1.5 units above the
        /// car; the first match in projectile order wins. fuse is Lifetime minus Age only when that
        /// bomb is attached, and 0 otherwise.
        /// </summary>
        bool StickyOnMe(Participant self, out float fuse)
        {
            float3 me = _view.Binding.Vehicle.State.Position;
            foreach (var p in _director.Items.Projectiles)
            {
                if (p.Type != ItemType.StickyBomb) continue;
                if (math.distance(p.Position, me + new float3(0, 1.5f, 0)) < 2.5f)
                {
                    fuse = p.Attached ? p.Lifetime - p.Age : 0;
                    return true;
                }
            }
            fuse = 0;
            return false;
        }

        /// <summary>
        /// Rebuilds the marker list with bots first, the boss in red and larger, then the other
        /// humans, and the player's own car added last in the accent colour at size 12.
        /// </summary>
        void UpdateMinimap(Participant self)
        {
            _markers.Clear();
            foreach (var b in _director.Bindings)
            {
                if (b.Participant == self || b.Participant.Kind != ParticipantKind.Bot) continue;
                bool boss = _director.IsBoss(b.Participant.Id);
                _markers.Add((b.Vehicle.State.Position, boss ? BossMarker : BotMarker, boss ? 12f : 9f));
            }
            foreach (var b in _director.Bindings)
            {
                if (b.Participant == self || b.Participant.Kind == ParticipantKind.Bot) continue;
                _markers.Add((b.Vehicle.State.Position, UiFactory.Secondary, 10f));
            }
            _markers.Add((_view.Binding.Vehicle.State.Position, UiFactory.Accent, 12f));
            _minimap.SetMarkers(_markers);
        }

        // Player names hover over the other players' cars, in viewport coordinates.
        void UpdateNames(Participant self)
        {
            // Without a camera no tags are placed, and the loop at the end hides the whole pool.
            var cam = _view.Camera;
            var panel = (RectTransform)transform;
            int used = 0;
            if (cam != null)
            {
                foreach (var b in _director.Bindings)
                {
                    if (b.Participant == self || b.Vehicle == null) continue;
                    // The anchor point sits 2.6 units above the car, so the tag floats over the
                    // roof.
                    Vector3 screen = cam.WorldToScreenPoint((Vector3)b.Vehicle.State.Position + Vector3.up * 2.6f);
                    // z is the depth in front of the camera. A car behind the camera, within 1
                    // unit of it, or beyond NameDistance gets no tag.
                    if (screen.z <= 1f || screen.z > NameDistance) continue;
                    // Skips points outside this player's own panel; in split screen a projected
                    // point can fall in another player's area.
                    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(panel, screen, null, out var local) || !panel.rect.Contains(local)) continue;
                    if (used == _names.Count)
                    {
                        var t = UiFactory.Text("Pseudo", panel, "", 22, TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
                        t.rectTransform.sizeDelta = new Vector2(320, 40);
                        t.raycastTarget = false;
                        // As the first sibling, the tag draws behind every other HUD element.
                        t.transform.SetAsFirstSibling();
                        _names.Add(t);
                    }
                    var name = _names[used++];
                    name.gameObject.SetActive(true);
                    name.text = b.Participant.DisplayName + (_director.IsBoss(b.Participant.Id) ? BossTag : "");
                    name.color = b.Participant.Kind == ParticipantKind.Bot ? Color.white : UiFactory.Secondary;
                    // Fully visible at 0.9 alpha up to depth 45.5, fading to 0 at 70; at depth
                    // 57.75 the alpha is 0.45.
                    name.alpha = Mathf.InverseLerp(NameDistance, 45.5f, screen.z) * 0.9f;
                    // 28 points near the camera, 16 at NameDistance; at depth 35 the size is
                    // halfway, 22 points.
                    name.fontSize = Mathf.Lerp(28, 16, screen.z / NameDistance);
                    // The tag's anchors sit at the panel centre, so the local point is turned into
                    // an offset from that centre.
                    name.rectTransform.anchoredPosition = local - panel.rect.center;
                }
            }
            // Tags not used this frame stay in the pool but are hidden.
            for (int i = used; i < _names.Count; i++) _names[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// One colour for each drift level from 1 to 3; 0 or any other value gets translucent
        /// white.
        /// </summary>
        static string DriftColor(int level)
        {
            switch (level)
            {
                case 1: return "#4DA6FF";
                case 2: return "#FF8C1A";
                case 3: return "#FF4DE6";
                default: return "#FFFFFFAA";
            }
        }

        /// <summary>
        /// Refreshes every widget each frame. The order of steps matters, because later steps
        /// overwrite the alert, standings and mini-map visibility set by earlier ones.
        /// </summary>
        void Update()
        {
            // Nothing is drawn until Create has run and the race flow exists.
            if (_view == null || _director == null || _director.Flow == null) return;
            var participant = _view.Participant;
            var vehicle = _view.Binding.Vehicle.State;
            var progress = _director.Progress.Get(participant.Id);
            int laps = _director.Rules.Laps;

            UpdateNames(participant);
            _rank.text = progress != null ? string.Format("{0}<size=50%> / {1}</size>", UiFactory.Ordinal(progress.Rank), _director.Bindings.Count) : "";
            // The lap shown is completed laps plus one, clamped to 1 through laps, so 3 of 3
            // completed laps still reads Tour 3/3. Zero laps, or no progress, reads as free
            // driving.
            _lap.text = laps > 0 && progress != null ? string.Format("Tour {0}/{1}", Mathf.Clamp(progress.CompletedLaps + 1, 1, laps), laps) : "Roulage libre";
            _speed.text = string.Format("{0:0}<size=50%> km/h</size>", vehicle.SpeedKmh);
            UpdateCombat(participant);
            _scrap.text = Time.time < _scrapUntil ? "+" + ScrapRules.Label(_scrapShown) : "";
            // Runs after UpdateCombat, so for 1.2 s the dodge notice wins over KO, bomb or missile
            // alerts.
            if (Time.time < _dodgeUntil) _alert.text = "<color=#42D9FF>Esquive !</color>";
            // Turbo takes precedence over drift. Drift level 2 draws two filled dots and one empty
            // dot in orange.
            _drift.text = vehicle.IsBoosting ? "<color=#FFB040>TURBO !</color>"
                : vehicle.IsDrifting ? "<color=" + DriftColor(vehicle.DriftLevel) + ">Dérapage " + new string('●', vehicle.DriftLevel) + new string('○', 3 - vehicle.DriftLevel) + "</color>" : "";
            UpdateMinimap(participant);
            UpdateStandings(participant, progress, laps);

            var flow = _director.Flow;
            // With 2.3 s left the display shows 3, so the number changes as each whole second is
            // crossed.
            int countdown = flow.CountdownRemainingTicks(_director.Tick);
            if (flow.Phase == RacePhase.Countdown)
                _center.text = Mathf.CeilToInt(_director.TicksToSeconds(countdown)).ToString();
            else if (flow.Phase == RacePhase.Racing && _director.Tick - flow.StartTick < RaceDirector.SecondsToTicks(1f) && laps > 0)
                _center.text = "Partez !";
            else
                _center.text = "";
            // Blanks the standings after UpdateStandings filled them this frame; since that method
            // refreshes only every quarter second, they stay blank until its next pass.
            if (_center.text.Length > 0)
                _standings.text = "";

            // _players may be null, in which case the lost-device and leave checks are skipped.
            var local = _players?.GetBySlot(participant.LocalSlot);
            bool messageBackNeeded = false;
            // The messages are exclusive and tried in priority order: lost controller, wrong way,
            // stuck, finished, holding to quit, boss intro, finishing countdown.
            if (local != null && local.DeviceLost)
                _message.text = "Manette débranchée : rebranche-la pour continuer";
            else if (_view.Binding.IsWrongWay && flow.AllowsDriving)
                _message.text = "<color=#FF5050>Mauvais sens !</color>" + RespawnHint(local, "remettre dans le bon sens");
            else if (_view.Binding.NeedsRespawn && flow.AllowsDriving)
                _message.text = "Bloqué ?" + RespawnHint(local, "remettre sur la piste");
            else if (progress != null && progress.Finished)
                _message.text = "Arrivé " + UiFactory.Ordinal(progress.Rank) + " ! " + UiFactory.FormatTime(_director.FinishTime(participant.Id).GetValueOrDefault())
                    + (flow.Phase == RacePhase.Finishing ? "\n<size=60%>Les autres arrivent… " + FinishCountdown(flow) + "</size>" : "");
            else if (local != null && _players.LeaveProgress(local) > 0f)
                _message.text = "Maintiens pour quitter…";
            else if ((flow.Phase == RacePhase.Countdown || (flow.Phase == RacePhase.Racing && _director.Tick - flow.StartTick < RaceDirector.SecondsToTicks(BossMessageSeconds))) && _director.Boss is { } boss && _director.NemesisOf(participant.Id) is { } nemesis)
            {
                // The boss introduces itself on the start grid and at the green
                // flag: name, then its taunt on a second line. In the final it
                // defends its title.
                _message.text = boss.Finale
                    ? "Finale ! <color=#FFD040>" + nemesis.DisplayName + "</color> défend son titre"
                      + "\n<size=70%><color=#FFFFFF>« " + Bosses.LinesOf(_director.CharacterOf(nemesis.Id)).Item1 + " »</color></size>"
                    : "Boss de la coupe : <color=#FFD040>" + nemesis.DisplayName + "</color>"
                      + (_director.CharacterOf(nemesis.Id) is { } character ? "\n<size=70%><color=#FFFFFF>« " + character.Taunt + " »</color></size>" : "");
                // The boss intro takes the standings' place and asks for the mini-map to hide.
                _standings.text = "";
                messageBackNeeded = true;
            }
            else if (flow.Phase == RacePhase.Finishing)
                _message.text = "Fin de la course dans " + FinishCountdown(flow);
            else
                _message.text = "";
            // Called every frame, so the panel follows every change in the message text.
            FitMessageBack();
            // While the boss intro shows, the mini-map makes room for it.
            if (_minimap != null && _minimap.gameObject.activeSelf == messageBackNeeded)
                _minimap.gameObject.SetActive(!messageBackNeeded);
        }

        // The dark panel behind the message, sized to the text with TMP's own
        // wrap computation.
        void FitMessageBack()
        {
            if (_messageBack == null) return;
            bool needed = !string.IsNullOrEmpty(_message.text);
            if (_messageBack.gameObject.activeSelf != needed) _messageBack.gameObject.SetActive(needed);
            if (!needed) return;
            var r = _message.rectTransform;
            // Preferred size for the current text wrapped at the box width, with no height limit.
            var values = _message.GetPreferredValues(_message.text, r.rect.width, 0);
            // Width is capped at the box width, then padded by 32 on each side and 14 above and
            // below: 500 by 60 preferred in a 400-wide box gives 464 by 88.
            _messageBack.rectTransform.sizeDelta = new Vector2(Mathf.Min(values.x, r.rect.width) + 64, values.y + 28);
            // Centred on the message rectangle in world space, whatever its pivot.
            _messageBack.rectTransform.position = r.TransformPoint(r.rect.center);
        }

        /// <summary>
        /// Whole seconds rounded up: 4.2 s left reads "5 s".
        /// </summary>
        string FinishCountdown(RaceFlow flow)
            => string.Format("{0} s", Mathf.CeilToInt(_director.TicksToSeconds(flow.FinishRemainingTicks(_director.Tick))));

        // Standings around the player, refreshed four times a second.
        void UpdateStandings(Participant self, ParticipantProgress mine, int laps)
        {
            // Unscaled time keeps the refresh rate at four per second under any time scale.
            if (Time.unscaledTime < _standingsAt) return;
            _standingsAt = Time.unscaledTime + 0.25f;
            // A ghost line, when one is playing back, replaces the standings:
            // in a time trial the number that decides the run is the gap.
            if (_ghostDelta != null)
            {
                // In ghost mode the panel is empty during results or in sessions without laps.
                _standings.text = laps > 0 && _director.Flow.Phase != RacePhase.Results ? GhostText(mine) : "";
                return;
            }

            var standings = _director.Progress.Standings;
            // Nothing to show unless the player is still racing a lap race with at least one other
            // entry.
            if (mine == null || mine.Finished || laps <= 0 || _director.Flow.Phase != RacePhase.Racing
                || standings.Count < 2)
            {
                _standings.text = "";
                return;
            }
            var picks = PickStandings(standings, mine, id => _director.BindingOf(id)?.Participant);
            float now = _director.RaceTime;
            var builder = new StringBuilder();
            foreach (var other in picks)
            {
                var p = _director.BindingOf(other.Id)?.Participant;
                if (p == null) continue;
                // A 13-character name becomes its first 11 characters plus an ellipsis, 12
                // characters in all.
                string name = p.DisplayName.Length > 12 ? p.DisplayName.Substring(0, 11) + "…" : p.DisplayName;
                // The player is pink, bots white and other humans blue.
                string color = other.Id == self.Id ? "#FF52A0" : p.Kind == ParticipantKind.Bot ? "#FFFFFF" : "#42D9FF";
                builder.Append($"<color=#FFFFFFDD>{other.Rank}.</color> <color={color}>{name}</color>{(_director.IsBoss(other.Id) ? BossTag : "")}");
                if (other.Id != self.Id)
                    builder.Append("  <color=#FFFFFFDD>" + FormatGap(_director.Gaps.Gap(self.Id, mine.Progress, other.Id, other.Progress, now), other.Progress - mine.Progress) + "</color>");
                builder.Append('\n');
            }
            _standings.text = builder.ToString();
        }

        // The ghost's side of the standings: the gap to the ghost at the same
        // progress along the track.
        string GhostText(ParticipantProgress mine)
        {
            string head = "<size=75%><color=#FFFFFFAA>Contre-la-montre</color></size>\n"
                + "<color=#42D9FF>" + (_ghostLine ?? ("Fantôme de " + _ghostDriver)) + "</color>";
            // Only the caption lines show until the player has started and the delta returns a
            // value.
            if (mine == null || !mine.Started) return head;
            // Finished: the clock, frozen at the line.
            float raceTime = mine.Finished ? (_director.FinishTime(mine.Id) ?? _director.RaceTime) : _director.RaceTime;
            float? gap = _ghostDelta(mine.Progress, raceTime);
            if (gap == null) return head;
            // Ahead or level shows green with a minus, behind shows red with a plus. One decimal
            // with a comma: -0.34 becomes -0,3 s.
            string color = gap.Value <= 0 ? "#5CFF8A" : "#FF6060";
            string sign = gap.Value <= 0 ? "-" : "+";
            return head + "\n<size=150%><color=" + color + ">" + sign
                + Mathf.Abs(gap.Value).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',')
                + " s</color></size>";
        }

        // The standings panel has room for few rows. With one human: the leader,
        // the one ahead, the player and the one behind. With several humans: the
        // leader when it is a bot, the player, then the other humans closest in
        // rank, up to five rows. Picks are shown by rank.
        public static List<ParticipantProgress> PickStandings(IReadOnlyList<ParticipantProgress> standings, ParticipantProgress mine, System.Func<ParticipantId, Participant> participantOf)
        {
            // With one human ranked 5th of 8, at index 4, the picks are indexes 0, 3, 4 and 5. A
            // player in the lead gets only the leader, who is the player, and the one behind,
            // because Add skips duplicates.
            var picks = new List<ParticipantProgress>();
            int myIndex = IndexOf(standings, mine);
            int humans = 0;
            foreach (var p in standings)
                if (IsHuman(p)) humans++;

            if (humans <= 1)
            {
                // Classic single player: the leader, the one ahead, me, the one behind.
                Add(standings[0]);
                if (myIndex > 0) Add(standings[myIndex - 1]);
                Add(mine);
                if (myIndex + 1 < standings.Count) Add(standings[myIndex + 1]);
            }
            else
            {
                // Party race: a bot leader, me, then the other humans with the
                // closest ranks, up to five rows.
                if (!IsHuman(standings[0])) Add(standings[0]);
                Add(mine);
                var others = new List<ParticipantProgress>();
                foreach (var p in standings)
                    if (IsHuman(p) && p != mine) others.Add(p);
                // Closest rank first. List.Sort is not stable, so ties at the same distance may
                // come in either order.
                others.Sort((a, b) => Mathf.Abs(a.Rank - mine.Rank).CompareTo(Mathf.Abs(b.Rank - mine.Rank)));
                foreach (var p in others)
                    if (picks.Count < 5) Add(p);
            }

            // The final order is by rank, whatever order the rows were added in.
            picks.Sort((a, b) => a.Rank.CompareTo(b.Rank));
            return picks;

            bool IsHuman(ParticipantProgress p)
            {
                // A participant that cannot be resolved does not count as human.
                var participant = participantOf(p.Id);
                return participant != null && participant.Kind != ParticipantKind.Bot;
            }
            void Add(ParticipantProgress p)
            {
                // Skips null and any entry already picked, compared by reference.
                if (p != null && !picks.Contains(p)) picks.Add(p);
            }
        }

        /// <summary>
        /// Reference search that returns -1 when the entry is not in the list.
        /// </summary>
        static int IndexOf(IReadOnlyList<ParticipantProgress> standings, ParticipantProgress p)
        {
            for (int i = 0; i < standings.Count; i++)
                if (standings[i] == p) return i;
            return -1;
        }

        string FormatGap(float? gap, float metersAhead)
        {
            // Lapped cars are far off in metres but keep a close rank: show laps, not
            // a number that would balloon into minutes.
            float trackLength = _director.Layout != null ? _director.Layout.Length : 0f;
            if (trackLength > 0 && Mathf.Abs(metersAhead) >= trackLength)
            {
                // Another car 2500 m ahead on a 1000 m track reads "-2 tours", and one 1500 m
                // behind reads "+1 tour".
                int laps = Mathf.FloorToInt(Mathf.Abs(metersAhead) / trackLength);
                return string.Format("{0}{1} tour{2}", metersAhead > 0 ? "-" : "+", laps, laps > 1 ? "s" : "");
            }
            if (gap == null) return "";
            // One decimal with a comma, signed: a gap of 1.26 reads "+1,3". A null gap within the
            // same lap shows nothing.
            return (gap.Value < 0 ? "-" : "+") + Mathf.Abs(gap.Value).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        // The standings text as shown.
        public string StandingsText => _standings != null ? _standings.text : "";

        /// <summary>
        /// Key hint chosen by control scheme name. Touch and a missing player get no hint, and any
        /// unlisted scheme gets the R hint.
        /// </summary>
        static string RespawnHint(LocalPlayer player, string what)
        {
            switch (player?.Scheme)
            {
                case "Gamepad": return "\n<size=70%>Y : " + what + "</size>";
                case "KeyboardRight": return "\n<size=70%>Entrée : " + what + "</size>";
                case "Touch":
                case null: return "";
                default: return "\n<size=70%>R : " + what + "</size>";
            }
        }
    }
}
