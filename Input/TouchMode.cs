using UnityEngine;
using UnityEngine.InputSystem;

namespace ZaltaRel.Input
{
    /// <summary>
    /// Le jeu se commande au doigt : sur un mobile, ou dès qu'un écran tactile est là.
    /// </summary>
    public static class TouchMode
    {
        public static bool Enabled => Application.isMobilePlatform || Touchscreen.current != null;
    }
}
