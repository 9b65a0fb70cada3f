using System.Collections.Generic;
using Unity.Mathematics;

namespace ZaltaRel.Core
{
    /// <summary>
    /// La circulation d'en face : des voitures qui roulent à contresens sur la chaussée d'en
    /// face, chacune dans son tronçon, sur l'une des deux voies. Leur place ne dépend que de la
    /// graine et de l'heure de course.
    /// </summary>
    public sealed class TrafficFlow
    {
        /// <summary>Écart moyen entre deux voitures d'une voie, en mètres.</summary>
        public const float Spacing = 70f;
        /// <summary>Largeur de la chaussée d'en face, depuis son bord intérieur.</summary>
        public const float CarriagewayWidth = 12.5f;

        private readonly TrackLayout _layout;
        private readonly List<(float From, float To, float Start, float Lateral, float Speed)> _cars = new();

        /// <summary>
        /// oppositeCarriageway : les tronçons (début, fin) le long du tour ; oppositeInner : le
        /// bord intérieur de la chaussée, négatif (à gauche de la course).
        /// </summary>
        public TrafficFlow(TrackLayout layout, uint seed, List<(float, float)> oppositeCarriageway, float oppositeInner)
        {
            _layout = layout;
            var rng = Rng.For(seed, "circulation");
            foreach (var (from, to) in oppositeCarriageway)
            {
                for (int lane = 0; lane < 2; lane++)
                {
                    // Lanes at a quarter and three quarters of the carriageway's width.
                    float lateral = oppositeInner - CarriagewayWidth * (lane == 0 ? 0.25f : 0.75f);
                    for (float at = from + rng.Range(0f, Spacing); at < to; at += Spacing * rng.Range(0.6f, 1.4f))
                    {
                        _cars.Add((from, to, at - from, lateral, rng.Range(18f, 30f)));
                    }
                }
            }
        }

        public int Count => _cars.Count;

        /// <summary>Où est la voiture <paramref name="index"/> à cette heure de course, et où elle regarde.</summary>
        public (float3 Position, quaternion Rotation) At(int index, float time)
        {
            var car = _cars[index];
            float length = car.To - car.From;
            // Driving against the race, a car leaves its run at From and comes back in at To.
            float distance = car.To - (car.Start + car.Speed * time) % length;
            float3 tangent = _layout.TangentAt(distance);
            float3 up = new float3(0f, 1f, 0f);
            float3 right = math.normalize(math.cross(up, tangent));
            return (_layout.PositionAt(distance) + right * car.Lateral, quaternion.LookRotation(-tangent, up));
        }
    }
}
