/*
 * Builds a whole track for each of the 21 theme indices from one fixed seed code. It checks that
 * the built hierarchy holds the parts the theme asks for: road, posts or walls, large decor, ice,
 * lava, puddles, obstacles, cows and special road objects. It then builds the same code a second
 * time and compares every mesh's path, vertex count and position, so a build that varies from run
 * to run fails.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using ZaltaRel.Core;
using ZaltaRel.Track;

namespace ZaltaRel.Tests
{
    public class TrackBuildTests
    {
        // Chaque ambiance que le code connaît : indices 0 à 20 (ThemeDifficulty, VehicleClasses).
        public static IEnumerable<object[]> Themes => Enumerable.Range(0, 21).Select(i => new object[] { i });

        // Le circuit d'un code, construit avec l'ambiance de son indice.
        static (TrackBuilder track, TrackTheme theme) Build(string code)
        {
            Assert.True(TrackSeed.TryParse(code, out var seed));
            // The theme asset is loaded by the index carried inside the parsed seed, so the theme
            // byte written into the code decides which theme is built.
            var theme = Resources.Load<TrackTheme>($"Themes/{seed.Params.Theme}");
            var track = new GameObject("Piste").AddComponent<TrackBuilder>();
            track.Build(8, theme, seed);
            return (track, theme);
        }

        // Chaque maillage construit, par chemin, avec son nombre de sommets et sa place.
        static List<string> Contents(Transform root) => root.GetComponentsInChildren<MeshFilter>(true)
            .Select(f => $"{f.transform.parent.name}/{f.name} {f.sharedMesh.vertexCount} {f.transform.position}").ToList();

        [Theory, MemberData(nameof(Themes))]
        public void EachThemeBuildsItsWholeTrackAndTheSameCodeTheSameTrack(int index)
        {
            // Avec ce germe, tous les tirages des aménagements réussissent : chaque ambiance montre
            // ceux qu'elle a.
            string code = new TrackSeed(7027u, new TrackParams(150, 150, (byte)index)).ToCode();
            var (track, theme) = Build(code);
            var root = track.transform;

            Assert.NotNull(root.Find("Road"));
            // An open track must have a "Piquets" child and a closed one a "WallLeft" child; the
            // other side's wall is not looked for.
            Assert.NotNull(root.Find(theme.OpenTrack ? "Piquets" : "WallLeft"));
            Assert.Contains(root.Find("Décor").GetComponentsInChildren<MeshFilter>(true), f => f.sharedMesh.vertexCount > 1000);
            Assert.Equal(theme.IcePatches, root.Find("Verglas") != null);
            Assert.Equal(theme.LavaFlows, track.LavaView != null);
            var kinds = track.RoadObjects.Select(o => o.Kind).ToList();
            Assert.Contains(RoadObjectKind.BoostPad, kinds);
            Assert.Equal(theme.HasPuddles, kinds.Contains(RoadObjectKind.Puddle));
            Assert.Equal(theme.ObstacleStyle != ObstacleStyle.None, kinds.Contains(RoadObjectKind.Obstacles));
            Assert.Equal(theme.Cows, track.Herd != null);
            // Special road objects are recognised as any kind whose enum value comes after Cow, so
            // this check depends on the declaration order of RoadObjectKind.
            Assert.Equal(theme.RoadSpecial != RoadSpecial.None, kinds.Any(k => k > RoadObjectKind.Cow));

            var again = Build(code).track;
            // The two lists are compared element by element, so both builds must produce the same
            // meshes in the same child order, not just the same set.
            Assert.Equal(Contents(root), Contents(again.transform));
            // Both tracks are destroyed so that objects from this theme do not stay in the scene
            // for the next index.
            Object.DestroyImmediate(track.gameObject);
            Object.DestroyImmediate(again.gameObject);
        }
    }
}
