using System;
using System.Linq;
using UnityEngine;

namespace ZaltaRel.UI
{
    // --- MOBILE versus TABLET ------------------------------------------------
    public static class UiScale
    {
        /// <summary>
        /// Public tuning values for phone layouts; MinRow is a fraction of the screen's short side.
        /// </summary>
        public const float TextFactor = 1.3f;
        public const float MinRow = 0.12f;
        private const float TabletShortSideInches = 3.8f;

        private static bool? _phone;

        // True on a phone-sized mobile screen; false elsewhere (PC, tablet, console).
        public static bool Phone
        {
            get
            {
                // The answer is computed once and cached until DevSetPhone changes it.
                if (_phone != null) return (bool)_phone;
                string[] args = Environment.GetCommandLineArgs();
                // Command-line flags override detection, and -rdPhone is checked first, so it wins
                // if both flags are given.
                if (args.Contains("-rdPhone")) return (bool)(_phone = true);
                if (args.Contains("-rdNoPhone") || !Application.isMobilePlatform)
                    return (bool)(_phone = false);
                float dpi = Screen.dpi;
                // Example: 1080 pixels at 440 dpi is about 2.45 inches, under 3.8, so a phone.
                float shortInches = Mathf.Min(Screen.width, Screen.height) / dpi;
                // A dpi of zero or less means the density is unknown; it counts as a phone.
                return (bool)(_phone = dpi <= 0 || shortInches < TabletShortSideInches);
            }
        }

        // Lets tools force phone or tablet mode; null restores detection.
        public static void DevSetPhone(bool? phone) => _phone = phone;

        // Minimum ROW height in pixels on a phone: a fraction of the screen's short side; 0 elsewhere.
        public static float MinRowPixels => Phone
            ? MinRow * Mathf.Min(Screen.width, Screen.height) : 0;
    }
}
