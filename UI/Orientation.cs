using System;
using UnityEngine;

namespace ZaltaRel.UI
{
    /// <summary>
    /// The device's orientation, turned into something a script can ask.
    ///
    /// Reports which orientation is current and when it changed, from one
    /// place, through a watcher that lives on its own object and survives
    /// scene loads.
    /// </summary>
    public static class Orientation
    {
        /// <summary>When set, overrides the orientation read from the screen.</summary>
        public static bool? Forced;

        /// <summary>Whether the device is being held upright.</summary>
        public static bool Portrait => Forced ?? Screen.height > Screen.width;

        public static event Action Changed;

        static Watch _watch;
        static bool _last;

        public static void Ensure()
        {
            // Only one watcher is made; in edit mode none is created, so Changed never fires
            // there.
            if (_watch != null || !Application.isPlaying) return;
            // The current state is captured first so the watcher's first Check does not report a
            // change that never happened.
            _last = Portrait;
            _watch = new GameObject("Orientation de l'écran").AddComponent<Watch>();
            UnityEngine.Object.DontDestroyOnLoad(_watch.gameObject);
        }

        /// <summary>Called every frame by the watcher.</summary>
        public static void Check()
        {
            var portrait = Portrait;
            // Changed fires only on a flip, not every frame.
            if (portrait == _last) return;
            _last = portrait;
            Changed?.Invoke();
        }

        sealed class Watch : MonoBehaviour
        {
            void Update() => Orientation.Check();
        }
    }

    /// <summary>
    /// Anchors that follow the device's orientation, for a UI child whose
    /// window lives in a corner of the screen.
    /// </summary>
    public sealed class OrientedAnchors : MonoBehaviour
    {
        Vector2 _landscapeMin, _landscapeMax, _portraitMin, _portraitMax;
        RectTransform _rect;

        /// <summary>Keeps the rect's current anchors for landscape and uses the given ones when upright.</summary>
        public static OrientedAnchors Add(RectTransform rect, Vector2 portraitMin, Vector2 portraitMax)
        {
            // Calling this again on the same rect reuses its component and takes the rect's
            // current anchors as the new landscape ones.
            if (!rect.TryGetComponent(out OrientedAnchors anchors))
                anchors = rect.gameObject.AddComponent<OrientedAnchors>();

            anchors._rect = rect;
            anchors._landscapeMin = rect.anchorMin;
            anchors._landscapeMax = rect.anchorMax;
            anchors._portraitMin = portraitMin;
            anchors._portraitMax = portraitMax;
            anchors.Apply();
            return anchors;
        }

        /// <summary>Changes the landscape placement of a window that another script already moved.</summary>
        public void SetLandscape(Vector2 landscapeMin, Vector2 landscapeMax)
        {
            _landscapeMin = landscapeMin;
            _landscapeMax = landscapeMax;
            Apply();
        }

        public void Set(Vector2 landscapeMin, Vector2 landscapeMax, Vector2 portraitMin, Vector2 portraitMax)
        {
            _landscapeMin = landscapeMin;
            _landscapeMax = landscapeMax;
            _portraitMin = portraitMin;
            _portraitMax = portraitMax;
            Apply();
        }

        void OnEnable()
        {
            Orientation.Ensure();
            // Subscribing on enable and removing on disable keeps disabled or destroyed objects
            // out of the static event.
            Orientation.Changed += Apply;
            // Applied on enable as well because the orientation may have changed while the object
            // was inactive and received no events.
            Apply();
        }

        void OnDisable() => Orientation.Changed -= Apply;

        void Apply()
        {
            if (_rect == null) return;
            var portrait = Orientation.Portrait;
            _rect.anchorMin = portrait ? _portraitMin : _landscapeMin;
            _rect.anchorMax = portrait ? _portraitMax : _landscapeMax;
        }
    }

    public static class OrientationExtensions
    {
        /// <summary>On phones, gives a UI child other anchors in landscape.</summary>
        public static T PhoneLandscape<T>(this T component, Vector2 anchorMin, Vector2 anchorMax) where T : Component
        {
            // Off phones the call leaves the anchors as they were made.
            if (!UiScale.Phone) return component;

            var rect = (RectTransform)component.transform;
            // With OrientedAnchors already present, writing the anchors directly would be
            // overwritten at the next Apply, so the landscape values are set through it instead.
            if (rect.TryGetComponent(out OrientedAnchors anchors)) anchors.SetLandscape(anchorMin, anchorMax);
            else { rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; }
            return component;
        }

        public static T Portrait<T>(this T component, Vector2 anchorMin, Vector2 anchorMax) where T : Component
        {
            // It must be called after PhoneLandscape: Add stores the rect's current anchors as
            // landscape, so the order in Create sets the phone landscape placement first.
            OrientedAnchors.Add((RectTransform)component.transform, anchorMin, anchorMax);
            return component;
        }
    }
}
