/*
 * Tests track layouts generated from seed codes with the track prefab's road dimensions. It checks
 * that any code gives a closed loop with the expected checkpoint count, a length near its target
 * and a repeatable hash. It also checks that the castle circuit climbs to its rampart height and
 * that road objects stay 15 m clear of ice and lava. Finally, it checks that the road, wall and
 * structure meshes enclose the layout's points. FromCode and AssertClosedWithCheckpoints are
 * shared by several of these tests.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using ZaltaRel.Core;
using ZaltaRel.Track;

namespace ZaltaRel.Tests
{
    public class TrackTests
    {
        // Les réglages du préfabriqué de piste : route de 16 m, bas-côtés de 5 m, mur à 0,5 m.
        static readonly TrackDimensions Dims = new TrackDimensions(16f, 5f, 0.5f);

        static TrackLayout FromCode(string code)
        {
            Assert.True(TrackSeed.TryParse(code, out var seed));
            return TrackGenerator.Generate(seed, Dims, 8);
        }

        // Une boucle fermée (le dernier point rejoint le premier, au pas d'environ 2 m) et un point de
        // passage tous les 70 m, au moins 8.
        static void AssertClosedWithCheckpoints(TrackLayout layout)
        {
            var points = layout.Points;
            for (int i = 0; i < points.Count; i++)
                Assert.InRange(math.distance(points[i], points[(i + 1) % points.Count]), 0.5f, 3f);
            // For example, a 1000 m loop needs round(14.29) = 14 checkpoints, while a 400 m loop
            // gives round(5.71) = 6, which is raised to the minimum of 8.
            Assert.Equal(math.max(8, (int)math.round(layout.Length / 70f)), layout.Checkpoints.Count);
            // The first checkpoint must sit at distance 0, on the start line.
            Assert.Equal(0f, layout.Checkpoints[0]);
        }

        [Fact]
        public void AnyCodeGivesTheSameClosedCircuitOfItsTargetLength()
        {
            // The fixed Rng seed 7 makes the random codes identical on every run; four codes are
            // drawn for each seed version up to the current one.
            var rng = new Rng(7);
            for (byte version = 1; version <= TrackSeed.CurrentVersion; version++)
                for (int k = 0; k < 4; k++)
                {
                    // The two length-related bytes are drawn over their full 0–255 range, and the
                    // theme byte is left at 0.
                    var made = new TrackSeed(rng.NextUInt(), new TrackParams((byte)rng.NextInt(256), (byte)rng.NextInt(256), 0), version);
                    var layout = FromCode(made.ToCode());
                    AssertClosedWithCheckpoints(layout);
                    float target = TrackGenerator.TargetLength(made.Params);
                    // The tolerance is ±2 %: a 2000 m target accepts lengths from 1960 m to 2040
                    // m.
                    Assert.InRange(layout.Length, target * 0.98f, target * 1.02f);
                    // Parsing and generating the same code a second time must give the same layout
                    // hash.
                    Assert.Equal(layout.Hash, FromCode(made.ToCode()).Hash);
                }
        }

        [Fact]
        public void CastleCircuitIsClosedAndClimbsToTheRamparts()
        {
            // Length bytes 0 and 255 are the two extremes, and the second parameter is held at 128
            // so that only the length changes.
            TrackLayout Castle(byte length) => CastleCircuit.Generate(new TrackSeed(99, new TrackParams(length, 128, 0)), Dims, 8);
            var shortest = Castle(0);
            var longest = Castle(255);
            foreach (var layout in new[] { shortest, longest })
            {
                AssertClosedWithCheckpoints(layout);
                Assert.True(layout.CastlePlan.HasValue);
                // The highest point of the layout must equal CastleCircuit.Height to two decimal
                // places.
                Assert.Equal(CastleCircuit.Height, layout.Points.Max(p => p.y), 2);
            }
            // The length byte must really change the circuit: the longest must be more than 10 %
            // longer than the shortest.
            Assert.True(longest.Length > shortest.Length * 1.1f);
        }

        [Fact]
        public void RoadObjectsKeepClearOfIceAndLava()
        {
            TrackSeed.TryParse("RD3-1V54-ZE8E-BB00-Y", out var seed);
            var layout = TrackGenerator.Generate(seed, Dims, 8);
            // The first placement, with no ice or lava, gives the spans that the hazards will then
            // cover; this code is expected to yield at least one SpeedPad.
            var free = RoadObjectPlanner.Place(layout, null, seed.Seed, null, null);
            Assert.Contains(free, o => o.Kind == RoadObjectKind.SpeedPad);

            // La glace et la lave couvrent, une fois sur deux, ce qui avait été posé sans elles.
            var ice = free.Where((o, i) => i % 2 == 0).Select(o => new IcePatch(o.Start - 5f, o.End + 5f, -3f, 3f)).ToList();
            var lava = free.Where((o, i) => i % 2 == 1).Select(o => new LavaFlow(o.Start - 5f, o.End + 5f, 1, 2f, 12f, 0f)).ToList();
            var placed = RoadObjectPlanner.Place(layout, null, seed.Seed, ice, lava);
            Assert.NotEmpty(placed);
            var hazards = ice.Select(p => (p.Start, p.End)).Concat(lava.Select(f => (f.Start, f.End)));
            foreach (var o in placed)
                foreach (var (start, end) in hazards)
                    Assert.True(o.End <= start - 15f || o.Start >= end + 15f, $"{o.Kind} {o.Start}..{o.End} sur {start}..{end}");
        }

        /// <summary>
        /// A point counts as inside if x and z are within the bounds plus 1 cm, and y is up to 1.5
        /// m below or 0.5 m above them.
        /// </summary>
        static bool Holds(Bounds bounds, float3 p) =>
            p.x >= bounds.min.x - 0.01f && p.x <= bounds.max.x + 0.01f
            && p.z >= bounds.min.z - 0.01f && p.z <= bounds.max.z + 0.01f
            && p.y >= bounds.min.y - 1.5f && p.y <= bounds.max.y + 0.5f;

        [Theory]
        [InlineData("RD2-04QW-6FS4-FF80-3")] // saut-de-mouton et tunnel
        [InlineData("RD2-0MJ6-PCA1-A900-G")] // deux ponts sur la rivière et tunnel
        public void RoadWallsAndStructuresAreMeshesAroundTheLayout(string code)
        {
            var layout = FromCode(code);
            // The wall line lies 8 + 5 + 0.5 = 13.5 m from the centre line with these dimensions.
            float wallLine = Dims.RoadWidth * 0.5f + Dims.ShoulderWidth + Dims.WallOffset;
            var road = TrackMeshBuilder.Road(layout);
            var walls = TrackMeshBuilder.Wall(layout, -1, Dims.ShoulderWidth + Dims.WallOffset, 1.2f).bounds;
            walls.Encapsulate(TrackMeshBuilder.Wall(layout, +1, Dims.ShoulderWidth + Dims.WallOffset, 1.2f).bounds);
            Assert.All(layout.Points, p => Assert.True(Holds(road.bounds, p) && Holds(walls, p)));
            // Together the two walls must be wider in x than the road by both side offsets, 2 ×
            // 5.5 = 11 m, less 1 m of slack.
            Assert.True(walls.size.x > road.bounds.size.x + 2f * (Dims.ShoulderWidth + Dims.WallOffset) - 1f);

            var root = new GameObject("Piste");
            var stone = new Material((Shader)null);
            TrackStructures.Build(layout, null, root.transform, wallLine, Dims.HalfFootprint, stone, stone, 0, 0);
            Bounds Part(string name) => root.GetComponentsInChildren<MeshFilter>().Single(f => f.name == name).sharedMesh.bounds;
            var deck = root.GetComponentsInChildren<MeshCollider>().Single(c => c.name == "Sol de roulage").sharedMesh.bounds;
            Assert.All(layout.Points, p => Assert.True(Holds(deck, p)));
            foreach (var feature in layout.Features)
            {
                // The midpoint handles a feature that wraps past the start line: Start 900 and End
                // 100 on a 1000 m loop gives 900 + 0.5 × 200 = 1000.
                float mid = feature.Start + 0.5f * (feature.End >= feature.Start ? feature.End - feature.Start : feature.End + layout.Length - feature.Start);
                if (feature.Kind == TrackFeatureKind.Tunnel)
                    Assert.True(Holds(Part("Tunnel : couverture"), layout.PositionAt(mid)));
                else if (feature.Kind == TrackFeatureKind.River)
                    Assert.All(feature.Path, p => Assert.True(Holds(Part("Rivière"), p)));
                else
                    Assert.True(Holds(Part("Tabliers"), layout.Points.OrderBy(p => p.y).Last()));
            }
            Object.DestroyImmediate(root);
        }
    }
}
