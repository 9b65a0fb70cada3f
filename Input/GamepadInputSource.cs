using ZaltaRel.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace ZaltaRel.Input
{
    /// <summary>
    /// Une manette : stick gauche ou croix pour tourner, gâchette droite ou A pour accélérer,
    /// gâchette gauche pour freiner, RB pour déraper, X pour l'objet, LB pour regarder derrière,
    /// B (Annuler) maintenu pour quitter. Débranchée, elle ne commande plus rien.
    /// </summary>
    public sealed class GamepadInputSource : PlayerInputSource
    {
        public GamepadInputSource(Gamepad device) => Device = device;

        /// <summary>Changée quand le joueur rebranche une manette.</summary>
        public Gamepad Device { get; set; }

        public override string Scheme => ControlSchemes.Gamepad;

        public override bool Pressed
        {
            get
            {
                if (Device == null || !Device.added) return false;
                foreach (var button in Buttons(Device))
                    if (button.wasPressedThisFrame) return true;
                return false;
            }
        }

        public override bool CancelHeld => Device != null && Device.added && Device.buttonEast.isPressed;

        public override bool RespawnPressed => Device != null && Device.added && Device.buttonNorth.wasPressedThisFrame;

        public override DriverInputFrame Read()
        {
            var pad = Device;
            if (pad == null || !pad.added) return DriverInputFrame.Idle;
            float steer = pad.leftStick.ReadValue().x + pad.dpad.ReadValue().x;
            float throttle = Mathf.Max(pad.rightTrigger.ReadValue(), pad.buttonSouth.isPressed ? 1f : 0f);
            return new DriverInputFrame(steer, throttle, pad.leftTrigger.ReadValue(),
                pad.rightShoulder.isPressed, pad.buttonWest.isPressed, pad.leftShoulder.isPressed);
        }

        /// <summary>Les boutons qui prennent une place ; B, qui la quitte, n'en est pas.</summary>
        static ButtonControl[] Buttons(Gamepad pad) => new[]
        {
            pad.buttonSouth, pad.buttonWest, pad.buttonNorth, pad.startButton, pad.selectButton,
            pad.leftShoulder, pad.rightShoulder, pad.leftTrigger, pad.rightTrigger,
            pad.dpad.up, pad.dpad.down, pad.dpad.left, pad.dpad.right,
        };
    }
}
