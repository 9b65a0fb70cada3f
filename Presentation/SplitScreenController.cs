/*
 * Keeps one PlayerView per local participant binding, up to four, and follows the RaceDirector's
 * add and remove events. It also owns a background camera and an audio listener parented under it.
 * After each change, views are sorted by LocalSlot and given rectangles from
 * SplitScreenLayout.Compute and a field of view from the settings, and then ViewsChanged fires.
 * Update polls the screen size and lays out again only when the orientation flips. Initialize must
 * be called before bindings can produce views, and OnDestroy unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaRel.Core;
using ZaltaRel.Race;
using UnityEngine;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Écran partagé local. Une caméra par joueur local (quatre au plus), créée à son arrivée,
    /// détruite à son départ. Les viewports viennent de SplitScreenLayout, partagés avec l'UI.
    /// </summary>
    public sealed class SplitScreenController : MonoBehaviour
    {
        /// <summary>
        /// After every layout pass, this list is ordered by LocalSlot.
        /// </summary>
        public IReadOnlyList<PlayerView> Views => _views;

        private readonly List<PlayerView> _views = new List<PlayerView>();
        private RaceDirector _director;
        private SplitScreenSettings _settings;
        private Camera _background;
        private int _screenWidth;
        private int _screenHeight;

        public event Action ViewsChanged;

        public bool TryGetSharedPanel(out ViewportRect panel) =>
            SplitScreenLayout.TryGetSharedPanel(_views.Count, out panel);

        public void Initialize(RaceDirector director, SplitScreenSettings settings)
        {
            _director = director;
            _settings = settings;

            _background = CameraFactory.CreateBackground("Background Camera", transform, settings.BackgroundColor, CameraFactory.BackgroundDepth);

            var listener = new GameObject("Audio Listener").AddComponent<ListenerAnchor>();
            listener.transform.SetParent(transform, false);
            listener.Initialize(this);

            // The handlers are subscribed first. Bindings that already exist are then replayed
            // through the same handler, so participants who joined earlier also get views.
            director.BindingAdded += OnBindingAdded;
            director.BindingRemoved += OnBindingRemoved;
            foreach (ParticipantBinding binding in director.Bindings)
            {
                OnBindingAdded(binding);
            }
        }

        private void OnBindingAdded(ParticipantBinding binding)
        {
            // Remote bindings and any fifth local player get no view. A binding skipped here is
            // not reconsidered when another view is later removed.
            if (!binding.IsLocal || _views.Count >= 4)
            {
                return;
            }

            _views.Add(PlayerView.Create(binding, _settings, transform));
            Relayout();
        }

        private void OnBindingRemoved(ParticipantBinding binding)
        {
            // Views are matched by binding reference; bindings that never received a view are
            // ignored.
            PlayerView view = _views.FirstOrDefault(v => v.Binding == binding);
            if (view == null)
            {
                return;
            }

            _views.Remove(view);
            // Destroying the camera's GameObject also removes the rig and the PlayerView on it.
            Destroy(view.gameObject);
            Relayout();
        }

        private void Relayout()
        {
            // Sorting makes rectangle i go to the view with the i-th lowest slot, whatever order
            // the participants joined in.
            _views.Sort((a, b) => a.Participant.LocalSlot.CompareTo(b.Participant.LocalSlot));
            if (_views.Count > 0) // aucune vue : rien à disposer
            {
                ViewportRect[] rects = SplitScreenLayout.Compute(_views.Count);
                float fov = _settings.FovFor(_views.Count);
                for (int i = 0; i < _views.Count; i++)
                {
                    _views[i].SetViewport(rects[i], fov);
                }
            }

            // This fires even when no views are left, so listeners can react to the empty state.
            ViewsChanged?.Invoke();
        }

        private void Update()
        {
            if (Screen.width == _screenWidth && Screen.height == _screenHeight)
            {
                return;
            }

            // Un changement de sens du format impose de recalculer les viewports.
            bool formatChanged = _screenWidth > 0 &&
                                 !(_screenWidth > _screenHeight == Screen.width > Screen.height);
            // On the first poll _screenWidth is 0, so the size is only recorded. Going from
            // 1920x1080 to 1080x1920 flips the orientation and triggers a new layout; 1920x1080 to
            // 1280x720 does not. A square screen counts as portrait.
            _screenWidth = Screen.width;
            _screenHeight = Screen.height;
            if (formatChanged)
            {
                Relayout();
            }
        }

        private void OnDestroy()
        {
            // If Initialize never ran, there are no subscriptions to remove.
            if (_director == null)
            {
                return;
            }

            _director.BindingAdded -= OnBindingAdded;
            _director.BindingRemoved -= OnBindingRemoved;
        }
    }
}
