/*
 * Places item boxes along a track once, at construction, then tracks a respawn countdown for each
 * box by index. Rows are spread over the track length minus 80 units at each end and moved past
 * road objects. Each row spreads its boxes across the road width. Every Structure bay that holds a
 * Shoulder gets two extra boxes. _positions and _respawn are parallel lists, and a box is
 * available while its countdown is zero or less.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;

namespace ZaltaRel.Weapons
{
    public sealed class ItemBoxField
    {
        readonly List<float3> _positions = new List<float3>();
        readonly List<float> _respawn = new List<float>();

        public ItemBoxField(TrackLayout layout, WeaponSettings settings, Rng rng)
        {
            // Length 3000 with RowsPerKm 4 gives 12 rows; the count is never below 2.
            int rows = math.max(2, (int)math.round(layout.Length / 1000f * settings.RowsPerKm));
            float from = 80f, span = layout.Length - 160f;
            for (int row = 0; row < rows; row++)
            {
                // Each row sits mid-slice: span 2840 over 12 rows puts row 0 at about 198,
                // jittered by up to 20.
                float station = from + span * (row + .5f) / rows + rng.Range(-20f, 20f);
                // Moving past one object can land inside another, so the check repeats, up to 4
                // passes.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    bool blocked = false;
                    foreach (var o in layout.RoadObjects) if (station > o.Start - 12f && station < o.End + 12f) { station = o.End + 14f; blocked = true; }
                    if (!blocked) break;
                }
                var tangent = layout.TangentAt(station);
                var lateral = math.normalizesafe(math.cross(new float3(0, 1, 0), tangent));
                float limit = layout.Width * .5f - 1.5f;
                for (int i = 0; i < settings.BoxesPerRow; i++)
                {
                    // BoxesPerRow 3 and spacing 4 give offsets -4, 0 and 4, clamped to half the
                    // width minus 1.5.
                    float offset = math.clamp((i - (settings.BoxesPerRow - 1) * .5f) * settings.BoxSpacing, -limit, limit);
                    _positions.Add(layout.PositionAt(station) + lateral * offset + new float3(0, 1, 0));
                    _respawn.Add(0f);
                }
            }
            foreach (var bay in layout.RoadObjects)
            {
                if (bay.Kind!=RoadObjectKind.Structure) continue;
                foreach (var s in layout.RoadObjects)
                {
                    if (s.Kind!=RoadObjectKind.Shoulder || s.Start<bay.Start || s.End>bay.End) continue;
                    // Boxes sit 60% along the bay, on the side opposite the shoulder's Center
                    // sign.
                    float side=s.Center>0f?-1f:1f, station=bay.Start+(bay.End-bay.Start)*.6f;
                    var lateral=math.normalizesafe(math.cross(new float3(0,1,0),layout.TangentAt(station)));
                    float limit=layout.Width*.5f-bay.To;
                    // Offsets run 30% and 75% of the way from bay.To to the road edge.
                    foreach (var f in new[]{.3f,.75f}){_positions.Add(layout.PositionAt(station)+lateral*side*(bay.To+limit*f)+new float3(0,1,0));_respawn.Add(0f);}
                    break;
                }
            }
        }

        public IReadOnlyList<float3> Positions => _positions;
        public int Count => _positions.Count;
        public bool IsAvailable(int index) => _respawn[index] <= 0f;
        internal void Take(int index, float respawnSeconds) => _respawn[index] = respawnSeconds;
        internal void Restore(int index) => _respawn[index] = 0f;
        internal void Tick(float dt, List<int> respawned)
        {
            for (int i = 0; i < _respawn.Count; i++)
                if (_respawn[i] > 0f && (_respawn[i] -= dt) <= 0f) respawned.Add(i);
        }
    }
}
