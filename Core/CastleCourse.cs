namespace ZaltaRel.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;

/// <summary>
/// Ce qui a réellement été posé : l'emplacement du château dépend du tracé,
/// il ne figure donc nulle part en dur. Toutes les valeurs sont des distances
/// le long du parcours.
/// </summary>
public readonly struct CastleRun
{
    public readonly float RampStart, WallStart, WallEnd, CourtyardStart, Exit, Height;

    /// <summary>
    /// Le côté du flanc le plus large. Stocké parce que les deux flancs n'ont
    /// pas la même demi-largeur : la rampe de chaque côté en dépend.
    /// </summary>
    public readonly int KeepSide;
    public readonly float KeepHalf, OtherHalf;

    public CastleRun(float rampStart, float wallStart, float wallEnd, float courtyardStart, float exit, float height,
        int keepSide, float keepHalf, float otherHalf)
    {
        RampStart = rampStart; WallStart = wallStart; WallEnd = wallEnd; CourtyardStart = courtyardStart; Exit = exit; Height = height;
        KeepSide = keepSide; KeepHalf = keepHalf; OtherHalf = otherHalf;
    }

    /// <summary>La demi-voie du parcours du côté donné, donc aussi l'arête de sa rampe.</summary>
    public float HalfOn(int side) => side == KeepSide ? KeepHalf : OtherHalf;

    /// <summary>Vrai entre le début de la rampe et la sortie de la cour.</summary>
    public bool Contains(float distance, float margin = 0f) =>
        distance >= RampStart - margin && distance <= Exit + margin;

    public bool InCourtyard(float distance) => distance >= WallEnd && distance <= Exit;
}

/// <summary>
/// Le château dans son repère local : centre, orientation, miroir, enceintes,
/// donjon, portes et distances de la traversée.
/// </summary>
public readonly struct CastlePlan
{
    public readonly float2 Center;
    public readonly float Yaw, OuterX, OuterZ, Inset, Height;
    public readonly float InnerX, InnerZ, Moat;
    public readonly float2 KeepMin, KeepMax;
    public readonly float2 WestGate, SouthGate;
    public readonly float RampStart, WallStart, WallEnd, DescentEnd;

    /// <summary>
    /// Le miroir est DANS le plan : l'axe X local est inversé avant la rotation
    /// de <see cref="Yaw"/>, et après elle au retour.
    /// </summary>
    public readonly bool Mirror;

    public CastlePlan(
        float2 center,
        float yaw,
        bool mirror,
        float outerX,
        float outerZ,
        float inset,
        float height,
        float innerX,
        float innerZ,
        float moat,
        float2 keepMin,
        float2 keepMax,
        float2 westGate,
        float2 southGate,
        float rampStart,
        float wallStart,
        float wallEnd,
        float descentEnd)
    {
        Center = center;
        Yaw = yaw;
        Mirror = mirror;
        OuterX = outerX;
        OuterZ = outerZ;
        Inset = inset;
        Height = height;
        InnerX = innerX;
        InnerZ = innerZ;
        Moat = moat;
        KeepMin = keepMin;
        KeepMax = keepMax;
        WestGate = westGate;
        SouthGate = southGate;
        RampStart = rampStart;
        WallStart = wallStart;
        WallEnd = wallEnd;
        DescentEnd = descentEnd;
    }

    public float3 World(float2 local)
    {
        // The mirror is applied before the rotation here and after it in Local, so Local(World(p))
        // returns p.
        if (Mirror) local.x = -local.x;
        var c = math.cos(Yaw);
        var s = math.sin(Yaw);
        return new float3(Center.x + local.x * c - local.y * s, 0f, Center.y + local.x * s + local.y * c);
    }

    public float3 World(float x, float z) => World(new float2(x, z));

    /// <summary>Une direction, pas un point : sans la translation.</summary>
    public float3 Direction(float2 local) => World(local) - World(float2.zero);

    public float2 Local(float3 world)
    {
        var delta = world.xz - Center;
        var c = math.cos(Yaw);
        var s = math.sin(Yaw);
        // This is the inverse rotation by Yaw, the transpose of the one in World.
        var local = new float2(delta.x * c + delta.y * s, -delta.x * s + delta.y * c);
        if (Mirror) local.x = -local.x;
        return local;
    }

    /// <summary>Dans l'enceinte intérieure, douves comprises.</summary>
    public bool InInnerCastle(float2 local, float margin = 0f) =>
        math.abs(local.x) < InnerX + Moat + margin && math.abs(local.y) < InnerZ + Moat + margin;

    public bool InCastle(float2 local, float margin = 0f) =>
        math.abs(local.x) < OuterX + margin && math.abs(local.y) < OuterZ + margin;
}

