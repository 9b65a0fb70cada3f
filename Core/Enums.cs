using System;

namespace ZaltaRel.Core
{
    /// <summary>Surface sous la voiture.</summary>
    // Asphalt is the road; OffRoad and DirtRoad are the ground off the track; GripMark is the
    // marked shoulder.
    public enum TrackSurface { Road, Shoulder, OutOfBounds, Ice, Lava, Asphalt = Road, OffRoad = OutOfBounds, DirtRoad = OutOfBounds, GripMark = Shoulder }

    public enum ParticipantKind { LocalHuman, RemoteHuman, Bot, Local = LocalHuman, Distant = RemoteHuman, Client = RemoteHuman }

    /// <summary>
    /// Stored as a byte, so existing member values must not be renumbered once serialized.
    /// </summary>
    public enum ModKind : byte
    {
        Armor, Riposte, BoxMagnet, Dodge, Scavenger,
        Rebound,
    }

    public enum PartKind { Engine, Wheels }

    /// <summary>
    /// SteelBall comes after the first values so none of them is renumbered; the other names
    /// after it are the same values under the names the planner and builders use. Structure is
    /// the island splitting the road; Shoulder is the boost pad in the lane beside it.
    /// </summary>
    public enum RoadObjectKind : byte
    {
        BoostPad, Ramp, Puddle, Island, Obstacles, Cow, DataLane, Impact, Ball, Marbles, Dominoes, Bumper, Flipper,
        SteelBall,
        SpeedPad = BoostPad, Boost = BoostPad, Obstacle = Obstacles, Creature = Cow, Flippers = Flipper,
        Structure = Island, Shoulder = BoostPad,
    }

    public enum PuddleEffect : byte
    {
        Slippery,
        Slow,
        // Added after the first two so they keep their values; None is therefore not zero.
        Splash,
        Vertical,
        None,
    }

    /// <summary>Finished is the race over, results known (the presentation and the recorder's name).</summary>
    public enum RacePhase { Lobby, Loading, Countdown, Racing, Finishing, Results, Finished = Results }

    /// <summary>
    /// Auto sits apart at 255 so new fixed levels can be added after Expert without colliding with
    /// it.
    /// </summary>
    public enum DifficultyLevel : byte { Facile, Normal, Difficile, Expert, Auto = 255 }

    public enum CupMilestone { None, LastEventFinished, Full }
    public enum CupTrophy { None, Bronze, Silver, Gold }

    public enum ReplayEventKind : byte { Hit, KnockOut, Overtake, Jump, Drift, Finish }

    /// <summary>
    /// River and Water are the river bridge (the feature that carries the river's path);
    /// Structure is the overpass.
    /// </summary>
    public enum TrackFeatureKind : byte
    {
        Overpass, RiverBridge, Tunnel,
        Chicane, Turn,
        River = RiverBridge, Water = RiverBridge, Structure = Overpass,
    }

    /// <summary>
    /// Values are distinct bits, so a kit may combine several parts, e.g. Spoiler | Stripes = 5.
    /// </summary>
    [Flags]
    public enum BossKit : byte
    {
        None = 0,
        Spoiler = 1,
        LightBar = 2,
        Stripes = 4,
        Underglow = 8,
        Rails = LightBar,
        GlowUnder = Underglow,
    }

    public enum BotTrait { Steady, Speedster, Drifter, Brawler, Careful, Prankster }

    public enum EventKind { Race, TimeTrial, Duel, ImposedCar, NoWeapons }

    public enum ItemType
    {
        /// <summary>
        /// None is 0, so a default ItemType means no item held.
        /// </summary>
        None,
        Missile,
        Rockets,
        Mine,
        Shockwave,
        Shield,
        Nitro,
        LeaderBolt,
        Repair,
        Smoke,
        StickyBomb,
        Magnet,
    }
}
