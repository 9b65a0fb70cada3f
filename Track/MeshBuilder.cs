/*
 * Collects triangle geometry in parallel lists and turns it into a Unity Mesh through ToMesh. Each
 * public Add method appends its own new vertices, starting from the current vertex count, and
 * records triangles through Quad, Face, Fan or Triangle directly. Triangle picks each triangle's
 * winding from a facing vector, so callers may list corners in either rotational direction. Shapes
 * can be added in any order and any number before ToMesh, which reads the lists without clearing
 * them.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Small mesh writer that collects vertices, normals, UVs and triangles
    /// for procedurally built parts and turns them into a Mesh.
    /// </summary>
    public sealed class MeshBuilder
    {
        /// <summary>
        /// Positions, normals and UVs grow together: every add step appends the same number to
        /// each, so index i in one list describes the same vertex in the others.
        /// </summary>
        readonly List<Vector3> _vertices = new List<Vector3>();
        readonly List<Vector3> _normals = new List<Vector3>();
        readonly List<Vector2> _uvs = new List<Vector2>();
        /// <summary>
        /// Vertex indices, three per triangle, appended only through Triangle.
        /// </summary>
        readonly List<int> _triangles = new List<int>();

        public int VertexCount => _vertices.Count;
        /// <summary>
        /// AddFlat with an empty rim still adds its centre vertex, so this becomes false even
        /// though no triangle was added.
        /// </summary>
        public bool IsEmpty => _vertices.Count == 0;

        /// <summary>Yawed box whose base sits at baseCenter (flat vertical side walls).</summary>
        public void AddBox(float3 baseCenter, float3 size, float yaw, float2 uvScale, float2 uvOffset, float2? topUv = null)
        {
            // Yaw is given in degrees and turns the whole box about the world Y axis through
            // baseCenter.
            var rotation = quaternion.RotateY(math.radians(yaw));
            var h = size * 0.5f;
            // X and Z span plus or minus half the size, but Y runs from 0 to the full height, so
            // the box stands on baseCenter. For example, size (4,3,2) gives corners from x -2..2,
            // y 0..3, z -1..1 before rotation.
            float3 P(float x, float y, float z) => baseCenter + math.mul(rotation, new float3(x * h.x, y * size.y, z * h.z));
            float3 N(float x, float y, float z) => math.mul(rotation, new float3(x, y, z));
            // The four walls go +Z, +X, -Z, -X, and each U offset is the perimeter covered so far,
            // so the texture wraps around the box without a jump. With size (4,3,2) and uvScale
            // (2,1), the front spans U 0..2 and the +X wall U 2..3.
            Side(P(-1, 0, 1), P(1, 0, 1), P(1, 1, 1), P(-1, 1, 1), N(0, 0, 1), size.x, size.y, uvScale, uvOffset);
            Side(P(1, 0, 1), P(1, 0, -1), P(1, 1, -1), P(1, 1, 1), N(1, 0, 0), size.z, size.y, uvScale, uvOffset + new float2(size.x, 0));
            Side(P(1, 0, -1), P(-1, 0, -1), P(-1, 1, -1), P(1, 1, -1), N(0, 0, -1), size.x, size.y, uvScale, uvOffset + new float2(size.x + size.z, 0));
            Side(P(-1, 0, -1), P(-1, 0, 1), P(-1, 1, 1), P(-1, 1, -1), N(-1, 0, 0), size.z, size.y, uvScale, uvOffset + new float2(2f * size.x + size.z, 0));
            // Only the top is capped; no bottom face is emitted. A given topUv pins all four
            // corners to one texture coordinate; otherwise the top is tiled like the walls.
            Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1), N(0, 1, 0),
                topUv ?? new float2(0f, 0f), topUv ?? new float2(size.x / uvScale.x, 0f), topUv ?? new float2(size.x / uvScale.x, size.z / uvScale.y), topUv ?? new float2(0f, size.z / uvScale.y));
        }

        /// <summary>Same box with no yaw given, UV scale 1 and no UV offset.</summary>
        public void AddBox(float3 baseCenter, float3 size, float yaw = 0f) => AddBox(baseCenter, size, yaw, new float2(1f, 1f));

        /// <summary>Same box with no UV offset.</summary>
        public void AddBox(float3 baseCenter, float3 size, float yaw, float2 uvScale) => AddBox(baseCenter, size, yaw, uvScale, float2.zero);

        /// <summary>Gable roof whose eaves sit at baseCenter (two sloped faces + gable end triangles).</summary>
        public void AddRoof(float3 baseCenter, float3 size, float yaw, float2 uvScale)
        {
            var rotation = quaternion.RotateY(math.radians(yaw));
            var h = size * 0.5f;
            // Same base-anchored mapping as AddBox: eaves at Y 0 on x = ±1, ridge at Y 1 on x = 0,
            // running along Z.
            float3 P(float x, float y, float z) => baseCenter + math.mul(rotation, new float3(x * h.x, y * size.y, z * h.z));
            // Each slope normal is its eave-to-ridge edge (±h.x, size.y) turned a quarter turn
            // outward, then rotated by yaw.
            var left = math.normalize(math.mul(rotation, new float3(-size.y, h.x, 0f)));
            var right = math.normalize(math.mul(rotation, new float3(size.y, h.x, 0f)));
            // V runs up the slope in world units divided by uvScale.y. For size (4,2,6), half
            // width 2 and height 2 give a slope length of about 2.83.
            var slopeLen = math.sqrt(h.x * h.x + size.y * size.y) / uvScale.y;
            // U runs along the ridge, so uvScale.x scales the roof's Z length rather than its X
            // width.
            var widthUv = size.z / uvScale.x;
            Quad(P(-1, 0, -1), P(-1, 0, 1), P(0, 1, 1), P(0, 1, -1), left, new float2(0, 0), new float2(widthUv, 0), new float2(widthUv, slopeLen), new float2(0, slopeLen));
            Quad(P(1, 0, 1), P(1, 0, -1), P(0, 1, -1), P(0, 1, 1), right, new float2(0, 0), new float2(widthUv, 0), new float2(widthUv, slopeLen), new float2(0, slopeLen));
            // The gable ends are single triangles with fixed UVs from Face, so they are not scaled
            // by uvScale.
            Face(P(-1, 0, 1), P(1, 0, 1), P(0, 1, 1), math.mul(rotation, new float3(0, 0, 1)));
            Face(P(1, 0, -1), P(-1, 0, -1), P(0, 1, -1), math.mul(rotation, new float3(0, 0, -1)));
        }

        /// <summary>Single flat-shaded triangle facet.</summary>
        void Face(float3 a, float3 b, float3 c, float3 normal)
        {
            // Each facet gets three new vertices instead of sharing existing ones, which gives it
            // one flat normal; its UVs are the fixed corners (0,0), (1,0), (0.5,1).
            var start = _vertices.Count;
            _vertices.Add(a); _vertices.Add(b); _vertices.Add(c);
            for (var i = 0; i < 3; i++) _normals.Add(normal);
            _uvs.Add(new Vector2(0f, 0f)); _uvs.Add(new Vector2(1f, 0f)); _uvs.Add(new Vector2(0.5f, 1f));
            Triangle(start, start + 1, start + 2, normal);
        }

        /// <summary>UV sphere with analytic normals.</summary>
        public void AddSphere(float3 center, float3 radii, int segments = 10, int rings = 7, float yaw = 0f)
        {
            // Vertices form a grid of rings+1 by segments+1. The last column repeats the first
            // position so U can reach 1 at the seam, and segments and rings must be at least 1
            // because both are divisors.
            var start = _vertices.Count;
            var rotation = quaternion.RotateY(math.radians(yaw));
            for (var ring = 0; ring <= rings; ring++)
            {
                var v = ring / (float)rings;
                // Ring 0 is at theta 0, the top pole (Y = +1), and V is flipped below so that pole
                // gets V = 1.
                var theta = math.PI * v;
                for (var seg = 0; seg <= segments; seg++)
                {
                    var u = seg / (float)segments;
                    var phi = 2f * math.PI * u;
                    var dir = new float3(math.sin(theta) * math.cos(phi), math.cos(theta), math.sin(theta) * math.sin(phi));
                    _vertices.Add(center + math.mul(rotation, dir * radii));
                    // Dividing the unit direction by the radii gives the ellipsoid's surface
                    // normal rather than the stretched direction. For radii (2,1,1) and dir
                    // (0.707,0.707,0), the point is (1.41,0.71,0) and the normal points along
                    // (0.35,0.71,0), steeper than dir.
                    _normals.Add(math.mul(rotation, math.normalize(dir / radii)));
                    _uvs.Add(new Vector2(u, 1f - v));
                }
            }

            for (var ring = 0; ring < rings; ring++)
            {
                for (var seg = 0; seg < segments; seg++)
                {
                    // a is this ring's vertex at seg and b is the same column one ring lower; a,
                    // a+1, b+1, b make up one grid cell.
                    var a = start + ring * (segments + 1) + seg;
                    var b = a + segments + 1;
                    // The facing vector is the sum of two opposite cell corners measured from the
                    // centre, which points outward, so Triangle winds both halves facing away from
                    // the middle.
                    var facing = (float3)_vertices[a] - center + (float3)_vertices[b + 1] - center;
                    Triangle(a, a + 1, b, facing);
                    Triangle(a + 1, b + 1, b, facing);
                }
            }
        }

        /// <summary>Ellipsoid with an arbitrary orientation quaternion.</summary>
        public void AddEllipsoid(float3 center, float3 radii, quaternion rotation, int segments = 10, int rings = 7)
        {
            // Same grid, normals and triangulation as AddSphere, but turned by any quaternion
            // instead of a yaw about Y.
            var start = _vertices.Count;
            for (var ring = 0; ring <= rings; ring++)
            {
                var v = ring / (float)rings;
                var theta = math.PI * v;
                for (var seg = 0; seg <= segments; seg++)
                {
                    var u = seg / (float)segments;
                    var phi = 2f * math.PI * u;
                    var dir = new float3(math.sin(theta) * math.cos(phi), math.cos(theta), math.sin(theta) * math.sin(phi));
                    _vertices.Add(center + math.mul(rotation, dir * radii));
                    _normals.Add(math.mul(rotation, math.normalize(dir / radii)));
                    _uvs.Add(new Vector2(u, 1f - v));
                }
            }

            for (var ring = 0; ring < rings; ring++)
            {
                for (var seg = 0; seg < segments; seg++)
                {
                    var a = start + ring * (segments + 1) + seg;
                    var b = a + segments + 1;
                    var facing = (float3)_vertices[a] - center + (float3)_vertices[b + 1] - center;
                    Triangle(a, a + 1, b, facing);
                    Triangle(a + 1, b + 1, b, facing);
                }
            }
        }

        /// <summary>Tube along a polyline path with per-node radii and end caps.</summary>
        public void AddTube(IReadOnlyList<float3> path, IReadOnlyList<float> radii, int segments = 8, float uvLength = 1f, float3? up = null)
        {
            var count = path.Count;
            // A path with fewer than two points adds nothing.
            if (count < 2) return;
            var start = _vertices.Count;
            var tangent = math.normalizesafe(path[1] - path[0]);
            // The starting side vector is the optional up vector with its component along the
            // first segment removed.
            var side = up.HasValue ? math.normalizesafe(up.Value - math.dot(up.Value, tangent) * tangent) : float3.zero;
            // Without a usable up vector, a vector across the tangent is taken from world Y, or
            // from world X when the tangent is within about 25 degrees of vertical, where the
            // cross with Y would be tiny.
            if (math.lengthsq(side) < 1e-4f) side = math.normalizesafe(math.cross(tangent, math.abs(tangent.y) < 0.9f ? new float3(0, 1, 0) : new float3(1, 0, 0)));

            var accumulatedV = 0f;
            for (var node = 0; node < count; node++)
            {
                var tangentNext = node < count - 1 ? path[node + 1] - path[node] : path[node] - path[node - 1];
                var tangentPrev = node > 0 ? path[node] - path[node - 1] : tangentNext;
                // The tangent at an inner node bisects the incoming and outgoing directions, so
                // the ring sits halfway between the two segments; end nodes use their single
                // segment.
                var tangentNode = math.normalizesafe(math.normalizesafe(tangentNext) + math.normalizesafe(tangentPrev));
                // When the path doubles straight back, the two directions cancel and the outgoing
                // direction is used instead.
                if (math.lengthsq(tangentNode) < 1e-4f) tangentNode = math.normalizesafe(tangentNext);

                // The previous node's side vector is projected onto the new ring's plane rather
                // than rebuilt, so the ring frame carries along the path without sudden twists.
                side = math.normalizesafe(side - math.dot(side, tangentNode) * tangentNode);
                var binormal = math.cross(tangentNode, side);
                // V follows the arc length walked so far, divided by uvLength, so the texture
                // repeats once per uvLength of path.
                if (node > 0) accumulatedV += math.distance(path[node], path[node - 1]);
                for (var seg = 0; seg <= segments; seg++)
                {
                    var angle = 2f * math.PI * seg / segments;
                    var outward = side * math.cos(angle) + binormal * math.sin(angle);
                    // radii is read at every node index, so it needs at least as many entries as
                    // path.
                    _vertices.Add(path[node] + outward * radii[node]);
                    _normals.Add(outward);
                    _uvs.Add(new Vector2(seg / (float)segments, accumulatedV / uvLength));
                }
            }

            for (var node = 0; node < count - 1; node++)
            {
                for (var seg = 0; seg < segments; seg++)
                {
                    var a = start + node * (segments + 1) + seg;
                    var b = a + segments + 1;
                    // The facing vector sums the outward normals at two opposite cell corners, so
                    // the tube walls wind outward.
                    var facing = (float3)_normals[a] + (float3)_normals[b + 1];
                    Triangle(a, a + 1, b, facing);
                    Triangle(a + 1, b + 1, b, facing);
                }
            }

            for (var cap = 0; cap < 2; cap++)
            {
                var node = cap == 0 ? 0 : count - 1;
                // An end whose radius is under 0.01 is treated as closed to a point and gets no
                // cap.
                if (radii[node] < 0.01f) continue;
                // Each cap faces away from its neighbouring node along the end segment.
                var capNormal = cap == 0 ? path[0] - path[1] : path[count - 1] - path[count - 2];
                var centerIndex = _vertices.Count;
                _vertices.Add(path[node]);
                _normals.Add(math.normalizesafe(capNormal));
                _uvs.Add(new Vector2(0.5f, 0.5f));
                // Cap triangles reuse the end ring's vertices, so only the new centre vertex
                // carries the cap normal.
                var ringStart = start + node * (segments + 1);
                for (var seg = 0; seg < segments; seg++)
                    Triangle(centerIndex, ringStart + seg, ringStart + seg + 1, capNormal);
            }
        }

        /// <summary>Box centred on center with an arbitrary rotation, unit UVs per face.</summary>
        public void AddBlock(float3 center, float3 size, quaternion rotation)
        {
            var h = size * 0.5f;
            // Unlike AddBox, the box is centred on center in all three axes, and all six faces are
            // emitted.
            float3 P(float x, float y, float z) => center + math.mul(rotation, new float3(x * h.x, y * h.y, z * h.z));
            float3 N(float x, float y, float z) => math.mul(rotation, new float3(x, y, z));
            var uv = new float2(1f, 1f);
            // Every face has its own four vertices with UVs 0..1, so the texture is stretched once
            // per face whatever its size.
            Quad(P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1), N(0, 0, 1), float2.zero, new float2(1, 0), uv, new float2(0, 1));
            Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, 1, -1), P(1, 1, -1), N(0, 0, -1), float2.zero, new float2(1, 0), uv, new float2(0, 1));
            Quad(P(1, -1, 1), P(1, -1, -1), P(1, 1, -1), P(1, 1, 1), N(1, 0, 0), float2.zero, new float2(1, 0), uv, new float2(0, 1));
            Quad(P(-1, -1, -1), P(-1, -1, 1), P(-1, 1, 1), P(-1, 1, -1), N(-1, 0, 0), float2.zero, new float2(1, 0), uv, new float2(0, 1));
            Quad(P(-1, 1, 1), P(1, 1, 1), P(1, 1, -1), P(-1, 1, -1), N(0, 1, 0), float2.zero, new float2(1, 0), uv, new float2(0, 1));
            Quad(P(-1, -1, -1), P(1, -1, -1), P(1, -1, 1), P(-1, -1, 1), N(0, -1, 0), float2.zero, new float2(1, 0), uv, new float2(0, 1));
        }

        /// <summary>
        /// Adds one triangle whose winding and normal follow the order a, b, c.
        /// </summary>
        public void AddTriangle(float3 a, float3 b, float3 c, bool twoSided = true)
        {
            // Collinear points give a zero normal, and the triangle then keeps the given corner
            // order.
            var normal = math.normalizesafe(math.cross(b - a, c - a));
            Face(a, b, c, normal);
            // The back side uses separate vertices so it can carry the opposite normal.
            if (twoSided) Face(a, c, b, -normal);
        }

        public void AddCylinder(float3 baseCenter, float radius, float height, int segments = 8, float2? uvRepeat = null)
        {
            // uvRepeat.x sets how many times the texture wraps around the circumference, and
            // uvRepeat.y how many times it repeats up the height.
            var uv = uvRepeat ?? new float2(1f, 1f);
            var start = _vertices.Count;
            // Each angle adds a bottom vertex and then a top vertex; the last angle repeats the
            // first position so U can reach its full value at the seam.
            for (var i = 0; i <= segments; i++)
            {
                var angle = 2f * math.PI * i / segments;
                var n = new float3(math.cos(angle), 0f, math.sin(angle));
                _vertices.Add(baseCenter + n * radius);
                _vertices.Add(baseCenter + n * radius + new float3(0f, height, 0f));
                _normals.Add(n); _normals.Add(n);
                _uvs.Add(new Vector2(uv.x * i / segments, 0f));
                _uvs.Add(new Vector2(uv.x * i / segments, uv.y));
            }

            for (var i = 0; i < segments; i++)
            {
                // a and a+1 are the bottom and top at step i; a+2 and a+3 are the same pair at
                // step i+1.
                var a = start + 2 * i;
                var facing = (float3)_normals[a] + (float3)_normals[a + 2];
                Triangle(a, a + 1, a + 2, facing);
                Triangle(a + 2, a + 1, a + 3, facing);
            }

            // Only the top is closed by a disc; the base is left open.
            Fan(baseCenter + new float3(0f, height, 0f), radius, segments, new float3(0f, 1f, 0f));
        }

        /// <summary>Cone with a smooth-shaded side surface and a base disc.</summary>
        public void AddCone(float3 baseCenter, float radius, float height, int segments = 10)
        {
            var apex = baseCenter + new float3(0f, height, 0f);
            // For a cone of radius r and height h, the side normal points along (cos, r/h, sin)
            // before normalising, so height must be non-zero. With r = h = 1, the normal at angle
            // 0 is (0.71, 0.71, 0).
            var slant = radius / height;
            for (var i = 0; i < segments; i++)
            {
                var a0 = 2f * math.PI * i / segments;
                var a1 = 2f * math.PI * (i + 1) / segments;
                var n0 = new float3(math.cos(a0), 0f, math.sin(a0));
                var n1 = new float3(math.cos(a1), 0f, math.sin(a1));
                var normal0 = math.normalize(n0 + new float3(0f, slant, 0f));
                var normal1 = math.normalize(n1 + new float3(0f, slant, 0f));
                // Each segment gets its own three vertices, so the edge normals smooth the sides
                // while the apex can take a different normal in each triangle.
                var start = _vertices.Count;
                _vertices.Add(baseCenter + n0 * radius);
                _vertices.Add(apex);
                _vertices.Add(baseCenter + n1 * radius);
                _normals.Add(normal0);
                // The apex has no single normal, so each triangle uses the mean of its two edge
                // normals there.
                _normals.Add(math.normalize(normal0 + normal1));
                _normals.Add(normal1);
                _uvs.Add(new Vector2(0f, 0f)); _uvs.Add(new Vector2(0.5f, 1f)); _uvs.Add(new Vector2(1f, 0f));
                Triangle(start, start + 1, start + 2, normal0 + normal1);
            }

            // The base disc faces away from the apex: down for a positive height and up for a
            // negative one.
            Fan(baseCenter, radius, segments, new float3(0f, height > 0f ? -1f : 1f, 0f));
        }

        /// <summary>Four-corner panel, tiled uvTiles times across.</summary>
        public void AddPanel(float3 a, float3 b, float3 c, float3 d, float3 facing, float2 uvTiles)
        {
            // The corners must go around the panel in order; the UVs tile uvTiles.x times from a
            // to b and uvTiles.y times from a to d.
            Quad(a, b, c, d, facing, float2.zero, new float2(uvTiles.x, 0f), uvTiles, new float2(0f, uvTiles.y));
        }

        public void AddPanel(float3 a, float3 b, float3 c, float3 d, float3 facing, float2 uvA, float2 uvB, float2 uvC, float2 uvD)
        {
            Quad(a, b, c, d, facing, uvA, uvB, uvC, uvD);
        }

        /// <summary>Thick arch whose base spans `right` from baseCenter, rising over `rise` to the crown.</summary>
        public void AddArch(float3 baseCenter, float3 right, float radius, float rise, float thickness, float depth, int segments = 24)
        {
            var up = new float3(0f, 1f, 0f);
            // right is not normalised, so its length also scales the arch's horizontal span;
            // forward is the horizontal depth direction.
            var forward = math.normalize(math.cross(right, up));
            // squash scales the vertical half-axis, so the outer crown reaches rise above
            // baseCenter. With radius 4, rise 2 and thickness 1, the inner crown sits at 3 × 0.5 =
            // 1.5.
            var squash = rise / radius;

            float3 At(float angle, float r, float side) =>
                baseCenter + right * (math.cos(angle) * r) + up * (math.sin(angle) * r * squash) + forward * (side * depth * 0.5f);

            var innerR = radius - thickness;
            // Angles run from 0 at +right to pi at -right. U runs 0..4 across the span, so the
            // texture repeats four times over the arch, and the two ends at the base stay open.
            for (var i = 0; i < segments; i++)
            {
                var a0 = math.PI * i / segments;
                var a1 = math.PI * (i + 1) / segments;
                var u0 = 4f * i / segments;
                var u1 = 4f * (i + 1) / segments;
                // side takes exactly -1 and +1, giving the front and back faces at half the depth
                // either side of the base line.
                for (float side = -1f; side <= 1f; side += 2f)
                {
                    Quad(At(a0, innerR, side), At(a1, innerR, side), At(a1, radius, side), At(a0, radius, side),
                        forward * side, new float2(u0, 0f), new float2(u1, 0f), new float2(u1, 1f), new float2(u0, 1f));
                }

                var amid = 0.5f * (a0 + a1);
                // This is the normal of the squashed ellipse at the middle angle, which is why the
                // right component carries the squash factor.
                var top = math.normalize(right * (math.cos(amid) * squash) + up * math.sin(amid));
                // The outer and inner strips use a single texture row near the top (0.97) or
                // bottom (0.03) of V, stretched along U.
                Quad(At(a0, radius, -1f), At(a1, radius, -1f), At(a1, radius, 1f), At(a0, radius, 1f), top,
                    new float2(u0, 0.97f), new float2(u1, 0.97f), new float2(u1, 0.97f), new float2(u0, 0.97f));
                Quad(At(a0, innerR, -1f), At(a1, innerR, -1f), At(a1, innerR, 1f), At(a0, innerR, 1f), -top,
                    new float2(u0, 0.03f), new float2(u1, 0.03f), new float2(u1, 0.03f), new float2(u0, 0.03f));
            }
        }

        /// <summary>Flat upward-facing fan from center across a rim polygon, world-space UVs.</summary>
        public void AddFlat(float3 center, IReadOnlyList<float3> rim, float uvScale)
        {
            var up = new float3(0f, 1f, 0f);
            var start = _vertices.Count;
            // UVs are world XZ divided by uvScale, so separate flats and ring strips built with
            // the same scale line up seamlessly.
            _vertices.Add(center); _normals.Add(up); _uvs.Add(center.xz / uvScale);
            foreach (var point in rim)
            {
                _vertices.Add(point); _normals.Add(up); _uvs.Add(point.xz / uvScale);
            }

            // The modulo joins the last rim point back to the first. An empty rim makes no
            // triangles.
            for (var i = 0; i < rim.Count; i++)
                Triangle(start, start + 1 + i, start + 1 + (i + 1) % rim.Count, up);
        }

        /// <summary>Flat upward-facing ring between two matching closed rim loops, world-space UVs.</summary>
        public void AddRingStrip(IReadOnlyList<float3> inner, IReadOnlyList<float3> outer, float uvScale)
        {
            var up = new float3(0f, 1f, 0f);
            var start = _vertices.Count;
            // outer is indexed with inner's count, so it must have at least as many points,
            // matched in order.
            var count = inner.Count;
            for (var i = 0; i < count; i++)
            {
                _vertices.Add(inner[i]); _vertices.Add(outer[i]);
                _normals.Add(up); _normals.Add(up);
                _uvs.Add(inner[i].xz / uvScale); _uvs.Add(outer[i].xz / uvScale);
            }

            for (var i = 0; i < count; i++)
            {
                // Inner and outer points alternate, so a and b are the inner and outer points at
                // i; c and d are the pair at i+1, wrapping back to 0.
                var a = start + 2 * i; var b = a + 1;
                var c = start + 2 * ((i + 1) % count); var d = c + 1;
                Triangle(a, b, c, up);
                Triangle(c, b, d, up);
            }
        }

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // A default mesh uses 16-bit indices, which can address only 65,535 vertices, so
            // larger meshes switch to 32-bit indices before the data is set.
            if (_vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(_vertices);
            // The normals are set as given and never recalculated.
            mesh.SetNormals(_normals);
            mesh.SetUVs(0, _uvs);
            // All triangles go into submesh 0, and the lists are kept, so a later call also
            // includes everything added so far.
            mesh.SetTriangles(_triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        void Side(float3 a, float3 b, float3 c, float3 d, float3 normal, float width, float height, float2 uvScale, float2 uvOffset)
        {
            // The offset and size are in world units and are divided by uvScale, so uvScale is the
            // world length of one texture repeat.
            var u0 = uvOffset.x / uvScale.x; var v0 = uvOffset.y / uvScale.y;
            var u1 = u0 + width / uvScale.x; var v1 = v0 + height / uvScale.y;
            Quad(a, b, c, d, normal, new float2(u0, v0), new float2(u1, v0), new float2(u1, v1), new float2(u0, v1));
        }

        void Quad(float3 a, float3 b, float3 c, float3 d, float3 normal, float2 ua, float2 ub, float2 uc, float2 ud)
        {
            var start = _vertices.Count;
            _vertices.Add(a); _vertices.Add(b); _vertices.Add(c); _vertices.Add(d);
            for (var i = 0; i < 4; i++) _normals.Add(normal);
            _uvs.Add(ua); _uvs.Add(ub); _uvs.Add(uc); _uvs.Add(ud);
            // The quad is split along the a–c diagonal, so a, b, c, d must go around its edge in
            // order; Triangle then fixes each half's winding.
            Triangle(start, start + 2, start + 1, normal);
            Triangle(start, start + 3, start + 2, normal);
        }

        void Triangle(int a, int b, int c, float3 facing)
        {
            // This is the edge cross product in the stored order, and its length is unused because
            // only its sign against facing matters.
            var normal = math.cross((float3)_vertices[b] - (float3)_vertices[a], (float3)_vertices[c] - (float3)_vertices[a]);
            // If the cross product points with facing, the given order is kept; otherwise b and c
            // swap. A zero-area triangle or a facing at right angles keeps the given order.
            if (math.dot(normal, facing) >= 0f)
            {
                _triangles.Add(a); _triangles.Add(b); _triangles.Add(c);
            }
            else
            {
                _triangles.Add(a); _triangles.Add(c); _triangles.Add(b);
            }
        }

        /// <summary>
        /// The disc always lies in the horizontal plane through center, whatever normal is passed.
        /// </summary>
        void Fan(float3 center, float radius, int segments, float3 normal)
        {
            var start = _vertices.Count;
            _vertices.Add(center); _normals.Add(normal); _uvs.Add(new Vector2(0.5f, 0.5f));
            // The rim adds segments+1 vertices, the last repeating the first, so every triangle
            // can use i+1 without a modulo.
            for (var i = 0; i <= segments; i++)
            {
                var angle = 2f * math.PI * i / segments;
                var point = new float3(math.cos(angle), 0f, math.sin(angle));
                _vertices.Add(center + point * radius); _normals.Add(normal);
                // UVs map the unit circle onto the 0..1 square, centred at (0.5, 0.5).
                _uvs.Add(new Vector2(0.5f + 0.5f * point.x, 0.5f + 0.5f * point.z));
            }

            for (var i = 0; i < segments; i++)
                Triangle(start, start + 1 + i, start + 2 + i, normal);
        }
    }
}
