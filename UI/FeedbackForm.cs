/*
 * Collects a free-text message, an optional e-mail and a key, then raises Sent with all three.
 * Create builds a hidden canvas, and Open resets the values, subscribes to the hardware keyboard's
 * text input and starts on the message. While a field is being edited, characters build up in
 * _draft from OnTextInput, the touchscreen keyboard, paste or Enter. Commit stores the trimmed
 * draft in its field and returns to Summary, a list of rows driven by Move, Confirm, Back, pointer
 * or touch. Send shows a thank-you, and Update closes the form 2.5 unscaled seconds later.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

namespace ZaltaRel.UI
{
    /// <summary>A small form for bugs and feature requests.
    /// The e-mail address is optional: the form works entirely without it.</summary>
    public sealed class FeedbackForm : MonoBehaviour
    {
        /// <summary>
        /// Length caps for each field, chosen through Limit and enforced on typed, pasted and
        /// touchscreen input alike.
        /// </summary>
        public const int TextMax = 2000;
        public const int EmailMax = 120;
        public const int KeyMax = 64;

        static readonly Color Idle = UiFactory.PanelDark;
        static readonly Color Selected = new Color(1f, 0.32f, 0.62f, 0.75f);

        Canvas _canvas;
        TextMeshProUGUI _title, _body, _help;
        RectTransform _list;
        /// <summary>
        /// Each row keeps its button image with its action, so Confirm can run the selected row by
        /// index and Highlight can recolor it.
        /// </summary>
        readonly List<(Image Button, Action Action)> _rows = new List<(Image Button, Action Action)>();
        /// <summary>
        /// _subscribed keeps the text-input handler from being added twice and tells Close and
        /// OnDestroy whether there is one to remove.
        /// </summary>
        bool _touch, _subscribed;
        string _text = "", _email = "", _key = "", _draft = "";
        /// <summary>
        /// Negative while the form is live; otherwise the unscaled time at which Update closes it
        /// after sending. Confirm and Back ignore input while it is set.
        /// </summary>
        float _closeAt = -1f;
        // The frame the form opened in: the press that opened it is not read again by the form.
        int _openedAt = -1;

        // Where the player is writing, or nothing when they are choosing a row.
        Field _field;
        /// <summary>
        /// Index into _rows of the highlighted row.
        /// </summary>
        int _selected;

        /// <summary>The platform's own keyboard, opened by <see cref="Edit"/> where it is supported.</summary>
        TouchScreenKeyboard _keyboard;

        /// <summary>Whether the form is on screen.</summary>
        public bool IsOpen => _canvas != null && _canvas.enabled;

        /// <summary>Fires with text, email and key when the player sends the form.</summary>
        public event Action<string, string, string> Sent;

        /// <summary>
        /// Raised by Close, both when the player cancels and when the thank-you delay runs out.
        /// </summary>
        public event Action Closed;

        public static FeedbackForm Create(Transform parent, bool touch, int sortingOrder = 40)
        {
            var form = new GameObject("Bug ou demande").AddComponent<FeedbackForm>();
            form.transform.SetParent(parent, false);
            form._touch = touch;
            form._canvas = UiFactory.Canvas("Bug ou demande", sortingOrder, form.transform, touch);
            Transform root = form._canvas.transform;

            UiFactory.Panel("Voile", root, Vector2.zero, Vector2.one, new Color(0.04f, 0.03f, 0.08f, 0.97f));

            form._title = UiFactory.Text("Titre", root, "Bug / demande", 56f, TextAlignmentOptions.Center,
                new Vector2(0.10f, 0.84f), new Vector2(0.90f, 0.95f), UiFactory.Accent);

            form._body = UiFactory.Text("Saisie", root, "", 34f, TextAlignmentOptions.TopLeft, new Vector2(0.12f, 0.50f), new Vector2(0.88f, 0.82f));
            // Rows are stacked inside this rect by AddRow, each taking a sixth of its height.
            form._list = UiFactory.Rect("Choix", root, new Vector2(0.30f, 0.10f), new Vector2(0.70f, 0.50f));

            form._help = UiFactory.Text("Aide", root, "", 24f, TextAlignmentOptions.Center,
                new Vector2(0.05f, 0.02f), new Vector2(0.95f, 0.09f), UiFactory.Dim);

            // The screenshot, so the developer sees what the player saw.
            RectTransform frame = UiFactory.Rect("Cadre de la capture", root,
                new Vector2(0.66f, 0.55f), new Vector2(0.90f, 0.82f));
            form._preview = UiFactory.Rect("Capture", frame, Vector2.zero, Vector2.one)
                .gameObject.AddComponent<RawImage>();
            // The preview takes no pointer raycasts, so it never intercepts clicks.
            form._preview.raycastTarget = false;
            form._preview.enabled = false;

            // The form stays hidden until Open.
            form._canvas.enabled = false;
            return form;
        }

        RawImage _preview;
        Texture _shot;

        /// <summary>Whether the attached screenshot is included in the message.</summary>
        public bool AttachScreenshot { get; private set; }

        /// <summary>Opens the form, optionally with a screenshot of the game.</summary>
        public void Open(string email, string key, Texture screenshot = null)
        {
            _shot = screenshot;
            // A given screenshot starts out attached; the Summary row toggles this.
            AttachScreenshot = screenshot != null;
            _preview.texture = screenshot;
            if (screenshot != null)
            {
                // Keep the proportions: the screenshot is only honest if it is not stretched.
                var fit = _preview.GetComponent<AspectRatioFitter>()
                    ?? _preview.gameObject.AddComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
                // For a 1920×1080 shot the ratio is 1.778; Mathf.Max keeps a zero height from
                // dividing by zero.
                fit.aspectRatio = (float)screenshot.width / Mathf.Max(1, screenshot.height);
            }
            // The text gets the rest of the screen when there is nothing to keep beside it.
            _body.rectTransform.anchorMax = new Vector2(screenshot != null ? 0.63f : 0.88f, 0.82f);

            _text = "";
            _email = email ?? "";
            _key = key ?? "";
            _closeAt = -1f;
            _openedAt = Time.frameCount;
            _canvas.enabled = true;
            // Keyboard.current can be null on devices with no keyboard; typing then comes only
            // from the touchscreen keyboard.
            if (!_subscribed && Keyboard.current != null)
            {
                Keyboard.current.onTextInput += OnTextInput;
                _subscribed = true;
            }
            // The form opens straight into the message field.
            Edit(Field.Text);
        }

        void Close()
        {
            if (_subscribed && Keyboard.current != null)
                Keyboard.current.onTextInput -= OnTextInput;
            _subscribed = false;
            _keyboard = null;
            _canvas.enabled = false;
            Closed?.Invoke();
        }

        /// <summary>
        /// Removes the handler when the form is destroyed while still open.
        /// </summary>
        void OnDestroy()
        {
            if (_subscribed && Keyboard.current != null)
                Keyboard.current.onTextInput -= OnTextInput;
        }

        void Edit(Field field)
        {
            _field = field;
            // The draft starts from the field's current value, so editing continues what was
            // there.
            _draft = field == Field.Text ? _text : field == Field.Email ? _email : _key;
            ClearRows();
            // The platform keyboard gets an e-mail layout for the address, multiline for the
            // message and secure entry for the key.
            if (TouchScreenKeyboard.isSupported)
            {
                _keyboard = TouchScreenKeyboard.Open(_draft,
                    field == Field.Email ? TouchScreenKeyboardType.EmailAddress : TouchScreenKeyboardType.Default,
                    autocorrection: false, multiline: field == Field.Text,
                    secure: field == Field.Key, alert: false,
                    textPlaceholder: field == Field.Text ? "Décris le bug ou la modification"
                        : field == Field.Email ? "Ton e-mail (facultatif)" : "Clé personnelle");
            }
            if (_touch || PointerTarget.Enabled)
                AddRow("OK", () => Commit());
            Render();
        }

        int Limit => _field == Field.Text ? TextMax : _field == Field.Email ? EmailMax : KeyMax;

        void OnTextInput(char c)
        {
            // Ignores input while rows are being chosen. Control characters such as backspace and
            // Enter are handled in Update. Once the draft reaches Limit, further characters are
            // dropped.
            if (_field == Field.None || char.IsControl(c) || _draft.Length >= Limit) return;
            if (_field != Field.Text && char.IsWhiteSpace(c)) return;   // no spaces in an address or a key
            _draft += c;
        }

        void Commit()
        {
            // Trimming turns a message of only spaces into "", which Send then refuses.
            string value = _field == Field.Text ? _draft.Trim() : _draft.Trim();
            if (_field == Field.Text) _text = value;
            else if (_field == Field.Email) _email = value;
            else if (_field == Field.Key) _key = value.ToUpperInvariant();
            _keyboard = null;
            Summary();
        }

        void Summary()
        {
            _field = Field.None;
            ClearRows();
            // Envoyer is row 0, the row that Summary selects by default.
            AddRow("Envoyer", Send);
            AddRow("Modifier le texte", () => Edit(Field.Text));
            if (_shot != null)
                AddRow(AttachScreenshot ? "Capture d'écran : jointe ✓" : "Capture d'écran : non jointe",
                    () => { AttachScreenshot = !AttachScreenshot; var s = _selected; Summary(); _selected = s; Highlight(); });
            AddRow(_email == "" ? "E-mail (facultatif)" : "E-mail : " + _email, () => Edit(Field.Email));
            AddRow("Annuler", Close);
            _selected = 0;
            Highlight();
            Render();
        }

        void Send()
        {
            // An empty message sends the player back to writing instead of sending.
            if (_text.Trim() == "") { Edit(Field.Text); return; }
            // Sends the committed values, not whatever is left in the draft.
            Sent?.Invoke(_text, _email, _key);
            ClearRows();
            _field = Field.None;
            _body.text = "<color=#7CFF9A>Merci ! Ton message part au développeur.</color>\n\n" +
                (_email != "" ? "Tu recevras un e-mail quand il sera traité." : "<size=80%>Sans e-mail, tu ne recevras pas de réponse.</size>");
            _help.text = "";
            // Unscaled time, so the delay still runs if the game's time scale is zero.
            _closeAt = Time.unscaledTime + 2.5f;
        }

        // ----- Rows ----------------------------------------------------------

        void AddRow(string label, Action action)
        {
            // The index is captured for the hover closure below.
            int index = _rows.Count;
            float h = 1f / 6f;

            float top = 1f - index * h;
            // The button fills 82% of its slot, leaving a gap. For row 2: top = 1 − 2/6 ≈ 0.667
            // and bottom ≈ 0.667 − 0.137 = 0.530.
            Vector2 min = new Vector2(0f, top - h * 0.82f);
            Vector2 max = new Vector2(1f, top);
            Image button;
            if (_touch)
            {
                // The touch button gets no label of its own; the shared label text is added below
                // for both kinds.
                var touch = TouchButton.Create(_list, "", min, max, Idle, 34f);
                touch.Pressed += () => action();
                button = touch.GetComponent<Image>();
            }
            else
            {
                button = UiFactory.Round(UiFactory.Panel(label, _list, min, max, Idle), 22f);
                var target = PointerTarget.Attach(button);
                // When no pointer target is attached, the row can still be reached with the arrow
                // keys.
                if (target != null)
                {
                    // Hovering moves the keyboard selection, so pointer and keys share one
                    // highlight.
                    target.Hovered += () => { if (_selected != index) { _selected = index; Highlight(); } };
                    target.Clicked += _ => action();
                }
            }
            UiFactory.Text("Libellé", button.transform, label, 34f, TextAlignmentOptions.Center, Vector2.zero, Vector2.one);
            _rows.Add((button, action));
        }

        void ClearRows()
        {
            foreach (var row in _rows)
                if (row.Button != null) Destroy(row.Button.gameObject);
            _rows.Clear();
        }

        void Highlight()
        {
            // Touch rows are never recolored.
            if (_touch) return;
            for (int i = 0; i < _rows.Count; i++)
                _rows[i].Button.color = i == _selected ? Selected : Idle;
        }

        public void Move(int step)
        {
            if (_field != Field.None || _rows.Count == 0) return;
            // The double modulo wraps negative steps: with 5 rows, moving −1 from 0 gives (−1 % 5
            // + 5) % 5 = 4.
            _selected = ((_selected + step) % _rows.Count + _rows.Count) % _rows.Count;
            Highlight();
        }

        public void Confirm()
        {
            // Input is ignored while the thank-you is showing.
            if (_closeAt >= 0f) return;
            if (_field != Field.None) { Commit(); return; }
            if (_selected < _rows.Count) _rows[_selected].Action();
        }

        public void Back()
        {
            if (_closeAt >= 0f) return;
            if (_field != Field.None)
            {
                // Cancel the field, not the whole form: the player may still want to send.
                _keyboard = null;
                // Backing out of a message that was never written closes the form, since there is
                // nothing to send; otherwise the draft is dropped and the summary returns.
                if (_field == Field.Text && _text == "") { Close(); return; }
                Summary();
                return;
            }
            Close();
        }

        void Update()
        {
            if (!IsOpen || Time.frameCount == _openedAt) return;
            // During the thank-you, Update only waits for the close time.
            if (_closeAt >= 0f) { if (Time.unscaledTime >= _closeAt) Close(); return; }
            var keyboard = Keyboard.current;

            // The touchscreen keyboard drives a field on Android/iOS; its OK closes it.
            if (_keyboard != null)
            {
                // The touchscreen keyboard's text replaces the draft each frame, cut to Limit.
                _draft = _keyboard.text ?? "";
                if (_draft.Length > Limit) _draft = _draft.Substring(0, Limit);
                if (_keyboard.status == TouchScreenKeyboard.Status.Done) Commit();
                else if (_keyboard.status == TouchScreenKeyboard.Status.Canceled ||
                         _keyboard.status == TouchScreenKeyboard.Status.LostFocus)
                {
                    _keyboard = null;
                    // Cancelling or losing focus still keeps what was typed, as long as a field is
                    // open.
                    if (_field != Field.None) Commit();
                }
            }

            if (keyboard != null)
            {
                // Escape takes precedence over every other key this frame.
                if (keyboard.escapeKey.wasPressedThisFrame) Back();
                else if (_field != Field.None)
                {
                    bool shift = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
                    if (keyboard.backspaceKey.wasPressedThisFrame && _draft.Length > 0)
                        _draft = _draft.Substring(0, _draft.Length - 1);

                    // OnTextInput drops control characters, so paste takes its own path.
                    // Pasting keeps its newlines on a message.
                    bool ctrl = keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed;
                    if (ctrl && keyboard.vKey.wasPressedThisFrame)
                    {
                        // The pasted text is appended first and then cut to Limit.
                        _draft += GUIUtility.systemCopyBuffer;
                        if (_draft.Length > Limit) _draft = _draft.Substring(0, Limit);
                    }

                    // Shift+Enter starts a new line on the message while there is room;
                    // otherwise Enter confirms, which is what a desktop player expects.
                    if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                    {
                        // At the limit, Shift+Enter commits instead of adding a line.
                        if (_field == Field.Text && shift && _draft.Length < Limit) _draft += "\n";
                        else Commit();
                    }
                }
                else
                {
                    if (keyboard.upArrowKey.wasPressedThisFrame) Move(-1);
                    if (keyboard.downArrowKey.wasPressedThisFrame) Move(1);
                    if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
                        Confirm();
                }
            }

            // Re-renders each frame so the caret blinks and the draft stays current; after Send,
            // the thank-you text is left alone.
            if (IsOpen && _closeAt < 0f) Render();
        }

        // ----- Rendering -----------------------------------------------------

        void Render()
        {
            _preview.enabled = _shot != null;
            // An unattached screenshot is dimmed to 20% opacity.
            _preview.color = AttachScreenshot ? Color.white : new Color(1f, 1f, 1f, 0.20f);
            // The caret shows during the first half of each unscaled second.
            string caret = Time.unscaledTime % 1f < 0.5f ? "_" : " ";
            switch (_field)
            {
                case Field.Text:
                    _body.text = "<color=#FFFFFF99>Décris le bug, ou la modification que tu voudrais :</color>\n" + Escape(_draft) + caret;
                    _help.text = _touch ? "Tape avec le clavier du téléphone, puis OK"
                        : "Entrée : continuer · Maj+Entrée : à la ligne · Ctrl+V : coller · Échap : annuler";
                    break;
                case Field.Email:
                    _body.text = "<color=#FFFFFF99>Ton e-mail (facultatif, gardé sur cet appareil) pour recevoir la réponse :</color>\n" + Escape(_draft) + caret;
                    _help.text = _touch ? "Puis OK" : "Entrée : garder · Échap : revenir";
                    break;
                case Field.Key:
                    // Every character but the last is masked: "ABC" shows as "••C".
                    string masked = _draft.Length == 0 ? "" : new string('•', _draft.Length - 1) + _draft[_draft.Length - 1];
                    _body.text = "<color=#FFFFFF99>Clé personnelle (pour le développeur ; sinon laisse vide) :</color>\n" + masked + caret;
                    _help.text = _touch ? "Puis OK" : "Entrée : garder · Échap : revenir";
                    break;
                default:
                    // Enough of it to tell what will be sent, without a scroll bar to
                    // maintain on a message that may run to two thousand characters.
                    string shown = _text.Length > 220 ? _text.Substring(0, 220) + "…" : _text;
                    _body.text = "<color=#FFFFFF99>Ton message :</color>\n" + Escape(shown);
                    _help.text = _touch ? "" : "Haut/bas : choisir · Entrée : valider · Échap : annuler";
                    break;
            }
        }

        /// <summary>
        /// Wrapping in noparse makes rich-text tags typed by the player show literally. Removing
        /// any closing tag in the text keeps it from ending the wrapper early.
        /// </summary>
        static string Escape(string text) => "<noparse>" + text.Replace("</noparse>", "") + "</noparse>";

        /// <summary>
        /// None means the player is choosing a row rather than writing.
        /// </summary>
        enum Field
        {
            None,
            Text,
            Email,
            Key,
        }
    }
}