/// <summary>
/// Pose un château sur le parcours : rampe de montée, plateau entre les murs,
/// descente, cour à plat, puis raccord au relief d'origine.
/// </summary>
public static class CastleCourse
{
    public const float Height = 8f;
    public const float Ramp = 70f;
    public const float Courtyard = 75f;
    public const float WallMin = 50f;
    public const float WallMax = 140f;
    public const float KeepHalfMin = 30f;
    public const float KeepHalfMax = 40f;
    public const float OtherHalfMin = 20f;
    public const float OtherHalfMax = 26f;

    // La part adoucie aux deux bouts d'une rampe, la longueur du raccord au
    // relief, et la pente maximale tolérée par mètre.
    private const float Blend = 0.25f;
    private const float Rejoin = 50f;
    private const float MaxGrade = 0.17f;

    public static TrackLayout Apply(TrackLayout layout, uint seed)
    {
        // If no fitting place is found, the layout is returned unchanged and no castle is set.
        var plan = Plan(layout, seed);
        if (plan is not { } found) return layout;
        var (start, wall, keepSide, keepHalf, otherHalf) = found;

        var rampUp = start + Ramp;
        var wallEnd = rampUp + wall;
        var down = wallEnd + Ramp;
        var exit = down + Courtyard;
        var rejoin = RejoinAfter(layout, exit);

        var oldPoints = layout.Points;
        var count = oldPoints.Count;
        // The table has count + 1 entries and includes the closing segment, so the last entry is
        // the full loop length that Remap searches up to.
        var oldCumulative = new float[count + 1];
        for (var i = 0; i < count; i++)
            oldCumulative[i + 1] = oldCumulative[i] + math.distance(oldPoints[i], oldPoints[(i + 1) % count]);

        // Seuls les points entre le début de la rampe et la fin du raccord
        // prennent la hauteur du profil ; les autres restent tels quels.
        var points = new float3[count];
        for (var i = 0; i < count; i++)
        {
            var at = oldCumulative[i];
            points[i] = at > start && at < exit + rejoin
                ? new float3(oldPoints[i].x, Profile(layout, at, start, wall, rejoin), oldPoints[i].z)
                : oldPoints[i];
        }

        // Raising points changes segment lengths. Every distance stored on the track must
        // therefore be moved from the old cumulative lengths to these new ones.
        var newCumulative = new float[count + 1];
        float Remap(float by)
        {
            by = ((by % layout.Length) + layout.Length) % layout.Length;
            var index = Array.BinarySearch(oldCumulative, by);
            if (index >= 0) return newCumulative[index];
            // On a miss, ~index is the insertion point, so subtracting 1 gives the segment that
            // starts before the distance. Zero-length segments use t = 0.
            index = (~index) - 1;
            index = math.clamp(index, 0, count - 1);
            var span = oldCumulative[index + 1] - oldCumulative[index];
            var t = span > 1e-5f ? (by - oldCumulative[index]) / span : 0f;
            return math.lerp(newCumulative[index], newCumulative[index + 1], t);
        }

        for (var i = 0; i < count; i++)
            newCumulative[i + 1] = newCumulative[i] + math.distance(points[i], points[(i + 1) % count]);

        // Un tunnel qui chevauche le château est retiré ; les autres éléments
        // sont recalés sur les nouvelles distances.
        var features = new List<TrackFeature>();
        foreach (var f in layout.Features)
        {
            if (f.Kind == TrackFeatureKind.Tunnel && Overlaps(f, layout.Length, start - 10f, exit + rejoin + 10f)) continue;
            features.Add(new TrackFeature(f.Kind, Remap(f.Start), Remap(f.End), f.Height, f.Path, f.HalfWidth));
        }

        var result = new TrackLayout(points, layout.Width, layout.Checkpoints.Count, layout.Grid.Count, layout.ShoulderWidth, features);
        // CastleRun holds distances on the new, raised track, not on the old layout.
        result.SetCastle(new CastleRun(Remap(start), Remap(rampUp), Remap(wallEnd), Remap(down), Remap(exit), Height, keepSide, keepHalf, otherHalf));
        return result;
    }

