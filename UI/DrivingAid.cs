using UnityEngine;

namespace ZaltaRel.UI
{
    /// <summary>
    /// Pilotage assistito — ultimo rifugio quando la forma scende sotto una soglia
    /// (il guidatore non riesce ad avvicinarsi alla leggibilità attiva), oppure sempre su/giù.
    /// Persistente su PlayerPrefs (stesso schema di UiScale).
    /// </summary>
    public static class DrivingAid
    {
        private const string Pref = "rd.aide.pilotage";
        /// <summary>
        /// Auto mode turns assistance on at or below this form.
        /// </summary>
        public const float AutoBelowForm = -0.45f;
        private static readonly string[] Names = { "auto", "oui", "non" };

        public static int Mode
        {
            // Clamping on read keeps an out-of-range stored value from indexing past Names.
            get => Mathf.Clamp(PlayerPrefs.GetInt(Pref, 0), 0, Names.Length - 1);
            set => PlayerPrefs.SetInt(Pref, Mathf.Clamp(value, 0, Names.Length - 1));
        }

        public static string Label => Names[Mode];

        /// <summary>Se l'assistenza è attiva nel modo e alla forma attuali.</summary>
        public static bool On(float form) => Mode == 1 || (Mode == 0 && form <= AutoBelowForm);

        public static void Step(int step)
        {
            // A negative step adds Length-1, which is -1 modulo 3, so stepping back from 0 gives
            // 2; any positive or zero step advances by exactly one.
            Mode = (Mode + (step < 0 ? Names.Length - 1 : 1)) % Names.Length;
            PlayerPrefs.Save();
        }
    }
}
