using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>
    /// Un aménagement de la route : Start..End le long du tour, From..To en travers (positif à
    /// droite). Pour une vache, From est sa place d'attente sur le bas-côté et To un écart en
    /// plus ; pour une boule d'acier, From est le côté d'entrée et To celui de sortie. Period et
    /// Phase, en secondes, rythment vaches, impacts, boules et flippers.
    /// </summary>
    public readonly struct RoadObject
    {
        public readonly RoadObjectKind Kind;
        public readonly float Start, End, From, To;
        public readonly PuddleEffect Effect;
        public readonly float Period, Phase;

        /// <summary>Le temps d'une traversée de vache, en secondes.</summary>
        public const float CowWalk = 8f;
        /// <summary>La part de la période où une boule traverse.</summary>
        public const float BallShare = 0.5f;

        public RoadObject(RoadObjectKind kind, float start, float end, float from, float to, PuddleEffect effect, float period, float phase)
        {
            Kind = kind; Start = start; End = end; From = from; To = to; Effect = effect; Period = period; Phase = phase;
        }

        public float Middle => (Start + End) * 0.5f;
        public float Center => (From + To) * 0.5f;

        // Le temps écoulé dans la période en cours, dans [0, Period).
        private float Cycle(float time) => Period > 0f ? (((time - Phase) % Period) + Period) % Period : 0f;

        /// <summary>
        /// La vache attend sur son bas-côté une demi-période, traverse la route en
        /// <see cref="CowWalk"/> s, attend de l'autre côté, puis revient.
        /// </summary>
        public float CowLateral(float time)
        {
            float home = From + To, half = Period * 0.5f;
            if (Period <= 0f) return home;
            float u = Cycle(time);
            // 0 à la maison, 1 en face : elle marche pendant les CowWalk dernières secondes de
            // chaque demi-période.
            float walk = math.saturate((u - (u < half ? half : Period) + CowWalk) / CowWalk);
            float side = u < half ? walk : 1f - walk;
            side = side * side * (3f - 2f * side);
            return math.lerp(home, -home, side);
        }

        public bool CowWalking(float time)
        {
            if (Period <= 0f) return false;
            float u = Cycle(time), half = Period * 0.5f;
            return (u < half ? half - u : Period - u) < CowWalk;
        }

        /// <summary>
        /// Les chutes tombent à Phase + k·Period : l'indice de la dernière (−1 avant la
        /// première) et les secondes depuis.
        /// </summary>
        public (int epoch, float since) ImpactAt(float time)
        {
            if (Period <= 0f || time < Phase) return (-1, 0f);
            int epoch = (int)math.floor((time - Phase) / Period);
            return (epoch, time - Phase - epoch * Period);
        }

        /// <summary>Les secondes jusqu'à la prochaine chute.</summary>
        public float ImpactIn(float time)
        {
            if (Period <= 0f) return float.MaxValue;
            return time < Phase ? Phase - time : Period - Cycle(time);
        }

        /// <summary>
        /// Une boule traverse de From à To pendant la première part <see cref="BallShare"/> de
        /// chaque période : présente, son écart latéral et t, la part faite de la traversée.
        /// </summary>
        public (bool present, float offset, float t) BallAt(float time)
        {
            if (Period <= 0f) return (false, From, 0f);
            float t = Cycle(time) / (Period * BallShare);
            return t < 1f ? (true, math.lerp(From, To, t), t) : (false, To, 1f);
        }
    }

    /// <summary>Une plaque de verglas : Start..End le long du tour, From..To en travers.</summary>
    public readonly struct IcePatch
    {
        public readonly float Start, End, From, To;
        public IcePatch(float start, float end, float from, float to) { Start = start; End = end; From = from; To = to; }
    }

    /// <summary>
    /// Une coulée de lave contre le mur d'un côté (Side ±1) : elle monte à RiseAt secondes de
    /// course, en trois bandes qui avancent du mur (WallLine) jusqu'à Inner mètres du milieu.
    /// </summary>
    public readonly struct LavaFlow
    {
        /// <summary>Le temps de montée d'une bande, et le décalage entre deux bandes.</summary>
        public const float StripeRise = 1.5f;

        public readonly float Start, End;
        public readonly int Side;
        public readonly float Inner, WallLine, RiseAt;

        public LavaFlow(float start, float end, int side, float inner, float wallLine, float riseAt)
        {
            Start = start; End = end; Side = side; Inner = inner; WallLine = wallLine; RiseAt = riseAt;
        }

        /// <summary>Le bord intérieur de la bande k (0..2), du mur vers Inner.</summary>
        public float EdgeOf(int k) => math.lerp(WallLine, Inner, (k + 1) / 3f);

        /// <summary>De 0 à 1 : où en est la montée de la bande ; 1 pour un temps très lointain.</summary>
        public float Progress(int stripe, float time) =>
            time >= float.MaxValue ? 1f : math.saturate((time - RiseAt - stripe * StripeRise) / StripeRise);
    }
}