    /// <summary>
    /// La hauteur du parcours le long de la distance : montée adoucie, plateau
    /// entre les murs, descente, cour à plat, puis raccord au relief.
    /// </summary>
    private static float Profile(TrackLayout layout, float d, float s0, float wall, float rejoin)
    {
        var rampUp = s0 + Ramp;
        var wallEnd = rampUp + wall;
        var down = wallEnd + Ramp;
        var exit = down + Courtyard;
        // Heights are read from the original layout, so the profile does not depend on points
        // already raised.
        if (d <= s0 || d >= exit + rejoin) return layout.PositionAt(d).y;
        if (d < rampUp)
        {
            var t = Ease((d - s0) / Ramp);
            return math.lerp(layout.PositionAt(d).y, Height, t);
        }
        if (d <= wallEnd) return Height;
        if (d < down) return Height * (1f - Ease((d - wallEnd) / Ramp));
        // The courtyard is flat at height 0, so a relief above or below it needs the rejoin
        // stretch.
        if (d <= exit) return 0f;
        return math.lerp(0f, layout.PositionAt(d).y, Ease((d - exit) / rejoin));
    }

    /// <summary>
    /// Sampling every 5 m can miss a feature shorter than 5 m.
    /// </summary>
    private static bool Overlaps(TrackFeature feature, float length, float from, float to)
    {
        for (var d = from; d <= to; d += 5f)
            if (feature.Contains(d, length)) return true;
        return false;
    }

    /// <summary>
    /// Si le relief n'est pas à plat juste après la cour, on prévoit un raccord
    /// de <see cref="Rejoin"/> mètres pour y revenir ; sinon aucun.
    /// </summary>
    private static float RejoinAfter(TrackLayout layout, float gate)
    {
        for (var d = gate; d <= gate + Rejoin; d += 4f)
            if (math.abs(layout.PositionAt(d).y) > 0.3f) return Rejoin;
        return 0f;
    }

    /// <summary>
    /// The curve is quadratic on the first and last quarters and linear with slope 4/3 in between.
    /// It runs from 0 at t = 0 to 1 at t = 1 and stays continuous. At t = 0.25 both pieces give
    /// 1/6.
    /// </summary>
    private static float Ease(float t)
    {
        t = math.saturate(t);
        const float slope = 1f / (1f - Blend);
        if (t < Blend) return slope * t * t / (2f * Blend);
        return t <= 1f - Blend ? slope * (t - 0.5f * Blend) : 1f - slope * (1f - t) * (1f - t) / (2f * Blend);
    }

    /// <summary>
    /// Cherche un emplacement où le château tient : son début, la longueur des
    /// murs, le côté du flanc large et les deux demi-largeurs. Null si aucun.
    /// </summary>
    private static (float start, float wall, int keepSide, float keepHalf, float otherHalf)?
        Plan(TrackLayout layout, uint seed)
    {
        var rng = Rng.For(seed, "chateau-traversee");
        var length = layout.Length;
        // This is the half-width kept clear around the axis: half the road, the shoulder and 1.5
        // m.
        var half = layout.Width * 0.5f + layout.ShoulderWidth + 1.5f;
        // The seed-driven phase rotates which start position is tried first. The same seed and
        // layout always give the same castle.
        var phase = rng.NextFloat();

        // Les murs les plus longs d'abord, puis de 15 en 15 plus courts.
        for (var wall = WallMax; wall >= WallMin; wall -= 15f)
        {
            // For example, walls of 140 give a reach of 70 + 140 + 70 + 75 = 355. Such a wall is
            // skipped on a track shorter than 585.
            var reach = Ramp + wall + Ramp + Courtyard;
            if (length < WallMax + reach + 90f) continue;
            var arrivals = new List<float>();
            // Starts lie every 10 m, from WallMax up to 90 m plus reach before the end of the lap.
            for (float at = WallMax, stop = length - 90f - reach; at <= stop; at += 10f) arrivals.Add(at);

            var first = (int)(phase * arrivals.Count);
            for (var turn = 0; turn < arrivals.Count; turn++)
            {
                var s0 = arrivals[(turn + first) % arrivals.Count];
                if (Check(layout, s0, wall, half) is { } fit) return (s0, wall, fit.keepSide, fit.keepHalf, fit.otherHalf);
            }
        }
        return null;
    }

