namespace ZaltaRel.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;

/// <summary>
/// The total counts three stars for each event in the cup. An empty cup gives 0.
/// </summary>
public static class CupMilestones
{
    /// <summary>Trois étoiles par épreuve de la coupe.</summary>
    public static int MaxStars(CampaignCup cup) => cup.Events.Count * 3;

    /// <summary>
    /// Stars above the maximum are clamped, and the result rounds down. For example, 7 stars out of
    /// 9 gives 77. An empty cup returns 0 so there is no division by zero.
    /// </summary>
    public static int Percent(int stars, CampaignCup cup) =>
        MaxStars(cup) == 0 ? 0 : (int)Math.Floor(100d * Math.Min(stars, MaxStars(cup)) / MaxStars(cup));

    /// <summary>
    /// Le palier franchi par une course : toutes les étoiles de la coupe, ou la
    /// première fois que sa dernière épreuve est terminée.
    /// </summary>
    public static CupMilestone After(CampaignCup cup, CampaignEvent campaignEvent, bool finishedBefore, bool finishedNow,
        int starsBefore, int starsAfter)
    {
        // A null cup, a null event or a cup with no events never reports a milestone.
        if (cup is null || campaignEvent is null || cup.Events.Count == 0) return CupMilestone.None;
        var max = MaxStars(cup);
        // A full cup takes precedence over finishing the last event. It is reported only on the
        // race that crosses the maximum, so a replay at full stars reports nothing.
        if (starsBefore < max && starsAfter >= max) return CupMilestone.Full;
        var last = cup.Events.Last();
        // The last event is matched by reference or by Id, so an equal copy of the event still
        // counts.
        var isLast = ReferenceEquals(last, campaignEvent) || last.Id == campaignEvent.Id;
        return isLast && finishedNow && !finishedBefore ? CupMilestone.LastEventFinished : CupMilestone.None;
    }
}

/// <summary>
/// This maps a cup name to its vehicle class. Keys are exact, case-sensitive French names, and an
/// unknown cup makes TryGet return false.
/// </summary>
public static class CupPlans
{
    /// <summary>
    /// Le parcours conçu spécialement pour la coupe prime sur la catégorie
    /// du catalogue : c’est ce qui donne à chaque coupe son identité.
    /// </summary>
    public static bool TryGet(string cup, out VehicleClass vehicleClass) =>
        Plans.TryGetValue(cup, out vehicleClass);

    private static readonly Dictionary<string, VehicleClass> Plans = new()
    {
        ["Coupe des Débutants"] = VehicleClass.Street,
        ["Coupe du Soleil"] = VehicleClass.OffRoad,
        ["Coupe des Grands Axes"] = VehicleClass.Street,
        ["Coupe des Neiges"] = VehicleClass.Snow,
        ["Coupe des Ports"] = VehicleClass.Street,
        ["Coupe des Cerisiers"] = VehicleClass.Street,
        ["Coupe des Chevaliers"] = VehicleClass.Fantasy,
        ["Coupe des Jouets"] = VehicleClass.Toys,
        ["Coupe des Nuages"] = VehicleClass.Fantasy,
        ["Coupe de la Surchauffe"] = VehicleClass.Extreme,
        ["Coupe du Tilt"] = VehicleClass.Toys,
        ["Coupe des Abysses"] = VehicleClass.Extreme,
        ["Coupe du Safari"] = VehicleClass.OffRoad,
        ["Coupe de la Banquise"] = VehicleClass.Snow,
        ["Coupe du Futur"] = VehicleClass.Space,
        ["Coupe des Étoiles"] = VehicleClass.Space,
        ["Coupe de la Lune"] = VehicleClass.Space,
        ["Coupe de la Forêt"] = VehicleClass.OffRoad,
    };
}

/// <summary>
/// La règle qui fait ralentir les bots dans les courbes serrées. Les bots
/// lisent la courbure EN AVANCE (ils ne voient pas ce tournant-là quand ils y
/// arrivent), la perçoivent comme il faut, et lâchent du gaz avant l'entrée.
/// Partagée pour que le test et la course ne divergent jamais.
/// </summary>
public static class CornerRule
{
    /// <summary>
    /// Le gaz à tenir dans un virage de `bend` radians. Redevient la vitesse
    /// normale droit devant, et plancher à ~55 % (rien d'injouable).
    /// </summary>
    public static float Speed(float bend, float straightSpeed, float cornerTopSpeed) =>
        straightSpeed + (cornerTopSpeed * 0.55f - straightSpeed) * Math.Max(0f, Math.Min(1f, bend / 1.2f));
}

