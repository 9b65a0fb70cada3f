namespace ZaltaRel.Race
{
    internal sealed partial class StallWatch
    {
        private float _best = float.NegativeInfinity;
        private float _since;

        /// <summary>
        /// Vrai quand la progression n'a pas gagné <see cref="Metres"/> depuis
        /// <see cref="Seconds"/> secondes. Le premier appel après un Reset prend la
        /// progression comme point de départ.
        /// </summary>
        internal bool Stalled(float progress, float now)
        {
            if (progress >= _best + Metres)
            {
                _best = progress;
                _since = now;
            }
            return now - _since > Seconds;
        }

        internal void Reset() => _best = float.NegativeInfinity;
    }
}
