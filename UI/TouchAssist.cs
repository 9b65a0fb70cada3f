namespace ZaltaRel.UI
{
    /// <summary>
    /// L'aide au pilotage de la course (voir <see cref="DrivingAid"/>), posée au départ.
    /// </summary>
    public static class TouchAssist
    {
        public static bool Help { get; private set; }

        public static void SetHelp(bool on) => Help = on;
    }
}
