using System;
using ZaltaRel.AI;
using ZaltaRel.Core;
using Unity.Mathematics;

namespace ZaltaRel.Race
{
    /// <summary>
    /// Liaison entre un concurrent de course et un véhicule. Il y en a une par
    /// pilote contrôlable : joueurs locaux et distants, et chaque bot.
    /// </summary>
    public sealed class ParticipantBinding
    {
        internal float PassingUntil;

        /// <summary>Allure relative nominale fixée par la personnalité.</summary>
        internal float NominalPace;
        internal int EscortTier;

        internal float OutOfBoundsTime;
        internal float MissedTime;
        internal float StuckTime;
        internal float WrongWayTime;
        internal float SlowTime;

        public float PaceScale { get; internal set; } = 1f;
        /// <summary>
        /// -1 means the racer is not currently blocked; PassBoostUntil uses -1 in the same way.
        /// </summary>
        internal float BlockedSince = -1f;
        internal float PassBoostUntil = -1f;
        internal float CatchUpShare = 1f;
        internal float ChaseCap = 2f;

        /// <summary>
        /// The -100 start marks the boost pad and bumper as last used long ago.
        /// </summary>
        internal float LastBoostPad = -100f;
        internal float LastBumper = -100f;

        /// <summary>
        /// -1 means no flip has been recorded yet.
        /// </summary>
        internal long LastFlip = -1;

        /// <summary>
        /// -1 means no hint has been set yet, which also holds for SurfaceHint and DirectionHint.
        /// </summary>
        internal int TrafficHint = -1;
        internal int SurfaceHint = -1;

        internal float StraightScale = 1f;

        /// <summary>
        /// The bot watch uses 8 and 5, and the human watch uses looser values of 10 and 8.
        /// </summary>
        internal readonly StallWatch Stall = new StallWatch(8f, 5f);
        internal readonly StallWatch HumanStall = new StallWatch(10f, 8f);
        internal int DirectionHint = -1;
        /// <summary>
        /// Starts at half of int.MinValue, so subtracting it from a current value cannot overflow
        /// an int.
        /// </summary>
        internal int LastRequestedRespawn = int.MinValue / 2;

        internal ParticipantBinding(Participant participant, IVehicle vehicle,
            Func<IDriverInputSource> input, bool simulatedHere = true)
        {
            Participant = participant;
            Vehicle = vehicle;
            InputProvider = input;
            SimulatedHere = simulatedHere;
        }

        public bool SimulatedHere { get; }

        public Participant Participant { get; }
        public IVehicle Vehicle { get; }

        /// <summary>Source d'entrées : lue chaque image, car le joueur peut la changer.</summary>
        public Func<IDriverInputSource> InputProvider { get; }

        public bool IsLocal => Participant.Kind == ParticipantKind.Local;

        /// <summary>Cerveau du bot ; null pour un humain, joueur local ou distant.</summary>
        public BotDriver? Bot { get; internal set; }

        public float? PassingLane { get; internal set; }

        /// <summary>Allure nominale fixée par la personnalité du bot.</summary>
        public float BotPace => NominalPace;

        public float BotCatchUp => CatchUpShare;

        /// <summary>True when travelling against the segment direction while on the road.</summary>
        public bool IsWrongWay => WrongWayTime > 1f;

        /// <summary>True when the vehicle is going the wrong way or has been slow for too long.</summary>
        public bool NeedsRespawn => IsWrongWay || SlowTime > 1.5f;
    }
}
