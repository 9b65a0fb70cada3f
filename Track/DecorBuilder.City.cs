/*
 * Builds the city décor around a track from its layout. A grid of building boxes fills the ground
 * around the course, and the buildings near the road get storefront glow, shop signs and neon.
 * Street lamps line both sides of the road, each with either a real point light or a light pool on
 * the ground. Entrance gantries, skyline panels, towers with beacons, traffic trails and rotating
 * searchlights follow. Each optional feature draws from its own Rng stream seeded from
 * layout.Hash, so it never shifts the main rng's building sequence. Building, tower and
 * searchlight-base boxes share one dictionary of per-cell MeshBuilders, and each cell is emitted
 * as one object at the end.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Décor du tracé : murets et lampadaires (villes et zones), panneaux (circuit),
    /// ruelles de «ville des anges» ou miniature (village). Tout vient de TrackLayout.
    /// </summary>
    public static partial class DecorBuilder
    {
        /// <summary>
        /// clearance is the smallest allowed gap between a building's footprint and the centerline.
        /// wallOffset is added to the road half-width when placing lamp posts and gantries. The
        /// main rng is drawn in grid order by the building loop, so any added or removed draw
        /// changes every later building.
        /// </summary>
        static void City(TrackLayout layout, TrackTheme theme, Rng rng, Transform root,
            float clearance, float wallOffset)
        {
            // Keys are cellX * 4096 + cellZ over CityPeriod-sized cells, and they are split back
            // with / and % 4096 when the objects are named. The name only matches the cell while
            // the z cell index stays between 0 and 4095.
            var blocks = new Dictionary<int, MeshBuilder>();
            // There is always at least one accent builder, even with no accent materials. Indices
            // beyond DecorAccents get a null material when emitted.
            var accent = new MeshBuilder[Mathf.Max(1, theme.DecorAccents.Length)];
            for (int i = 0; i < accent.Length; i++) accent[i] = new MeshBuilder();
            var posts = new MeshBuilder(); var lamps = new MeshBuilder();
            // full turns on both shop signs and gantries. Sign builders 0–4 hold flag signs, 5–9
            // facade bands, and 10–11 the gantry bands, which alternate between gates.
            bool full = theme.DecorSecondary.Length >= CityStorefront;
            var signs = new MeshBuilder[full ? 12 : 0]; // enseigne de boutique + portique
            for (int i = 0; i < signs.Length; i++) signs[i] = new MeshBuilder();
            // This stream also sets the spacing between gantries.
            var assign = Rng.For(layout.Hash, "enseignes"); // n'avance pas celle de mise en place
            int signCursor = 0;
            // This needs strictly more materials than full does, so full can be true while vitrine
            // is null; storefront glow is then skipped.
            Material vitrine = theme.DecorSecondary.Length > CityStorefront ? theme.DecorSecondary[CityStorefront] : null;

            // vraies lumières des enseignes, en nombre limité
            int signLights = !Application.isMobilePlatform && theme.RealLightEvery > 0 ? CitySignLights : 0;
            // Each call uses up one unit of the signLights budget. Once the budget reaches zero,
            // further signs get no light. The budget starts at zero on mobile or when
            // RealLightEvery is not positive. The colour comes from the sign builder index,
            // wrapped over CitySignColors.
            void SignLight(float3 head, int sign)
            {
                if (signLights <= 0) return;
                signLights--;
                var go = new GameObject("Enseigne (lumière)");
                go.transform.SetParent(root, false);
                go.transform.position = head;
                var l = go.AddComponent<Light>();
                l.type = LightType.Point; l.range = 14f; l.intensity = 4f;
                l.color = CitySignColors[sign % CitySignColors.Length];
                l.shadows = LightShadows.None;
            }
            // virage mesuré sur une portée : pas de portique en courbe ni sur un ouvrage
            float Bend(float lo, float span) => math.acos(math.clamp(
                math.dot(layout.TangentAt(lo - span), layout.TangentAt(lo + span)), -1f, 1f));
            // A spot fits a gantry when there is no structure at lp or 10 m either side. The
            // tangent must turn less than 0.28 rad between lp−25 and lp+25. Bend clamps the dot
            // product so acos stays defined. Neither side may have a pocket.
            bool Fits(float lp) => !OnStructure(layout, lp) && !OnStructure(layout, lp - 10f)
                && !OnStructure(layout, lp + 10f) && Bend(lp, 25f) < 0.28f
                && layout.PocketAt(lp, -1) <= 0f && layout.PocketAt(lp, +1) <= 0f;

            // bandeaux lumineux des vitrines
            var glow = new MeshBuilder();
            // flaques de lumière au pied des lampadaires
            var flareLights = new MeshBuilder();

            // -- quartier bâti -------------------------------------------------
            float2 min = default, max = default;
            // min and max receive the layout's xz bounds, with .y holding z.
            layout.Bounds(ref min, ref max);
            // The grid starts Margin before the track's minimum corner.
            float originX = min.x - Margin, originZ = min.y - Margin;
            // Extent plus 340 m, in 16 m cells, truncated. For example, 660 m of extent gives
            // 1000/16 = 62.5, so 62 cells.
            int nx = (int)((max.x - min.x + 340f) / 16f);
            int nz = (int)((max.y - min.y + 340f) / 16f);

            // Every cell whose ix or iz is a multiple of 4 is skipped. That leaves blocks of three
            // by three cells between 16 m streets, which the traffic trails reuse.
            for (int ix = 0; ix < nx; ix++)
            for (int iz = 0; iz < nz; iz++)
            {
                // une rangée sur quatre reste libre : ce sont les rues
                if (ix % 4 == 0 || iz % 4 == 0) continue;
                // Up to 14 m of footprint plus ±1 m of jitter stays inside a 16 m cell. These four
                // draws happen even for cells rejected below.
                float w = rng.Range(9f, 14f), d = rng.Range(9f, 14f);
                float3 p = new float3(originX + (ix + 0.5f) * 16f + rng.Range(-1f, 1f), 0f,
                                      originZ + (iz + 0.5f) * 16f + rng.Range(-1f, 1f));
                // This is a conservative edge gap: centre distance minus half the footprint
                // diagonal. For example, w=12, d=9 gives a diagonal of 15. A centre 50 m out then
                // has dist = 42.5, which counts as close.
                float dist = layout.DistanceToCenterline(p) - 0.5f * math.length(new float2(w, d));
                if (dist < clearance || dist > CityFar || Blocked(p, 0.5f * math.length(new float2(w, d)))) continue;

                // With DecorDensity 1, about 95% of close cells and 70% of farther cells get a
                // building.
                float density = theme.DecorDensity * (dist < 45f ? 0.95f : 0.7f);
                if (rng.NextFloat() > density) continue;
                bool close = dist < 45f;
                // Height depends on the gap. Under 45 m it ranges 9–30 m, under 110 m 16–48 m, and
                // beyond that 30–95 m.
                float h = close ? rng.Range(9f, 30f) : dist < 110f ? rng.Range(16f, 48f) : rng.Range(30f, 95f);

                // A random facade texture offset: one of 8 columns 3 units apart, and one of 8
                // rows one FloorHeight apart.
                var uv0 = new float2(rng.NextInt(8) * 3f, rng.NextInt(8) * FloorHeight);
                // Same cell key as the towers and searchlight bases use, so all of them batch
                // together.
                int b = (int)((p.x - originX) / CityPeriod) * 4096 + (int)((p.z - originZ) / CityPeriod);
                if (!blocks.TryGetValue(b, out var mb)) blocks[b] = mb = new MeshBuilder();
                mb.AddBox(p, new float3(w, h, d), 0f, FacadeUv, uv0, RoofUv);

                // A box 0.4 m wider and deeper than the building and 4 m tall, with one of four
                // horizontal texture offsets.
                if (close && vitrine != null)
                    glow.AddBox(p, new float3(w + 0.4f, 4f, d + 0.4f), 0f, new float2(16f, 4f),
                        new float2(rng.NextInt(4) * 4f, 0f), RoofUv);

                // enseignes des bâtiments proches, sur la façade tournée vers la route
                if (close && full && h >= 10f)
                {
                    // This vector runs from the building centre to its projection on the
                    // centerline. signCursor is passed by reference to every Project call in this
                    // method.
                    float3 sideways = layout.PositionAt(layout.Project(p, ref signCursor)) - p;
                    // The dominant horizontal axis decides which face looks toward the road. For
                    // example, sideways (−20, 0, 5) picks the −x face. halfW is then w/2, and the
                    // facade length alongD is d.
                    bool alongX = math.abs(sideways.x) >= math.abs(sideways.z);
                    float3 outward = alongX ? new float3(math.sign(sideways.x), 0f, 0f)
                                            : new float3(0f, 0f, math.sign(sideways.z));
                    float halfW = alongX ? w * 0.5f : d * 0.5f, alongD = alongX ? d : w;
                    // Drawn from assign. Below 0.45 gives a flag sign. From 0.45 to 0.75 gives a
                    // facade band, but only on facades at least 8 m long. Any other value gives no
                    // sign.
                    float kind = assign.NextFloat();
                    if (kind < 0.45f)
                    {
                        // enseigne verticale en drapeau
                        var along = -layout.TangentAt(layout.Project(p, ref signCursor));
                        // The tangent is flattened to horizontal, falling back to +z if it has no
                        // horizontal part.
                        along = math.normalizesafe(new float3(along.x, 0f, along.z), new float3(0, 0, 1));
                        int sign = assign.NextInt(5);
                        var sb = signs[sign];
                        // The flag stands 0.95 m out from the facade, raised 3 m.
                        float3 top = p + outward * (halfW + 0.95f) + new float3(0f, 3f, 0f);
                        sb.AddBox(top, new float3(1.7f, 6f, 0.4f),
                            math.degrees(math.atan2(-along.x, -along.z)), new float2(-1.7f, 6f), new float2(-0.4f, 0f));
                        // Only buildings whose gap is under 30 m can use up the light budget.
                        if (dist < 30f) SignLight(top + outward * 1.5f + new float3(0f, 3f, 0f), sign);
                    }
                    else if (kind < 0.75f && alongD >= 8f)
                    {
                        // bandeau plaqué sur la façade
                        int sign = 5 + assign.NextInt(5);
                        var sb = signs[sign];
                        // The band sits 0.18 m proud of the facade, 4.4 m up.
                        float3 head = p + outward * (halfW + 0.18f) + new float3(0f, 4.4f, 0f);
                        sb.AddBox(head, new float3(6.4f, 1.6f, 0.1f),
                            math.degrees(math.atan2(-outward.x, -outward.z)), new float2(-6.4f, 1.6f), new float2(-0.3f, 0f));
                        if (dist < 30f) SignLight(head + outward * 2f + new float3(0f, 0.8f, 0f), sign);
                    }
                }

                // néons : liseré sous le toit ou tube vertical sur un angle
                if (close && rng.Chance(0.4f))
                {
                    // The accent material and the neon form both come from the main rng. The form
                    // is either a ring 3 m below the roof or a vertical tube on the +x+z corner
                    // covering 60% of the height.
                    var ab = accent[rng.NextInt(accent.Length)];
                    if (rng.Chance(0.5f))
                        ab.AddBox(p + new float3(0f, h - 3f, 0f), new float3(w + 0.1f, 0.35f, d + 0.1f),
                            0f, new float2(1f, 1f), float2.zero);
                    else
                        ab.AddBox(p + new float3(w * 0.5f, h * 0.2f, d * 0.5f), new float3(0.4f, h * 0.6f, 0.4f),
                            0f, new float2(1f, 1f), float2.zero);
                }
            }

            // -- lampadaires ----------------------------------------------------
            int li = 0;
            // Same condition that enables the sign-light budget.
            bool real = !Application.isMobilePlatform && theme.RealLightEvery > 0;
            // Lamps are placed every 24 m from 12 m on. A skipped spot does not increment li, so
            // the side alternation and the light cadence count only placed lamps.
            for (float s = 12f; s < layout.Length; s += 24f)
            {
                if (OnStructure(layout, s)) continue;
                float side = li % 2 == 0 ? 1f : -1f;
                float3 tan = layout.TangentAt(s);
                // Horizontal perpendicular to the road. side flips it so consecutive lamps face
                // each other across the road.
                float3 normal = math.normalize(math.cross(new float3(0, 1, 0), tan));
                float3 c = layout.PositionAt(s);
                // Posts stand behind the wall: road half-width plus wallOffset plus the wall
                // height.
                float3 post = c + normal * side * (layout.Width * 0.5f + wallOffset + TrackWallHeight);
                float yaw = math.degrees(math.atan2(normal.x, normal.z));

                posts.AddBox(post, new float3(0.22f, 7.5f, 0.22f), yaw);
                // The head hangs 1.6 m back toward the road at 7.3 m. The arm is centred halfway,
                // at 0.8 m, and is 1.8 m long.
                float3 head = post - normal * side * 1.6f + new float3(0f, 7.3f, 0f);
                // bras
                posts.AddBox(post - normal * side * 0.8f + new float3(0f, 7.3f, 0f),
                    new float3(0.14f, 0.14f, 1.8f), yaw);
                lamps.AddBox(head - new float3(0f, 0.12f, 0f), new float3(0.9f, 0.14f, 0.5f), yaw);
                // With RealLightEvery 3, placed lamps 0, 3, 6… get a real light, with colour index
                // li/3 cycling through LightColors.
                bool lit = real && li % theme.RealLightEvery == 0;
                // sans vraie lumière, une flaque au sol à la place
                if (!lit && theme.TrailMaterial != null)
                {
                    // A 7×7 m quad 3 cm above the road centre's height, under the lamp head. It
                    // only exists when TrailMaterial is set.
                    var spot = new float3(head.x, c.y + 0.03f, head.z);
                    var across = normal * 3.5f; var along = tan * 3.5f;
                    flareLights.AddPanel(spot - across + along, spot + across + along,
                                              spot + across - along, spot - across - along, new float3(0, 1, 0), new float2(1, 1));
                }
                if (lit)
                {
                    var go = new GameObject("Lampadaire");
                    go.transform.SetParent(root, false);
                    go.transform.position = head - new float3(0f, 0.6f, 0f);
                    var l = go.AddComponent<Light>();
                    l.type = LightType.Point; l.range = 22f; l.intensity = 5f;
                    l.color = theme.LightColors[(li / theme.RealLightEvery) % theme.LightColors.Length];
                    l.shadows = LightShadows.None;
                }
                li++;
            }

            // portiques d'entrée : piliers, poutre, bandeau
            if (full)
            {
                // Half-width from the centerline to the wall line.
                float road = layout.Width * 0.5f + wallOffset;
                int gates = 0;
                // The next search window starts a random 300–420 m after the last gate, or after
                // the window start when no spot fitted. The loop stops 80 m before the end.
                for (float gate = 160f; gate < layout.Length - 80f; gate += assign.Range(300f, 420f))
                {
                    float at = -1f;
                    // Candidate spots are checked every 6 m over a 90 m window, never within 60 m
                    // of the end.
                    for (float s = gate; s < gate + 90f && s < layout.Length - 60f; s += 6f)
                        if (Fits(s)) { at = s; break; }
                    if (at < 0f) continue;
                    gate = at;
                    var c = layout.PositionAt(at);
                    var tan = layout.TangentAt(at);
                    var sideward = math.normalize(math.cross(new float3(0, 1, 0), tan));
                    // Unlike the lamps, gantry boxes are yawed along the tangent, so their width
                    // spans across the road.
                    float yaw = math.degrees(math.atan2(tan.x, tan.z));
                    for (int e = -1; e <= 1; e += 2)
                        posts.AddBox(c + sideward * e * (road + 1.3f), new float3(0.5f, 8.6f, 0.5f), yaw);
                    posts.AddBox(c + new float3(0f, 8f, 0f), new float3(2f * road + 3.1f, 0.5f, 0.5f), yaw);
                    // bandeau du portique, sous la poutre
                    var band = signs[10 + gates % 2];
                    // The band is capped at 16 m wide and is a quarter as tall. For example, road
                    // = 6 gives 12 × 3 m. It is set 0.45 m back along the tangent.
                    float bw = math.min(2f * road, 16f);
                    band.AddBox(c + new float3(0f, 5.3f, 0f) - tan * 0.45f, new float3(bw, bw * 0.25f, 0.1f), yaw,
                        new float2(-bw, bw * 0.25f), new float2(-0.3f, 0f));
                    gates++;
                }
            }

            // -- skyline : panneaux plats tournés vers le tracé
            var sky = new MeshBuilder();
            // Skyline, towers, traffic and searchlights each run only when their material slot
            // exists in DecorSecondary.
            if (theme.DecorSecondary.Length > CitySkyline)
            {
                var skyRng = Rng.For(layout.Hash, "skyline");
                // A 44 m grid with ±8 m jitter over the same extent as the building grid.
                for (float x = originX; x < originX + nx * 16f; x += 44f)
                for (float z = originZ; z < originZ + nz * 16f; z += 44f)
                {
                    float3 p = new float3(x + skyRng.Range(-8f, 8f), 0f, z + skyRng.Range(-8f, 8f));
                    float dd = layout.DistanceToCenterline(p);
                    // Only points 132–192 m from the centerline are kept.
                    if (dd < 72f + 60f || dd > 132f + 60f) continue;
                    // This vector points from the panel toward the track, so each panel faces the
                    // course.
                    float3 outward = layout.PositionAt(layout.Project(p, ref signCursor)) - p;
                    var n = math.normalizesafe(new float3(outward.x, 0f, outward.z), new float3(0, 0, 1));
                    // Each panel is 70 m wide and 100 m tall.
                    var sw = math.cross(new float3(0, 1, 0), n) * 35f;
                    var up2 = new float3(0f, 85f + 15f, 0f);
                    // A random horizontal texture offset makes each panel show a different slice
                    // of the texture.
                    float tw = skyRng.Range(0f, 1f);
                    sky.AddPanel(p - sw, p + sw, p + sw + up2, p - sw + up2,
                        n, new float2(tw, 0f), new float2(tw + 1f, 0f), new float2(tw + 1f, 1f), new float2(tw, 1f));
                }
            }

            // tours : feux clignotants au sommet
            var beacons = new MeshBuilder();
            if (theme.DecorSecondary.Length > CityBeacon && accent.Length > 0)
            {
                var towerRng = Rng.For(layout.Hash, "tours");
                float2 bmin = default, bmax = default;
                layout.Bounds(ref bmin, ref bmax);
                var bLots = new List<float3>();
                // Up to 60 tries and at most 3 towers.
                for (int t = 0; t < 60 && bLots.Count < 3; t++)
                {
                    var q = new float3(towerRng.Range(bmin.x - 120f, bmax.x + 120f), 0f, towerRng.Range(bmin.y - 120f, bmax.y + 120f));
                    float d = layout.DistanceToCenterline(q);
                    // A tower needs to be 70–115 m from the centerline, clear within 12 m, and at
                    // least 160 m in xz from every earlier tower.
                    if (d < 70f || d > 115f || Blocked(q, 12f)) continue;
                    bool near = false;
                    foreach (var lot in bLots) if (math.distance(lot.xz, q.xz) < 160f) near = true;
                    if (near) continue;
                    bLots.Add(q);
                    // A 150–200 m tower with a 6×12×6 cap. A neon ring sits 2 m below the roof,
                    // and the beacon cube sits at the cap's top height.
                    float th = towerRng.Range(150f, 200f);
                    int b = (int)((q.x - originX) / CityPeriod) * 4096 + (int)((q.z - originZ) / CityPeriod);
                    if (!blocks.TryGetValue(b, out var mb)) blocks[b] = mb = new MeshBuilder();
                    mb.AddBox(q, new float3(14f, th, 14f), 0f, FacadeUv, float2.zero, RoofUv);
                    mb.AddBox(q + new float3(0f, th, 0f), new float3(6f, 12f, 6f), 0f, FacadeUv, float2.zero, RoofUv);
                    accent[towerRng.NextInt(accent.Length)].AddBox(q + new float3(0f, th - 2f, 0f), new float3(14.4f, 0.5f, 14.4f));
                    beacons.AddBox(q + new float3(0f, th + 12f, 0f), new float3(1.4f, 1.4f, 1.4f));
                }
            }

            // -- circulation ----------------------------------------------------
            // traînées de phares et de feux le long des rues du quadrillage
            if (theme.DecorSecondary.Length > CityTrafficRed)
            {
                // Index 0 holds headlights (white material), index 1 tail lights (red).
                var trails = new[] { new MeshBuilder(), new MeshBuilder() };
                var trafficRng = Rng.For(layout.Hash, "circulation");
                int streets = 0;
                // Up to 40 attempts, stopping after 8 successes. The same street can be drawn
                // twice.
                for (int attempt = 0; attempt < 40 && streets < 8; attempt++)
                {
                    bool along = trafficRng.Chance(0.5f);
                    // A multiple of 4 picks one of the grid's empty street rows. along means the
                    // street runs in x at a fixed z.
                    int i = trafficRng.NextInt(along ? nz / 4 : nx / 4) * 4;
                    float offset = (along ? originZ : originX) + (i + 0.5f) * 16f;
                    float span = (along ? nx : nz) * 16f;
                    float start = along ? originX : originZ;
                    float runStart = -1f;
                    bool run = false;
                    // Sampling every 16 m. The sample at sd == span is forced closed, so a run
                    // still open at the end is flushed.
                    for (float sd = 0f; sd <= span; sd += 16f)
                    {
                        var p = along ? new float3(start + sd, 0f, offset) : new float3(offset, 0f, start + sd);
                        bool open = sd < span && layout.DistanceToCenterline(p) > 40f && layout.DistanceToCenterline(p) < 150f;
                        if (open && runStart < 0f) runStart = sd;
                        if ((!open || sd >= span) && runStart >= 0f)
                        {
                            // Only runs of at least 96 m are kept. b is the last open sample, sd −
                            // 16.
                            if (sd - runStart >= 96f)
                            {
                                var a = along ? new float3(start + runStart, 0.06f, offset)
                                              : new float3(offset, 0.06f, start + runStart);
                                var b = along ? new float3(start + sd - 16f, 0.06f, offset)
                                              : new float3(offset, 0.06f, start + sd - 16f);
                                var fwd = math.normalize(b - a);
                                var right = math.cross(new float3(0, 1, 0), fwd);
                                // V repeats once per 16 m.
                                float tiles = math.distance(a, b) / 16f;
                                for (int side = 0; side < 2; side++)
                                {
                                    // Two lanes 0.9 m wide, 2.2 m either side of the street
                                    // centre.
                                    var lat = right * (side == 0 ? 2.2f : -2.2f); var thick = right * 0.45f;
                                    var p0 = a + lat - thick; var p1 = a + lat + thick;
                                    var p2 = b + lat + thick; var p3 = b + lat - thick;
                                    // The second lane's V runs the other way, so under the same
                                    // scroll the two lanes move in opposite directions.
                                    if (side == 0) trails[0].AddPanel(p3, p2, p1, p0, new float3(0, 1, 0),
                                        new float2(0, 0), new float2(1, 0), new float2(1, tiles), new float2(0, tiles));
                                    else trails[1].AddPanel(p3, p2, p1, p0, new float3(0, 1, 0),
                                        new float2(0, tiles), new float2(1, tiles), new float2(1, 0), new float2(0, 0));
                                }
                                run = true;
                            }
                            runStart = -1f;
                        }
                    }
                    if (run) streets++;
                }
                for (int m = 0; m < 2; m++)
                {
                    var go = Emit(root, m == 0 ? "Circulation (phares)" : "Circulation (feux)", trails[m],
                        theme.DecorSecondary[m == 0 ? CityTrafficWhite : CityTrafficRed]);
                    // Emit can return null, and only an object it returns gets the scroll.
                    if (go != null) NeonAnimator.Scroll(go, 1.2f);
                }
            }

            // projecteurs : faisceaux tournants au-dessus de la ville, positions journalisées
            if (theme.DecorSecondary.Length > CityBeam)
            {
                var beamRng = Rng.For(layout.Hash, "projecteurs");
                float2 pmin = default, pmax = default;
                layout.Bounds(ref pmin, ref pmax);
                var spots = new List<string>();
                // Up to 3 searchlights from 60 tries, 55–95 m from the centerline. There is no
                // spacing check between them.
                for (int t = 0, n = 0; t < 60 && n < 3; t++)
                {
                    var p = new float3(beamRng.Range(pmin.x - 90f, pmax.x + 90f), 0f, beamRng.Range(pmin.y - 90f, pmax.y + 90f));
                    float d = layout.DistanceToCenterline(p);
                    if (d < 55f || d > 95f) continue;
                    // Each log entry gives the track distance of the projection and the lateral
                    // distance, in metres.
                    spots.Add($"{layout.Project(p, ref signCursor):0} m (à {d:0} m)");
                    var beam = new MeshBuilder();
                    // Far end of the beam, 120 m from the lamp, tilted 28° from vertical in the
                    // local xy plane.
                    var aim = new float3(math.sin(math.radians(28f)) * 120f, math.cos(math.radians(28f)) * 120f, 0f);
                    // Two crossed quads, each fanning from 4 m wide at the lamp to 20 m at the far
                    // end. Each is drawn twice with opposite winding and normals, so it shows from
                    // both sides.
                    foreach (var dir in new[] { new float3(0f, 0f, 1f), new float3(math.cos(math.radians(28f)), -math.sin(math.radians(28f)), 0f) })
                    {
                        var halfw = dir * 2f; var halfh = dir * 10f; // 4 m de large, 20 m de haut
                        beam.AddPanel(-halfw, halfw, aim + halfh, aim - halfh, new float3(0, 0, 1), new float2(1, 1));
                        beam.AddPanel(halfw, -halfw, aim - halfh, aim + halfh, new float3(0, 0, -1), new float2(1, 1));
                    }
                    var pole = new GameObject("Projecteur");
                    pole.transform.SetParent(root, false);
                    // The lamp sits at 24 m, on top of the 24 m base block added below. Its yaw is
                    // random, and Spin turns it at +9 or −11.
                    pole.transform.position = new float3(p.x, 24f, p.z);
                    pole.transform.rotation = Quaternion.Euler(0f, beamRng.Range(0f, 360f), 0f);
                    pole.AddComponent<MeshFilter>().sharedMesh = beam.ToMesh("Faisceau");
                    var faisceau = pole.AddComponent<MeshRenderer>();
                    faisceau.sharedMaterial = theme.DecorSecondary[CityBeam]; faisceau.shadowCastingMode = ShadowCastingMode.Off;
                    NeonAnimator.Spin(pole, beamRng.Chance(0.5f) ? 9f : -11f);
                    int b = (int)((p.x - originX) / CityPeriod) * 4096 + (int)((p.z - originZ) / CityPeriod);
                    if (!blocks.TryGetValue(b, out var mb)) blocks[b] = mb = new MeshBuilder();
                    mb.AddBox(p, new float3(12f, 24f, 12f), 0f, FacadeUv, float2.zero, RoofUv);
                    n++;
                }
                if (spots.Count > 0)
                    Debug.Log("Projecteurs : " + string.Join(" ; ", spots));
            }

            // Each cell becomes one object using DecorPrimary.
            foreach (var (key, bd) in blocks)
                Emit(root, $"Immeubles {key / 4096},{key % 4096}", bd, theme.DecorPrimary);
            // Without the skyline slot the builder is empty, and Emit gets null.
            Emit(root, "Skyline", sky, theme.DecorSecondary.Length > CitySkyline ? theme.DecorSecondary[CitySkyline] : null);
            // Beacons are emitted directly rather than through Emit so they can get Pulse.
            if (!beacons.IsEmpty)
            {
                var tops = new GameObject("Feux des tours");
                tops.transform.SetParent(root, false);
                tops.AddComponent<MeshFilter>().sharedMesh = beacons.ToMesh(tops.name);
                var rm = tops.AddComponent<MeshRenderer>();
                rm.sharedMaterial = theme.DecorSecondary[CityBeacon]; rm.shadowCastingMode = ShadowCastingMode.Off;
                NeonAnimator.Pulse(tops, 2f, 0f);
            }
            for (int i = 0; i < accent.Length; i++)
                Emit(root, $"Néons {i + 1}", accent[i], i < theme.DecorAccents.Length ? theme.DecorAccents[i] : null);
            // Posts and gantry pillars and beams share DecorSecondary[0].
            Emit(root, "Poteaux", posts, theme.DecorSecondary.Length > 0 ? theme.DecorSecondary[0] : null);
            Emit(root, "Lampes", lamps, theme.DecorLight);
            // Sign builder i uses DecorSecondary[1 + i], so slots 1–12 hold sign materials. When
            // full is false this loop does nothing.
            for (int i = 0; i < signs.Length; i++)
                Emit(root, $"Enseignes {i + 1}", signs[i], theme.DecorSecondary[1 + i]);
            Emit(root, "Vitrines", glow, vitrine, ShadowCastingMode.Off);
            // flaques des réverbères, couleurs de sommet blanches
            if (!flareLights.IsEmpty)
            {
                var pools = new GameObject("Lampadaires : flaques");
                pools.transform.SetParent(root, false);
                var fm = flareLights.ToMesh(pools.name);
                // Every vertex of the pool mesh gets a white vertex colour.
                var fcol = new Color[fm.vertexCount];
                for (int i = 0; i < fcol.Length; i++) fcol[i] = Color.white;
                fm.colors = fcol;
                pools.AddComponent<MeshFilter>().sharedMesh = fm;
                var fr = pools.AddComponent<MeshRenderer>();
                // Pools exist only when TrailMaterial is set, so it is not null here.
                fr.sharedMaterial = LampPoolMaterial(theme.TrailMaterial);
                fr.shadowCastingMode = ShadowCastingMode.Off;
            }

            // Runs after all the décor, with the same grid origin used for the buildings.
            CityStuds(layout, theme, root, wallOffset);
            AlignCityGround(root, originX, originZ);
        }
    }
}
