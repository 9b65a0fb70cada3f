using System;
using System.Collections.Generic;
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>
    /// Un ouvrage posé sur le tracé (pont, tunnel, rivière). Start et End sont des distances le
    /// long du tour ; End &lt; Start quand il passe la ligne.
    /// </summary>
    public readonly struct TrackFeature
    {
        public readonly TrackFeatureKind Kind;
        public readonly float Start, End, Height, HalfWidth;
        /// <summary>L'axe de la rivière, ou null ; comparé par référence.</summary>
        public readonly IReadOnlyList<float3> Path;

        public TrackFeature(TrackFeatureKind kind, float start, float end, float height, IReadOnlyList<float3> path, float halfWidth)
        {
            Kind = kind; Start = start; End = end; Height = height; Path = path; HalfWidth = halfWidth;
        }

        public bool Contains(float distance, float lapLength)
        {
            distance = lapLength > 0f ? ((distance % lapLength) + lapLength) % lapLength : distance;
            return End >= Start ? distance >= Start && distance <= End : distance >= Start || distance <= End;
        }
    }

    /// <summary>
    /// Le tracé échantillonné d'un circuit fermé : points de l'axe (le dernier rejoint le
    /// premier), largeurs, points de passage, grille, ouvrages, poches, château et aménagements.
    /// Toutes les distances sont le long du tour et bouclent.
    /// </summary>
    public sealed class TrackLayout
    {
        private readonly float3[] _points;
        // _along[i] : distance du point i ; _along[n] = Length.
        private readonly float[] _along;
        private readonly float3[] _tangents;
        private float[] _inset, _outset;
        private List<RoadObject> _roadObjects = new();

        public IReadOnlyList<float3> Points => _points;
        public float Width { get; }
        public float ShoulderWidth { get; }
        public float Length { get; }
        /// <summary>Distances des points de passage ; [0] est la ligne de départ.</summary>
        public IReadOnlyList<float> Checkpoints { get; }
        /// <summary>Les places de la grille, en deux files décalées derrière la ligne.</summary>
        public IReadOnlyList<float3> Grid { get; }
        public IReadOnlyList<TrackFeature> Features { get; }
        public uint Hash { get; }
        public CastleRun? Castle { get; private set; }
        public CastlePlan? CastlePlan { get; private set; }
        public IReadOnlyList<RoadObject> RoadObjects => _roadObjects;
        public bool HasPockets => _inset != null;

        public TrackLayout(IReadOnlyList<float3> points, float width, int checkpointCount, int gridSlots, float shoulderWidth,
            IReadOnlyList<TrackFeature> features = null)
        {
            int n = points.Count;
            _points = new float3[n];
            for (int i = 0; i < n; i++) _points[i] = points[i];
            Width = width;
            ShoulderWidth = shoulderWidth;
            Features = features ?? Array.Empty<TrackFeature>();

            _along = new float[n + 1];
            for (int i = 0; i < n; i++) _along[i + 1] = _along[i] + math.distance(_points[i], _points[(i + 1) % n]);
            Length = _along[n];

            // La tangente d'un point suit ses deux voisins ; entre deux points elle s'interpole.
            _tangents = new float3[n];
            for (int i = 0; i < n; i++)
                _tangents[i] = math.normalizesafe(_points[(i + 1) % n] - _points[(i - 1 + n) % n], new float3(0f, 0f, 1f));

            int marks = Math.Max(2, checkpointCount);
            var checkpoints = new float[marks];
            for (int i = 0; i < marks; i++) checkpoints[i] = Length * i / marks;
            Checkpoints = checkpoints;

            var grid = new float3[Math.Max(0, gridSlots)];
            for (int i = 0; i < grid.Length; i++)
            {
                float back = Wrap(-(8f + 7f * (i / 2) + 3.5f * (i % 2)));
                float3 right = math.normalizesafe(math.cross(new float3(0f, 1f, 0f), TangentAt(back)));
                grid[i] = PositionAt(back) + right * (i % 2 == 0 ? -0.25f : 0.25f) * width;
            }
            Grid = grid;

            // FNV-1a sur les points au centimètre, pour un même résultat partout.
            uint hash = 2166136261;
            foreach (var p in _points)
                foreach (float v in new[] { p.x, p.y, p.z })
                {
                    hash ^= (uint)(int)MathF.Round(v * 100f);
                    hash *= 16777619;
                }
            Hash = hash;
        }

        public void SetCastle(CastleRun run) => Castle = run;
        public void SetCastlePlan(CastlePlan plan) => CastlePlan = plan;
        public void SetRoadObjects(List<RoadObject> objects) => _roadObjects = objects ?? new List<RoadObject>();

        /// <summary>Le retrait du mur en plus, par point : inset à gauche, outset à droite.</summary>
        public void SetPockets(float[] inset, float[] outset) { _inset = inset; _outset = outset; }

        /// <summary>Côté −1 gauche, +1 droite ; 0 sans poche.</summary>
        public float Pocket(int index, int side)
        {
            var table = side < 0 ? _inset : _outset;
            return table == null || table.Length == 0 ? 0f : table[((index % table.Length) + table.Length) % table.Length];
        }

        public float PocketAt(float distance, int side)
        {
            if (!HasPockets) return 0f;
            int i = Segment(distance, out float t);
            return math.lerp(Pocket(i, side), Pocket(i + 1, side), t);
        }

        /// <summary>Dans [0, Length).</summary>
        public float Wrap(float distance)
        {
            if (Length <= 0f) return 0f;
            float d = distance % Length;
            if (d < 0f) d += Length;
            return d >= Length ? 0f : d;
        }

        /// <summary>L'écart signé le plus court de from à to, en boucle.</summary>
        public float Delta(float from, float to)
        {
            float d = Wrap(to - from);
            return d > Length * 0.5f ? d - Length : d;
        }

        // Le segment qui porte la distance, et la fraction t le long de lui.
        private int Segment(float distance, out float t)
        {
            int n = _points.Length;
            float d = Wrap(distance);
            int i = Array.BinarySearch(_along, d);
            if (i < 0) i = ~i - 1;
            i = math.clamp(i, 0, n - 1);
            float span = _along[i + 1] - _along[i];
            t = span > 1e-6f ? math.saturate((d - _along[i]) / span) : 0f;
            return i;
        }

        public float3 PositionAt(float distance)
        {
            int i = Segment(distance, out float t);
            return math.lerp(_points[i], _points[(i + 1) % _points.Length], t);
        }

        /// <summary>De longueur 1.</summary>
        public float3 TangentAt(float distance)
        {
            int i = Segment(distance, out float t);
            return math.normalizesafe(math.lerp(_tangents[i], _tangents[(i + 1) % _points.Length], t), _tangents[i]);
        }

        /// <summary>
        /// La distance du point de l'axe le plus proche. <paramref name="hint"/> garde le segment
        /// trouvé pour le prochain appel ; −1 : pas encore.
        /// </summary>
        public float Project(float3 position, ref int hint)
        {
            int n = _points.Length;
            if (n == 0) return 0f;
            int best = -1;
            float bestSq = float.MaxValue, bestT = 0f;
            if (hint >= 0 && hint < n)
            {
                // Près du segment de l'appel précédent d'abord ; tout le tracé si le résultat
                // tombe au bord de la fenêtre ou à plus de 20 m (un saut, une remise en piste).
                const int window = 12;
                for (int k = -window; k <= window; k++)
                    Closest((hint + k + n) % n, position, ref best, ref bestSq, ref bestT);
                int offset = ((best - hint) % n + n) % n;
                if (offset == window || offset == n - window || bestSq > 400f) best = -1;
            }
            if (best < 0)
            {
                bestSq = float.MaxValue;
                for (int i = 0; i < n; i++) Closest(i, position, ref best, ref bestSq, ref bestT);
            }
            hint = best;
            return Wrap(_along[best] + (_along[best + 1] - _along[best]) * bestT);
        }

        private void Closest(int i, float3 p, ref int best, ref float bestSq, ref float bestT)
        {
            float3 a = _points[i], ab = _points[(i + 1) % _points.Length] - a;
            float len = math.lengthsq(ab);
            float t = len > 1e-12f ? math.saturate(math.dot(p - a, ab) / len) : 0f;
            float sq = math.lengthsq(p - (a + ab * t));
            if (sq < bestSq) { bestSq = sq; best = i; bestT = t; }
        }

        /// <summary>L'écart en plan (x, z) entre un point et l'axe le plus proche.</summary>
        public float DistanceToCenterline(float3 p)
        {
            int n = _points.Length;
            float bestSq = float.MaxValue;
            float2 q = p.xz;
            for (int i = 0; i < n; i++)
            {
                float2 a = _points[i].xz, ab = _points[(i + 1) % n].xz - a;
                float len = math.lengthsq(ab);
                float t = len > 1e-12f ? math.saturate(math.dot(q - a, ab) / len) : 0f;
                bestSq = math.min(bestSq, math.lengthsq(q - (a + ab * t)));
            }
            return math.sqrt(bestSq);
        }

        /// <summary>L'emprise en plan des points : x dans .x, z dans .y.</summary>
        public void Bounds(out float2 min, out float2 max)
        {
            min = new float2(float.MaxValue);
            max = new float2(float.MinValue);
            foreach (var p in _points)
            {
                min = math.min(min, p.xz);
                max = math.max(max, p.xz);
            }
            if (_points.Length == 0) min = max = float2.zero;
        }
    }

    /// <summary>La forme par référence de <see cref="TrackLayout.Bounds"/> (C# ne distingue pas ref et out).</summary>
    public static class TrackLayoutBounds
    {
        public static void Bounds(this TrackLayout layout, ref float2 min, ref float2 max) => layout.Bounds(out min, out max);
    }
}
