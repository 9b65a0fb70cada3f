using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZaltaRel.UI
{
    /// <summary>An on-screen keyboard made of <see cref="TouchButton"/> keys, drawn as a
    /// band at the bottom of the screen.</summary>
    public sealed class GameKeyboard : MonoBehaviour
    {
        /// <summary>
        /// Each event is raised by one key, or by Simulate.
        /// </summary>
        public event Action<char> Typed;
        public event Action Erased;
        public event Action<string> Pasted;
        public event Action Submitted;
        /// <summary>Asks for the keyboard the platform already has.</summary>
        public event Action SystemKeyboardWanted;

        public enum Layout
        {
            /// <summary>Digits and uppercase letters, for codes.</summary>
            Code,
            /// <summary>Free text with a case toggle, for names.</summary>
            Name,
        }

        // Digits first like a phone keypad, then the alphabet in AZERTY order.
        static readonly string[] Rows = { "1234567890", "AZERTYUIOP", "QSDFGHJKLM" };

        Layout _layout;

        /// <summary>
        /// Only letters are kept here, so digits and signs keep their labels when the case changes.
        /// </summary>
        readonly List<(TouchButton Key, char Upper)> _letters = new List<(TouchButton, char)>();
        TouchButton _shift;
        /// <summary>
        /// False means capitals. Letters are built and typed upper case until the case key is
        /// pressed.
        /// </summary>
        bool _lower;

        /// <summary>The band's height in landscape.</summary>
        public const float LandscapeHeight = 0.44f;

        /// <summary>The band's height in portrait.</summary>
        public const float PortraitHeight = 0.34f;

        /// <summary>The layout the keyboard was built with.</summary>
        public Layout Current => _layout;

        public static GameKeyboard Create(Transform parent, Layout layout)
        {
            var background = UiFactory.Panel("Clavier du jeu", parent, Vector2.zero,
                // A fraction of the height, so an orientation switch resizes it by itself.
                new Vector2(1f, LandscapeHeight), new Color(0.05f, 0.04f, 0.10f, 1f));
            background.Portrait(Vector2.zero, new Vector2(1f, PortraitHeight));
            background.raycastTarget = true;   // keys must not fall through to what is behind
            var keyboard = background.gameObject.AddComponent<GameKeyboard>();
            keyboard._layout = layout;
            keyboard.Build(background.transform);
            return keyboard;
        }

        /// <summary>Whether the keyboard is on screen.</summary>
        public bool IsShown => gameObject.activeSelf;

        public void Show(bool shown)
        {
            gameObject.SetActive(shown);
            // Drawn last, so the band covers siblings created after it.
            if (shown) transform.SetAsLastSibling();
        }

        void Build(Transform root)
        {
            // Five rows, each a fifth of the height.
            const float keyWidth = 0.098f;
            var plain = new Color(1f, 1f, 1f, 0.16f);
            var dark = new Color(1f, 1f, 1f, 0.28f);

            TouchButton Key(string label, float x, float width, int row, Color color, Action pressed, float size = 40f)
            {
                var key = TouchButton.Create(root, label, KeyMin(x, row), KeyMax(x, width, row), color, size);
                key.Pressed += pressed;
                return key;
            }

            void Letter(char upper, float x, int row)
            {
                var key = Key($"{upper}", x, keyWidth, row, plain, () =>
                    Typed?.Invoke(_lower ? char.ToLowerInvariant(upper) : upper), 40f);
                // Digits and signs are left out, so case toggling never relabels them.
                if (char.IsLetter(upper)) _letters.Add((key, upper));
            }

            for (int row = 0; row < Rows.Length; row++)
                for (int i = 0; i < Rows[row].Length; i++)
                    Letter(Rows[row][i], 0.01f + i * keyWidth, row);

            // Row 3: shift (names only), the rest of the alphabet, the signs, then backspace.
            float x = 0.01f;
            if (_layout == Layout.Name)
            {
                _shift = Key("abc", x, keyWidth * 1.5f, 3, dark, ToggleCase, 32f);
                x += keyWidth * 1.5f;
            }
            foreach (char c in "WXCVBN") { Letter(c, x, 3); x += keyWidth; }
            // Only codes get the dot.
            foreach (char c in _layout == Layout.Name ? "-" : "-.") { Letter(c, x, 3); x += keyWidth; }
            // Backspace stretches to the right margin, whatever width is left after the row's
            // keys.
            Key("⌫", x, 0.99f - x, 3, dark, () => Erased?.Invoke(), 40f);

            // Row 4: paste first, then the system keyboard and space for names, then OK.
            float b = 0.01f;
            // A null clipboard is sent as an empty string, so handlers always get a string.
            Key("Coller", b, keyWidth * 2.5f, 4, dark, () => Pasted?.Invoke(GUIUtility.systemCopyBuffer ?? ""), 34f);
            b += keyWidth * 2.5f;
            if (_layout == Layout.Name)
            {
                Key("⌨", b, keyWidth * 1.5f, 4, dark, () => SystemKeyboardWanted?.Invoke());
                b += keyWidth * 1.5f;
                Key("espace", b, keyWidth * 3.5f, 4, plain, () => Typed?.Invoke(' '), 32f);
                b += keyWidth * 3.5f;
            }
            else
            {
                // Codes have no space: the gap stays empty.
                b += keyWidth * 4.5f;
            }
            Key("OK", b, 0.99f - b, 4, new Color(1f, 0.32f, 0.62f, 0.75f), () => Submitted?.Invoke(),
                38f);
        }

        void ToggleCase()
        {
            _lower = !_lower;
            foreach (var (key, upper) in _letters)
                key.Label.text = $"{(_lower ? char.ToLowerInvariant(upper) : upper)}";
            // The shift key shows the case it will switch to, not the current one.
            if (_shift != null) _shift.Label.text = _lower ? "ABC" : "abc";
        }

        /// <summary>Presses <paramref name="keys"/> one by one, for the tests: a letter,
        /// <c>'\b'</c> to erase, <c>'\t'</c> to switch case, <c>'\n'</c> to confirm.</summary>
        public void Simulate(string keys)
        {
            foreach (char c in keys)
            {
                if (c == '\b') Erased?.Invoke();
                else if (c == '\n') Submitted?.Invoke();
                else if (c == '\t') ToggleCase();
                else Typed?.Invoke(_lower ? char.ToLowerInvariant(c) : c);
            }
        }

        internal static Vector2 KeyMin(float x, int row) =>
            new Vector2(x + 0.004f, 1f - (row + 1f) / 5f + 0.012f);
        internal static Vector2 KeyMax(float x, float width, int row) => new Vector2(x + width - 0.004f, 1f - row / 5f - 0.012f);
    }
}