/// <summary>
/// These are the bot settings for one slider position. The named levels are rows of Table, and
/// positions in between are interpolated.
/// </summary>
public readonly struct BotSkill
{
    /// <summary>Le curseur « Bots » va de -1 à +3.</summary>
    public const float Min = -1f;
    public const float Max = 3f;

    public readonly float Level;
    public readonly float PaceMin, PaceMax, TopSpeed, DriftChance;
    public readonly float CatchUpBoost, CatchUpBrake, CatchUpTopSpeed, ItemReaction, PaceSpread;

    private BotSkill(float level, float paceMin, float paceMax, float topSpeed, float driftChance, float boost,
        float brake, float catchUpTop, float itemReaction, float paceSpread)
    {
        Level = level; PaceMin = paceMin; PaceMax = paceMax; TopSpeed = topSpeed; DriftChance = driftChance;
        CatchUpBoost = boost; CatchUpBrake = brake; CatchUpTopSpeed = catchUpTop; ItemReaction = itemReaction; PaceSpread = paceSpread;
    }

    /// <summary>
    /// Auto starts at slider position 1. Any other enum value is used as its byte value, so enum
    /// values must equal their slider positions.
    /// </summary>
    public static BotSkill For(DifficultyLevel level) => For(level == DifficultyLevel.Auto ? 1f : (byte)level);

    /// <summary>
    /// Le réglage des bots pour une position du curseur, interpolé entre les
    /// deux paliers voisins du tableau.
    /// </summary>
    public static BotSkill For(float level)
    {
        level = Math.Max(Min, Math.Min(Max, level));
        // The index is the lower row of Table. For example, level 0.5 gives Floor(1.5) = 1 and t =
        // 0.5, halfway between the rows for 0 and 1.
        var index = (int)Math.Floor(level - Min);
        // Level 3 gives index 4, so it returns the last row exactly and never reads past the
        // table.
        if (index >= Table.Length - 1) return Table[^1];
        var lower = Table[index];
        var upper = Table[index + 1];
        var t = level - Min - index;
        float Lerp(float a, float b) => a + (b - a) * t;
        return new BotSkill(
            level,
            Lerp(lower.PaceMin, upper.PaceMin), Lerp(lower.PaceMax, upper.PaceMax),
            Lerp(lower.TopSpeed, upper.TopSpeed), Lerp(lower.DriftChance, upper.DriftChance),
            Lerp(lower.CatchUpBoost, upper.CatchUpBoost), Lerp(lower.CatchUpBrake, upper.CatchUpBrake),
            Lerp(lower.CatchUpTopSpeed, upper.CatchUpTopSpeed), Lerp(lower.ItemReaction, upper.ItemReaction),
            Lerp(lower.PaceSpread, upper.PaceSpread));
    }

    /// <summary>« Initiation », « Facile », « Normal+ »… pour le menu.</summary>
    public static string Describe(float level)
    {
        level = Math.Max(Min, Math.Min(Max, level));
        // Below -0.5 the level is never rounded to a DifficultyLevel. It is named Initiation, with
        // a plus sign above -0.85.
        if (level < -0.5f) return level > -0.85f ? "Initiation+" : "Initiation";
        var round = (int)Math.Round(level);
        var name = ((DifficultyLevel)(byte)round).Label();
        var offset = level - round;
        // A level within 0.15 of a whole value has no sign. For example, 1.2 rounds to 1 with an
        // offset of 0.2 and gets the "+".
        return offset > 0.15f ? name + "+" : offset < -0.15f ? name + "−" : name;
    }

    // L'Initiation a un plancher de vitesse clairement plus bas : le joueur est
    // manifestement au-dessus du champ. Le pas Facile → Normal est le plus
    // sensible ; les bonus de rattrapage s'adoucissent après lui.
    private static readonly BotSkill[] Table =
    {
        new(Min, 0.55f, 0.66f, 0.90f, 0f, 0.02f, 0.25f, 0.02f, 3.5f, 0.08f),
        new(0, 0.64f, 0.76f, 0.93f, 0f, 0.03f, 0.20f, 0.03f, 2.5f, 0.08f),
        new(1, 0.80f, 0.90f, 0.98f, 0.4f, 0.06f, 0.08f, 0.07f, 0.8f, 0.06f),
        new(2, 0.87f, 0.96f, 1.00f, 0.75f, 0.08f, 0.06f, 0.09f, 0.5f, 0.05f),
        new(3, 0.93f, 1.00f, 1.03f, 1f, 0.09f, 0.04f, 0.10f, 0.3f, 0.04f),
    };
}

