namespace ZaltaRel.UI
{
    /// <summary>
    /// None means no icon: UiIcons.For returns null for it.
    /// </summary>
    public enum UiIcon
    {
        None = 0,
        Drift = 1,
        Brake = 2,
        LookBack = 3,
        Pause = 4,
        Respawn = 5,
        ItemEmpty = 6,
        Back = 7,
        Play = 8,
        Restart = 9,
        Home = 10,
        QuickRace = 11,
        Campaign = 12,
        Host = 13,
        Join = 14,
        LeaveOnline = 15,
        Quit = 16,
        Car = 17,
        Paint = 18,
        Name = 19,
        Ready = 20,
        Theme = 21,
        Track = 22,
        Difficulty = 23,
        CatchUp = 24,
        Laps = 25,
        Power = 26,
        Lock = 27,
        Star = 28,
        Workshop = 29,
        Bug = 30,
    }
}
