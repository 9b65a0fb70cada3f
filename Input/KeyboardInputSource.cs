using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using UnityEngine.InputSystem;

namespace ZaltaRel.Input
{
    /// <summary>
    /// Une moitié du clavier : deux joueurs se partagent un clavier. À gauche ZQSD (les mêmes
    /// lettres que WASD, pour qu'un clavier QWERTY serve aussi), espace pour déraper, E pour
    /// l'objet, Maj gauche pour regarder derrière, Échap pour quitter ; à droite les flèches,
    /// Maj droite, Ctrl droit, la barre oblique et Retour arrière.
    /// </summary>
    public sealed class KeyboardInputSource : PlayerInputSource
    {
        readonly string _scheme;
        readonly Key[] _up, _down, _left, _right;
        readonly Key _drift, _fire, _lookBack, _cancel, _respawn;

        public KeyboardInputSource(string scheme)
        {
            _scheme = scheme;
            if (scheme == ControlSchemes.KeyboardRight)
            {
                _up = new[] { Key.UpArrow };
                _down = new[] { Key.DownArrow };
                _left = new[] { Key.LeftArrow };
                _right = new[] { Key.RightArrow };
                _drift = Key.RightShift;
                _fire = Key.RightCtrl;
                _lookBack = Key.Slash;
                _cancel = Key.Backspace;
                _respawn = Key.Enter;
            }
            else
            {
                // Unity nomme les touches par leur place sur un clavier QWERTY : la touche Z d'un
                // clavier AZERTY est wKey. Les deux noms de chaque lettre sont lus.
                _up = new[] { Key.Z, Key.W };
                _down = new[] { Key.S };
                _left = new[] { Key.Q, Key.A };
                _right = new[] { Key.D };
                _drift = Key.Space;
                _fire = Key.E;
                _lookBack = Key.LeftShift;
                _cancel = Key.Escape;
                _respawn = Key.R;
            }
        }

        public override string Scheme => _scheme;

        public override bool Pressed
        {
            get
            {
                var keyboard = Keyboard.current;
                if (keyboard == null) return false;
                foreach (var key in Keys())
                    if (keyboard[key].wasPressedThisFrame) return true;
                return false;
            }
        }

        public override bool CancelHeld => Keyboard.current is { } keyboard && keyboard[_cancel].isPressed;

        public override bool RespawnPressed => Keyboard.current is { } keyboard && keyboard[_respawn].wasPressedThisFrame;

        public override DriverInputFrame Read()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return DriverInputFrame.Idle;
            bool Held(Key[] keys) => Array.Exists(keys, k => keyboard[k].isPressed);
            float steer = (Held(_right) ? 1f : 0f) - (Held(_left) ? 1f : 0f);
            return new DriverInputFrame(steer, Held(_up) ? 1f : 0f, Held(_down) ? 1f : 0f,
                keyboard[_drift].isPressed, keyboard[_fire].isPressed, keyboard[_lookBack].isPressed);
        }

        IEnumerable<Key> Keys()
        {
            foreach (var keys in new[] { _up, _down, _left, _right })
                foreach (var key in keys) yield return key;
            yield return _drift;
            yield return _fire;
            yield return _lookBack;
        }
    }
}