public static class DifficultyLevels
{
    /// <summary>
    /// Any value not listed, Auto included, is labelled "Auto".
    /// </summary>
    public static string Label(this DifficultyLevel level) => level switch
    {
        DifficultyLevel.Facile => "Facile",
        DifficultyLevel.Normal => "Normal",
        DifficultyLevel.Difficile => "Difficile",
        DifficultyLevel.Expert => "Expert",
        _ => "Auto",
    };

    /// <summary>
    /// This is the order shown in the menu, with Auto first.
    /// </summary>
    public static readonly DifficultyLevel[] Choices =
        { DifficultyLevel.Auto, DifficultyLevel.Facile, DifficultyLevel.Normal, DifficultyLevel.Difficile, DifficultyLevel.Expert };
}

public static class AdaptiveDifficulty
{
    /// <summary>Le niveau de départ du mode « Auto », juste sous Normal.</summary>
    public const float Start = 0.8f;

    /// <summary>Le mode « Auto » ne descend jamais sous Facile.</summary>
    public const float Floor = 0f;

    /// <summary>
    /// After each race, Auto moves the level by the finishing rank. The new level stays between
    /// Floor and BotSkill.Max.
    /// </summary>
    public static float Next(float level, int rank, int gridSize)
    {
        // An unknown rank, or a grid with one car or fewer, leaves the level as it is.
        if (rank <= 0 || gridSize <= 1) return level;
        // front runs from 0 for the winner to 1 for last place. For example, rank 2 of 8 gives
        // 1/7, about 0.14, so the step is +0.05.
        var front = (rank - 1) / (float)(gridSize - 1);
        float step;
        if (rank == 1) step = 0.10f;
        else if (front <= 0.30f) step = 0.05f;
        else if (front <= 0.55f) step = 0f;
        else step = front <= Start ? -0.15f : -0.2f;
        return Math.Max(Floor, Math.Min(BotSkill.Max, level + step));
    }
}

/// <summary>
/// Les réglages de la course qui se reçoivent du menu : le niveau du champ, le
/// coup de pouce au joueur, et la moulinette de test.
/// </summary>
public readonly struct RaceTuning
{
    // `float` et pas `DifficultyLevel` : le curseur « Bots » pivote sur les
    // nouvelles valeurs proposées, sans que la sauvegarde ou le diagnostic
    // forcent à changer de modèle.
    public readonly DifficultyLevel Level;
    public readonly float BotLevel;
    public readonly bool HumanCatchUp;
    public readonly float Power;

    public RaceTuning(DifficultyLevel level, float botLevel, bool humanCatchUp, float power = 1f)
    {
        Level = level;
        // The bot level is clamped to the slider range here, so Bots always receives a value from
        // -1 to 3.
        BotLevel = Math.Max(BotSkill.Min, Math.Min(BotSkill.Max, botLevel));
        HumanCatchUp = humanCatchUp;
        // Zero or negative power falls back to 1.
        Power = power <= 0f ? 1f : power;
    }

    public static RaceTuning Default => new(DifficultyLevel.Normal, 1f, true);
    public BotSkill Bots => BotSkill.For(BotLevel);
}

/// <summary>
/// La commande du conducteur, telle que la produit un pilote IA ou l'opérateur.
/// Identique pour un bot et pour un joueur : c'est ce qui rend l'arbitrage humain
/// possible sans mener deux commandes en parallèle.
/// </summary>
public readonly struct DriverInputFrame
{
    public readonly float Steer;
    public readonly float Throttle;
    public readonly float Brake;
    public readonly bool Drift;
    public readonly bool Fire;
    public readonly bool LookBack;

    public DriverInputFrame(float steer, float throttle, float brake, bool drift = false, bool fire = false, bool lookBack = false)
    {
        // Inputs are clamped so that bots and players produce frames in the same ranges. Steer
        // runs from -1 to 1, throttle and brake from 0 to 1.
        Steer = steer < -1f ? -1f : steer > 1f ? 1f : steer;
        Throttle = throttle < 0f ? 0f : throttle > 1f ? 1f : throttle;
        Brake = brake < 0f ? 0f : brake > 1f ? 1f : brake;
        Drift = drift;
        Fire = fire;
        LookBack = lookBack;
    }

    /// <summary>
    /// The default frame has no steer, no throttle, no brake and all buttons released.
    /// </summary>
    public static DriverInputFrame Idle => default;
}
