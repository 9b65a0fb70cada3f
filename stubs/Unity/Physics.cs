// Stand-in for UnityEngine's physics: Rigidbody (Unity 6 names; forces and torques gathered per
// step, centre of mass and inertia from the colliders), the colliders (box, sphere, capsule, mesh)
// with their sizes and world bounds, PhysicsMaterial, LayerMask with the project's layer names,
// Collision/ContactPoint/RaycastHit data and the Physics queries. The stepping, the queries and
// the contacts are the physics step's work (EngineLoop.StepPhysics).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    public partial class Rigidbody : Component
    {
        float m_Mass = 1f;
        Vector3? m_CenterOfMass, m_InertiaTensor;

        // What this step's AddForce/AddTorque calls gathered (Acceleration already times the mass for
        // forces; torques in Acceleration mode are kept apart since they skip the inertia). Impulses
        // and velocity changes act on the velocities at once.
        internal Vector3 m_Force, m_Torque, m_AngularAcceleration;

        public float mass
        {
            get => m_Mass;
            set => m_Mass = MathF.Max(1e-7f, value);
        }
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float maxDepenetrationVelocity { get; set; } = 1e32f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyConstraints constraints { get; set; }

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Unity moves the body there during the next physics step, interpolated for a kinematic
        /// body, but this stub writes the transform at once, the same as the setters above.
        /// </summary>
        public void MovePosition(Vector3 position) => this.position = position;
        public void MoveRotation(Quaternion rotation) => this.rotation = rotation;

        /// <summary>Local centre of mass: set, or the centre of the colliders' boxes.</summary>
        public Vector3 centerOfMass
        {
            get
            {
                // Unity works out the default centre of mass from the colliders' shapes and
                // volumes rather than from the box around them, so off-centre or mixed colliders
                // give other values here.
                if (m_CenterOfMass is Vector3 set) return set;
                Bounds box = ColliderBox(out bool has);
                return has ? box.center : Vector3.zero;
            }
            set => m_CenterOfMass = value;
        }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
        public void ResetCenterOfMass() => m_CenterOfMass = null;

        /// <summary>Diagonal inertia: set, or that of a solid box the size of the colliders (so it follows the mass).</summary>
        public Vector3 inertiaTensor
        {
            get
            {
                // Unity works out the default inertia from the real collider shapes and keeps a
                // tensor rotation, but here it is always diagonal in the body's axes. For example,
                // mass 12 and a 1×2×3 box give k = 1 and (4+9, 1+9, 1+4) = (13, 10, 5).
                if (m_InertiaTensor is Vector3 set) return set;
                Bounds box = ColliderBox(out bool has);
                Vector3 s = has ? box.size : Vector3.one;
                float k = m_Mass / 12f;
                return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
            }
            set => m_InertiaTensor = value;
        }
        public void ResetInertiaTensor() => m_InertiaTensor = null;

        /// <summary>The box (in this body's space) around its colliders, its own and its children's.</summary>
        internal Bounds ColliderBox(out bool has)
        {
            has = false;
            var box = new Bounds();
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.attachedRigidbody != this) continue;
                Bounds world = c.bounds;
                Vector3 e = world.extents;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = world.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
                    Vector3 local = Quaternion.Inverse(transform.rotation) * (corner - transform.position);
                    if (!has) { box = new Bounds(local, Vector3.zero); has = true; }
                    else box.Encapsulate(local);
                }
            }
            return box;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_Force += force; break;
                case ForceMode.Acceleration: m_Force += force * m_Mass; break;
                case ForceMode.Impulse: linearVelocity += force / m_Mass; break;
                case ForceMode.VelocityChange: linearVelocity += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            switch (mode)
            {
                case ForceMode.Force: m_Torque += torque; break;
                case ForceMode.Acceleration: m_AngularAcceleration += torque; break;
                case ForceMode.Impulse: angularVelocity += ApplyInverseInertia(torque); break;
                case ForceMode.VelocityChange: angularVelocity += torque; break;
            }
        }

        /// <summary>The force at the centre of mass plus its torque about it.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            Vector3 arm = position - worldCenterOfMass;
            switch (mode)
            {
                case ForceMode.Force: m_Force += force; m_Torque += Vector3.Cross(arm, force); break;
                case ForceMode.Acceleration: m_Force += force * m_Mass; m_Torque += Vector3.Cross(arm, force * m_Mass); break;
                case ForceMode.Impulse: linearVelocity += force / m_Mass; angularVelocity += ApplyInverseInertia(Vector3.Cross(arm, force)); break;
                case ForceMode.VelocityChange: linearVelocity += force; angularVelocity += ApplyInverseInertia(Vector3.Cross(arm, force * m_Mass)); break;
            }
        }

        /// <summary>World angular velocity change of a world torque impulse (inertia about the body's axes).</summary>
        internal Vector3 ApplyInverseInertia(Vector3 worldTorque)
        {
            Vector3 local = Quaternion.Inverse(rotation) * worldTorque;
            Vector3 i = inertiaTensor;
            local = new Vector3(i.x > 0f ? local.x / i.x : 0f, i.y > 0f ? local.y / i.y : 0f, i.z > 0f ? local.z / i.z : 0f);
            return rotation * local;
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
    }

    public partial class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { name = ""; }
        public PhysicsMaterial(string name) { this.name = name; }
        public float bounciness { get; set; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public PhysicsMaterialCombine bounceCombine { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicsMaterial sharedMaterial { get; set; }
        /// <summary>
        /// Unity's material getter clones a material that other colliders share and assigns the
        /// copy, but here a shared material is returned as it is, so edits reach every collider
        /// using it.
        /// </summary>
        public PhysicsMaterial material { get => sharedMaterial ??= new PhysicsMaterial(); set => sharedMaterial = value; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>The world axis-aligned box around the collider.</summary>
        public Bounds bounds => Renderer.TransformBounds(LocalBounds(), transform);
        internal virtual Bounds LocalBounds() => default;

        /// <summary>The bounds of the mesh beside this collider, which a new collider is sized to.</summary>
        internal Bounds? MeshBounds()
        {
            Mesh m = m_GameObject.GetComponent<MeshFilter>()?.sharedMesh;
            return m != null ? m.bounds : null;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override void OnAttached()
        {
            if (MeshBounds() is Bounds b) { center = b.center; size = b.size; }
        }
        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override void OnAttached()
        {
            if (MeshBounds() is Bounds b) { center = b.center; radius = Mathf.Max(b.extents.x, b.extents.y, b.extents.z); }
        }
        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        internal override void OnAttached()
        {
            if (MeshBounds() is not Bounds b) return;
            center = b.center;
            height = b.size.y;
            radius = Mathf.Max(b.extents.x, b.extents.z);
        }
        /// <summary>
        /// Unity's capsule has a direction that can lay it along X or Z, but this one always stands
        /// along local Y.
        /// </summary>
        internal override Bounds LocalBounds()
        {
            return new Bounds(center, new Vector3(radius * 2f, Mathf.Max(height, radius * 2f), radius * 2f));
        }
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override void OnAttached() => sharedMesh = m_GameObject.GetComponent<MeshFilter>()?.sharedMesh;
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public partial struct ContactPoint
    {
        public Vector3 point { get; internal set; }
        public Vector3 normal { get; internal set; }
    }

    /// <summary>What OnCollisionEnter/Stay/Exit receive.</summary>
    public partial class Collision
    {
        internal ContactPoint[] m_Contacts = Array.Empty<ContactPoint>();
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody { get; internal set; }
        /// <summary>
        /// Unity gives the hit rigidbody's object when there is one, and the collider's only
        /// otherwise, but here the collider's object wins, which differs for a collider on a child
        /// of its body.
        /// </summary>
        public GameObject gameObject => collider != null ? collider.gameObject : rigidbody?.gameObject;
        public Transform transform => gameObject?.transform;
        public Vector3 relativeVelocity { get; internal set; }
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public partial struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        /// <summary>
        /// Unity returns the attached rigidbody's transform when there is one, but this stub always
        /// returns the collider's own transform.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public partial struct LayerMask
    {
        // The project's layers: Unity's built-in ones and those the game names.
        static readonly string[] s_Names = new string[32];
        static LayerMask()
        {
            string[] named = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", "Track", "Wall", "Vehicle", "VehicleProxy", "Pickup", "Projectile" };
            Array.Copy(named, s_Names, named.Length);
            s_Names[30] = "Studio";
        }

        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);

        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.Raycast(origin, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => PhysicsWorld.CheckSphere(position, radius, layerMask, queryTriggerInteraction);
    }
}
