// Stand-in for the work of Unity's physics engine: the fixed step that integrates the rigidbodies
// (gravity, the forces and torques gathered since the last step, damping, constraints, rotation
// about the centre of mass) and the Raycast / CheckSphere queries against the box, sphere, capsule
// and mesh colliders of active objects, with layer masks and triggers, skipping a collider that
// holds the ray's origin. Each mesh collider keeps its world triangles in a grid on the ground
// plane, so that a ray looks only at the few triangles under it; a collider's world shape is kept
// until a transform it hangs from changes (its own, and up to its rigidbody's). Contacts: the box
// colliders of moving bodies are pushed out of the boxes and mesh triangles they overlap (the
// axis of least overlap), lose their speed into them, and OnCollisionEnter/Stay are sent; a body
// resting on what it touches sleeps until something moves it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        static partial void StepPhysics(float dt) => PhysicsWorld.Step(dt);
        static partial void ResetPhysics()
        {
            Physics.gravity = new Vector3(0f, -9.81f, 0f);
            PhysicsWorld.s_Touching.Clear();
        }
    }

    public partial class Rigidbody
    {
        internal int m_LiveIndex = -1;
        // Seconds at rest; asleep from PhysicsWorld.SleepAfter.
        internal float m_Still;
        public float maxAngularVelocity { get; set; } = 50f;

        internal override void OnEnabled()
        {
            PhysicsWorld.Add(PhysicsWorld.s_Bodies, this, ref m_LiveIndex);
            // The colliders below this body move with it from now on.
            foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.m_Shape = null;
        }
        internal override void OnDisabled() => PhysicsWorld.Remove(PhysicsWorld.s_Bodies, ref m_LiveIndex);

        /// <summary>One fixed step: velocities from the gathered forces, then the pose.</summary>
        internal void Integrate(float dt)
        {
            if (m_Still >= PhysicsWorld.SleepAfter)
            {
                // Asleep until pushed, given a speed or moved by a contact.
                if (m_Force == Vector3.zero && m_Torque == Vector3.zero && m_AngularAcceleration == Vector3.zero
                    && linearVelocity == Vector3.zero && angularVelocity == Vector3.zero) return;
                m_Still = 0f;
            }
            if (!isKinematic)
            {
                Vector3 v = linearVelocity + (m_Force / mass + (useGravity ? Physics.gravity : Vector3.zero)) * dt;
                Vector3 w = angularVelocity + (ApplyInverseInertia(m_Torque) + m_AngularAcceleration) * dt;
                v *= MathF.Max(0f, 1f - linearDamping * dt);
                w *= MathF.Max(0f, 1f - angularDamping * dt);
                RigidbodyConstraints c = constraints;
                if (c != RigidbodyConstraints.None)
                {
                    v = new Vector3((c & RigidbodyConstraints.FreezePositionX) != 0 ? 0f : v.x,
                        (c & RigidbodyConstraints.FreezePositionY) != 0 ? 0f : v.y, (c & RigidbodyConstraints.FreezePositionZ) != 0 ? 0f : v.z);
                    w = new Vector3((c & RigidbodyConstraints.FreezeRotationX) != 0 ? 0f : w.x,
                        (c & RigidbodyConstraints.FreezeRotationY) != 0 ? 0f : w.y, (c & RigidbodyConstraints.FreezeRotationZ) != 0 ? 0f : w.z);
                }
                v = Vector3.ClampMagnitude(v, maxLinearVelocity);
                w = Vector3.ClampMagnitude(w, maxAngularVelocity);
                linearVelocity = v;
                angularVelocity = w;

                // The centre of mass travels; the body turns about it.
                Vector3 com = centerOfMass;
                Quaternion rotation = transform.rotation;
                Vector3 centre = transform.position + rotation * com + v * dt;
                float angle = w.magnitude * dt;
                if (angle > 1e-7f) rotation = (Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w / w.magnitude) * rotation).normalized;
                transform.SetPositionAndRotation(centre - rotation * com, rotation);
            }
            m_Force = m_Torque = m_AngularAcceleration = Vector3.zero;
        }
    }

    public partial class Collider
    {
        internal int m_LiveIndex = -1;
        // The world shape as last measured, null until a query needs it (or when it must be remeasured).
        internal PhysicsWorld.Shape m_Shape;

        internal override void OnEnabled()
        {
            m_Shape = null;
            PhysicsWorld.Add(PhysicsWorld.s_Colliders, this, ref m_LiveIndex);
        }
        internal override void OnDisabled() => PhysicsWorld.Remove(PhysicsWorld.s_Colliders, ref m_LiveIndex);
    }

    public static partial class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;
    }

    internal static class PhysicsWorld
    {
        internal static readonly List<Rigidbody> s_Bodies = new();
        internal static readonly List<Collider> s_Colliders = new();
        static int s_Query;

        internal static void Add<T>(List<T> list, T item, ref int index)
        {
            if (index >= 0) return;
            index = list.Count;
            list.Add(item);
        }

        internal static void Remove<T>(List<T> list, ref int index) where T : Component
        {
            if (index < 0) return;
            // The last one takes the freed place.
            T last = list[list.Count - 1];
            list[index] = last;
            if (last is Rigidbody b) b.m_LiveIndex = index; else (last as Collider).m_LiveIndex = index;
            list.RemoveAt(list.Count - 1);
            index = -1;
        }

        internal static void Step(float dt)
        {
            Rigidbody[] bodies = s_Bodies.ToArray();
            foreach (Rigidbody body in bodies)
                if (body) body.Integrate(dt);
            Contacts(bodies, dt);
        }

        // The pairs in contact at the last step, to tell OnCollisionEnter from OnCollisionStay.
        internal static HashSet<(Collider, Collider)> s_Touching = new(), s_TouchingNow = new();
        // Closer than this, two colliders count as touching though not overlapping.
        const float ContactMargin = 0.02f;
        // Seconds at rest before a body sleeps.
        internal const float SleepAfter = 1f;

        static void Contacts(Rigidbody[] bodies, float dt)
        {
            var reports = new List<(GameObject to, string message, Collision collision)>();
            var touched = new HashSet<Rigidbody>();
            s_TouchingNow.Clear();
            foreach (Rigidbody body in bodies)
            {
                if (!body || body.isKinematic || body.m_Still >= SleepAfter) continue;
                // Only a moving body's own box colliders get contacts, and only against boxes and
                // mesh triangles: Penetration gives no contact for a sphere or capsule. Unity
                // collides every pair of solid colliders, spheres and capsules included.
                foreach (BoxCollider box in body.GetComponentsInChildren<BoxCollider>())
                {
                    if (!box.enabled || box.isTrigger || box.attachedRigidbody != body) continue;
                    Shape mine = ShapeOf(box);
                    for (int i = 0; i < s_Colliders.Count; i++)
                    {
                        Collider other = s_Colliders[i];
                        // Layers play no part in contacts here. Unity skips pairs whose layers are
                        // set to ignore each other in its layer collision matrix, and pairs passed
                        // to Physics.IgnoreCollision.
                        if (other == box || !other.enabled || other.isTrigger) continue;
                        Shape theirs = ShapeOf(other);
                        Rigidbody otherBody = theirs.Body;
                        if (otherBody == body || !Overlap(mine.Bounds, theirs.Bounds, ContactMargin)) continue;
                        bool dynamic = otherBody != null && !otherBody.isKinematic;
                        // A pair of moving boxes is met from both sides: handled once.
                        if (dynamic && other is BoxCollider && s_TouchingNow.Contains((other, box))) continue;
                        if (!theirs.Penetration(mine, ++s_Query, out float depth, out Vector3 normal)) continue;

                        Vector3 point = mine.Deepest(normal);
                        Vector3 relative = body.linearVelocity - (otherBody != null ? otherBody.linearVelocity : Vector3.zero);
                        Separate(body, dynamic ? otherBody : null, normal, depth, dt);
                        mine = ShapeOf(box);
                        touched.Add(body);
                        if (dynamic) touched.Add(otherBody);
                        bool enter = !s_Touching.Contains((box, other));
                        s_TouchingNow.Add((box, other));
                        s_TouchingNow.Add((other, box));
                        string message = enter ? "OnCollisionEnter" : "OnCollisionStay";
                        reports.Add((body.gameObject, message, Report(other, otherBody, relative, point, normal)));
                        reports.Add((otherBody != null ? otherBody.gameObject : other.gameObject, message, Report(box, body, -relative, point, -normal)));
                    }
                }
            }
            // A body resting on what it touches falls asleep, as in Unity, until something moves it.
            foreach (Rigidbody body in bodies)
            {
                if (!body || body.isKinematic || body.m_Still >= SleepAfter) continue;
                bool still = touched.Contains(body) && body.linearVelocity.sqrMagnitude < 0.01f && body.angularVelocity.sqrMagnitude < 0.01f;
                body.m_Still = still ? body.m_Still + dt : 0f;
                if (body.m_Still >= SleepAfter) body.linearVelocity = body.angularVelocity = Vector3.zero;
            }
            (s_Touching, s_TouchingNow) = (s_TouchingNow, s_Touching);
            // Only Enter and Stay messages are sent. A pair that stops touching simply drops out
            // of the sets in the swap above, with no OnCollisionExit, which Unity does send.
            foreach (var (to, message, collision) in reports)
                if (to)
                    foreach (MonoBehaviour script in to.GetComponents<MonoBehaviour>()) script.CallMessage(message, collision);
        }

        static bool Overlap(Bounds a, Bounds b, float margin) =>
            a.min.x <= b.max.x + margin && b.min.x <= a.max.x + margin && a.min.y <= b.max.y + margin
            && b.min.y <= a.max.y + margin && a.min.z <= b.max.z + margin && b.min.z <= a.max.z + margin;

        static Collision Report(Collider other, Rigidbody otherBody, Vector3 relative, Vector3 point, Vector3 normal) => new Collision
        {
            collider = other,
            rigidbody = otherBody,
            relativeVelocity = relative,
            m_Contacts = new[] { new ContactPoint { point = point, normal = normal } },
        };

        /// <summary>Moves the body (and the other, when it moves too, by the inverse masses) out along the normal and takes away their closing speed, also when just touching.</summary>
        static void Separate(Rigidbody body, Rigidbody other, Vector3 normal, float depth, float dt)
        {
            float share = other == null ? 1f : other.mass / (body.mass + other.mass);
            float push = Mathf.Clamp(depth, 0f, MathF.Max(body.maxDepenetrationVelocity * dt, 0.01f));
            body.transform.position += normal * (push * share);
            if (other != null) other.transform.position -= normal * (push * (1f - share));
            float closing = Vector3.Dot(body.linearVelocity - (other != null ? other.linearVelocity : Vector3.zero), normal);
            if (closing >= 0f) return;
            // Inelastic along the normal: the closing speed is shared out by mass.
            body.linearVelocity -= normal * (closing * share);
            if (other != null) other.linearVelocity += normal * (closing * (1f - share));
        }

        static bool Wanted(Collider c, int layerMask, QueryTriggerInteraction triggers)
        {
            if (!c.enabled || (layerMask & (1 << c.m_GameObject.m_Layer)) == 0) return false;
            return !c.isTrigger || triggers == QueryTriggerInteraction.Collide
                || (triggers == QueryTriggerInteraction.UseGlobal && Physics.queriesHitTriggers);
        }

        /// <summary>The collider's world shape, measured again when a transform it hangs from changed (up to its body).</summary>
        static Shape ShapeOf(Collider c)
        {
            Shape shape = c.m_Shape;
            if (shape != null && ReferenceEquals(shape.Source, Source(c)) && shape.Matches()) return shape;
            return c.m_Shape = new Shape(c, c.transform.localToWorldMatrix);
        }

        static object Source(Collider c) => c is MeshCollider mc ? mc.sharedMesh : null;

        internal static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction triggers)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return false;
            float best = maxDistance;
            bool found = false;
            s_Query++;
            foreach (Collider c in s_Colliders)
            {
                if (!Wanted(c, layerMask, triggers)) continue;
                Shape shape = ShapeOf(c);
                if (!shape.MayHit(origin, d, best) || shape.Holds(origin)) continue;
                if (shape.Hit(origin, d, best, s_Query, out float t, out Vector3 normal))
                {
                    best = t;
                    found = true;
                    hitInfo = new RaycastHit { point = origin + d * t, normal = normal, distance = t, collider = c };
                }
            }
            return found;
        }

        internal static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction triggers)
        {
            s_Query++;
            foreach (Collider c in s_Colliders)
            {
                if (!Wanted(c, layerMask, triggers)) continue;
                Shape shape = ShapeOf(c);
                if (shape.Bounds.SqrDistance(position) <= radius * radius && shape.Touches(position, radius, s_Query)) return true;
            }
            return false;
        }

        /// <summary>A collider in world space: a box, a sphere, a capsule or a grid of triangles.</summary>
        internal sealed class Shape
        {
            internal readonly Rigidbody Body;
            internal readonly Matrix4x4 Matrix;
            internal readonly object Source;
            internal readonly Bounds Bounds;

            readonly int m_Kind; // 0 box, 1 sphere, 2 capsule, 3 mesh
            readonly Matrix4x4 m_ToLocal;
            readonly Bounds m_Box;
            readonly Quaternion m_Rotation;
            readonly Vector3 m_A, m_B;
            readonly float m_Radius;
            readonly MeshGrid m_Grid;
            // A box's corners and axes in world space, for the contacts.
            internal readonly Vector3[] Corners, Axes;

            internal Shape(Collider c, Matrix4x4 m)
            {
                Matrix = m;
                Body = c.attachedRigidbody;
                Source = PhysicsWorld.Source(c);
                Transform t = c.transform;
                var poses = new List<(Transform, Vector3, Quaternion, Vector3, Transform)>();
                for (Transform x = t; x != null && (poses.Count == 0 || (Body != null && x != Body.transform.m_Parent)); x = x.m_Parent)
                    poses.Add((x, x.m_LocalPosition, x.m_LocalRotation, x.m_LocalScale, x.m_Parent));
                m_Poses = poses.ToArray();
                m_Rotation = t.rotation;
                Vector3 s = t.lossyScale;
                float scale = MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
                switch (c)
                {
                    case SphereCollider sphere:
                        m_Kind = 1;
                        m_A = m.MultiplyPoint3x4(sphere.center);
                        m_Radius = sphere.radius * scale;
                        Bounds = new Bounds(m_A, Vector3.one * (2f * m_Radius));
                        break;
                    case CapsuleCollider capsule:
                        // Upright: along the collider's local Y, as the game's capsules are.
                        m_Kind = 2;
                        // The collider's direction setting is never read, so the capsule always
                        // runs along local Y. Unity follows CapsuleCollider.direction, which may
                        // be X, Y or Z.
                        m_Radius = capsule.radius * MathF.Max(MathF.Abs(s.x), MathF.Abs(s.z));
                        float half = MathF.Max(0f, capsule.height * MathF.Abs(s.y) * 0.5f - m_Radius);
                        Vector3 centre = m.MultiplyPoint3x4(capsule.center), axis = m_Rotation * Vector3.up;
                        m_A = centre - axis * half;
                        m_B = centre + axis * half;
                        Bounds = new Bounds((m_A + m_B) * 0.5f, Vector3.Max(m_B - m_A, m_A - m_B) + Vector3.one * (2f * m_Radius));
                        break;
                    case MeshCollider mesh:
                        // The mesh is always treated as a set of bare triangles, and the convex
                        // setting is never read. Unity collides a convex MeshCollider as its
                        // convex hull, so it counts as solid inside.
                        m_Kind = 3;
                        m_Grid = new MeshGrid(mesh.sharedMesh, m);
                        Bounds = m_Grid.Bounds;
                        break;
                    default:
                        m_Kind = 0;
                        m_Box = c.LocalBounds();
                        m_ToLocal = m.inverse;
                        Bounds = c.bounds;
                        Corners = new Vector3[8];
                        for (int i = 0; i < 8; i++)
                            Corners[i] = m.MultiplyPoint3x4(m_Box.center + Vector3.Scale(m_Box.extents,
                                new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f)));
                        Axes = new[] { m_Rotation * Vector3.right, m_Rotation * Vector3.up, m_Rotation * Vector3.forward };
                        break;
                }
            }

            /// <summary>The local poses it was measured with: its own, and up to its body's when it moves with one.</summary>
            readonly (Transform t, Vector3 position, Quaternion rotation, Vector3 scale, Transform parent)[] m_Poses;

            internal bool Matches()
            {
                foreach (var (t, position, rotation, scale, parent) in m_Poses)
                    if (!t.m_LocalPosition.Equals(position) || !t.m_LocalRotation.Equals(rotation) || !t.m_LocalScale.Equals(scale)
                        || !ReferenceEquals(t.m_Parent, parent)) return false;
                return true;
            }

            /// <summary>Whether the ray's stretch [0, length] meets the world bounds (slabs).</summary>
            internal bool MayHit(Vector3 o, Vector3 d, float length) => Slabs(Bounds, o, d, length, out _, out _, out _);

            internal bool Holds(Vector3 p)
            {
                switch (m_Kind)
                {
                    case 0: return Inside(m_Box, m_ToLocal.MultiplyPoint3x4(p));
                    case 1: return (p - m_A).sqrMagnitude < m_Radius * m_Radius;
                    case 2: return (p - Closest(m_A, m_B, p)).sqrMagnitude < m_Radius * m_Radius;
                    default: return false;
                }
            }

            internal bool Hit(Vector3 o, Vector3 d, float length, int query, out float t, out Vector3 normal)
            {
                normal = Vector3.zero;
                switch (m_Kind)
                {
                    case 0:
                        // The ray in the box's space keeps its parameter (an affine map).
                        if (!Slabs(m_Box, m_ToLocal.MultiplyPoint3x4(o), m_ToLocal.MultiplyVector(d), length, out t, out _, out int axis))
                            return false;
                        Vector3 local = Vector3.zero;
                        local[axis] = -MathF.Sign(m_ToLocal.MultiplyVector(d)[axis]);
                        normal = (m_Rotation * local).normalized;
                        return true;
                    case 1:
                        t = SphereHit(o, d, m_A, m_Radius);
                        if (t < 0f || t > length) return false;
                        normal = (o + d * t - m_A).normalized;
                        return true;
                    case 2:
                        t = CapsuleHit(o, d, m_A, m_B, m_Radius);
                        if (t < 0f || t > length) return false;
                        Vector3 at = o + d * t;
                        normal = (at - Closest(m_A, m_B, at)).normalized;
                        return true;
                    default:
                        return m_Grid.Raycast(o, d, length, query, out t, out normal);
                }
            }

            /// <summary>How deep a box sits in this shape (down to -ContactMargin when just apart), and the normal pushing it out.</summary>
            internal bool Penetration(Shape box, int query, out float depth, out Vector3 normal)
            {
                depth = 0f;
                normal = Vector3.zero;
                if (m_Kind == 0) return Sat(box.Corners, box.Axes, Corners, Axes, out depth, out normal);
                return m_Kind == 3 && m_Grid.Penetration(box, query, out depth, out normal);
            }

            /// <summary>The box corner furthest into the normal's opposite side.</summary>
            internal Vector3 Deepest(Vector3 normal)
            {
                Vector3 best = Corners[0];
                foreach (Vector3 c in Corners)
                    if (Vector3.Dot(c, normal) < Vector3.Dot(best, normal)) best = c;
                return best;
            }

            internal bool Touches(Vector3 p, float r, int query)
            {
                switch (m_Kind)
                {
                    case 0:
                        // Nearest point of the box, measured back in world space.
                        Vector3 local = m_ToLocal.MultiplyPoint3x4(p);
                        Vector3 near = Vector3.Min(Vector3.Max(local, m_Box.min), m_Box.max);
                        return (Matrix.MultiplyPoint3x4(near) - p).sqrMagnitude <= r * r;
                    case 1: return (p - m_A).sqrMagnitude <= (r + m_Radius) * (r + m_Radius);
                    case 2: return (p - Closest(m_A, m_B, p)).sqrMagnitude <= (r + m_Radius) * (r + m_Radius);
                    default: return m_Grid.Touches(p, r, query);
                }
            }
        }

        static bool Inside(Bounds b, Vector3 p) => p.x > b.min.x && p.x < b.max.x && p.y > b.min.y && p.y < b.max.y && p.z > b.min.z && p.z < b.max.z;

        /// <summary>Ray (o + d·t, t in [0, length]) against a box: entry, exit and the axis entered through.</summary>
        internal static bool Slabs(Bounds b, Vector3 o, Vector3 d, float length, out float enter, out float exit, out int axis)
        {
            enter = 0f;
            exit = length;
            axis = 0;
            Vector3 min = b.min, max = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < min[i] || o[i] > max[i]) return false;
                    continue;
                }
                float t0 = (min[i] - o[i]) / d[i], t1 = (max[i] - o[i]) / d[i];
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter) { enter = t0; axis = i; }
                if (t1 < exit) exit = t1;
                if (enter > exit) return false;
            }
            return true;
        }

        static float SphereHit(Vector3 o, Vector3 d, Vector3 c, float r)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), h = b * b - (oc.sqrMagnitude - r * r);
            return h < 0f ? -1f : -b - MathF.Sqrt(h);
        }

        static float CapsuleHit(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r)
        {
            Vector3 ba = b - a, oa = o - a;
            float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa);
            float k = baba - bard * bard;
            if (k > 1e-9f)
            {
                float half = baba * Vector3.Dot(d, oa) - baoa * bard;
                float c = baba * Vector3.Dot(oa, oa) - baoa * baoa - r * r * baba;
                float h = half * half - k * c;
                if (h < 0f) return -1f;
                float t = (-half - MathF.Sqrt(h)) / k;
                float y = baoa + t * bard;
                if (y > 0f && y < baba) return t;
            }
            // Past the ends (or along the axis): the end spheres.
            float ta = SphereHit(o, d, a, r), tb = SphereHit(o, d, b, r);
            return ta < 0f ? tb : tb < 0f ? ta : MathF.Min(ta, tb);
        }

        static Vector3 Closest(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            return len < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / len);
        }

        /// <summary>
        /// Separating axes between a box and a convex set of points (a box or a triangle): the
        /// faces' normals and the crossings of their edges. The least overlap gives the depth and
        /// the normal, turned from the other's centre toward the box's.
        /// </summary>
        internal static bool Sat(Vector3[] box, Vector3[] boxAxes, Vector3[] other, Vector3[] otherEdges, out float depth, out Vector3 normal)
        {
            depth = float.MaxValue;
            normal = Vector3.zero;
            Span<Vector3> axes = stackalloc Vector3[16];
            int n = 0;
            foreach (Vector3 a in boxAxes) axes[n++] = a;
            if (other.Length == 3) axes[n++] = Vector3.Cross(otherEdges[0], otherEdges[1]);
            else foreach (Vector3 a in otherEdges) axes[n++] = a;
            foreach (Vector3 a in boxAxes)
                foreach (Vector3 e in otherEdges)
                    if (n < axes.Length) axes[n++] = Vector3.Cross(a, e);
            for (int i = 0; i < n; i++)
            {
                float length = axes[i].magnitude;
                if (length < 1e-6f) continue;
                Vector3 axis = axes[i] / length;
                Project(box, axis, out float boxMin, out float boxMax);
                Project(other, axis, out float otherMin, out float otherMax);
                float overlap = MathF.Min(boxMax - otherMin, otherMax - boxMin);
                if (overlap <= -ContactMargin) return false;
                if (overlap < depth)
                {
                    depth = overlap;
                    normal = boxMax - otherMin < otherMax - boxMin ? -axis : axis;
                }
            }
            return n > 0;
        }

        static void Project(Vector3[] points, Vector3 axis, out float min, out float max)
        {
            min = max = Vector3.Dot(points[0], axis);
            for (int i = 1; i < points.Length; i++)
            {
                float d = Vector3.Dot(points[i], axis);
                if (d < min) min = d; else if (d > max) max = d;
            }
        }

        /// <summary>A mesh's world triangles, listed per square cell of a grid laid on the ground plane (x, z).</summary>
        internal sealed class MeshGrid
        {
            internal readonly Bounds Bounds;
            readonly Vector3[] m_Vertices;
            readonly int[] m_Triangles;
            readonly int[] m_Seen;
            readonly float m_Cell, m_X, m_Z;
            readonly int m_Nx, m_Nz;
            readonly int[] m_Start, m_Items;

            internal MeshGrid(Mesh mesh, Matrix4x4 m)
            {
                m_Vertices = mesh != null ? mesh.vertices : Array.Empty<Vector3>();
                m_Triangles = mesh != null ? mesh.triangles : Array.Empty<int>();
                for (int i = 0; i < m_Vertices.Length; i++) m_Vertices[i] = m.MultiplyPoint3x4(m_Vertices[i]);
                int count = m_Triangles.Length / 3;
                m_Seen = new int[count];
                if (m_Vertices.Length == 0) { m_Cell = 1f; m_Nx = m_Nz = 1; m_Start = new int[2]; m_Items = Array.Empty<int>(); return; }
                Bounds = new Bounds(m_Vertices[0], Vector3.zero);
                foreach (Vector3 v in m_Vertices) Bounds.Encapsulate(v);
                Bounds.extents += Vector3.one * 0.01f;
                // Cells of 4 m at least, and no more than about a quarter million of them.
                Vector3 size = Bounds.size;
                m_Cell = MathF.Max(4f, MathF.Sqrt(size.x * size.z / 250000f));
                m_X = Bounds.min.x;
                m_Z = Bounds.min.z;
                m_Nx = Math.Max(1, (int)MathF.Ceiling(size.x / m_Cell));
                m_Nz = Math.Max(1, (int)MathF.Ceiling(size.z / m_Cell));
                // Two passes: count each cell's triangles, then list them.
                m_Start = new int[m_Nx * m_Nz + 1];
                for (int pass = 0; pass < 2; pass++)
                {
                    int[] fill = pass == 1 ? (int[])m_Start.Clone() : null;
                    if (pass == 1) m_Items = new int[m_Start[m_Start.Length - 1]];
                    for (int tri = 0; tri < count; tri++)
                    {
                        Vector3 a = m_Vertices[m_Triangles[tri * 3]], b = m_Vertices[m_Triangles[tri * 3 + 1]], c = m_Vertices[m_Triangles[tri * 3 + 2]];
                        Cells(MathF.Min(a.x, MathF.Min(b.x, c.x)), MathF.Min(a.z, MathF.Min(b.z, c.z)),
                            MathF.Max(a.x, MathF.Max(b.x, c.x)), MathF.Max(a.z, MathF.Max(b.z, c.z)), out int x0, out int z0, out int x1, out int z1);
                        for (int z = z0; z <= z1; z++)
                            for (int x = x0; x <= x1; x++)
                                if (pass == 0) m_Start[z * m_Nx + x + 1]++; else m_Items[fill[z * m_Nx + x]++] = tri;
                    }
                    if (pass == 0)
                        for (int i = 1; i < m_Start.Length; i++) m_Start[i] += m_Start[i - 1];
                }
            }

            void Cells(float minX, float minZ, float maxX, float maxZ, out int x0, out int z0, out int x1, out int z1)
            {
                x0 = Math.Clamp((int)MathF.Floor((minX - m_X) / m_Cell), 0, m_Nx - 1);
                z0 = Math.Clamp((int)MathF.Floor((minZ - m_Z) / m_Cell), 0, m_Nz - 1);
                x1 = Math.Clamp((int)MathF.Floor((maxX - m_X) / m_Cell), 0, m_Nx - 1);
                z1 = Math.Clamp((int)MathF.Floor((maxZ - m_Z) / m_Cell), 0, m_Nz - 1);
            }

            /// <summary>Walks the cells the ray crosses, in order, and stops at the first cell that holds a hit.</summary>
            internal bool Raycast(Vector3 o, Vector3 d, float length, int query, out float best, out Vector3 normal)
            {
                best = length;
                normal = Vector3.zero;
                if (!Slabs(Bounds, o, d, length, out float enter, out float exit, out _)) return false;
                Vector3 p = o + d * enter;
                int x = Math.Clamp((int)MathF.Floor((p.x - m_X) / m_Cell), 0, m_Nx - 1);
                int z = Math.Clamp((int)MathF.Floor((p.z - m_Z) / m_Cell), 0, m_Nz - 1);
                int sx = d.x > 0f ? 1 : -1, sz = d.z > 0f ? 1 : -1;
                float nextX = MathF.Abs(d.x) < 1e-9f ? float.MaxValue : (m_X + (x + (sx > 0 ? 1 : 0)) * m_Cell - o.x) / d.x;
                float nextZ = MathF.Abs(d.z) < 1e-9f ? float.MaxValue : (m_Z + (z + (sz > 0 ? 1 : 0)) * m_Cell - o.z) / d.z;
                float stepX = MathF.Abs(d.x) < 1e-9f ? float.MaxValue : m_Cell / MathF.Abs(d.x);
                float stepZ = MathF.Abs(d.z) < 1e-9f ? float.MaxValue : m_Cell / MathF.Abs(d.z);
                bool found = false;
                while (true)
                {
                    int cell = z * m_Nx + x;
                    for (int i = m_Start[cell]; i < m_Start[cell + 1]; i++)
                    {
                        int tri = m_Items[i];
                        if (m_Seen[tri] == query) continue;
                        m_Seen[tri] = query;
                        if (TriangleHit(o, d, tri, best, out float t, out Vector3 n))
                        {
                            best = t;
                            normal = n;
                            found = true;
                        }
                    }
                    float leave = MathF.Min(nextX, nextZ);
                    if ((found && best <= leave) || leave > exit) return found;
                    if (nextX < nextZ) { x += sx; nextX += stepX; } else { z += sz; nextZ += stepZ; }
                    if (x < 0 || x >= m_Nx || z < 0 || z >= m_Nz) return found;
                }
            }

            /// <summary>Both faces count; the normal faces the ray's origin.</summary>
            bool TriangleHit(Vector3 o, Vector3 d, int tri, float length, out float t, out Vector3 normal)
            {
                t = 0f;
                normal = Vector3.zero;
                Vector3 a = m_Vertices[m_Triangles[tri * 3]];
                Vector3 e1 = m_Vertices[m_Triangles[tri * 3 + 1]] - a, e2 = m_Vertices[m_Triangles[tri * 3 + 2]] - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (MathF.Abs(det) < 1e-12f) return false;
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) return false;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(d, q) * inv;
                if (v < 0f || u + v > 1f) return false;
                t = Vector3.Dot(e2, q) * inv;
                if (t < 0f || t > length) return false;
                normal = Vector3.Cross(e1, e2).normalized;
                // Back faces count too, with the normal turned toward the ray's origin. Unity
                // skips a mesh triangle's back face by default, since Physics.queriesHitBackfaces
                // is false.
                if (Vector3.Dot(normal, d) > 0f) normal = -normal;
                return true;
            }

            internal bool Touches(Vector3 c, float r, int query)
            {
                Cells(c.x - r, c.z - r, c.x + r, c.z + r, out int x0, out int z0, out int x1, out int z1);
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                    {
                        int cell = z * m_Nx + x;
                        for (int i = m_Start[cell]; i < m_Start[cell + 1]; i++)
                        {
                            int tri = m_Items[i];
                            if (m_Seen[tri] == query) continue;
                            m_Seen[tri] = query;
                            Vector3 a = m_Vertices[m_Triangles[tri * 3]], b = m_Vertices[m_Triangles[tri * 3 + 1]], e = m_Vertices[m_Triangles[tri * 3 + 2]];
                            if ((NearestOnTriangle(c, a, b, e) - c).sqrMagnitude <= r * r) return true;
                        }
                    }
                return false;
            }

            /// <summary>The deepest of the triangles the box overlaps (or nearly touches).</summary>
            internal bool Penetration(Shape box, int query, out float depth, out Vector3 normal)
            {
                depth = -ContactMargin;
                normal = Vector3.zero;
                bool found = false;
                Bounds b = box.Bounds;
                Cells(b.min.x, b.min.z, b.max.x, b.max.z, out int x0, out int z0, out int x1, out int z1);
                var corners = new Vector3[3];
                var edges = new Vector3[3];
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                    {
                        int cell = z * m_Nx + x;
                        for (int i = m_Start[cell]; i < m_Start[cell + 1]; i++)
                        {
                            int tri = m_Items[i];
                            if (m_Seen[tri] == query) continue;
                            m_Seen[tri] = query;
                            for (int k = 0; k < 3; k++) corners[k] = m_Vertices[m_Triangles[tri * 3 + k]];
                            for (int k = 0; k < 3; k++) edges[k] = corners[(k + 1) % 3] - corners[k];
                            if (Sat(box.Corners, box.Axes, corners, edges, out float d, out Vector3 n) && d > depth)
                            {
                                depth = d;
                                normal = n;
                                found = true;
                            }
                        }
                    }
                return found;
            }

            /// <summary>The triangle's point nearest p (by its regions: corners, edges, face).</summary>
            static Vector3 NearestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
            {
                Vector3 ab = b - a, ac = c - a, ap = p - a;
                float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
                if (d1 <= 0f && d2 <= 0f) return a;
                Vector3 bp = p - b;
                float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
                if (d3 >= 0f && d4 <= d3) return b;
                float vc = d1 * d4 - d3 * d2;
                if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
                Vector3 cp = p - c;
                float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
                if (d6 >= 0f && d5 <= d6) return c;
                float vb = d5 * d2 - d1 * d6;
                if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
                float va = d3 * d6 - d5 * d4;
                if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
                float denom = 1f / (va + vb + vc);
                return a + ab * (vb * denom) + ac * (vc * denom);
            }
        }
    }
}
