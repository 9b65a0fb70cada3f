namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Rectangle d'une vue en coordonnées d'écran normalisées (0..1), origine en bas à gauche,
    /// comme Camera.rect et les ancres de l'UI.
    /// </summary>
    public readonly struct ViewportRect
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Width;
        public readonly float Height;

        public ViewportRect(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    /// <summary>
    /// Disposition de l'écran partagé, commune aux caméras et à l'UI : une vue plein écran, deux
    /// vues l'une au-dessus de l'autre (d'où le champ vertical plus étroit des réglages), trois ou
    /// quatre vues en quarts, le joueur 1 en haut à gauche. À trois vues, le quart laissé libre
    /// (en bas à droite) devient le panneau partagé.
    /// </summary>
    public static class SplitScreenLayout
    {
        private static readonly ViewportRect SharedQuarter = new ViewportRect(0.5f, 0f, 0.5f, 0.5f);

        /// <summary>Un rectangle par vue, dans l'ordre des places locales (au moins un).</summary>
        public static ViewportRect[] Compute(int viewCount)
        {
            if (viewCount <= 1) return new[] { new ViewportRect(0f, 0f, 1f, 1f) };
            if (viewCount == 2) return new[] { new ViewportRect(0f, 0.5f, 1f, 0.5f), new ViewportRect(0f, 0f, 1f, 0.5f) };
            return new[]
            {
                new ViewportRect(0f, 0.5f, 0.5f, 0.5f), new ViewportRect(0.5f, 0.5f, 0.5f, 0.5f),
                new ViewportRect(0f, 0f, 0.5f, 0.5f), SharedQuarter
            };
        }

        /// <summary>La place laissée libre à côté des vues, s'il y en a une.</summary>
        public static bool TryGetSharedPanel(int viewCount, out ViewportRect panel)
        {
            panel = viewCount == 3 ? SharedQuarter : default;
            return viewCount == 3;
        }
    }
}
