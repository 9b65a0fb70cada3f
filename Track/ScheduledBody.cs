using System;
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// A physics body that is steered by the race's schedule, for the objects the road can give you.
    /// It follows its script through a velocity that is computed, so the object keeps collision and
    /// weight while its position stays a function of the clock. A kart that hits it hard enough hands
    /// the body to the physics for a while, and it comes home afterwards if it is meant to.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class ScheduledBody : MonoBehaviour
    {
        /// <summary>
        /// Following steers by velocity; Knocked leaves the body to the physics; Returning steers
        /// it back at a limited speed.
        /// </summary>
        public enum State : byte { Following, Knocked, Returning }

        public State Mode { get; private set; }

        /// <summary>How hard a knock has to be before the object gives in, in metres a second.</summary>
        public float KnockSpeed = 2.5f;

        /// <summary>How long a knocked object is left to the physics before it comes back.</summary>
        public float KnockSeconds = 3;

        /// <summary>Whether a knocked object steers back to its script; if not, it stays with the physics.</summary>
        public bool ReturnsHome = true;

        /// <summary>The most a returning object closes on its place, in metres a second.</summary>
        public float ReturnSpeed = 3;

        private const float FollowTime = 0.1f;
        /// <summary>
        /// A scripted move longer than this in one step, in metres, is taken as a jump and snapped
        /// to.
        /// </summary>
        private const float MaxStep = 30f;

        /// <summary>Seconds the Follow turn takes to close its angle.</summary>
        public float TurnTime = 0.4f;

        private Rigidbody _body;
        private Vector3 _lastTarget;
        private bool _hasTarget;
        private float _knockedAt;

        /// <summary>How many objects have been knocked over.</summary>
        public static int KnockCount { get; private set; }

        public event Action<ScheduledBody> Knocked;

        /// <summary>
        /// Fetched on first use and then cached.
        /// </summary>
        public Rigidbody Body => _body != null ? _body : _body = GetComponent<Rigidbody>();

        /// <summary>Makes one and returns it; the caller owns the world transform afterwards.</summary>
        public static ScheduledBody Add(GameObject go, float mass, float maxSpeed, bool upright,
            PhysicsMaterial material = null)
        {
            var existing = go.GetComponent<Rigidbody>();
            // An existing Rigidbody is reused rather than a second one added.
            var body = existing != null ? existing : go.AddComponent<Rigidbody>();
            body.isKinematic = false;
            body.mass = mass;
            body.maxLinearVelocity = maxSpeed;
            body.linearDamping = 0.2f;
            body.angularDamping = 0.6f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Upright bodies can only turn about the vertical axis.
            if (upright) body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            if (material != null)
            {
                foreach (var c in go.GetComponents<Collider>()) c.sharedMaterial = material;
            }
            return go.AddComponent<ScheduledBody>();
        }

        /// <summary>Puts it where the script says, at rest.</summary>
        public void Snap(Vector3 position, Quaternion rotation)
        {
            var body = Body;
            body.position = position;
            body.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            // The next Follow measures its script velocity from here, so a snap adds no speed.
            _lastTarget = position;
            _hasTarget = true;
            Mode = State.Following;
        }

        /// <summary>
        /// Moves the body to a scripted position and rotation by the velocity that gets it there, then
        /// lets the physics have it for a moment if something pushed. The velocity is computed, so two
        /// runs agree; what a collision adds on top is the machine's.
        /// </summary>
        public void Follow(Vector3 position, Quaternion rotation)
        {
            var body = Body;
            float dt = Time.fixedDeltaTime;

            // A script that jumps (a new lap, a respawn, a seek) is not received as one enormous
            // velocity for one frame: the body is put where it goes instead.
            if (_hasTarget && (position - _lastTarget).sqrMagnitude > MaxStep * MaxStep)
            {
                Snap(position, rotation);
                return;
            }
            // The script's own velocity carries the body along its path; the pull on toTarget only
            // corrects drift.
            var scriptVelocity = _hasTarget && dt > 0 ? (position - _lastTarget) / dt : Vector3.zero;
            _lastTarget = position;
            _hasTarget = true;

            if (Mode == State.Knocked)
            {
                // Without ReturnsHome a knocked body is never steered again.
                if (!ReturnsHome) return;

                float asleep = Time.time - _knockedAt;
                if (asleep < KnockSeconds)
                {
                    // Handed back early only once it has properly stopped.
                    if (asleep < 0.6f || body.linearVelocity.sqrMagnitude > 0.8f * 0.8f) return;
                }
                Mode = State.Returning;
            }

            var toTarget = position - body.position;
            if (Mode == State.Returning)
            {
                // The pull is capped at ReturnSpeed, so a body knocked far away comes back gently;
                // within 0.3 m it follows normally again.
                body.linearVelocity = scriptVelocity + Vector3.ClampMagnitude(toTarget / 0.6f, ReturnSpeed);
                if (toTarget.sqrMagnitude < 0.3f * 0.3f) Mode = State.Following;
            }
            else
            {
                // Closes the remaining gap over 0.1 s, a stiff pull.
                body.linearVelocity = scriptVelocity + toTarget / FollowTime;
            }

            // The rotation is steered the same way, closing the remaining angle over TurnTime.
            var turn = rotation * Quaternion.Inverse(body.rotation);
            turn.ToAngleAxis(out float angle, out Vector3 axis);
            // Picks the short way round, so a 350° turn becomes -10°.
            if (angle > 180f) angle -= 360f;
            // A turn with no rotation can give a non-finite axis; then the spin is stopped.
            body.angularVelocity = float.IsFinite(axis.x) && Mathf.Abs(angle) > 0.01f
                ? axis * (angle * Mathf.Deg2Rad / TurnTime)
                : Vector3.zero;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Only collisions with another rigidbody can knock it.
            if (Mode == State.Knocked || collision.rigidbody == null) return;

            // Layer ids are looked up once on first collision; -2 marks not yet looked up.
            if (_vehicleLayer == -2)
            {
                _vehicleLayer = LayerMask.NameToLayer("Vehicle");
                _proxyLayer = LayerMask.NameToLayer("VehicleProxy");
            }
            int layer = collision.gameObject.layer;
            if (layer != _vehicleLayer && layer != _proxyLayer)
                return; // not a vehicle: the script still has it
            // Only hits faster than KnockSpeed, by default 2.5 m/s, hand it over to the physics.
            if (collision.relativeVelocity.sqrMagnitude < KnockSpeed * KnockSpeed) return;

            Mode = State.Knocked;
            _knockedAt = Time.time;
            KnockCount++;
            Knocked?.Invoke(this);
        }

        private static int _vehicleLayer = -2;
        private static int _proxyLayer = -2;
    }
}
