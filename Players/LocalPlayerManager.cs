using System;
using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Input;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZaltaRel.Players
{
    /// <summary>
    /// Les joueurs de ce poste. Chacun prend une place en appuyant sur sa manette ou sur sa moitié
    /// du clavier, et la quitte en maintenant Annuler. Le joueur tactile est ajouté par le
    /// contexte (<see cref="Join"/>). Chaque place a son participant dans le registre.
    /// </summary>
    public sealed class LocalPlayerManager : MonoBehaviour
    {
        /// <summary>Secondes d'Annuler maintenu pour quitter sa place.</summary>
        public const float LeaveSeconds = 1.5f;

        readonly List<LocalPlayer> _players = new List<LocalPlayer>();
        readonly Dictionary<LocalPlayer, float> _held = new Dictionary<LocalPlayer, float>();
        // Les deux moitiés du clavier, écoutées tant que personne ne les a prises.
        readonly KeyboardInputSource[] _halves =
        {
            new KeyboardInputSource(ControlSchemes.KeyboardLeft),
            new KeyboardInputSource(ControlSchemes.KeyboardRight),
        };
        ParticipantRegistry _registry;
        Func<int, string> _nameOf;
        Func<int, string> _carOf;

        public event Action<LocalPlayer> PlayerJoined;
        public event Action<LocalPlayer> PlayerLeft;

        public int MaxPlayers => ParticipantRegistry.MaxLocalSlots;
        public IReadOnlyList<LocalPlayer> Players => _players;

        /// <summary>Les joueurs peuvent prendre une place ou la quitter (le lobby, le terrain de jeu).</summary>
        public bool AcceptJoins { get; set; }

        /// <summary>Le registre où vivent les participants ; le nom et la voiture d'une place.</summary>
        public void Initialize(ParticipantRegistry registry, Func<int, string> nameOf, Func<int, string> carOf)
        {
            _registry = registry;
            _nameOf = nameOf;
            _carOf = carOf;
        }

        public LocalPlayer GetBySlot(int slot) => _players.Find(p => p.Slot == slot);

        /// <summary>De 0 à 1 pendant qu'Annuler est maintenu ; à 1 le joueur s'en va.</summary>
        public float LeaveProgress(LocalPlayer player)
            => player != null && _held.TryGetValue(player, out var held) ? Mathf.Clamp01(held / LeaveSeconds) : 0f;

        /// <summary>
        /// Donne la première place libre à ces commandes ; null quand toutes les places, ou la
        /// grille, sont prises.
        /// </summary>
        public LocalPlayer Join(IDriverInputSource input, string scheme)
        {
            if (_registry == null || _players.Count >= MaxPlayers) return null;
            int slot = 0;
            while (GetBySlot(slot) != null) slot++;
            var participant = _registry.FindLocal(slot);
            if (participant == null)
            {
                if (_registry.IsFull) return null;
                participant = _registry.AddLocalHuman(slot, _nameOf?.Invoke(slot) ?? "Joueur " + (slot + 1), _carOf?.Invoke(slot));
            }
            var player = new LocalPlayer(slot, participant, scheme, input);
            _players.Add(player);
            PlayerJoined?.Invoke(player);
            return player;
        }

        public void Leave(LocalPlayer player)
        {
            if (!_players.Remove(player)) return;
            _held.Remove(player);
            _registry.Remove(player.Participant.Id);
            PlayerLeft?.Invoke(player);
        }

        void OnEnable() => InputSystem.onDeviceChange += OnDeviceChange;

        void OnDisable() => InputSystem.onDeviceChange -= OnDeviceChange;

        void Update()
        {
            if (!AcceptJoins)
            {
                _held.Clear();
                return;
            }
            foreach (var pad in Gamepad.all)
            {
                var source = new GamepadInputSource(pad);
                if (Owner(pad) == null && source.Pressed) Join(source, source.Scheme);
            }
            foreach (var half in _halves)
            {
                if (_players.Find(p => p.Input == half) == null && half.Pressed)
                    Join(half, half.Scheme);
            }
            // Annuler maintenu fait avancer la jauge ; relâché, elle retombe à zéro.
            foreach (var player in _players.ToArray())
            {
                if (player.Input is PlayerInputSource source && source.CancelHeld && !player.DeviceLost)
                {
                    _held.TryGetValue(player, out var held);
                    _held[player] = held += Time.unscaledDeltaTime;
                    if (held >= LeaveSeconds) Leave(player);
                }
                else
                {
                    _held.Remove(player);
                }
            }
        }

        LocalPlayer Owner(Gamepad pad)
            => _players.Find(p => p.Input is GamepadInputSource source && source.Device == pad);

        /// <summary>
        /// Une manette débranchée laisse son joueur en attente ; la prochaine manette branchée
        /// (ou la même, rebranchée) lui revient.
        /// </summary>
        void OnDeviceChange(InputDevice device, InputDeviceChange change)
        {
            if (device is not Gamepad pad) return;
            if (change == InputDeviceChange.Removed || change == InputDeviceChange.Disconnected)
            {
                if (Owner(pad) is { } owner) owner.DeviceLost = true;
            }
            else if (change == InputDeviceChange.Added || change == InputDeviceChange.Reconnected)
            {
                var waiting = Owner(pad) ?? _players.Find(p => p.DeviceLost && p.Input is GamepadInputSource);
                if (waiting == null) return;
                ((GamepadInputSource)waiting.Input).Device = pad;
                waiting.DeviceLost = false;
            }
        }
    }
}
