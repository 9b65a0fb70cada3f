namespace ZaltaRel.Race
{
    /// <summary>
    /// Guette un concurrent qui n'avance plus : moins de <see cref="Metres"/> de progression en
    /// <see cref="Seconds"/> secondes. Le directeur de course la fait tourner.
    /// </summary>
    internal sealed partial class StallWatch
    {
        internal readonly float Seconds;
        internal readonly float Metres;

        internal StallWatch(float seconds, float metres)
        {
            Seconds = seconds;
            Metres = metres;
        }
    }
}