    /// <summary>
    /// Vérifie qu'un château commençant à <paramref name="s0"/> tient sur le
    /// parcours ; rend le côté du flanc large et les deux demi-largeurs, ou null.
    /// </summary>
    private static (int keepSide, float keepHalf, float otherHalf)? Check(TrackLayout layout, float s0, float wall, float clearance)
    {
        var wallEnd = s0 + Ramp + wall;
        var exit = wallEnd + Ramp + Courtyard;
        var length = layout.Length;

        // Le raccord au relief doit lui aussi tenir avant la fin du tour.
        var rejoin = RejoinAfter(layout, exit);
        // The castle and its rejoin must end at least 90 m before the end of the lap.
        if (exit + rejoin > length - 90f) return null;

        // Le profil posé ne dépasse nulle part la pente tolérée.
        for (var d = s0 - 6f; d <= exit + rejoin + 6f; d += 2f)
            if (math.abs(Profile(layout, d + 2f, s0, wall, rejoin) - Profile(layout, d, s0, wall, rejoin)) > MaxGrade * 2f) return null;

        // Tout élément autre qu'un tunnel sur la zone l'empêche.
        foreach (var feature in layout.Features)
            if (feature.Kind != TrackFeatureKind.Tunnel && Overlaps(feature, length, s0 - 10f, exit + rejoin + 10f)) return null;

        // L'axe du château et sa normale à droite, tous les 5 m.
        var axis = new List<(float d, float3 point, float3 right)>();
        for (var d = s0; d <= exit; d += 5f)
            axis.Add((d, layout.PositionAt(d), math.normalizesafe(math.cross(new float3(0, 1, 0), layout.TangentAt(d)))));

        var nearestRight = float.MaxValue;
        var nearestLeft = float.MaxValue;

        // Le reste du parcours, loin du château : sa plus petite distance à
        // l'axe, de chaque côté.
        for (var d = 0f; d < length; d += 5f)
        {
            var delta = math.abs(d - (s0 + exit) * 0.5f);
            // Points within half the castle span plus one Ramp of its middle are skipped. The
            // distance is measured both ways around the loop, because those points belong to the
            // castle itself.
            if (math.min(delta, length - delta) < (exit - s0) * 0.5f + Ramp) continue;

            var point = layout.PositionAt(d);
            var nearest = float.MaxValue;
            (float d, float3 point, float3 right) nearestPoint = axis[0];
            foreach (var entry in axis)
            {
                var away = math.distance(point.xz, entry.point.xz);
                if (away < nearest)
                {
                    nearest = away;
                    nearestPoint = entry;
                }
            }

            // Près de la montée et du plateau, seul l'écart compte ; au-delà,
            // le produit scalaire avec la normale donne le côté.
            if (nearestPoint.d < wallEnd)
            {
                // Track coming back near the climb or the plateau rejects the place outright,
                // whatever side it lies on.
                if (nearest < 2f * clearance + 8f) return null;
            }
            else if (math.dot(point - nearestPoint.point, nearestPoint.right) >= 0f) nearestRight = math.min(nearestRight, nearest);
            else nearestLeft = math.min(nearestLeft, nearest);
        }

        // The keep goes on the side with more room. Ties go to the right.
        var keepSide = nearestRight >= nearestLeft ? 1 : -1;

        // For example, 60 m of room with a clearance of 8.5 gives 60 - 8.5 - 6 = 45.5, capped at 40.
        var keepHalf = math.min(KeepHalfMax, math.max(nearestRight, nearestLeft) - clearance - 6f);
        var otherHalf = math.min(OtherHalfMax, math.min(nearestRight, nearestLeft) - clearance - 6f);
        if (keepHalf < KeepHalfMin || otherHalf < OtherHalfMin)
            return null;

        // Le rayon de chaque virage de la descente et de la cour doit laisser
        // la demi-largeur du côté intérieur.
        for (var d = wallEnd; d < exit - 10f; d += 5f)
        {
            var a = layout.TangentAt(d);
            var bt = layout.TangentAt(d + 10f);
            var bend = math.acos(math.clamp(math.dot(a, bt), -1f, 1f));
            if (bend < 0.001f) continue;
            // The radius is the 10 m arc divided by the bend. For example, 0.2 rad gives 50 m,
            // which must exceed that side's half plus 6.
            var turnRadius = 10f / bend;
            // The sign of the cross product gives the inner side of the turn, which decides which
            // half-width must fit.
            var half = (math.cross(a, bt).y > 0f ? 1 : -1) == keepSide ? keepHalf : otherHalf;
            if (turnRadius < half + 6f) return null;
        }

        return (keepSide, keepHalf, otherHalf);
    }
}
