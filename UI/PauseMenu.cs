/*
 * Builds a hidden pause overlay on its own canvas and fills it with a fresh column of option rows
 * each time it is opened; the game then drives it through Move, Validate and Close. Create must
 * run first, because Open, Close and Highlight use the canvas, subtitle and list it sets. Open
 * rebuilds every row from the given labels and actions and puts the selection back on the first
 * row. On touch each row is a button that runs its action itself and no highlight is drawn;
 * otherwise the pointer hovering a row selects it and a click validates it.
 */
using System;
using System.Collections.Generic;
using ZaltaRel.Race;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZaltaRel.UI
{
    /// <summary>
    /// The pause screen. One list of options; the controls that move it and
    /// validate are handled by the game, so it works the same with a keyboard,
    /// a controller or touch.
    /// </summary>
    public sealed class PauseMenu : MonoBehaviour
    {
        static readonly Color Idle = UiFactory.PanelDark;
        static readonly Color Selected = new(1f, 0.32f, 0.62f, 0.75f);

        Canvas _canvas;
        RectTransform _list;
        TextMeshProUGUI _subtitle;
        /// <summary>
        /// One entry per row, in row order: the panel Highlight tints, the label SetLabel rewrites
        /// and the action Validate runs.
        /// </summary>
        readonly List<(Image panel, TextMeshProUGUI label, Action validate)> _options = new();

        bool _touch;
        int _selected;

        public bool IsOpen => _canvas != null && _canvas.enabled;

        /// <summary>Creates the screen, hidden.</summary>
        public static PauseMenu Create(Transform parent, bool touch)
        {
            var menu = new GameObject("Pause").AddComponent<PauseMenu>();
            menu.transform.SetParent(parent, false);
            menu._touch = touch;

            menu._canvas = UiFactory.Canvas("Pause", 30, menu.transform, touch);
            var root = menu._canvas.transform;

            UiFactory.Panel("Voile", root, Vector2.zero, Vector2.one, new Color(0.04f, 0.03f, 0.08f, 0.6f));

            // Each text gets a base placement, then a phone-only landscape override, then a
            // portrait placement; Portrait keeps the anchors standing at that moment as its
            // landscape ones.
            UiFactory.Text("Titre", root, "Pause", 90f, TextAlignmentOptions.Center,
                    new Vector2(0.2f, 0.7f), new Vector2(0.8f, 0.84f), UiFactory.Accent)
                .PhoneLandscape(new Vector2(0.2f, 0.87f), new Vector2(0.8f, 0.98f))
                .Portrait(new Vector2(0.05f, 0.79f), new Vector2(0.95f, 0.87f));
            menu._subtitle = UiFactory.Text("Sous-titre", root, "", 28f, TextAlignmentOptions.Center,
                    new Vector2(0.1f, 0.64f), new Vector2(0.9f, 0.7f), UiFactory.Dim)
                .PhoneLandscape(new Vector2(0.1f, 0.82f), new Vector2(0.9f, 0.87f))
                .Portrait(new Vector2(0.05f, 0.74f), new Vector2(0.95f, 0.79f));

            menu._list = UiFactory.Rect("Choix", root, new Vector2(0.32f, 0.11f), new Vector2(0.68f, 0.62f))
                .PhoneLandscape(new Vector2(0.27f, 0.02f), new Vector2(0.73f, 0.81f))
                .Portrait(new Vector2(0.1f, 0.2f), new Vector2(0.9f, 0.72f));

            if (!touch)
                UiFactory.Text("Aide", root, "Haut/bas : choisir · Valider : confirmer · Pause : reprendre",
                    26f, TextAlignmentOptions.Center, new Vector2(0.05f, 0.03f), new Vector2(0.95f, 0.1f), UiFactory.Dim);

            // The canvas starts disabled, so IsOpen reports false until Open runs.
            menu._canvas.enabled = false;
            return menu;
        }

        /// <summary>Shows the screen with its options.</summary>
        public void Open(string subtitle, params (string label, Action action)[] options)
            => Open(subtitle, Array.ConvertAll(options, o => (o.label, o.action, UiIcon.None)));

        /// <summary>Like <see cref="Open"/>, with an icon per option.</summary>
        public void Open(string subtitle, params (string label, Action action, UiIcon icon)[] options)
        {
            // Removing the old rows and entries first keeps repeated Opens from stacking rows or
            // leaving stale actions.
            foreach (Transform child in _list) Destroy(child.gameObject);
            _options.Clear();

            // Slots are sized for at least four rows, so a short menu keeps its rows the same size
            // instead of stretching them: 2 options give a slot of 0.25, with tops at 1 and 0.75,
            // while 6 options give about 0.167. Each panel fills 82% of its slot, leaving a gap
            // below it.
            var slot = 1f / Mathf.Max(4, options.Length);

            for (var index = 0; index < options.Length; index++)
            {
                var top = 1f - index * slot;
                var anchorMin = new Vector2(0f, top - slot * 0.82f);
                var anchorMax = new Vector2(1f, top);

                Image panel;
                if (_touch)
                {
                    var button = TouchButton.Create(_list, "", anchorMin, anchorMax, Idle, 40f);
                    // A for loop's variable is shared by all iterations, so the action is copied
                    // to a local here; the lambda then runs this row's action and not whatever
                    // options[index] holds later.
                    var captured = options[index].action;
                    button.Pressed += () => captured?.Invoke();
                    panel = button.GetComponent<Image>();
                }
                else
                {
                    panel = UiFactory.Round(UiFactory.Panel(options[index].label, _list, anchorMin, anchorMax, Idle), 22f);
                    var pointer = PointerTarget.Attach(panel);
                    if (pointer != null)
                    {
                        // The same copy of the index, so each hover and click selects its own row.
                        var row = index;
                        pointer.Hovered += () =>
                        {
                            // Hover repaints only when the selection really changes.
                            if (_selected == row) return;
                            _selected = row;
                            Highlight();
                        };
                        pointer.Clicked += _ =>
                        {
                            // A click selects the row and then validates it, taking the same path
                            // as the keyboard's confirm.
                            _selected = row;
                            Validate();
                        };
                    }
                }

                // With an icon the label leaves room for it, just like the menu rows.
                var icon = options[index].icon;
                if (icon != UiIcon.None)
                {
                    var glyph = UiFactory.Panel("Icône", panel.transform, new Vector2(0.03f, 0.14f), new Vector2(0.15f, 0.86f), Color.white);
                    glyph.sprite = UiIcons.For(icon);
                    glyph.preserveAspect = true;
                }

                var label = UiFactory.Text("Libellé", panel.transform, options[index].label, 40f,
                    TextAlignmentOptions.Center,
                    new Vector2(icon != UiIcon.None ? 0.15f : 0f, 0f), new Vector2(icon != UiIcon.None ? 0.85f : 1f, 1f));

                // The label made here is kept: on touch the button already holds its own empty
                // label, which a search under the panel would find first.
                _options.Add((panel, label, options[index].action));
            }

            // A null subtitle shows as an empty line.
            _subtitle.text = subtitle ?? "";
            _selected = 0;
            Highlight();
            _canvas.enabled = true;
        }

        public void Close() => _canvas.enabled = false;

        /// <summary>Replaces the text of one option while it stays open, for a
        /// setting that can be flipped without leaving the menu.</summary>
        public void SetLabel(int index, string label)
        {
            if (index >= 0 && index < _options.Count && _options[index].label != null)
                _options[index].label.text = label;
        }

        public void Move(int step)
        {
            if (_options.Count == 0) return;
            // Wraps in both directions: with 3 options, a step of -1 from 0 gives ((-1 % 3) + 3) %
            // 3 = 2, the last row.
            _selected = ((_selected + step) % _options.Count + _options.Count) % _options.Count;
            Highlight();
        }

        public void Validate()
        {
            // With no options _selected is 0 and the check fails, so nothing runs; a row with a
            // null action does nothing.
            if (_selected < _options.Count) _options[_selected].validate?.Invoke();
        }

        void Highlight()
        {
            // Touch rows keep the Idle color, since no selection is shown there.
            if (_touch) return;

            for (var index = 0; index < _options.Count; index++)
                _options[index].panel.color = index == _selected ? Selected : Idle;
        }
    }
}
