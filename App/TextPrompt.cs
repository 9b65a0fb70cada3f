/*
 * A full-screen overlay that asks for a line of typed text, drawn above its parent's other
 * children. Create builds the panel, a title, the input line, a hint and an on-screen keyboard,
 * then hides it all. Open resets the text and shows it. While it is visible, physical text input
 * is added through the same methods the on-screen keyboard uses. Escape or the gamepad's east
 * button closes it, and Enter hands non-blank text to the callback.
 */
using System;
using ZaltaRel.Input;
using ZaltaRel.UI;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZaltaRel.App
{
    /// <summary>
    /// Une question à réponse tapée, par-dessus une page : titre, texte saisi, aide. Entrée
    /// valide, Échap referme, Ctrl+V colle ; au doigt, le clavier du jeu.
    /// </summary>
    public sealed class TextPrompt : MonoBehaviour
    {
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _value;
        private TextMeshProUGUI _hint;
        /// <summary>
        /// The typed text is kept apart from the label and copied to it after each change.
        /// </summary>
        private string _text = "";
        /// <summary>
        /// Set by each Open; every insertion is cut to this length.
        /// </summary>
        private int _maxLength;
        private Action<string> _submit;

        public bool IsOpen => gameObject.activeSelf;

        public static TextPrompt Create(Transform parent)
        {
            var back = UiFactory.Panel("Question", parent, Vector2.zero, Vector2.one, new Color(0.02f, 0.01f, 0.05f, 0.94f));
            // Catches the clicks, so the page under it takes none while it is open.
            back.raycastTarget = true;
            // The component sits on the backing panel, so IsOpen and Close show or hide the whole
            // overlay.
            var prompt = back.gameObject.AddComponent<TextPrompt>();
            Transform root = back.transform;
            prompt._title = UiFactory.Text("Titre", root, "", 52f, TextAlignmentOptions.Center,
                new Vector2(0.1f, 0.82f), new Vector2(0.9f, 0.94f), UiFactory.Accent);
            var field = UiFactory.Round(UiFactory.Panel("Saisie", root,
                new Vector2(0.15f, 0.64f), new Vector2(0.85f, 0.78f), UiFactory.PanelDark), 18f);
            prompt._value = UiFactory.Text("Texte", field.transform, "", 44f, TextAlignmentOptions.Center,
                new Vector2(0.03f, 0.05f), new Vector2(0.97f, 0.95f));
            prompt._hint = UiFactory.Text("Aide", root, "", 26f, TextAlignmentOptions.Center,
                new Vector2(0.1f, 0.54f), new Vector2(0.9f, 0.62f), UiFactory.Dim);
            GameKeyboard keyboard = GameKeyboard.Create(root, GameKeyboard.Layout.Name);
            // On-screen keys use the same methods as physical keys, so both follow the same length
            // cap and blank check.
            keyboard.Typed += prompt.Type;
            keyboard.Erased += prompt.Erase;
            keyboard.Pasted += prompt.Paste;
            keyboard.Submitted += prompt.Submit;
            keyboard.Show(TouchMode.Enabled);
            back.gameObject.SetActive(false);
            return prompt;
        }

        public void Open(string title, string hint, int maxLength, Action<string> onSubmit)
        {
            _title.text = title;
            _hint.text = hint;
            _maxLength = maxLength;
            _submit = onSubmit;
            // Each Open starts from empty text.
            _text = "";
            _value.text = "";
            gameObject.SetActive(true);
            // Last sibling draws above the page beneath.
            transform.SetAsLastSibling();
        }

        public void Close() => gameObject.SetActive(false);

        private void OnEnable()
        {
            // Text input is subscribed only while visible, so typing while closed changes nothing.
            if (Keyboard.current != null) Keyboard.current.onTextInput += Type;
        }

        private void OnDisable()
        {
            if (Keyboard.current != null) Keyboard.current.onTextInput -= Type;
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // Cancel is checked first and wins over Enter or Backspace pressed in the same frame.
            // With no keyboard, only the gamepad cancel is read.
            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                || (Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame))
                Close();
            else if (keyboard == null) return;
            else if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) Submit();
            else if (keyboard.backspaceKey.wasPressedThisFrame) Erase();
            else if (keyboard.ctrlKey.isPressed && keyboard.vKey.wasPressedThisFrame) Paste(GUIUtility.systemCopyBuffer ?? "");
        }

        private void Type(char c)
        {
            // Enter, backspace and the like come as keys, read in Update.
            if (char.IsControl(c)) return;
            // A single character goes through Paste so it meets the same length cap.
            Paste(c.ToString());
        }

        private void Paste(string text)
        {
            // For example, with a cap of 5, text "abcd" and "xyz" pasted, the result is "abcdx".
            _text = (_text + text).Length > _maxLength ? (_text + text).Substring(0, _maxLength) : _text + text;
            _value.text = _text;
        }

        private void Erase()
        {
            if (_text.Length == 0) return;
            _text = _text.Substring(0, _text.Length - 1);
            _value.text = _text;
        }

        /// <summary>Une réponse vide ne part pas : la question reste ouverte.</summary>
        private void Submit()
        {
            // Whitespace-only text is refused, but accepted text is passed on untrimmed.
            if (_text.Trim().Length == 0) return;
            string text = _text;
            // Closing comes before the callback, so a callback that opens the prompt again leaves
            // it open.
            Close();
            _submit?.Invoke(text);
        }
    }
}
