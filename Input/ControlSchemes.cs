namespace ZaltaRel.Input
{
    /// <summary>
    /// Les modes de commande d'un joueur local : une manette, une moitié du clavier, ou l'écran
    /// tactile. Le nom du mode est celui que porte <c>LocalPlayer.Scheme</c>.
    /// </summary>
    public static class ControlSchemes
    {
        public const string Gamepad = "Gamepad";
        /// <summary>La moitié gauche du clavier : ZQSD (WASD sur un clavier QWERTY).</summary>
        public const string KeyboardLeft = "KeyboardLeft";
        /// <summary>La moitié droite du clavier : les flèches.</summary>
        public const string KeyboardRight = "KeyboardRight";
        public const string Touch = "Touch";

        /// <summary>Le nom du mode tel que le joueur le lit ; rien pour un mode inconnu.</summary>
        public static string Label(string scheme)
        {
            switch (scheme)
            {
                case Gamepad: return "Manette";
                case KeyboardLeft: return "Clavier ZQSD";
                case KeyboardRight: return "Clavier flèches";
                case Touch: return "Tactile";
                default: return "";
            }
        }
    }
}
