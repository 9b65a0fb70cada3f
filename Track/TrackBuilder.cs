/*
 * Turns one track layout into child GameObjects of this component: ground plane, road, start line,
 * walls and their taller colliders, shoulders, kerbs, glowing wall tops, decor, ice, lava and road
 * objects. Build first gets the layout, either from a seeded generator or by sampling the test
 * oval. It then plans pockets and derives one wall offset per sample, which the walls, shoulders
 * and wall tops all share. On open tracks WallMask chooses where walls stand, and edge posts plus
 * invisible barriers cover the rest. Ice and lava are placed before road objects, which receive
 * both lists, and race listeners are gathered last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Splines;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Builds the track's meshes and colliders from a generated circuit or from the test oval.
    /// </summary>
    public sealed class TrackBuilder : MonoBehaviour
    {
        /// <summary>
        /// Only Build with generate set to false reads these two, to shape the test oval.
        /// </summary>
        [Header("Ovale d'essai (Playground, Showroom)")]
        [SerializeField] private float _straightLength = 140f;
        [SerializeField] private float _turnRadius = 45f;
        [Header("Piste")]
        [SerializeField] private float _width = 16f;
        /// <summary>
        /// _checkpoints and _sampleSpacing reach only the oval's sampler; generated circuits get
        /// the road and shoulder widths through Dimensions instead.
        /// </summary>
        [SerializeField] private int _checkpoints = 8;
        [SerializeField] private float _sampleSpacing = 2f;

        /// <summary>
        /// The shoulder also sets where the wall stands; with a width of 0, Build draws no shoulder
        /// meshes, but the wall still sits _wallOffset beyond the road edge.
        /// </summary>
        [Header("Bas-côtés et murs")]
        [Tooltip("Bande de terre de chaque côté de la route : elle ralentit les voitures.")]
        [SerializeField] private float _shoulderWidth = 5f;
        [Tooltip("Marge entre la terre et le mur.")]
        [SerializeField] private float _wallOffset = 0.5f;
        /// <summary>
        /// _wallHeight sizes only the visible wall and the wall-top glow; colliders use
        /// CollisionHeight instead.
        /// </summary>
        [SerializeField] private float _wallHeight = 1.2f;

        /// <summary>
        /// Build fills these lists and never clears them; since Build runs only once per component,
        /// they describe the one built track.
        /// </summary>
        public List<IcePatch> IcePatches { get; } = new();
        public List<LavaFlow> LavaFlows { get; } = new();

        public List<RoadObject> RoadObjects { get; } = new();

        /// <summary>
        /// Copied from DecorBuilder.LastOppositeRuns after decor is built; stays empty without a
        /// decorated theme.
        /// </summary>
        public List<(float, float)> OppositeCarriageway { get; } = new();

        [Header("Matériaux")]
        [SerializeField] private Material _groundMaterial;
        [SerializeField] private Material _roadMaterial;
        [SerializeField] private Material _wallMaterial;
        [SerializeField] private Material _lineMaterial;
        [SerializeField] private Material _shoulderMaterial;

        /// <summary>
        /// If a layer with either name is missing from the project, Layer falls back to layer 0.
        /// </summary>
        public const string TrackLayerName = "Track";
        public const string WallLayerName = "Wall";

        /// <summary>Distance from the road's centre line to the wall.</summary>
        public float WallLine => _width * 0.5f + _shoulderWidth + _wallOffset;

        /// <summary>Height of the collider, not of the mesh.</summary>
        public const float CollisionWallHeight = 4f;

        /// <summary>
        /// Added on each side of WallLine when WallMask tests whether two stretches come close.
        /// With the defaults (width 16, shoulder 5, margin 0.5), WallLine is 13.5 m, so the
        /// approach distance is 2 × (13.5 + 6) + 1 = 40 m.
        /// </summary>
        public const float OpenMargin = 6f;

        /// <summary>
        /// Null until Build runs; once it is set, Build returns it at once instead of building
        /// again.
        /// </summary>
        public TrackLayout Layout { get; private set; }
        public LavaFlowView LavaView { get; private set; }
        public Herd Herd { get; private set; }

        /// <summary>Every object that asks to be told when the race starts (clock and laps).</summary>
        public IRaceClocked[] Clocked { get; private set; } = Array.Empty<IRaceClocked>();
        /// <summary>
        /// Gathered only when Build gets a theme; with none, both arrays stay empty.
        /// </summary>
        public IRaceLaps[] Lapped { get; private set; } = Array.Empty<IRaceLaps>();
        /// <summary>
        /// Set only when Build makes the test oval; generated circuits leave it null.
        /// </summary>
        public Spline Spline { get; private set; }

        /// <summary>
        /// A fresh value on each read. With the defaults its HalfFootprint is 8 + 5 + 0.5 + 1 =
        /// 14.5 m.
        /// </summary>
        public TrackDimensions Dimensions
            => new(_width, _shoulderWidth, _wallOffset);

        /// <summary>
        /// The circuit this track would get, without building anything. Lets the track select
        /// preview the actual layout of a seed instead of a guess.
        /// </summary>
        public TrackLayout PreviewLayout(TrackSeed seed, int gridSlots = 8)
            => TrackGenerator.Generate(seed, Dimensions, gridSlots, 1f);

        /// <summary>Preview with a theme, so a castle circuit is recognised as such.</summary>
        public TrackLayout PreviewLayout(TrackSeed seed, TrackTheme theme, int gridSlots = 8)
            => Generate(seed, theme, gridSlots);

        /// <summary>
        /// A castle theme goes to CastleCircuit, which takes no relief; any other theme passes its
        /// Relief, and no theme passes 1, the same as the themeless preview.
        /// </summary>
        private TrackLayout Generate(TrackSeed seed, TrackTheme theme, int gridSlots)
            => theme != null && theme.Decor == DecorStyle.Castle
                ? CastleCircuit.Generate(seed, Dimensions, gridSlots)
                : TrackGenerator.Generate(seed, Dimensions, gridSlots, theme != null ? theme.Relief : 1f);

        /// <summary>
        /// Builds the track: a circuit generated from the seed, or the test oval when
        /// <paramref name="generate"/> is false.
        /// </summary>
        public TrackLayout Build(int gridSlots, TrackTheme theme, TrackSeed seed, bool generate = true)
        {
            // A track is built once.
            if (Layout != null) return Layout;
            if (generate)
            {
                Layout = Generate(seed, theme, gridSlots);
            }
            else
            {
                // The oval has no generator, so it is sampled straight into a layout at
                // _sampleSpacing.
                Spline = Oval(_straightLength, _turnRadius);
                Layout = TrackLayoutSampler.Sample(Spline, _sampleSpacing, _width, _checkpoints, gridSlots, _shoulderWidth);
            }
            // Distance from the road edge to the wall, 5 + 0.5 = 5.5 m by default; adding half the
            // road gives WallLine.
            float wallOffset = _shoulderWidth + _wallOffset;
            // Pockets are planned only for generated circuits, so the oval never has any; they
            // must exist before the per-sample offsets below are read.
            if (generate) TrackPockets.Plan(Layout, theme, seed.Seed, _width * 0.5f + wallOffset);

            // A pocket pushes its side of the wall out with it.
            float[] wallLeft = null, wallRight = null;
            // Without pockets both arrays stay null, and every consumer below falls back to the
            // constant wallOffset.
            if (Layout.HasPockets)
            {
                wallLeft = new float[Layout.Points.Count];
                wallRight = new float[Layout.Points.Count];
                for (int i = 0; i < wallLeft.Length; i++)
                {
                    // Pocket(i, -1) is the extra depth on the left at sample i, added to the base
                    // offset; +1 is the right side.
                    wallLeft[i] = wallOffset + Layout.Pocket(i, -1);
                    wallRight[i] = wallOffset + Layout.Pocket(i, +1);
                }
            }
            // Ground first. Its centre follows the circuit: centred on the origin, the plane
            // would sit wide of the track.
            Layout.Bounds(out var mn, out var mx);
            // Any decor style other than None widens the ground margin from 60 m to 230 m.
            bool atmosphere = theme != null && theme.Decor != DecorStyle.None;
            // Half the larger side of the bounds plus that margin. The plane primitive is 10 m
            // across, so scaling by extent / 5 makes it 2 × extent wide: bounds of 400 × 300 m
            // give an extent of 260 and a 520 m square, reaching 60 m past each end of the longer
            // side.
            float extent = math.cmax(mx - mn) * 0.5f + (atmosphere ? 230f : 60f);
            bool floating = theme != null && theme.FloatingTrack;
            // Floating tracks get no ground plane at all.
            if (!floating)
            {
                var ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
                ground.name = "Ground";
                ground.layer = Layer(TrackLayerName);
                ground.transform.SetParent(transform, false);
                // The bounds are two-dimensional; their y becomes world z.
                ground.transform.localPosition = new Vector3((mn.x + mx.x) * 0.5f, 0f, (mn.y + mx.y) * 0.5f);
                ground.transform.localScale = new Vector3(extent / 5f, 1f, extent / 5f);
                Assign(ground, Pick(theme?.Ground, _groundMaterial));
            }
            // The small heights (shoulder 0.015, road 0.02, start line and kerbs 0.03, ice 0.035)
            // stack the flat layers in that order above the ground at 0.
            AddMesh("Road", TrackMeshBuilder.Road(Layout, 0.02f), Pick(theme?.Road, _roadMaterial), TrackLayerName, false);
            AddMesh("StartLine", TrackMeshBuilder.Line(Layout, 0f, 3f, 0.03f), Pick(theme?.StartLine, _lineMaterial), TrackLayerName, false);

            // On an open track the wall only stands where the mask keeps it.
            bool[] keep = theme != null && theme.OpenTrack ? WallMask() : null;
            // keep is null on a closed track, giving walls all round; an open mask with no kept
            // sample builds no wall meshes or wall colliders at all.
            if (keep == null || System.Array.IndexOf(keep, true) >= 0)
            {
                AddMesh("WallLeft", TrackMeshBuilder.Wall(Layout, -1, wallOffset, _wallHeight, keep, wallLeft), Pick(theme?.Wall, _wallMaterial), WallLayerName, false);
                AddMesh("WallRight", TrackMeshBuilder.Wall(Layout, +1, wallOffset, _wallHeight, keep, wallRight), Pick(theme?.Wall, _wallMaterial), WallLayerName, false);
                // Colliders reuse the wall geometry, with the same mask and pocket offsets, at
                // CollisionHeight: without a theme that is 4 m, against the 1.2 m visible wall.
                AddCollider("WallColliderLeft", TrackMeshBuilder.Wall(Layout, -1, wallOffset, CollisionHeight(theme), keep, wallLeft), WallLayerName);
                AddCollider("WallColliderRight", TrackMeshBuilder.Wall(Layout, +1, wallOffset, CollisionHeight(theme), keep, wallRight), WallLayerName);
            }
            // Where the wall is down, posts mark the road's edge.
            if (keep != null)
            {
                // Posts stand at WallLine on both sides, only at samples the mask leaves open.
                AddMesh("Piquets", EdgePosts(keep, _width * 0.5f + wallOffset), Pick(theme?.Wall, _wallMaterial), TrackLayerName, false);
                // Invisible barriers, set further back the further they are from a kept wall.
                var offsets = BarrierOffsets(keep, wallOffset);
                // Barriers get no mask, so they run round the whole loop, and both sides share the
                // same offsets computed from the mask alone; next to a kept wall they sit at the
                // bare wallOffset.
                AddCollider("BarrièreGauche", TrackMeshBuilder.Wall(Layout, -1, wallOffset, CollisionHeight(theme), null, offsets), WallLayerName);
                AddCollider("BarrièreDroite", TrackMeshBuilder.Wall(Layout, +1, wallOffset, CollisionHeight(theme), null, offsets), WallLayerName);
            }

            // Bridges, raised sections and floating tracks.
            if (Layout.Features.Count > 0 || Elevated(Layout) || floating)
            {
                // Structures are built only when the layout has features, has a sample above 0.01
                // m, or the theme floats the track.
                TrackStructures.Build(Layout, theme, transform,
                    _width * 0.5f + wallOffset, Dimensions.HalfFootprint,
                    Pick(theme?.Wall, _wallMaterial), Pick(theme?.Ground, _groundMaterial),
                    Layer(TrackLayerName), Layer(WallLayerName));
            }

            var shoulderMat = Pick(theme?.Shoulder, _shoulderMaterial);
            // Shoulders need a positive width and a material from either the theme or the field.
            if (_shoulderWidth > 0 && shoulderMat != null)
            {
                float halfRoad = _width * 0.5f;
                float[] left = wallLeft, right = wallRight;
                // Without pockets these return the constant offset.
                float Left(int i) => left == null ? wallOffset : left[i];
                float Right(int i) => right == null ? wallOffset : right[i];
                // Each shoulder runs from the road edge to the wall line, so it also covers the
                // _wallOffset margin and follows any pocket.
                AddMesh("ShoulderLeft",
                    TrackMeshBuilder.Ribbon(Layout, i => -halfRoad - Left(i), _ => -halfRoad, 0.015f, _shoulderWidth, "Ribbon"),
                    shoulderMat, TrackLayerName, false);
                AddMesh("ShoulderRight",
                    TrackMeshBuilder.Ribbon(Layout, _ => halfRoad, i => halfRoad + Right(i), 0.015f, _shoulderWidth, "Ribbon"),
                    shoulderMat, TrackLayerName, false);
            }

            // Everything from here on needs a theme; without one, Clocked and Lapped stay empty
            // and no hazards or road objects are made.
            if (theme != null)
            {
                float half = _width * 0.5f;
                // The same offsets as the wall itself, or the wall top would miss a pocket wall.
                float Left(int i) => wallLeft == null ? wallOffset : wallLeft[i];
                float Right(int i) => wallRight == null ? wallOffset : wallRight[i];
                // Each kerb is a 1.1 m strip just inside its road edge, placed at the fixed half
                // width, so pockets never move it.
                if (theme.Kerb != null)
                {
                    // Kerbs lie flat along both edges of the road.
                    AddMesh("KerbLeft", TrackMeshBuilder.Ribbon(Layout, -half, -half + 1.1f, 0.03f, 4f, "Ribbon"), theme.Kerb, TrackLayerName, false);
                    AddMesh("KerbRight", TrackMeshBuilder.Ribbon(Layout, half - 1.1f, half, 0.03f, 4f, "Ribbon"), theme.Kerb, TrackLayerName, false);
                }
                // Wall tops are skipped on open tracks, where the wall may have gaps.
                if (theme.WallTopInner != null && !theme.OpenTrack)
                {
                    // A 0.2 m strip centred on the left wall line, 0.01 m above the visible wall.
                    var glow = AddMesh("WallTopLeft", TrackMeshBuilder.Ribbon(Layout, i => -half - Left(i) - 0.1f, i => -half - Left(i) + 0.1f, _wallHeight + 0.01f, 4f, "Ribbon"),
                                       theme.WallTopInner, WallLayerName, false);
                    // Only a positive scroll speed animates the glow.
                    if (theme.WallTopScroll > 0) NeonAnimator.Scroll(glow, theme.WallTopScroll);
                }
                if (theme.WallTopOuter != null && !theme.OpenTrack)
                {
                    // The same strip on the right, using the right-hand offsets.
                    var glow = AddMesh("WallTopRight", TrackMeshBuilder.Ribbon(Layout, i => half + Right(i) - 0.1f, i => half + Right(i) + 0.1f, _wallHeight + 0.01f, 4f, "Ribbon"),
                                       theme.WallTopOuter, WallLayerName, false);
                    if (theme.WallTopScroll > 0) NeonAnimator.Scroll(glow, theme.WallTopScroll);
                }

                if (atmosphere)
                {
                    // Cleared first so that a value left by an earlier build is not copied into
                    // this track's list.
                    DecorBuilder.LastOppositeRuns = null;
                    DecorBuilder.Build(Layout, theme, Rng.For(seed.Seed, "decor"), transform,
                        wallOffset);
                    if (DecorBuilder.LastOppositeRuns != null)
                        OppositeCarriageway.AddRange(DecorBuilder.LastOppositeRuns);
                }

                // The decor and each hazard get their own Rng, made from the seed and a label,
                // rather than sharing one.
                if (theme.IcePatches) BuildIce(theme, Rng.For(seed.Seed, "glace"));
                if (theme.LavaFlows) BuildLava(theme, Rng.For(seed.Seed, "lave"));
                // Road objects come after ice and lava because the planner is given both lists;
                // only generated circuits get road objects.
                if (generate)
                {
                    RoadObjects.AddRange(RoadObjectPlanner.Place(Layout, theme, seed.Seed, IcePatches, LavaFlows));
                    Layout.SetRoadObjects(RoadObjects);
                    var props = RoadObjectBuilder.Build(Layout, RoadObjects, theme, transform,
                        Layer(TrackLayerName), Layer(WallLayerName));
                    // Herd and the clocked listeners are taken from the props' hierarchy, which
                    // replaces the empty Clocked array.
                    Herd = props.GetComponentInChildren<Herd>();
                    Clocked = props.GetComponentsInChildren<IRaceClocked>();
                }
                // Lap listeners come from the whole hierarchy; those that also want the clock
                // are added to it.
                Lapped = GetComponentsInChildren<IRaceLaps>();
                // Any lap listener that also takes the clock is appended, so Clocked grows by one
                // for each such listener.
                foreach (var lapped in Lapped)
                    if (lapped is IRaceClocked observer) Clocked = Clocked.Append(observer).ToArray();
            }
            return Layout;
        }

        /// <summary>
        /// Patches of black ice over part of the road's width, clear of the track features
        /// and kept apart from each other.
        /// </summary>
        private void BuildIce(TrackTheme theme, Rng rng)
        {
            // One patch per 250 m of track, rounded and held between 2 and 6: 600 m gives 2.4 → 2,
            // and 1800 m gives 7.2 → 7 → 6.
            int count = Mathf.Clamp(Mathf.RoundToInt(Layout.Length / 250f), 2, 6);
            float half = _width * 0.5f;
            // At most six tries per wanted patch; when the tries run out, fewer patches are kept.
            for (int tries = 0; tries < count * 6 && IcePatches.Count < count; tries++)
            {
                float length = rng.Range(16f, 28f);
                // center is where the patch starts, and the patch runs to center + length. The
                // range starts it at least 90 m into the loop and ends it at least 60 m before the
                // loop closes: Length 1000 and length 20 give starts from 90 to 920.
                float center = rng.Range(90f, Layout.Length - 60f - length);
                float from, to;
                // Picks the left half, the middle half or the right half of the road: with width
                // 16 that is −8..0, −4..4 or 0..8.
                switch (rng.NextInt(3))
                {
                    case 0: from = -half; to = 0f; break;
                    case 1: from = -half * 0.5f; to = half * 0.5f; break;
                    default: from = 0f; to = half; break;
                }
                bool clear = true;
                // A patch is dropped if either of its ends falls inside a feature.
                foreach (var feature in Layout.Features)
                    if (feature.Contains(center, Layout.Length) || feature.Contains(center + length, Layout.Length))
                        clear = false;
                for (int i = 0; i < IcePatches.Count; i++)
                {
                    var other = IcePatches[i];
                    // Intervals widened by 60 m on each side must not overlap, so patches end up
                    // more than 60 m apart.
                    if (center < other.End + 60f && (center + length) > other.Start - 60f) clear = false;
                }
                if (clear) IcePatches.Add(new IcePatch(center, center + length, from, to));
            }
            // Patches stay in IcePatches even without an ice material; only their meshes are
            // skipped.
            if (theme.Ice == null) return;
            foreach (var patch in IcePatches)
                AddMesh("Verglas",
                        TrackMeshBuilder.RibbonRange(Layout, patch.Start, patch.End, patch.From, patch.To, 0.035f, 4f),
                        theme.Ice, TrackLayerName, false);
        }

        /// <summary>
        /// Lava flows along one side of the road, clear of the track features and kept apart
        /// from each other.
        /// </summary>
        private void BuildLava(TrackTheme theme, Rng rng)
        {
            // One flow per 300 m, held between 2 and 5; the start range, the feature check and the
            // 60 m spacing match BuildIce.
            int count = Mathf.Clamp(Mathf.RoundToInt(Layout.Length / 300f), 2, 5);
            // Each flow stores WallLine as its wall line.
            float near = WallLine;
            for (int tries = 0; tries < count * 8 && LavaFlows.Count < count; tries++)
            {
                float length = rng.Range(25f, 45f);
                float center = rng.Range(90f, Layout.Length - 60f - length);
                int side = rng.Chance(0.5f) ? 1 : -1;
                float inner = rng.Range(0.5f, 4f);
                bool clear = true;
                foreach (var feature in Layout.Features)
                    if (feature.Contains(center, Layout.Length) || feature.Contains(center + length, Layout.Length))
                        clear = false;
                for (int i = 0; i < LavaFlows.Count; i++)
                {
                    var other = LavaFlows[i];
                    if (center < other.End + 60f && (center + length) > other.Start - 60f) clear = false;
                }
                // Rise time is 0 here; the loop below sets it.
                if (clear) LavaFlows.Add(new LavaFlow(center, center + length, side, inner, near, 0f));
            }
            // Sorted by start so the rise time below climbs in track order, wrapping round from the
            // drawn first flow.
            LavaFlows.Sort((a, b) => a.Start.CompareTo(b.Start));
            // The rise time grows from flow to flow, starting at a randomly drawn one.
            int first = rng.NextInt(Mathf.Max(1, LavaFlows.Count));
            float riseAt = rng.Range(18f, 26f);
            var ranked = new List<LavaFlow>();
            for (int i = 0; i < LavaFlows.Count; i++)
            {
                var src = LavaFlows[(first + i) % LavaFlows.Count];
                // The inner edge drawn above is carried in Inner; only the rise time changes here.
                ranked.Add(new LavaFlow(src.Start, src.End, src.Side, src.Inner, src.WallLine, riseAt));
                // Each following flow rises 20 to 28 s later than the one before.
                riseAt += rng.Range(20f, 28f);
            }
            // LavaFlows now lists the flows in rise order, which is the sorted order rotated to
            // start at first rather than plain track order.
            LavaFlows.Clear(); LavaFlows.AddRange(ranked);

            // Flows stay in the list even with no Water material; only the view is skipped.
            if (theme.Water == null || LavaFlows.Count == 0) return;
            LavaView = new GameObject("Coulées de lave").AddComponent<LavaFlowView>();
            LavaView.transform.SetParent(transform, false);
            LavaView.Build(Layout, LavaFlows, theme.Water, theme.WeatherMaterial, Layer(TrackLayerName));
        }

        /// <summary>
        /// Written with != rather than ?? so that Unity's overloaded null check also treats a
        /// destroyed material as missing.
        /// </summary>
        private static Material Pick(Material themed, Material fallback)
            => themed != null ? themed : fallback;

        /// <summary>
        /// True as soon as any sample stands more than 0.01 m above the ground.
        /// </summary>
        private static bool Elevated(TrackLayout layout)
        {
            foreach (var p in layout.Points)
                if (p.y > 0.01f)
                    return true;
            return false;
        }

        /// <summary>
        /// The test oval: two straights joined by two half-circles.
        /// </summary>
        public static Spline Oval(float straightLength, float radius)
        {
            // Closed, so the last knot joins back to the first.
            var spline = new Spline { Closed = true };
            float z = straightLength * 0.5f;
            // Sixteen knots in all: one mid-straight at x = radius, seven round the far
            // half-circle, one mid-straight at x = −radius, and seven round the near one. With 140
            // and 45, z is 70, and the far arc runs from (45, 70) through (0, 115) to (−45, 70) in
            // x and z.
            spline.Add(new BezierKnot(new float3(radius, 0, 0)), TangentMode.AutoSmooth);
            for (int i = 0; i <= 6; i++)
            {
                float a = math.PI * i / 6f;
                spline.Add(new BezierKnot(new float3(radius * math.cos(a), 0, z + radius * math.sin(a))), TangentMode.AutoSmooth);
            }
            spline.Add(new BezierKnot(new float3(-radius, 0, 0)), TangentMode.AutoSmooth);
            for (int i = 0; i <= 6; i++)
            {
                float a = math.PI + math.PI * i / 6f;
                // Angles π to 2π run from (−radius, −z) through (0, −z − radius) to (radius, −z).
                spline.Add(new BezierKnot(new float3(radius * math.cos(a), 0, -z + radius * math.sin(a))), TangentMode.AutoSmooth);
            }
            return spline;
        }

        /// <summary>
        /// With g = 9.81 this gives 4 m; g = 4 gives 9.81, capped to 5; gravity 0 gives infinity,
        /// also capped to 5.
        /// </summary>
        private static float CollisionHeight(TrackTheme theme)
        {
            // The lower the gravity, the taller the barrier: 39.24 / g, capped at 5 m.
            return theme == null ? CollisionWallHeight : Mathf.Min(5f, 39.24f / theme.Gravity);
        }

        /// <summary>
        /// Where the wall stands on an open track: raised sections, stretches that pass close to
        /// another part of the loop, and around chicanes.
        /// </summary>
        private bool[] WallMask()
        {
            var points = Layout.Points;
            int n = points.Count;
            var keep = new bool[n];
            var cumulative = new float[n];
            // cumulative[i] is the arc length up to sample i, used to tell how far apart two
            // samples are along the loop.
            for (int i = 1; i < n; i++) cumulative[i] = cumulative[i - 1] + math.distance(points[i - 1], points[i]);
            // Closer than this, the two stretches' footprints and open margins would meet.
            float approach = 2f * (WallLine + OpenMargin) + 1f;
            float arc = 0f;
            for (int i = 0; i < n; i++)
            {
                if (i > 0) arc += math.distance(points[i - 1], points[i]);
                // Raised samples, those above 0.3 m, always keep their wall.
                keep[i] = points[i].y > 0.3f;
                // Only every other sample j is tested, and the search stops once sample i is kept.
                for (int j = 0; j < n && !keep[i]; j += 2)
                {
                    float between = math.abs(cumulative[j] - arc);
                    // between is measured the shorter way round the loop. A pair counts only if it
                    // is over 60 m apart along the track yet closer than approach in plan, for
                    // example a hairpin's two legs 30 m apart against the default 40 m.
                    if (math.min(between, Layout.Length - between) > 60f && math.distance(points[i].xz, points[j].xz) < approach)
                        keep[i] = true;
                }
                foreach (var feature in Layout.Features)
                {
                    if (feature.Kind != TrackFeatureKind.Chicane) continue;
                    // A chicane whose End is below its Start wraps past the start line, so its ±8
                    // m window is tested as an either/or.
                    bool inside = feature.End >= feature.Start ? (arc > feature.Start - 8 && arc < feature.End + 8) : (arc > feature.Start - 8 || arc < feature.End + 8);
                    if (inside) keep[i] = true;
                }
            }
            // Widen the kept stretches by four samples each way.
            var widened = new bool[n];
            for (int i = 0; i < n; i++)
                for (int k = -4; k <= 4 && !widened[i]; k++) widened[i] = keep[((i + k) % n + n) % n];
            return widened;
        }

        /// <summary>
        /// Barrier offsets that grow with the distance, in samples, from the nearest kept wall.
        /// </summary>
        private float[] BarrierOffsets(bool[] keep, float wallOffset)
        {
            int n = keep.Length;
            var steps = new int[n];
            // 1000 marks samples not yet reached from a kept wall.
            for (int i = 0; i < n; i++) steps[i] = keep[i] ? 0 : 1000;
            // Forward sweeps carry the count from the nearest kept sample behind, going twice
            // round so it crosses the start; the backward sweeps below do the same from ahead, and
            // the minimum of both is the distance in either direction.
            for (int pass = 0; pass < 2; pass++)
                for (int k = 0; k < 2 * n; k++)
                {
                    int i = k % n, previous = (i - 1 + n) % n;
                    steps[i] = math.min(steps[i], steps[previous] + 1);
                }
            for (int pass = 0; pass < 2; pass++)
                for (int k = 2 * n - 1; k >= 0; k--)
                {
                    int i = k % n, following = (i + 1) % n;
                    steps[i] = math.min(steps[i], steps[following] + 1);
                }
            var offsets = new float[n];
            for (int i = 0; i < n; i++)
                offsets[i] = wallOffset + 6f * math.saturate((steps[i] - 1) / 10f);
            return offsets;
        }

        private Mesh EdgePosts(bool[] keep, float line)
        {
            var builder = new MeshBuilder();
            var points = Layout.Points;
            var up = new float3(0, 1, 0);
            // A pair of posts at most every 8 m where the wall is down.
            float along = 0;
            for (int i = 0; i < points.Count; i++)
            {
                if (i > 0) along += math.distance(points[i - 1], points[i]);
                // along is not reset on kept samples, so the first open sample after a kept
                // stretch gets posts as soon as 8 m have passed since the last pair.
                if (keep[i] || along < 8) continue;
                along = 0;
                float3 ahead = points[(i + 1) % points.Count];
                // Crossing up with the step to the next sample gives the sideways direction, and
                // posts stand at ±line along it; the last sample wraps to the first.
                float3 direction = math.normalizesafe(math.cross(up, ahead - points[i]));
                for (int side = -1; side <= 1; side += 2)
                    builder.AddCylinder(points[i] + direction * side * line, 0.12f, 0.9f, 6, new float2(0.25f, 0.6f));
            }
            return builder.ToMesh("Piquets");
        }

        /// <summary>
        /// A collider-only object: it has no renderer, so nothing is drawn.
        /// </summary>
        private void AddCollider(string objectName, Mesh mesh, string layer)
        {
            var go = new GameObject(objectName) { layer = Layer(layer) };
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// Shadows and a collider come only when collider is true; every call in this class passes
        /// false.
        /// </summary>
        private GameObject AddMesh(string objectName, Mesh mesh, Material material, string layer, bool collider)
        {
            var go = new GameObject(objectName) { layer = Layer(layer) };
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().shadowCastingMode = collider ? ShadowCastingMode.On : ShadowCastingMode.Off;
            Assign(go, material);
            if (collider)
                go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        private static void Assign(GameObject go, Material material)
        {
            // A null material leaves the renderer's default one in place.
            if (material != null)
                go.GetComponent<Renderer>().sharedMaterial = material;
        }

        private static int Layer(string layerName)
        {
            // NameToLayer returns −1 for an unknown name, which becomes the Default layer 0.
            int layer = LayerMask.NameToLayer(layerName);
            return layer < 0 ? 0 : layer;
        }
    }
}
