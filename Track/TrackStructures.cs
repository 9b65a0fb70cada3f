/*
 * Generates the built structures around a looped track as Unity meshes: a drivable collider
 * surface, embankments and talus skirts, bridge decks with piles, river ribbons with banks, and
 * tunnels or torii gates. Build first classifies every track point as raised, spanning (bridge) or
 * steep, then groups consecutive points into runs and feeds them to Strip and MeshBuilder
 * accumulators. Each accumulator is turned into one mesh and handed to Emit or Collider, which
 * parent a new GameObject under a shared "Ouvrages" root. A floating theme skips the embankment,
 * deck and river passes and only lays a continuous deck plus tunnels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;
using ZaltaRel.Core;

namespace ZaltaRel.Track
{
    public static class TrackStructures
    {
        /// <summary>
        /// Vertical depth of every deck, measured down from the track points; decks, side faces and
        /// floating decks all hang this far below the driving surface.
        /// </summary>
        public const float DeckThickness = 1.0f;
        /// <summary>
        /// Horizontal run per unit of height for sloped ground: a skirt's foot sits this many
        /// metres further out for every metre of track height, and river banks are this wide.
        /// </summary>
        public const float TalusSlope = 1.6f;

        /// <summary>
        /// Points are treated as a closed loop throughout, so index n-1 is followed by index 0;
        /// wallLine is the half-width from centreline to wall, halfFootprint feeds the bridge
        /// clearance test.
        /// </summary>
        public static void Build(TrackLayout layout, TrackTheme theme, Transform parent,
            float wallLine, float halfFootprint, Material wallFallback, Material groundFallback,
            int trackLayer, int wallLayer)
        {
            // All structure objects are parented here, so the whole set can be removed by
            // destroying one transform.
            var structureRoot = new GameObject("Ouvrages").transform;
            structureRoot.SetParent(parent, false);
            var points = layout.Points;
            int n = points.Count;
            var wallMat = Pick(theme?.Structure, wallFallback);
            bool floating = theme != null && theme.FloatingTrack;

            // A flat ground-level track needs no extra surface, so the road collider is only built
            // once any point leaves the ground or the track floats.
            if (Elevated(points) || floating)
            {
                var road = new Strip();
                // Running i up to n inclusive repeats point 0 at the end, closing the loop with a
                // final quad back to the start.
                for (int i = 0; i <= n; i++)
                {
                    int k = i % n;
                    float3 right = Right(points, k);
                    road.Add(points[k] - right * wallLine, points[k] + right * wallLine, 0f, i * 2f / 8f);
                    if (i > 0) road.Quad(up: true);
                }
                Collider(structureRoot, "Sol de roulage", road.ToMesh("Sol de roulage"), trackLayer);
            }

            // Several water features can share one path object; only the first per path reference
            // is kept, so each river is drawn and tested once.
            var rivers = new List<TrackFeature>();
            foreach (var feature in layout.Features)
                if (feature.Kind == TrackFeatureKind.Water && feature.Path != null
                    && !rivers.Exists(r => r.Path == feature.Path))
                    rivers.Add(feature);

            // raised marks points above 5 cm; span marks raised points that need a bridge deck
            // instead of a solid embankment.
            var raised = new bool[n];
            var span = new bool[n];
            for (int i = 0; i < n; i++)
            {
                raised[i] = points[i].y > 0.05f;
                if (!raised[i]) continue;
                // Within half a wall line of a river edge counts as crossing: with HalfWidth 4 and
                // wallLine 6 a point within 7 m of the path spans.
                foreach (var f in rivers)
                    if (DistanceToPath(points[i].xz, f.Path) < f.HalfWidth + wallLine * 0.5f) span[i] = true;
                // A high point with nothing under it is elevated terrain, never a bridge.
                if (span[i] || points[i].y < 6f) continue;
                // Only every other point is checked; a point at least 3 m lower lying within the
                // footprint-plus-2 m radius means this one passes over track, so it becomes a
                // bridge.
                for (int j = 0; j < n; j += 2)
                {
                    if (points[j].y > points[i].y - 3f) continue;
                    if (math.distance(points[i].xz, points[j].xz) < 2f * halfFootprint + 2f)
                        { span[i] = true; break; }
                }
            }

            // Embankments default to sloped when there is no theme.
            bool slopedEmbankments = theme == null || theme.SlopedEmbankments;
            var steep = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Ground points, bridges and themes without slopes all use a vertical wall; only
                // the remaining raised points may get a sloped skirt, and then only if it has
                // room.
                if (!raised[i] || span[i] || !slopedEmbankments)
                {
                    steep[i] = true;
                    continue;
                }
                // Horizontal width a skirt would occupy plus margin; with wallLine 6 and height 5
                // this is 12 + 8 + 3 = 23 m.
                float reach = 2 * wallLine + TalusSlope * points[i].y + 3f;
                for (int j = 0; j < n && !steep[i]; j += 2)
                {
                    int gap = math.abs(i - j);
                    // Points within 40 indices either way round the loop are neighbours on the
                    // same stretch, not a different part of the track, so they never force a wall.
                    if (math.min(gap, n - gap) < 40) continue;
                    // A lower point inside the reach would be buried by the skirt, so this point
                    // switches to a vertical wall.
                    if (points[j].y > points[i].y - 1f) continue;
                    if (math.distance(points[i].xz, points[j].xz) < reach) steep[i] = true;
                }
            }

            // banks holds vertical walls, skirts holds sloped talus, decks holds bridge tops and
            // sides, piles and deckLights hold boxes.
            var banks = new Strip();
            var skirts = new Strip();
            var decks = new Strip();
            var piles = new MeshBuilder();
            var deckLights = new MeshBuilder();

            // Deck lights need both the lit flag and a light material, since they are emitted with
            // TunnelLight.
            bool lit = theme != null && theme.LitStructures && theme.TunnelLight != null;

            // A floating track is one continuous deck, so per-run embankments, piles and river
            // meshes are not generated; the road collider above already exists.
            if (floating)
            {
                FloatingDeck(points, wallLine, decks);
                Emit(structureRoot, "Tabliers", decks.ToMesh("Tabliers"), wallMat);
                foreach (var feature in layout.Features)
                    if (feature.Kind == TrackFeatureKind.Tunnel)
                        Tunnel(layout, feature, theme, structureRoot, wallLine, halfFootprint, wallFallback, groundFallback, wallLayer);
                return;
            }

            // Runs(raised) does not wrap, so a raised stretch crossing index 0 is handled as two
            // runs.
            foreach (var (first, last) in Runs(raised))
            {
                // Non-spanning parts of a raised run are solid: a wall or skirt on each side (d =
                // -1 left, +1 right).
                foreach (var (from, to) in Runs(raised, span, first, last, false))
                {
                    for (int d = -1; d <= 1; d += 2)
                    {
                        int mode = -1;
                        // Going to to + 1 adds the next point so the last segment reaches it; v %
                        // n wraps that point to 0 when the run ends at n-1.
                        for (int v = from; v <= to + 1; v++)
                        {
                            int i = v % n;
                            // The extra closing point reuses the mode of the run's last real
                            // point; 0 is a vertical wall, 1 a sloped skirt.
                            int mv = steep[(v <= to ? v : to) % n] ? 0 : 1;
                            // Switching between wall and skirt breaks both strips so no quad is
                            // stitched from one profile to the other.
                            if (mv != mode) { banks.Break(); skirts.Break(); mode = mv; }
                            float3 right = Right(points, i);
                            float3 p = points[i] + right * d * wallLine;
                            // Walls drop straight from the track edge to just below ground.
                            if (mv == 0)
                            {
                                banks.Add(new float3(p.x, -0.2f, p.z), p, d, v * 2f / 4f);
                                banks.Quad(up: d > 0, doubleSided: true);
                            }
                            else
                            {
                                // Skirt foot moves outward with height: wallLine 6 and height 5
                                // puts it 6 + 8 + 0.5 = 14.5 m from the centreline.
                                var foot = points[i] + right * d * (wallLine + TalusSlope * points[i].y + 0.5f);
                                skirts.Add(new float3(foot.x, -0.2f, foot.z), p, d, v * 2f / 5f);
                                skirts.Quad(up: d > 0, doubleSided: true);
                            }
                        }
                        banks.Break();
                        skirts.Break();
                    }
                }

                // Spanning parts get a deck; extending one point before and after overlaps the
                // adjoining embankment so the deck joins it without a gap.
                foreach (var (from, to) in Runs(raised, span, first, last, true))
                {
                    // Indices may be -1 or n here, so e is folded back into 0..n-1 with a double
                    // modulo.
                    for (int i = from - 1; i <= to + 1; i++)
                    {
                        int e = ((i % n) + n) % n;
                        float3 right = Right(points, e);
                        // The deck surface lies one DeckThickness below the track, forming the
                        // underside of the bridge.
                        float3 under = points[e] - Up * DeckThickness;
                        decks.Add(under + right * wallLine, under - right * wallLine, 0f, i * 2f / 4f);
                        if (i > from - 1) decks.Quad(up: true);
                        // A light box every fourth point, starting two past the first, and never
                        // on the extended end points.
                        if (lit && i > from && i < to && (i - from) % 4 == 2)
                            deckLights.AddBox(under - Up * 0.22f, new float3(2f * wallLine - 2f, 0.18f, 0.5f),
                                math.degrees(math.atan2(right.x, right.z)));
                    }
                    decks.Break();
                    // Two vertical side faces close the deck from its underside up to track level.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (int i = from - 1; i <= to + 1; i++)
                        {
                            int e = ((i % n) + n) % n;
                            float3 inner = points[e] + Right(points, e) * side * wallLine;
                            decks.Add(inner - Up * DeckThickness, inner, side, i * 2f / 4f);
                            if (i > from - 1) decks.Quad(up: side > 0, doubleSided: true);
                        }
                        decks.Break();
                    }
                    // Piles stand two points beyond each end of the span, on the ground, one on
                    // each side just inside the wall line; their height is the track height minus
                    // 1 m, at least 0.5.
                    foreach (int e in new[] { ((from - 2) % n + n) % n, (to + 2) % n })
                    {
                        float3 p = points[e];
                        float3 right = Right(points, e);
                        float yaw = math.degrees(math.atan2(right.x, right.z));
                        for (int side = -1; side <= 1; side += 2)
                            piles.AddBox(new float3(p.x, 0f, p.z) + right * side * (wallLine - 0.8f),
                                new float3(1.4f, math.max(0.5f, p.y - 1f), 1.4f), yaw, new float2(2f, 2f));
                    }
                }
            }

            // Each accumulator becomes a single object; Emit skips empty meshes, and piles and
            // lights are also guarded by IsEmpty.
            Emit(structureRoot, "Remblais", banks.ToMesh("Remblais"), wallMat);
            // Skirts use the theme's shoulder material, falling back to the ground material,
            // unlike walls and decks.
            Emit(structureRoot, "Talus", skirts.ToMesh("Talus"), Pick(theme?.Shoulder, groundFallback));
            Emit(structureRoot, "Tabliers", decks.ToMesh("Tabliers"), wallMat);
            if (!piles.IsEmpty) Emit(structureRoot, "Piles", piles.ToMesh("Piles"), wallMat);
            if (!deckLights.IsEmpty) Emit(structureRoot, "Tabliers : lumières",
                deckLights.ToMesh("Tabliers lumières"), theme.TunnelLight, ShadowCastingMode.Off);
            // Each river is drawn as a water ribbon plus two bank ribbons TalusSlope wide, all
            // unlit by shadows and lifted slightly above ground, the water highest.
            foreach (var f in rivers)
            {
                Emit(structureRoot, "Rivière", PathRibbon(f.Path, -f.HalfWidth, f.HalfWidth, 0.03f, 12f),
                    Pick(theme?.Water, groundFallback), ShadowCastingMode.Off);
                var bank = Pick(theme?.Bank, groundFallback);
                Emit(structureRoot, "Berge gauche", PathRibbon(f.Path, -f.HalfWidth - TalusSlope, -f.HalfWidth, 0.025f, 6f), bank, ShadowCastingMode.Off);
                Emit(structureRoot, "Berge droite", PathRibbon(f.Path, f.HalfWidth, f.HalfWidth + TalusSlope, 0.025f, 6f), bank, ShadowCastingMode.Off);
            }

            // Tunnels are generated last, for both floating and non-floating tracks.
            foreach (var feature in layout.Features)
                if (feature.Kind == TrackFeatureKind.Tunnel)
                    Tunnel(layout, feature, theme, structureRoot, wallLine, halfFootprint, wallFallback, groundFallback, wallLayer);
        }

        /// <summary>
        /// Same deck as a bridge span but around the whole loop: i up to n closes the ring, then
        /// two side faces per edge.
        /// </summary>
        private static void FloatingDeck(IReadOnlyList<float3> points, float wallLine, Strip decks)
        {
            int n = points.Count;
            for (int i = 0; i <= n; i++)
            {
                int k = i % n;
                float3 right = Right(points, k);
                float3 outer = points[k] - Up * DeckThickness;
                decks.Add(outer + right * wallLine, outer - right * wallLine, 0f, i * 2f / 4f);
                if (i > 0) decks.Quad(up: true);
            }
            decks.Break();
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i <= n; i++)
                {
                    int k = i % n;
                    float3 inner = points[k] + Right(points, k) * side * wallLine;
                    decks.Add(inner - Up * DeckThickness, inner, side, i * 2f / 4f);
                    if (i > 0) decks.Quad(up: side > 0, doubleSided: true);
                }
                decks.Break();
            }
        }

        /// <summary>
        /// Tunnel samples the layout by distance every 2 m between feature Start and End, then
        /// builds lining walls, a roof with lights and a collider, an outer shell and portal faces;
        /// gates take a separate path.
        /// </summary>
        private static void Tunnel(TrackLayout layout, TrackFeature feature, TrackTheme theme, Transform root,
            float wallLine, float halfFootprint, Material wallFallback, Material groundFallback, int wallLayer)
        {
            float height = feature.Height;
            float a = feature.Start;
            // When End is before Start the tunnel crosses the loop start, so End is shifted by one
            // lap: Start 950, End 30, Length 1000 gives b = 1030 and samples 950, 952 … 1028, then
            // 1030.
            float b = feature.End >= feature.Start ? feature.End : feature.End + layout.Length;
            var samples = new List<(float3 p, float3 right)>();
            for (float d = a; d < b; d += 2f)
                samples.Add(Sample(layout, d));
            samples.Add(Sample(layout, b));

            // Without a theme the default style is Arch.
            var style = theme != null ? theme.TunnelStyle : TunnelStyle.Arch;
            // Gates are open structures, so the shell path below (lining, openings, caps)
            // does not apply to them.
            if (style == TunnelStyle.Gates)
            {
                Gates(samples, wallLine, height, Pick(theme?.TunnelShell, wallFallback),
                    Pick(theme?.TunnelInner, wallFallback), root);
                return;
            }

            var wall = new Strip();
            var roof = new Strip();
            var lights = new MeshBuilder();
            // Lit tunnels also need both wall-top materials, because the two bands are drawn with
            // them.
            bool lit = theme != null && theme.LitStructures
                && theme.WallTopInner != null && theme.WallTopOuter != null;
            var bands = lit ? new[] { new Strip(), new Strip() } : null;
            // Wall quads face inward by flipping the winding per side; they are double-sided so
            // the outside is also drawn.
            for (int side = -1; side <= 1; side += 2)
            {
                for (int i = 0; i < samples.Count; i++)
                {
                    var (p, right) = samples[i];
                    var foot = p + right * (side * wallLine);
                    wall.Add(foot, foot + Up * height, side, i * 2f / 4f);
                    if (i > 0) wall.Quad(up: side < 0, doubleSided: true);
                    // A band along each lining face, just inside the wall.
                    if (bands != null)
                    {
                        // Bands sit 4 cm inside each wall, between 1.0 and 1.25 m up, so they
                        // render in front of the lining.
                        var lining = p + right * side * (wallLine - 0.04f);
                        bands[side < 0 ? 0 : 1].Add(lining + Up * 1.0f, lining + Up * 1.25f, side, i * 2f / 4f);
                        if (i > 0)
                            bands[side < 0 ? 0 : 1].Quad(up: side < 0, doubleSided: true);
                    }
                }
                wall.Break();
            }

            // Roof lights fall on samples 2, 6, 10 … when lit, otherwise on 2, 7, 12 ….
            int lightEvery = lit ? 4 : 5;
            for (int i = 0; i < samples.Count; i++)
            {
                var (p, right) = samples[i];
                var crown = p + Up * height;
                roof.Add(crown + right * wallLine, crown - right * wallLine, 0f, i * 2f / 4f);
                if (i > 0) roof.Quad(up: true);
                if (i % lightEvery == 2)
                    lights.AddBox(crown - Up * 0.25f, new float3(3f, 0.2f, 0.6f), math.degrees(math.atan2(right.x, right.z)));
            }

            var inner = Pick(theme?.TunnelInner, wallFallback);
            Emit(root, "Tunnel : parois", wall.ToMesh("Tunnel parois"), inner);
            Emit(root, "Tunnel : voûte", roof.ToMesh("Tunnel voûte"), inner);
            // Lights need a light material; without one the accumulated boxes are discarded.
            if (theme?.TunnelLight != null)
                Emit(root, "Tunnel : lumières", lights.ToMesh("Tunnel lumières"), theme.TunnelLight, ShadowCastingMode.Off);
            if (bands != null)
            {
                var left = Emit(root, "Tunnel : bande gauche", bands[0].ToMesh("Tunnel bande gauche"), theme.WallTopInner, ShadowCastingMode.Off);
                var right = Emit(root, "Tunnel : bande droite", bands[1].ToMesh("Tunnel bande droite"), theme.WallTopOuter, ShadowCastingMode.Off);
                // Emit returns null for empty meshes, hence the checks before starting the scroll.
                if (theme.WallTopScroll > 0f)
                {
                    if (left != null) NeonAnimator.Scroll(left, theme.WallTopScroll);
                    if (right != null) NeonAnimator.Scroll(right, theme.WallTopScroll);
                }
            }
            // The roof is built into a second mesh for the collider on the wall layer, separate
            // from the rendered roof.
            Collider(root, "Tunnel : plafond", roof.ToMesh("Tunnel plafond"), wallLayer);

            // Outer shell sits 12 m beyond each wall; its extra height depends on style: 7 m for
            // Arch, 14 m for Tent, 9 m otherwise.
            float outerHalf = wallLine + 12f;
            float outerHeight = height + (style == TunnelStyle.Arch ? 7f : style == TunnelStyle.Tent ? 14f : 9f);
            const int OuterSteps = 16;
            // Outer maps s in 0..16 to a cross-section point (x across, y up), running from the
            // right foot over the top to the left foot.
            float2 Outer(int s)
            {
                float u = s / (float)OuterSteps;
                float theta = math.PI * s / OuterSteps;
                // Arch is a half-ellipse: s = 8 gives theta = PI/2, the top at (0, outerHeight).
                if (style == TunnelStyle.Arch)
                    return new float2(math.cos(theta) * outerHalf, math.sin(theta) * outerHeight);
                if (style == TunnelStyle.Tent)
                {
                    float s0 = (float)s / OuterSteps;
                    // Tent is two straight sides meeting at a ridge at mid-profile.
                    if (s0 <= 0.5f) return math.lerp(new float2(outerHalf, 0f), new float2(0f, outerHeight), s0 * 2f);
                    return math.lerp(new float2(0f, outerHeight), new float2(-outerHalf, 0f), s0 * 2f - 1f);
                }
                // Any other style traces a box profile by even length.
                return AlongBox(u, outerHalf, outerHeight);
            }
            // Opening is the inner clearance profile, walked with the same 17 steps as Outer so
            // portal rows line up point for point.
            float2 Opening(int s)
            {
                return AlongBox(s / (float)OuterSteps, wallLine, height);
            }
            // Each of the 16 rows is a strip running the tunnel's length between two adjacent
            // profile points, giving a lofted shell.
            var roofSkin = new Strip();
            for (int rows = 0; rows < OuterSteps; rows++)
            {
                for (int i = 0; i < samples.Count; i++)
                {
                    var (p, right) = samples[i];
                    float2 q0 = Outer(rows), q1 = Outer(rows + 1);
                    roofSkin.Add(p + right * q0.x + Up * q0.y, p + right * q1.x + Up * q1.y, 0f, i * 2f / 10f);
                    if (i > 0) roofSkin.Quad(up: false, doubleSided: true);
                }
                roofSkin.Break();
            }
            // At each end, a ring of quads between the opening and the outer profile closes the
            // portal face; winding flips between the two ends.
            for (int end = 0; end < 2; end++)
            {
                var (p, right) = samples[end == 0 ? 0 : samples.Count - 1];
                for (int s = 0; s <= OuterSteps; s++)
                {
                    var w = Opening(s);
                    float2 outer = Outer(s);
                    roofSkin.Add(p + right * w.x + Up * w.y, p + right * outer.x + Up * outer.y, 0f, s / 4f);
                    if (s > 0) roofSkin.Quad(up: end == 0, doubleSided: true);
                }
                roofSkin.Break();
            }
            Emit(root, "Tunnel : couverture", roofSkin.ToMesh("Tunnel couverture"), Pick(theme?.TunnelShell, groundFallback));

            // A trim band around both portal openings, in the second accent material.
            if (lit && theme.DecorAccents.Length > 1)
            {
                var accent = new Strip();
                for (int end = 0; end < 2; end++)
                {
                    var (p, right) = samples[end == 0 ? 0 : samples.Count - 1];
                    // sideDir is the horizontal forward direction, negated at the start, so the
                    // trim is pushed 12 cm outward beyond each portal face.
                    var sideDir = math.cross(right, Up) * (end == 0 ? -1 : 1);
                    for (int s = 0; s <= OuterSteps; s++)
                    {
                        var w = Opening(s);
                        // The trim's outer edge steps 35 cm sideways along the walls and 35 cm up
                        // along the roof; at the roof centre sign(x) is 0, so only the upward step
                        // applies.
                        var lift = new float2(w.x + math.sign(w.x) * 0.35f, w.y + (w.y > height - 0.01f ? 0.35f : 0f));
                        var off = sideDir * 0.12f;
                        accent.Add(p + right * w.x + Up * w.y + off, p + right * lift.x + Up * lift.y + off, 0f, s / 4f);
                        if (s > 0) accent.Quad(up: end == 0, doubleSided: true);
                    }
                    accent.Break();
                }
                Emit(root, "Tunnel : liseré", accent.ToMesh("Tunnel liseré"), theme.DecorAccents[1], ShadowCastingMode.Off);
            }
        }

        // Torii gates straddling the track at every other sample: two legs with caps at
        // their feet, a tie beam, a lintel and a cap riding a touch above it.
        private static void Gates(List<(float3 p, float3 right)> samples, float wallLine, float height,
            Material red, Material dark, Transform root)
        {
            // legs gathers the red parts (legs, tie beam, lintel), caps the dark parts (foot caps
            // and top cap).
            var legs = new MeshBuilder();
            var caps = new MeshBuilder();
            for (int i = 0; i < samples.Count; i += 2)
            {
                var (p, right) = samples[i];
                float yaw = math.degrees(math.atan2(right.x, right.z)) - 90f;  // faces run along the track
                // Gates stand 1.2 m above the tunnel height: height 8 gives top 9.2, a tie beam at
                // 7.6 and a top cap at 9.8.
                float top = height + 1.2f;
                foreach (int side in new[] { -1, 1 })
                {
                    // Legs stand 0.7 m outside the wall line, so the gate clears the track width.
                    var foot = p + right * (side * (wallLine + 0.7f));
                    legs.AddCylinder(foot, 0.45f, top, 10);
                    caps.AddCylinder(foot, 0.55f, 0.8f, 10);
                }
                var centre = p + Up * (top - 1.6f);
                legs.AddBox(centre, new float3(2 * wallLine + 2.6f, 0.5f, 0.5f), yaw);
                legs.AddBox(p + Up * top, new float3(2 * wallLine + 4.5f, 0.6f, 0.8f), yaw);
                caps.AddBox(p + Up * (top + 0.6f), new float3(2 * wallLine + 5.0f, 0.35f, 1.0f), yaw);
            }
            Emit(root, "Torii", legs.ToMesh("Torii"), red);
            Emit(root, "Torii : chapeaux", caps.ToMesh("Torii chapeaux"), dark);
        }

        /// <summary>
        /// Walks the box perimeter by arc length from t = 0 at the right foot to t = 1 at the left
        /// foot; half 5 and height 6 give length 22, and t = 0.5 lands at d = 11, the roof centre
        /// (0, 6).
        /// </summary>
        private static float2 AlongBox(float t, float half, float height)
        {
            // Up the right wall, across the roof, down the left wall, by length.
            float len = 2f * height + 2f * half;
            float d = t * len;
            if (d <= height) return new float2(half, d);
            d -= height;
            if (d <= 2f * half) return new float2(half - d, height);
            d -= 2f * half;
            return new float2(-half, height - d);
        }

        /// <summary>
        /// Returns the layout position at distance d and a horizontal right vector; a vertical or
        /// zero tangent falls back to +z forward and +x right.
        /// </summary>
        private static (float3 p, float3 right) Sample(TrackLayout layout, float d)
        {
            float3 tangent = layout.TangentAt(d);
            var ground = math.normalizesafe(new float3(tangent.x, 0, tangent.z), new float3(0, 0, 1));
            return (layout.PositionAt(d), math.normalizesafe(math.cross(Up, ground), new float3(1, 0, 0)));
        }

        /// <summary>
        /// True as soon as any point is more than 5 cm above ground.
        /// </summary>
        private static bool Elevated(IReadOnlyList<float3> points)
        {
            foreach (var p in points)
                if (p.y > 0.05f) return true;
            return false;
        }

        /// <summary>
        /// Returns inclusive index ranges of consecutive true entries, without joining a run at the
        /// end to one at the start.
        /// </summary>
        private static List<(int from, int to)> Runs(bool[] mask)
        {
            var runs = new List<(int, int)>();
            int n = mask.Length;
            for (int i = 0; i < n; )
            {
                if (!mask[i]) { i++; continue; }
                int from = i;
                while (i < n && mask[i]) i++;
                runs.Add((from, i - 1));
            }
            return runs;
        }

        /// <summary>
        /// Splits first..last into inclusive sub-ranges where span equals wantSpan, so spanning and
        /// solid sections alternate inside one raised run.
        /// </summary>
        private static IEnumerable<(int from, int to)> Runs(bool[] raised, bool[] span, int first, int last, bool wantSpan)
        {
            for (int i = first; i <= last;)
            {
                if (span[i] != wantSpan) { i++; continue; }
                int from = i;
                while (i <= last && span[i] == wantSpan) i++;
                yield return (from, i - 1);
            }
        }

        /// <summary>
        /// World up; cross(Up, forward) gives the right-hand side, so heading +z yields right = +x.
        /// </summary>
        private static readonly float3 Up = new float3(0, 1, 0);

        /// <summary>
        /// Right vector from the central difference of the two neighbouring points, wrapping around
        /// the loop and ignoring height.
        /// </summary>
        private static float3 Right(IReadOnlyList<float3> points, int index)
        {
            int n = points.Count;
            float3 tangent = points[(index + 1) % n] - points[(index - 1 + n) % n];
            tangent.y = 0f;
            return math.normalizesafe(math.cross(Up, math.normalizesafe(tangent, new float3(0, 0, 1))), new float3(1, 0, 0));
        }

        /// <summary>
        /// Builds a flat ribbon along an open path, between signed offsets from and to on its right
        /// side, raised by lift; V runs along the path in units of vLength metres.
        /// </summary>
        private static Mesh PathRibbon(IReadOnlyList<float3> path, float from, float to, float lift, float vLength)
        {
            var strip = new Strip();
            float along = 0f;
            for (int index = 0; index < path.Count; index++)
            {
                if (index > 0) along += math.distance(path[index - 1], path[index]);
                // End points use a one-sided difference because the path is not a loop.
                float3 tangent = path[math.min(index + 1, path.Count - 1)] - path[math.max(index - 1, 0)];
                float3 side = math.normalizesafe(math.cross(Up, math.normalizesafe(tangent)), new float3(1, 0, 0));
                strip.Add(path[index] + side * from + Up * lift, path[index] + side * to + Up * lift, 0f, along / vLength);
                if (index > 0) strip.Quad(up: true);
            }
            return strip.ToMesh("Rivière");
        }

        /// <summary>
        /// Smallest horizontal distance from p to any segment of the path; a path with fewer than
        /// two points returns float.MaxValue.
        /// </summary>
        private static float DistanceToPath(float2 p, IReadOnlyList<float3> path)
        {
            float best = float.MaxValue;
            for (int i = 0; i + 1 < path.Count; i++)
            {
                float2 a = path[i].xz;
                float2 ab = path[i + 1].xz - a;
                float2 o = p - a;
                // Projects onto the segment and clamps to its ends; the 1e-6 floor keeps a
                // zero-length segment from dividing by zero.
                float u = math.saturate(math.dot(o, ab) / math.max(math.lengthsq(ab), 1e-6f));
                best = math.min(best, math.distance(p, a + ab * u));
            }
            return best;
        }

        private static Material Pick(Material themed, Material fallback) => themed != null ? themed : fallback;

        /// <summary>
        /// Creates a rendered child and returns it, or returns null without creating anything when
        /// the mesh is null or empty or the material is null.
        /// </summary>
        private static GameObject Emit(Transform root, string name, Mesh mesh, Material material,
            ShadowCastingMode shadows = ShadowCastingMode.On)
        {
            if (mesh == null || mesh.vertexCount == 0 || material == null) return null;
            var go = new GameObject(name);
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = shadows;
            return go;
        }

        /// <summary>
        /// Creates a collider-only child on the given layer; no renderer, so it is never drawn.
        /// </summary>
        private static void Collider(Transform root, string name, Mesh mesh, int layer)
        {
            if (mesh == null || mesh.vertexCount == 0) return;
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(root, false);
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        /// <summary>
        /// Strip builds ribbons from successive vertex pairs: each Add appends a pair, each Quad
        /// joins the last two pairs, and Break starts a new ribbon in the same mesh.
        /// </summary>
        private sealed class Strip
        {
            private readonly List<Vector3> _vertices = new();
            private readonly List<Vector2> _uvs = new();
            private readonly List<int> _front = new();
            private readonly List<int> _back = new();
            private int _pairs;

            /// <summary>
            /// UV x is 0 for a and 1 for b; v is supplied by the caller.
            /// </summary>
            public void Add(float3 a, float3 b, float u, float v)
            {
                _vertices.Add(a); _vertices.Add(b);
                _uvs.Add(new Vector2(0, v)); _uvs.Add(new Vector2(1, v));
                _pairs++;
            }

            /// <summary>
            /// up chooses which winding is front-facing; doubleSided ignores it and records the
            /// quad for both faces.
            /// </summary>
            public void Quad(bool up, bool doubleSided = false)
            {
                // Right after Break or the first Add there is no previous pair to join, so nothing
                // is added.
                if (_pairs < 2) return;
                int f = _vertices.Count - 2, e = f - 2;
                // e is the previous pair, f the current one; each pair is (a, b) at (index, index
                // + 1).
                var tris = new[] { e, f, e + 1, e + 1, f, f + 1 };
                if (doubleSided) { _front.AddRange(tris); _back.AddRange(tris); return; }
                if (up) _front.AddRange(tris);
                else _front.AddRange(new[] { e, e + 1, f, e + 1, f + 1, f });
            }

            /// <summary>
            /// Only the pair count resets; vertices stay, so later quads cannot link across the
            /// break.
            /// </summary>
            public void Break() => _pairs = 0;

            /// <summary>
            /// Returns null for an empty strip, which Emit and Collider treat as nothing to build.
            /// </summary>
            public Mesh ToMesh(string name)
            {
                if (_vertices.Count == 0) return null;
                var mesh = new Mesh { name = name };
                var vertices = new List<Vector3>(_vertices);
                var uvs = new List<Vector2>(_uvs);
                var triangles = new List<int>(_front);
                // Back faces use a second copy of every vertex with reversed winding, so the
                // recalculated normals point opposite on each side instead of averaging out.
                if (_back.Count > 0)
                {
                    int offset = vertices.Count;
                    vertices.AddRange(_vertices);
                    uvs.AddRange(_uvs);
                    for (int i = 0; i < _back.Count; i += 3)
                        triangles.AddRange(new[] { _back[i] + offset, _back[i + 2] + offset, _back[i + 1] + offset });
                }
                // 16-bit indices address at most 65535 vertices, so larger meshes switch to 32-bit
                // indices.
                if (vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(vertices);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
