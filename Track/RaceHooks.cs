namespace ZaltaRel.Track
{
    /// <summary>Reçoit l'horloge de la course.</summary>
    public interface IRaceClocked
    {
        System.Func<float> Clock { set; }
    }

    /// <summary>Reçoit le tour du meneur et le nombre de tours.</summary>
    public interface IRaceLaps
    {
        System.Func<int> LeaderLap { set; }
        int Laps { set; }
    }
}
