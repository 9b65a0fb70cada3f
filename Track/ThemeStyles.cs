namespace ZaltaRel.Track;

/// <summary>
/// None comes first so it gets value zero and is the default; reordering renumbers later members.
/// </summary>
public enum ObstacleStyle
{
    None,
    Cones,
    HayBales,
    Barrels,
    Crates,
    Snowmen,
    ToyBlocks,
    CloudPuffs,
    Chips,
    LavaRocks,
    Lanterns,
    Posts,
}

public enum RoadSpecial
{
    None,
    Debris,
    Bombs,
    DataLanes,
    Balls,
    Toys,
    Pinball,
    Currents,
}

/// <summary>
/// Without a None member, a default TunnelStyle is Hill. Arch is the same round shell.
/// </summary>
public enum TunnelStyle { Hill, Block, Tent, Gates, Arch = Hill }

/// <summary>Dry, Cherries, Volcano and Autumn are the race's names for None, Petals, Embers and Leaves.</summary>
public enum Weather { None, Snow, Rain, Petals, Embers, Leaves, Dry = None, Cherries = Petals, Volcano = Embers, Autumn = Leaves }
