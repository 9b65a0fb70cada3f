using System.Collections.Generic;
using System.Linq;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Vehicles
{
    /// <summary>
    /// One rigid body, one suspension ray per wheel and a tuning layer.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class RaycastCarController : MonoBehaviour, IConfigurableVehicle, IVehicle, ISuspensionView, IRemoteVehicle, ITopSpeedTunable, IHumanDriven
    {
        const float EarthGravity = 9.81f;
        const float LowGravityHoldHeight = 2.5f;

        [Header("Suspension")]
        [SerializeField, Tooltip("Course du ressort, en mètres.")] float _suspensionTravel = 0.35f;
        [SerializeField, Range(0.1f, 0.6f), Tooltip("Enfoncement à l'arrêt (part de la course).")] float _staticCompression = 0.3f;
        [SerializeField, Range(0.1f, 1f), Tooltip("Amortissement (1 = critique, sans rebond).")] float _dampingRatio = 0.4f;

        [Header("Pneus")]
        [SerializeField, Range(0.1f, 1f), Tooltip("Part du glissement latéral corrigée à chaque pas.")] float _tireGrip = 0.6f;
        [SerializeField, Tooltip("Angle de travers en dérapage, en degrés, contre-braqué et à fond vers l'intérieur (le volant le fait varier).")] Vector2 _driftSlipRange = new Vector2(10f, 34f);
        [SerializeField, Tooltip("Vitesse à laquelle la trajectoire se recale sur le nez quand un choc met la voiture trop en travers, en degrés par seconde.")] float _driftCarry = 140f;
        [SerializeField, Range(0.2f, 1f), Tooltip("Adhérence dans la terre (multiplicateur).")] float _offRoadGrip = 0.6f;
        [SerializeField, Tooltip("Durée du redressement affiché à la sortie d'un dérapage (la carrosserie rattrape l'axe de la voiture), en secondes.")] float _driftExitSeconds = 0.45f;
        [SerializeField, Tooltip("Accélération latérale maximale, en m/s², pour une adhérence nulle et maximale de la voiture.")] Vector2 _maxLateralAcceleration = new Vector2(16f, 24f);

        [Header("Direction")]
        [SerializeField, Tooltip("Braquage maximal à l'arrêt, en degrés.")] float _lowSpeedSteer = 34f;
        [SerializeField, Tooltip("Braquage maximal à pleine vitesse, en degrés.")] float _highSpeedSteer = 7f;
        [SerializeField, Tooltip("Vitesse de rotation du volant (pleine course par seconde).")] float _steerSpeed = 5f;

        [Header("Moteur et freins")]
        [SerializeField, Tooltip("Décélération au freinage, en m/s².")] float _brakeDeceleration = 16f;
        [SerializeField, Tooltip("Ralentissement en roue libre, en m/s².")] float _coastDeceleration = 2.5f;
        [SerializeField, Tooltip("Traînée : décélération = k × v².")] float _airDrag = 0.0012f;
        [SerializeField, Range(0.1f, 0.6f), Tooltip("Vitesse maximale en marche arrière (part de la vitesse de pointe).")] float _reverseSpeed = 0.3f;

        [Header("Turbo")]
        [SerializeField, Tooltip("Accélération ajoutée pendant un turbo, en m/s².")] float _boostAcceleration = 14f;
        [SerializeField, Tooltip("Vitesse de pointe en plus pendant un turbo.")] float _boostSpeedBonus = 0.25f;

        [Header("Murs")]
        [SerializeField, Range(0f, 90f), Tooltip("Angle d'impact (degrés) jusqu'auquel la voiture glisse le long du mur au lieu de s'y planter.")] float _wallGlanceAngle = 70f;
        [SerializeField, Tooltip("Vitesse gardée au choc, rasant puis à l'angle limite (part de la vitesse le long du mur).")] Vector2 _wallGlanceKeep = new Vector2(0.95f, 0.75f);

        [Header("Air et stabilité")]
        [SerializeField, Tooltip("Appui : accélération vers le sol = k × v².")] float _downforce = 0.004f;
        [SerializeField, Tooltip("Gravité supplémentaire en l'air (atterrissages francs).")] float _airGravity = 0.6f;
        [SerializeField, Tooltip("Force de redressement en l'air.")] float _airRighting = 6f;
        [SerializeField, Tooltip("Retournée depuis cette durée : remise sur la piste.")] float _upsideDownDelay = 1.5f;

        readonly DriftModel _drift = new DriftModel();
        readonly List<Wheel> _wheels = new List<Wheel>();
        Rigidbody _body;
        CarDefinition _car;
        IDriverInputSource _input;
        VehicleState _state;
        float _steer;
        float _upsideDownTime;
        bool _remote;
        int _groundMask;
        int _wallLayer = -1;
        float _topSpeedFactor = 1f;
        float _power = 1f;
        float _shoulderSlowdown = 1f;
        float _shoulderGrip = 1f;

        /// <summary>Qui roule sur cette voiture : plaque et, s'il y a lieu, palmarès. Nul à vide.</summary>
        public Participant Owner { get; private set; }
        /// <summary>État courant du véhicule (position, vitesse, dérapage, turbo).</summary>
        public VehicleState State => _state;
        /// <summary>Modèle de dérapage et de turbo.</summary>
        public DriftModel Drift => _drift;
        /// <summary>Braquage appliqué, en degrés.</summary>
        public float SteerAngle => _state.SteerAngle;

        void Awake()
        {
            _body = GetComponent<Rigidbody>();
            _body.interpolation = RigidbodyInterpolation.Interpolate;
            _body.collisionDetectionMode = CollisionDetectionMode.Continuous;
            _body.linearDamping = 0f;
            _body.angularDamping = 0.8f;
            _body.maxDepenetrationVelocity = 5f;
            // Car layers, pickups, projectiles, Ignore Raycast and layer 30 are all masked out, so
            // suspension and ground rays only hit the scenery.
            _groundMask = ~LayerMask.GetMask("Vehicle", "VehicleProxy", "Pickup", "Projectile", "Ignore Raycast") & ~(1 << 30);
            _wallLayer = LayerMask.NameToLayer("Wall");
        }

        /// <summary>Dev switch: wall glances take the nose instead of the travel direction as the incoming direction.</summary>
        public static bool DevWallByNose;
        public static float DevWallGlanceAngle;
        // Impact noté dans la géométrie des collisions, pas dans le raycast : on y gagne la normale du mur sans tirer de rayon.
        void OnCollisionEnter(Collision collision) => NoteWall(collision, impact: true);
        void OnCollisionStay(Collision collision) => NoteWall(collision, impact: false);

        /// <summary>Tient la normale moyenne du mur heurté pendant la physique de la voiture.</summary>
        void NoteWall(Collision collision, bool impact)
        {
            if (_wallLayer < 0 || collision.gameObject.layer != _wallLayer || collision.contactCount == 0)
            {
                return;
            }
            Vector3 normal = Vector3.zero;
            for (int i = 0; i < collision.contactCount; i++)
            {
                normal += collision.GetContact(i).normal;
            }
            // The normal is the sum of all contact normals. It is normalised later, after being
            // flattened onto the car's plane.
            _wallNormal = normal;
            _wallContact = true;
            // Impact is sticky until the next glance, so a Stay in the same step does not erase an
            // Enter.
            _wallImpact |= impact;
        }

        /// <summary>Largest visual yaw offset kept after a wall glance, in degrees.</summary>
        const float MaxWallVisualYaw = 25f;
        /// <summary>Décalage de lacet visuel admis lors d'un choc contre le mur, en degrés.</summary>
        const float MaxWallImpactVisualYaw = 60f;

        /// <summary>Dévie la voiture contre un mur : la trajectoire glisse le long de la paroi tant que l'angle d'impact reste sous l'angle limite.</summary>
        void GlanceOffWall(Vector3 up)
        {
            // The wall normal is flattened onto the car's plane so that only its sideways part
            // steers the glance; a floor-like normal projects to almost nothing and is ignored
            // below.
            Vector3 wall = Vector3.ProjectOnPlane(_wallNormal, up);
            bool impact = _wallImpact;
            _wallContact = _wallImpact = false;
            if (wall.sqrMagnitude < 1e-4f)
            {
                return; // contact rasant du sol
            }
            wall.Normalize();
            Vector3 facing = Vector3.ProjectOnPlane(transform.forward, up).normalized;
            Vector3 heading = Vector3.ProjectOnPlane(_body.linearVelocity, up);
            // Incoming direction: the travel when the car is moving, otherwise (or with DevWallByNose) the nose.
            Vector3 incoming = !DevWallByNose && heading.sqrMagnitude > 9f ? heading.normalized : facing;
            // into is the sine of the impact angle: 0.5 means a 30° hit, and 1 means head-on into
            // the wall.
            float into = -Vector3.Dot(incoming, wall);
            if (into <= 0.02f)
            {
                return; // déjà parallèle ou qui s'écarte
            }
            float impactAngle = Mathf.Asin(Mathf.Clamp01(into)) * Mathf.Rad2Deg;
            float glanceAngle = DevWallGlanceAngle > 0f ? DevWallGlanceAngle : _wallGlanceAngle;
            if (impactAngle > glanceAngle)
            {
                return; // choc franc : pas de glissement
            }
            // Adding wall × into removes the part of the incoming direction that points into the
            // wall and leaves the part along it.
            Vector3 direction = (incoming + wall * into).normalized;
            // The 0.07 share of the normal turns the nose slightly away from the wall so that it
            // does not scrape along the wall on the next step.
            float turn = Vector3.SignedAngle(facing, (direction + wall * 0.07f).normalized, up);
            _body.MoveRotation(Quaternion.AngleAxis(turn, up) * _body.rotation);
            // Kill sideways spin so the glance does not turn into a drawn-out spin.
            float spin = Vector3.Dot(_body.angularVelocity, up);
            _body.angularVelocity -= up * (spin * 0.8f);
            // The visual catches up with the trajectory over a few frames, so the body does not yaw instantly.
            // The yaw limit never shrinks below the offset already shown.
            float maxYaw = Mathf.Max(impact ? MaxWallImpactVisualYaw : MaxWallVisualYaw, Mathf.Abs(_visualYaw));
            // The visual counter-yaw undoes the instant body turn. Update then decays it, so the
            // shown car turns smoothly.
            _visualYaw = Mathf.Clamp(_visualYaw - turn, -maxYaw, maxYaw);
            // The glance works on the ground velocity; the vertical part is carried over unchanged.
            Vector3 velocity = _body.linearVelocity;
            Vector3 vertical = Vector3.Project(velocity, up);
            float along = Vector3.Dot(velocity - vertical, direction);
            if (along <= 0f)
            {
                return;
            }
            // A shallow skim keeps nearly all of its speed along the wall; a steeper angle keeps less.
            float keep = impact ? Mathf.Lerp(_wallGlanceKeep.x, _wallGlanceKeep.y, impactAngle / Mathf.Max(glanceAngle, 1f)) : 1f;
            // The wall × 1 term adds 1 m/s away from the wall so that the body separates instead
            // of staying pressed into it.
            _body.linearVelocity = direction * (along * keep) + wall * 1f + vertical;
        }


        /// <summary>Builds the body, wheels and suspension points from the shared definition.</summary>
        public void Initialize(Participant owner, CarDefinition car)
        {
            Owner = owner;
            _car = car;
            name = "Car " + owner.DisplayName;
            // The player car already carries a hand-dressed CarVisual on its prefab; reuse it
            // instead of adding a second one.
            CarVisual visual = GetComponent<CarVisual>();
            if (visual == null)
            {
                visual = gameObject.AddComponent<CarVisual>();
            }
            visual.Build(car, owner.LiveryIndex);
            _visual = visual;
            ConfigureFromVisual(visual);
            _body.mass = car.MassKg;
            RefreshState();
        }

        void ConfigureFromVisual(CarVisual visual)
        {
            _wheels.Clear();
            Bounds bounds = visual.BodyBounds;
            bool realAxles = visual.WheelCenters.Count >= 3;
            // Mounts are suspension origins: each one sits above its wheel centre by the spring's rest length.
            IReadOnlyList<Vector3> centers = realAxles
                ? visual.WheelCenters
                : DefaultWheelCenters(bounds, visual.WheelRadius);

            // Wheels near the lowest one are planted on the ground line; raised wheels take the
            // lowest planted wheel's height and radius.
            List<(float Y, float Radius)> suspension = realAxles
                ? SuspensionWheels(centers, visual.WheelRadii, bounds.min.y)
                : centers.Select(c => (Y: c.y, Radius: Mathf.Max(visual.WheelRadius, MinWheelRadius))).ToList();
            List<bool> front = FrontAxle(centers);

            for (int i = 0; i < centers.Count; i++)
            {
                Vector3 c = centers[i];
                (float y, float radius) = suspension[i];
                _wheels.Add(new Wheel
                {
                    Mount = new Vector3(c.x, y + _suspensionTravel * (1f - _staticCompression), c.z),
                    RestCenterY = y,
                    Radius = radius,
                    Front = front[i],
                    SpringLength = _suspensionTravel * (1f - _staticCompression)
                });
            }

            BoxCollider box = GetComponent<BoxCollider>();
            if (box != null)
            {
                // The collider reaches from a little above the body's lowest point up to its top.
                float floor = Mathf.Max(bounds.min.y + 0.35f, FrontAxleTolerance);
                float ceiling = Mathf.Max(bounds.max.y, floor + FrontAxleTolerance);
                box.center = new Vector3(bounds.center.x, (floor + ceiling) * 0.5f, bounds.center.z);
                box.size = new Vector3(
                    Mathf.Max(bounds.size.x * 0.92f, 1f),
                    ceiling - floor,
                    Mathf.Max(bounds.size.z * 0.96f, 2f));
            }
            _frontWheels = _wheels.Count(w => w.Front);
            _rearWheels = _wheels.Count - _frontWheels;
            // The resets must come before the override: the inertia tensor is recomputed from the
            // new collider, and then the centre of mass is lowered to 0.35 m for stability.
            _body.ResetCenterOfMass();
            _body.ResetInertiaTensor();
            _body.centerOfMass = new Vector3(bounds.center.x, 0.35f, BalanceZ(bounds));
        }

        /// <summary>Ride height per wheel (suspension line Y and radius) from the measured centres, the radii read parallel to <paramref name="centers"/> and the body's ground line.</summary>
        public static List<(float Y, float Radius)> SuspensionWheels(IReadOnlyList<Vector3> centers, IReadOnlyList<float> radii, float ground)
        {
            // Each wheel uses its own radius. A list that is too short repeats its last radius,
            // and a null list gives MinWheelRadius.
            IReadOnlyList<float> own = Enumerable.Range(0, centers.Count).Select(i => radii == null || i >= radii.Count
                ? (radii == null ? MinWheelRadius : radii.LastOrDefault())
                : radii[i]).ToList();
            float lowest = Enumerable.Range(0, centers.Count).Min(i => centers[i].y - own[i]);
            // Bearing wheels have a bottom within RaisedWheelGap (0.15 m) of the lowest wheel
            // bottom. Wheels higher than that are treated as raised.
            List<int> bearing = Enumerable.Range(0, centers.Count).Where(i => centers[i].y - own[i] <= lowest + RaisedWheelGap).ToList();
            (float Y, float Radius) Planted(int i)
            {
                // A planted wheel's radius is taken as its centre height above the body's ground
                // line, with a floor of 0.2 m. A centre at 0.34 m over ground 0 gives radius 0.34
                // and a suspension Y of 0.34.
                float radius = Mathf.Max(centers[i].y - ground, MinWheelRadius);
                return (ground + radius, radius);
            }
            (float Y, float Radius) reference = Planted(bearing.OrderBy(i => centers[i].y).First());
            return Enumerable.Range(0, centers.Count).Select(i => bearing.Contains(i) ? Planted(i) : reference).ToList();
        }

        /// <summary>Front axle = the wheels within FrontAxleTolerance of the frontmost Z.</summary>
        public static List<bool> FrontAxle(IReadOnlyList<Vector3> centers)
        {
            float frontZ = centers.Max(c => c.z);
            // Wheels less than 0.4 m behind the frontmost centre count as front wheels. This
            // includes the frontmost wheel itself.
            return centers.Select(c => c.z > frontZ - FrontAxleTolerance).ToList();
        }

        /// <summary>Share of the body's mass each wheel grips with: half per axle, split among its wheels.</summary>
        public static float GripShare(bool front, int fronts, int rears)
        {
            // Without two axles, the mass is shared evenly among all wheels. The Max keeps an
            // empty wheel list from dividing by zero.
            if (fronts == 0 || rears == 0)
            {
                return 1f / Mathf.Max(1, fronts + rears);
            }
            // With 2 front and 1 rear wheel, each front wheel grips with 0.25 of the mass and the
            // single rear wheel with 0.5.
            return 0.5f / (front ? fronts : rears);
        }

        /// <summary>Weight balance along Z: midway between the axles plus FrontBias; without both axles, just ahead of the bounds centre.</summary>
        float BalanceZ(Bounds bounds)
        {
            float fz = 0f;
            float rz = 0f;
            int f = 0;
            int r = 0;
            foreach (Wheel wheel in _wheels)
            {
                if (wheel.Front)
                {
                    fz += wheel.Mount.z;
                    f++;
                }
                else
                {
                    rz += wheel.Mount.z;
                    r++;
                }
            }
            if (f == 0 || r == 0)
            {
                return bounds.center.z + 0.05f;
            }
            // The result is the midpoint of the two axle centres along Z, shifted by FrontBias.
            return (fz / f + rz / r) * 0.5f + FrontBias;
        }

        static List<Vector3> DefaultWheelCenters(Bounds bounds, float radius)
        {
            float x = bounds.extents.x * 0.8f;
            float z = bounds.extents.z * 0.65f;
            float y = Mathf.Max(radius, 0.3f);
            return new List<Vector3>
            {
                new Vector3(-x, y, bounds.center.z + z),
                new Vector3(x, y, bounds.center.z + z),
                new Vector3(-x, y, bounds.center.z - z),
                new Vector3(x, y, bounds.center.z - z)
            };
        }

        public void BindInput(IDriverInputSource source) => _input = source;

        public void SetSurface(TrackSurface surface) => _state.Surface = surface;

        public void Teleport(float3 position, quaternion rotation)
        {
            _body.position = position;
            _body.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
            _drift.Reset();
            _steer = 0f;
            _upsideDownTime = 0f;
            _visualYaw = 0f;
            // Teleport clears the visual offset as well as the body, so the shown car does not
            // swing in after a respawn.
            _visual?.SetYawOffset(0f);
            for (int i = 0; i < _wheels.Count; i++)
            {
                Wheel wheel = _wheels[i];
                // Springs go back to rest length, so the first step after a teleport does not read
                // a false compression speed.
                wheel.SpringLength = _suspensionTravel * (1f - _staticCompression);
                _wheels[i] = wheel;
            }
            RefreshState();
        }

        public void ApplyImpulse(float3 impulse)
        {
            // Under reduced gravity an upward impulse is scaled by the square root of the gravity ratio.
            float localGravity = -Physics.gravity.y;
            if (localGravity > 0 && localGravity < EarthGravity && impulse.y > 0)
            {
                impulse.y *= Mathf.Sqrt(localGravity / EarthGravity);
            }
            _body.AddForce(impulse, ForceMode.Impulse);
        }

        public void ApplySpin(float3 angularVelocityChange) => _body.AddTorque(angularVelocityChange, ForceMode.VelocityChange);

        public void AddBoost(float seconds) => _drift.AddBoost(seconds);

        public void SetTopSpeedFactor(float factor) => _topSpeedFactor = Mathf.Clamp(factor, 0.5f, 1.5f);

        /// <summary>
        /// A zero or negative power means "unset" and is read as 1 before clamping to [0.5, 1.5].
        /// </summary>
        public void SetPower(float power) => _power = Mathf.Clamp(power <= 0f ? 1f : power, 0.5f, 1.5f);

        public void SetGround(float shoulderSlowdown, float shoulderGrip)
        {
            _shoulderSlowdown = Mathf.Clamp(shoulderSlowdown, 0.2f, 2f);
            _shoulderGrip = Mathf.Clamp(shoulderGrip, 0.3f, 1.5f);
        }

        bool OffRoad => _state.Surface == TrackSurface.Shoulder || _state.Surface == TrackSurface.OffRoad
            || _state.Surface == TrackSurface.Lava;

        /// <summary>
        /// Dividing by 3.6 converts km/h to m/s: 180 km/h becomes 50 m/s, before the power and
        /// engine factors are applied.
        /// </summary>
        float TopSpeed => _car.MaxSpeedKmh / 3.6f * _power * Parts.EngineFactor(Tune.EngineLevel);

        /// <summary>Réglages de la voiture (moteur, châssis, roues), neutres si elle n'appartient à personne.</summary>
        Loadout Tune => Owner == null ? Loadout.Neutral : Owner.Loadout;

        public bool IsRemote => _remote;

        public void SetRemote(bool remote)
        {
            _remote = remote;
            // A remote copy is kinematic. Only ApplyRemoteState moves it, and FixedUpdate skips
            // driving it.
            _body.isKinematic = remote;
            int proxyLayer = LayerMask.NameToLayer(remote ? "VehicleProxy" : "Vehicle");
            if (proxyLayer >= 0) gameObject.layer = proxyLayer;
        }

        public void ApplyRemoteState(in VehicleState state)
        {
            if (!_remote)
            {
                return;
            }
            // Past 3 m the proxy snaps to the received state; closer it is moved through the physics.
            if (Vector3.Distance(_body.position, (Vector3)state.Position) > RemoteTeleportDistance)
            {
                _body.position = state.Position;
                _body.rotation = state.Rotation;
                transform.SetPositionAndRotation(state.Position, state.Rotation);
            }
            else
            {
                _body.MovePosition(state.Position);
                _body.MoveRotation(state.Rotation);
            }
            // The surface is not taken from the network. It is set locally by SetSurface, so it is
            // kept across the state overwrite.
            TrackSurface surface = _state.Surface;
            _state = state;
            _state.Surface = surface;
        }

        /// <summary>Vertical offset of wheel <paramref name="index"/> from its rest position (0 = at rest).</summary>
        public float WheelOffset(int index)
        {
            if (index < 0 || index >= _wheels.Count)
            {
                return 0f;
            }
            Wheel wheel = _wheels[index];
            // At the rest spring length this returns 0. A longer (extended) spring gives a
            // negative offset, and a compressed spring a positive one.
            return wheel.Mount.y - wheel.SpringLength - wheel.RestCenterY;
        }

        void FixedUpdate()
        {
            if (_remote && _car != null)
            {
                // Remote visual: position/rotation are pushed, but the suspension still writes
                // SpringLength per frame — animates without driving the rigidbody.
                Suspension(Time.fixedDeltaTime, transform.up, applyForces: false);
                return;
            }
            if (_body.isKinematic || _car == null)
            {
                return;
            }
            float dt = Time.fixedDeltaTime;
            DriverInputFrame input = _input?.Read() ?? DriverInputFrame.Idle;
            Vector3 up = transform.up;
            Vector3 forward = transform.forward;
            float speed = Vector3.Dot(_body.linearVelocity, forward);

            // Suspension runs first because the grounded count it returns decides every branch
            // below.
            int grounded = Suspension(dt, up);
            // Glissade le long du mur quand une collision avec un mur a été notée depuis le dernier pas.
            if (_wallContact)
            {
                GlanceOffWall(up);
            }
            Steering(input, speed, dt);

            // The drift state is captured before Step so that its start and end can be detected in
            // this same step.
            bool wasDrifting = _drift.IsDrifting;
            int wasDirection = _drift.Direction;
            // The drift model counts the car as grounded with at least two wheels down.
            _drift.Step(dt, input.Drift, input.Steer, speed, grounded >= 2);
            if (!wasDrifting && _drift.IsDrifting)
            {
                BeginDrift(up);
            }
            // The drift exit is only applied while some wheel touches the ground. A drift that
            // ends in the air leaves the body as it is.
            if (wasDrifting && !_drift.IsDrifting && grounded > 0)
            {
                // A drift dropped while the car still points outside the bend would keep a visible
                // yaw for its whole recovery, with nothing carrying it anymore.
                ExitDrift(up, input.Steer * wasDirection);
            }

            if (grounded > 0)
            {
                Drive(input, speed, forward, up, grounded);
                if (_drift.IsDrifting)
                {
                    DriftMotion(input, up, dt);
                }
                else
                {
                    Grip(up, dt);
                }
                // Downforce grows with speed squared. At 40 m/s and k = 0.004, the car is pressed
                // down at 6.4 m/s².
                _body.AddForce(-up * (_downforce * speed * speed), ForceMode.Acceleration);
            }
            else
            {
                _body.AddForce(Physics.gravity * _airGravity, ForceMode.Acceleration);
                // Torque turning the car's up back toward world up, damped by its spin.
                Vector3 axis = Vector3.Cross(up, Vector3.up);
                // The cross product of up and world up is zero when the car is upright. Its size
                // is the sine of the tilt, so the torque fades as the car rights itself.
                _body.AddTorque(axis * _airRighting - _body.angularVelocity * 0.5f, ForceMode.Acceleration);
            }
            // Under reduced gravity the missing part is added back: along the car's down when grounded,
            // straight down while within LowGravityHoldHeight of the ground.
            float reducedGravity = EarthGravity + Physics.gravity.y;
            if (reducedGravity > 0f)
            {
                if (grounded > 0 || Physics.Raycast(_body.worldCenterOfMass, Vector3.down,
                        LowGravityHoldHeight, _groundMask, QueryTriggerInteraction.Ignore))
                {
                    _body.AddForce(grounded > 0 ? -up * reducedGravity : Vector3.down * reducedGravity,
                        ForceMode.Acceleration);
                }
            }

            // A dot product under 0.2 means the car is tilted past about 78°. The timer restarts
            // as soon as it is upright again.
            _upsideDownTime = Vector3.Dot(up, Vector3.up) < 0.2f ? _upsideDownTime + dt : 0f;

            // The hard cap is 1.6 × the base top speed (80 m/s for 50 m/s). It clips only beyond
            // what boosts and impulses normally reach.
            float ceiling = TopSpeed * 1.6f;
            if (_body.linearVelocity.sqrMagnitude > ceiling * ceiling)
            {
                _body.linearVelocity = _body.linearVelocity.normalized * ceiling;
            }

            RefreshState();
            // IsGrounded is written after RefreshState, because RefreshState does not touch it.
            _state.IsGrounded = grounded > 0;
        }

        /// <summary>Casts one ray per wheel, writes each wheel's spring length and loads the body.</summary>
        int Suspension(float dt, Vector3 up, bool applyForces = true)
        {
            float perWheelMass = _body.mass * 0.25f;
            // Stiffness for a rest compression of _staticCompression of the travel, at no less than Earth gravity.
            float stiffness = perWheelMass * Mathf.Max(-Physics.gravity.y, EarthGravity)
                / (_suspensionTravel * _staticCompression);
            // This is the standard damping c = 2ζ√(km). With the numbers above, c ≈ 0.8 × √(28,000
            // × 300) ≈ 2,320 N·s/m.
            float damping = 2f * _dampingRatio * Mathf.Sqrt(stiffness * perWheelMass);
            int grounded = 0;
            for (int i = 0; i < _wheels.Count; i++)
            {
                Wheel wheel = _wheels[i];
                Vector3 world = transform.TransformPoint(wheel.Mount);
                float previous = wheel.SpringLength;
                if (Physics.Raycast(world, -up, out RaycastHit hit, _suspensionTravel + wheel.Radius,
                        _groundMask, QueryTriggerInteraction.Ignore))
                {
                    // The spring length is the hit distance minus the wheel radius, clamped to [0,
                    // travel]. A wheel pressed past the mount reads as fully compressed.
                    wheel.SpringLength = Mathf.Clamp(hit.distance - wheel.Radius, 0f, _suspensionTravel);
                    wheel.Grounded = true;
                    wheel.Contact = hit.point;
                    float compression = _suspensionTravel - wheel.SpringLength;
                    // A positive speed means the spring is shortening, so the damping adds to the
                    // push. The force is floored at 0 so that a rebounding spring never pulls the
                    // car down onto the ground.
                    float speed = (previous - wheel.SpringLength) / dt;
                    float force = Mathf.Max(0f, stiffness * compression + damping * speed);
                    if (applyForces)
                    {
                        _body.AddForceAtPosition(up * force, world);
                    }
                    grounded++;
                }
                else
                {
                    // An airborne wheel extends toward full travel at 2 m/s instead of snapping
                    // out, so its visual offset stays smooth.
                    wheel.SpringLength = Mathf.MoveTowards(previous, _suspensionTravel, dt * 2f);
                    wheel.Grounded = false;
                }
                _wheels[i] = wheel;
            }
            return grounded;
        }

        void Steering(DriverInputFrame input, float speed, float dt)
        {
            // The wheel returns faster than it turns: it should not lag behind the player's hand.
            float rate = Mathf.Abs(input.Steer) < Mathf.Abs(_steer) ? _steerSpeed * 1.6f : _steerSpeed;
            _steer = Mathf.MoveTowards(_steer, input.Steer, rate * dt);
            float topSpeed = TopSpeed;
            // Steering authority narrows with speed. At half the top speed, the default is 34 → 7
            // gives 20.5°.
            float authority = Mathf.Lerp(_lowSpeedSteer, _highSpeedSteer, Mathf.Clamp01(Mathf.Abs(speed) / topSpeed));
            _state.SteerAngle = _steer * authority * Mathf.Lerp(0.85f, 1.2f, _car.Handling);
        }

        void Drive(DriverInputFrame input, float speed, Vector3 forward, Vector3 up, int grounded)
        {
            bool rough = OffRoad;
            // The off-road cut is the car's lost speed share, reduced by the wheel upgrade. The
            // shoulder (× 1.5, floor 0.3) and lava multiply it further.
            float offRoadCut = (1f - _car.OffRoadSpeedFactor) * Parts.OffRoadRelief(Tune.WheelsLevel);
            float surfaceFactor = 1f - offRoadCut * (_state.Surface == TrackSurface.Lava
                ? LavaSlowdown : _shoulderSlowdown);
            if (_state.Surface == TrackSurface.Shoulder)
            {
                surfaceFactor = Mathf.Max(0.3f, 1f - offRoadCut * _shoulderSlowdown * 1.5f);
            }
            float topSpeed = TopSpeed * _topSpeedFactor * (rough ? surfaceFactor : 1f)
                * (_drift.IsBoosting ? 1f + _boostSpeedBonus : 1f);
            // The wheel's power follows the engine, not the rest of the machine.
            float acceleration = _car.AccelerationKmhPerSecond / 3.6f * _power
                * Parts.EngineFactor(Tune.EngineLevel) * (rough ? 0.8f : 1f);
            float longitudinal = 0f;
            if (input.Throttle > 0f && speed < topSpeed)
            {
                longitudinal += acceleration * input.Throttle
                    * Mathf.Clamp01((topSpeed - speed) / (topSpeed * 0.35f));
            }
            if (_drift.IsBoosting && speed < topSpeed)
            {
                longitudinal += _boostAcceleration * Mathf.Clamp01(input.Throttle);
            }
            if (speed > topSpeed)
            {
                // Above top speed the car is slowed by 1.5 m/s² per m/s of excess, but never by
                // more than three times its acceleration.
                longitudinal -= Mathf.Min((speed - topSpeed) * 1.5f, acceleration * 3f);
            }
            if (input.Brake > 0f)
            {
                if (speed > 1f)
                {
                    longitudinal -= _brakeDeceleration * input.Brake;
                }
                else if (speed > -topSpeed * _reverseSpeed)
                {
                    longitudinal -= acceleration * 0.6f * input.Brake;
                }
            }
            else if (input.Throttle <= 0f)
            {
                // Coasting resists the real direction of travel and never pushes past a standstill.
                longitudinal -= Mathf.Sign(speed)
                    * Mathf.Min(Mathf.Abs(speed) / Time.fixedDeltaTime,
                        _coastDeceleration * (rough ? 2.5f : 1f));
            }
            longitudinal -= Mathf.Sign(speed) * _airDrag * speed * speed;
            Vector3 drive = Vector3.ProjectOnPlane(forward, up).normalized;
            // The push scales with the wheels on the ground: with 2 of 4 wheels down, the car gets
            // half.
            _body.AddForce(drive * (longitudinal * grounded / _wheels.Count), ForceMode.Acceleration);
        }

        /// <summary>Cancels a share of each grounded wheel's sideways slip, within the car's lateral acceleration limit.</summary>
        void Grip(Vector3 up, float dt)
        {
            float surface = (OffRoad ? _offRoadGrip * _shoulderGrip
                : _state.Surface == TrackSurface.Ice ? IceGrip : 1f) * Parts.GripFactor(Tune.WheelsLevel);
            float grip = _tireGrip * Mathf.Lerp(0.8f, 1.15f, _car.Grip) * surface;
            float maxLateral = Mathf.Lerp(_maxLateralAcceleration.x, _maxLateralAcceleration.y, _car.Grip) * surface;
            Quaternion steer = Quaternion.AngleAxis(_state.SteerAngle, up);
            Vector3 centerOfMass = _body.worldCenterOfMass;
            foreach (Wheel wheel in _wheels)
            {
                if (!wheel.Grounded)
                {
                    continue;
                }
                float mass = _body.mass * GripShare(wheel.Front, _frontWheels, _rearWheels);
                float limit = mass * maxLateral;
                Vector3 side = wheel.Front ? steer * transform.right : transform.right;
                float slip = Vector3.Dot(_body.GetPointVelocity(wheel.Contact), side);
                // Applied at the centre of mass height so the side force does not roll the body.
                Vector3 point = wheel.Contact + up * Vector3.Dot(centerOfMass - wheel.Contact, up);
                // The force removes a grip share of the slip in one step. It is capped at the
                // wheel's mass share × the lateral limit. At 2 m/s slip, grip 0.6, 300 kg and dt
                // 0.02, the uncapped force would be 18,000 N.
                float force = Mathf.Clamp(slip * grip * mass / dt, -limit, limit);
                _body.AddForceAtPosition(-side * force, point);
            }
        }

        /// <summary>Records the yaw rate the drift starts with, capped to the rate of an 18 m arc.</summary>
        void BeginDrift(Vector3 up)
        {
            float entrySpeed = Mathf.Max(Vector3.ProjectOnPlane(_body.linearVelocity, up).magnitude, 1f);
            // The recorded rate is the body's yaw rate toward the drift side. It is never
            // negative, and it is capped at speed / 18 m: 25 m/s allows at most 1.39 rad/s.
            _driftEntryRate = Mathf.Clamp(Vector3.Dot(_body.angularVelocity, up) * _drift.Direction,
                0f, entrySpeed / 18f); // 18 m: the tightest entry arc
            _driftPathRate = _driftEntryRate;
        }

        /// <summary>
        /// Drift motion: the travel turns at a path rate set by the steering relative to the drift,
        /// the slip angle is held near the allowed range and the body's yaw is steered toward it.
        /// </summary>
        void DriftMotion(DriverInputFrame input, Vector3 up, float dt)
        {
            Vector3 velocity = _body.linearVelocity;
            Vector3 vertical = up * Vector3.Dot(velocity, up);
            Vector3 horizontal = velocity - vertical;
            // Below 1 m/s of planar speed the drift leaves the motion alone, so that it never
            // divides by a speed near zero.
            if (horizontal.sqrMagnitude < 1f)
            {
                return;
            }
            int direction = _drift.Direction;
            // Steering relative to the drift: +1 fully into the turn, -1 fully counter-steered.
            float into = Mathf.Clamp(input.Steer * direction, -1f, 1f);
            float engage = _drift.Engage;
            // The path rate eases from the entry yaw rate toward speed / radius as the drift engages.
            float speed = horizontal.magnitude;
            float radius = DriftModel.RadiusForInto(into);
            float entryRate = Mathf.Lerp(_driftEntryRate, speed / radius, engage);
            // This is exponential easing toward the target path rate. With DriftResponse 8 and dt
            // 0.02, each step closes about 15% of the gap.
            _driftPathRate += (entryRate - _driftPathRate)
                * (1f - Mathf.Exp(-DriftResponse * dt));
            Vector3 rotated = Quaternion.AngleAxis(direction * _driftPathRate * Mathf.Rad2Deg * dt,
                up) * (horizontal / speed);
            Vector3 nose = Vector3.ProjectOnPlane(transform.forward, up).normalized;
            float travel = direction * Vector3.SignedAngle(rotated, nose, up);
            float allowed = Mathf.Lerp(_driftSlipRange.x, _driftSlipRange.y,
                Mathf.Pow((into + 1f) * 0.5f, 1.5f)) * engage; // more slip allowed the harder the wheel turns in
            const float controlMargin = 20f; // slip tolerated beyond the allowed angle
            // The slip is limited to the allowed angle plus 20° on the outside, and to 20° the
            // other way.
            float limited = travel > allowed + controlMargin ? allowed + controlMargin
                : travel < -20f ? -20f
                : travel;
            if (limited != travel)
            {
                // Past the margin the travel is pulled toward the capped slip at _driftCarry degrees per second.
                Vector3 capped = Quaternion.AngleAxis(-direction * limited, up) * nose;
                // A maximum magnitude change of 0 makes RotateTowards turn the vector without
                // changing its length.
                rotated = Vector3.RotateTowards(rotated, capped,
                    _driftCarry * Mathf.Deg2Rad * dt, 0);
                travel = direction * Vector3.SignedAngle(rotated, nose, up);
            }
            // The travel follows the turned direction and bleeds a small share of its speed.
            _body.linearVelocity = rotated * (speed * (1f - 0.12f * dt))
                + vertical;
            // The body yaws at the path rate plus a correction toward the allowed slip.
            float offHeading = Mathf.Clamp((allowed - travel) * Mathf.Deg2Rad * DriftSlipCatchUp, -3f, 3f);
            float targetRate = direction * (_driftPathRate + offHeading);
            float bodyRate = Vector3.Dot(_body.angularVelocity, up);
            _body.AddTorque(up * ((targetRate - bodyRate) * DriftNoseResponse), ForceMode.Acceleration);
        }

        /// <summary>
        /// Settles the body when a drift ends: fully straightened, or keeping up to KeepTurningSlip
        /// of slip (DevDriftExitMode 2: untouched) for a human driver still steering into the turn.
        /// </summary>
        void ExitDrift(Vector3 up, float into)
        {
            if (ShouldStraighten(into))
            {
                StraightenAfterDrift(up, 0f);
                return;
            }
            if (DevDriftExitMode != 2) StraightenAfterDrift(up, KeepTurningSlip);
        }

        /// <summary>
        /// Turns the body toward its travel, leaving up to <paramref name="keepSlip"/> degrees of slip;
        /// with slip kept, the yaw rate is limited to what the tyres can hold at this speed.
        /// </summary>
        void StraightenAfterDrift(Vector3 up, float keepSlip)
        {
            // Nothing to do when the car barely moves or travels backward relative to its nose.
            Vector3 heading = Vector3.ProjectOnPlane(_body.linearVelocity, up);
            Vector3 nose = Vector3.ProjectOnPlane(transform.forward, up);
            if (heading.sqrMagnitude < 1f || Vector3.Dot(heading, nose) <= 0f) return;
            float offset = Vector3.SignedAngle(nose, heading, up);
            // Only the slip beyond keepSlip is removed, and at most 40° at once. An offset of 25°
            // with 10° kept turns the body by 15°.
            float peel = Mathf.Clamp(offset - Mathf.Clamp(offset, -keepSlip, keepSlip),
                -MaxDriftExitAngle, MaxDriftExitAngle);
            _body.MoveRotation(Quaternion.AngleAxis(peel, up) * _body.rotation);
            // The turn is shown through the visual yaw, so the drawn body eases across it rather
            // than snapping.
            _visualYaw -= peel;
            // Kill the counter-steer spin so the car runs straight instead of whipping the other way.
            float spin = Vector3.Dot(_body.angularVelocity, up);
            if (keepSlip <= 0f)
            {
                _body.angularVelocity -= up * (spin * 0.8f);
                return;
            }
            // The remaining spin is capped to the lateral acceleration the tyres allow on this surface.
            float surface = (OffRoad ? _offRoadGrip * _shoulderGrip
                : _state.Surface == TrackSurface.Ice ? IceGrip : 1f) * Parts.GripFactor(Tune.WheelsLevel);
            float lateral = Mathf.Lerp(_maxLateralAcceleration.x, _maxLateralAcceleration.y, _car.Grip) * surface;
            // The yaw rate a tyre can hold is lateral acceleration / speed: 20 m/s² at 25 m/s
            // allows 0.8 rad/s. Speeds under 5 m/s count as 5.
            float maxSpin = lateral / Mathf.Max(heading.magnitude, 5f);
            if (Mathf.Abs(spin) > maxSpin)
            {
                _body.angularVelocity -= up * (spin - Mathf.Sign(spin) * maxSpin);
            }
        }

        /// <summary>True when a player drives this car; other drivers always get the full straighten at a drift exit.</summary>
        public bool HumanDriven { get; set; }

        /// <summary>
        /// Full straighten at a drift exit: always in DevDriftExitMode 1; in mode 0 for non-human drivers,
        /// or for a human steering into the turn less than KeepTurningSteer.
        /// </summary>
        bool ShouldStraighten(float into) => DevDriftExitMode == 1
            || (DevDriftExitMode == 0 && (!HumanDriven || into < KeepTurningSteer));

        void Update()
        {
            if (_visual == null || _visualYaw == 0f)
            {
                return;
            }
            // The shown body catches up with the car's axis over _driftExitSeconds.
            _visualYaw *= Mathf.Exp(-3f * Time.deltaTime / Mathf.Max(_driftExitSeconds, 0.01f));
            // Below 0.2° the offset snaps to 0, so Update can return early on later frames.
            if (Mathf.Abs(_visualYaw) < 0.2f)
            {
                _visualYaw = 0f;
            }
            _visual.SetYawOffset(_visualYaw);
        }

        void RefreshState()
        {
            _state.Position = _body.position;
            _state.Rotation = _body.rotation;
            _state.Velocity = _body.linearVelocity;
            _state.IsDrifting = _drift.IsDrifting;
            _state.DriftLevel = _drift.IsDrifting ? _drift.Level : 0;
            _state.IsBoosting = _drift.IsBoosting;
            _state.BoostRemaining = _drift.BoostRemaining;
            _state.IsUpsideDown = _upsideDownTime > _upsideDownDelay;
        }

        // A wall contact since the last physics step, caught for the glance deviation in FixedUpdate.
        Vector3 _wallNormal;
        bool _wallContact;
        bool _wallImpact;
        float _driftEntryRate;
        float _driftPathRate;
        /// <summary>Taux de réponse du trajet en dérapage, par seconde.</summary>
        public static float DriftResponse = 8f;
        const float DriftNoseResponse = 12f;
        const float DriftSlipCatchUp = 8f;
        const float DriftSpinMargin = 20f;
        float _visualYaw;
        /// <summary>Largest yaw correction applied at a drift exit, in degrees.</summary>
        const float MaxDriftExitAngle = 40f;
        public const float KeepTurningSlip = 10f;
        /// <summary>Steering into the turn at or above which a human drift exit keeps its slip.</summary>
        public const float KeepTurningSteer = 0.12f;

        /// <summary>0 = straighten unless a human still steers into the turn, 1 = always straighten, 2 = a human exit keeps its slip untouched.</summary>
        public static int DevDriftExitMode;

        /// <summary>Offset added to the balance point along Z, in metres.</summary>
        public static float FrontBias = 0f;

        /// <summary>Depth band of the front axle, in metres; also the collider's lowest floor and least height.</summary>
        public const float FrontAxleTolerance = 0.4f;

        /// <summary>Wheel count per axle, for the grip split.</summary>
        int _frontWheels;
        int _rearWheels;
        /// <summary>Height above the lowest wheel bottom past which a wheel counts as raised.</summary>
        public const float RaisedWheelGap = 0.15f;
        /// <summary>No proper measure below this wheel radius.</summary>
        public const float MinWheelRadius = 0.2f;
        /// <summary>Visual attached at Initialize (null only for cars built without it); receives the visual yaw offset.</summary>
        CarVisual _visual;
        /// <summary>Glace : adhérence des pneus multipliée par 0,45.</summary>
        public const float IceGrip = 0.45f;
        /// <summary>Lave : perte de vitesse hors piste multipliée par 1,7.</summary>
        public const float LavaSlowdown = 1.7f;
        // Distance au-delà de laquelle l'état réseau est appliqué d'un coup.
        const float RemoteTeleportDistance = 3f;

        struct Wheel
        {
            public Vector3 Mount;
            public float RestCenterY;
            public float Radius;
            public bool Front;
            public float SpringLength;
            public bool Grounded;
            public Vector3 Contact;
        }
    }
}
