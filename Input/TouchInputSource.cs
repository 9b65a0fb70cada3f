using ZaltaRel.Core;

namespace ZaltaRel.Input
{
    /// <summary>
    /// Les commandes tactiles du joueur : les boutons à l'écran (TouchDriveControls) les écrivent,
    /// la voiture les lit comme toute autre source. Il n'y a pas d'accélérateur à l'écran : la
    /// voiture accélère seule, et le frein coupe les gaz.
    /// </summary>
    public sealed class TouchInputSource : IDriverInputSource
    {
        public float Steer { get; set; }
        public bool Fire { get; set; }
        public bool Drift { get; set; }
        public bool Brake { get; set; }
        public bool LookBack { get; set; }
        /// <summary>L'aide au pilotage, posée au départ quand elle est active : son braquage s'ajoute au doigt.</summary>
        public IDriverInputSource Aid { get; set; }

        public DriverInputFrame Read()
            => new DriverInputFrame(Steer + (Aid?.Read().Steer ?? 0f), Brake ? 0f : 1f, Brake ? 1f : 0f, Drift, Fire, LookBack);

        /// <summary>Les commandes disparaissent : tout est relâché.</summary>
        public void Release()
        {
            Steer = 0f;
            Fire = Drift = Brake = LookBack = false;
        }
    }
}
