/*
 * Keeps trackside scenery in order: PropHome puts a physics prop back at its starting pose once it
 * has been knocked away and has stayed still, and Herd builds and moves rows of animals beside the
 * track. Herd.Create builds each animal from three meshes chosen by style, adds a box collider and
 * a scheduled body, and stores the animal's road object, track position, the track's sideways
 * normal and tangent, and a facing side. Place then poses every animal from its road object's
 * lateral offset and walking state at a given time. It snaps them once at creation and follows
 * them each fixed step, driven by Clock when set, else game time.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>Puts a knocked-over prop back where it started once it has come to rest.</summary>
    public sealed class PropHome : MonoBehaviour
    {
        /// <summary>
        /// Distance in metres beyond which a prop counts as moved; it is compared squared, so the
        /// limit is 1.5 × 1.5 = 2.25.
        /// </summary>
        private const float Displaced = 1.5f;
        /// <summary>
        /// Seconds a displaced prop must stay slow without a break before it is put back.
        /// </summary>
        private const float RestSeconds = 6f;

        private Vector3 _home;
        private Quaternion _rotation;
        private Rigidbody _body;
        /// <summary>
        /// Time at which the current still spell began, or -1 while the prop is moving or at home.
        /// </summary>
        private float _restingSince = -1f;

        /// <summary>
        /// Records the pose found at start-up as home, so the prop must already be placed when this
        /// runs.
        /// </summary>
        private void Awake()
        {
            _home = transform.position;
            _rotation = transform.rotation;
            _body = GetComponent<Rigidbody>();
        }

        private void FixedUpdate()
        {
            // Because && binds tighter than ||, this returns when there is no body, or when the
            // prop is within 1.5 m of home and also tilted less than 25 degrees; moving far or
            // tipping over alone is enough to count as displaced.
            if (_body == null || Vector3.SqrMagnitude(transform.position - _home) < Displaced * Displaced
                && Quaternion.Angle(transform.rotation, _rotation) < 25f) return;
            // A squared speed of 0.25 is 0.5 m/s; any faster motion restarts the wait from
            // nothing.
            if (_body.linearVelocity.sqrMagnitude > .25f) { _restingSince = -1; return; }
            if (_restingSince < 0f) _restingSince = Time.time;
            // For example, a prop that goes still at t = 10 is first eligible at t = 16.
            if (Time.time - _restingSince < RestSeconds) return;
            // Never put a prop back while a vehicle is near its home.
            if (Physics.CheckSphere(_home + Vector3.up, 12f, LayerMask.GetMask("Vehicle", "VehicleProxy"))) return;
            // The timer is not cleared when a vehicle blocks the reset, so once the 12 m sphere
            // around home is empty the prop goes back on the very next step.
            _body.position = _home;
            _body.rotation = _rotation;
            // Velocities are zeroed so the prop does not carry its old motion out of the home
            // pose.
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
            _restingSince = -1f;
        }
    }

    /// <summary>
    /// A flock of animals of one <see cref="CowStyle"/>, each standing at its road object beside the track.
    /// They move with <c>Clock</c> when it is set, otherwise with game time.
    /// </summary>
    public sealed class Herd : MonoBehaviour, IRaceClocked
    {
        /// <summary>
        /// Time source for Place; when null, FixedUpdate falls back to Time.time.
        /// </summary>
        public System.Func<float> Clock { get; set; }

        /// <summary>Body mass of one animal of the given style.</summary>
        private static float MassOf(CowStyle style) => style switch
        {
            CowStyle.Zebra    => 300f,
            CowStyle.Penguin  => 30f,
            CowStyle.Droid    => 150f,
            CowStyle.Astronaut => 100f,
            CowStyle.Deer     => 150f,
            _ => 450f,
        };

        /// <summary>
        /// One entry per animal: its road object, its body, the track point at the object's start,
        /// the track's horizontal normal and tangent there, and +1 or -1 for which way it faces
        /// while standing.
        /// </summary>
        private readonly List<(RoadObject cow, ScheduledBody body, float3 position, float3 normal, float3 tangent, int side)> _cows
            = new List<(RoadObject, ScheduledBody, float3, float3, float3, int)>();

        /// <summary>
        /// The materials array is indexed 0 to 2, one per mesh part, so it must hold at least three
        /// entries.
        /// </summary>
        public static Herd Create(Transform root, TrackLayout layout, List<(RoadObject cow, int index)> cows,
            Material[] materials, int wallLayer, CowStyle style = CowStyle.Cow)
        {
            var herd = new GameObject(style switch
            {
                CowStyle.Deer => "Cerfs",
                CowStyle.Astronaut => "Astronautes",
                CowStyle.Droid => "Droïdes",
                CowStyle.Penguin => "Manchots",
                CowStyle.Zebra => "Zèbres",
                _ => "Vaches",
            }).AddComponent<Herd>();
            herd.transform.SetParent(root, false);
            // The three meshes are built once per herd and shared by every animal in it.
            var (body, head, spots) = MeshesFor(style);
            foreach (var (cow, index) in cows)
            {
                var animal = new GameObject("Vache");
                animal.transform.SetParent(herd.transform, false);
                // Each animal gets one child per mesh, pairing body, second-colour and dark meshes
                // with materials 0, 1 and 2 in that order.
                foreach (var (mesh, material) in new[] { (body, materials[0]), (head, materials[1]), (spots, materials[2]) })
                {
                    var part = new GameObject("Partie");
                    part.transform.SetParent(animal.transform, false);
                    part.AddComponent<MeshFilter>().sharedMesh = mesh;
                    part.AddComponent<MeshRenderer>().sharedMaterial = material;
                }

                var hull = animal.AddComponent<BoxCollider>();
                // Penguins, droids and astronauts get a narrow upright box; cows, deer and zebras
                // get a long one 2.7 m deep, shifted 0.15 m forward to match the longer head end.
                hull.size = style == CowStyle.Penguin ? new Vector3(.9f, 1.6f, .9f)
                    : style == CowStyle.Droid || style == CowStyle.Astronaut ? new Vector3(1.1f, 1.8f, 1.1f)
                    : new Vector3(1.2f, 1.8f, 2.7f);
                hull.center = style == CowStyle.Penguin || style == CowStyle.Droid || style == CowStyle.Astronaut
                    ? new Vector3(0, .9f, 0) : new Vector3(0, .9f, .15f);
                var scheduled = ScheduledBody.Add(animal, MassOf(style), 12f, true);
                scheduled.TurnTime = .5f;
                var tangent = layout.TangentAt(cow.Start);
                // Crossing world up with the tangent gives a horizontal direction across the
                // track, along which the lateral offset is applied; normalizesafe gives zero
                // rather than NaN if the tangent is vertical or zero.
                var normal = math.normalizesafe(math.cross(new float3(0, 1, 0), tangent));
                // Even indices get +1 and odd ones -1, so neighbouring animals face opposite ways
                // along the track while standing.
                herd._cows.Add((cow, scheduled, layout.PositionAt(cow.Start), normal, tangent, index % 2 == 0 ? 1 : -1));
            }
            // Snapping at time 0 places every animal at once instead of letting it travel from the
            // herd's origin.
            herd.Place(0, true);
            return herd;
        }

        // Follows the race clock when one is set, else game time.
        private void FixedUpdate() => Place(Clock?.Invoke() ?? Time.time, false);

        /// <summary>
        /// For each animal the road object gives the lateral offset at time and 0.3 s later, and
        /// the sign of the difference picks which way across the track it faces.
        /// </summary>
        private void Place(float time, bool snap)
        {
            foreach (var (cow, scheduled, position, normal, tangent, side) in _cows)
            {
                float lateral = cow.CowLateral(time);
                bool walking = cow.CowWalking(time);
                float ahead = cow.CowLateral(time + .3f);
                // Example: lateral 2.0 now and 1.8 ahead gives a difference of -0.2, so it faces
                // -normal; a change of 0.01 or less, or not walking, leaves it facing along the
                // track by its side.
                var forward = walking && math.abs(ahead - lateral) > .01f ? normal * math.sign(ahead - lateral) : tangent * side;
                // The hop is 0 to 0.05 m and |sin(6t)| repeats every π/6 ≈ 0.52 s, giving about
                // two bounces per second.
                float hop = walking ? .05f * math.abs(math.sin(time * 6)) : 0;
                var path = (Vector3)(position + normal * lateral) + Vector3.up * hop;
                var look = Quaternion.LookRotation(forward, Vector3.up);
                // Snap places the body directly, while Follow is used on every later step.
                if (snap) scheduled.Snap(path, look); else scheduled.Follow(path, look);
            }
        }

        /// <summary>
        /// The three meshes of a style, one per material: (body, second colour, dark parts).
        /// </summary>
        internal static (Mesh body, Mesh head, Mesh spots) MeshesFor(CowStyle style) => style switch
        {
            CowStyle.Zebra     => ZebraMeshes(),
            CowStyle.Penguin   => PenguinMeshes(1.4f),
            CowStyle.Droid     => DroidMeshes(),
            CowStyle.Astronaut => AstronautMeshes(),
            CowStyle.Deer      => DeerMeshes(),
            _                  => CowMeshes(),
        };

        /// <summary>
        /// Builds a cow: an oval body on four legs at x ±0.32, z ±0.62, plus a head and two flat
        /// ears in the first mesh, nose and udder in the second, and horns, hooves and tail in the
        /// dark mesh.
        /// </summary>
        private static (Mesh, Mesh, Mesh) CowMeshes()
        {
            var white = new float2(1, 1);
            var body = new MeshBuilder();
            body.AddSphere(new float3(0, 1.3f, 0), new float3(.55f, .5f, 1.05f), 14, 9);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    body.AddBox(new float3(sx * .32f, .1f, sz * .62f), new float3(.22f, 1, .22f), 0, white);
            body.AddSphere(new float3(0, 1.62f, 1.12f), new float3(.3f, .32f, .4f), 12, 8);
            body.AddSphere(new float3(.36f, 1.74f, 1.02f), new float3(.16f, .07f, .09f), 8, 5);
            body.AddSphere(new float3(-.36f, 1.74f, 1.02f), new float3(.16f, .07f, .09f), 8, 5);
            var head = new MeshBuilder();
            head.AddSphere(new float3(0, 1.5f, 1.46f), new float3(.24f, .18f, .16f), 10, 6); // nose
            head.AddSphere(new float3(0, .85f, -0.25f), new float3(.2f, .14f, .2f), 10, 6);   // udder
            var spots = new MeshBuilder();
            for (int side = -1; side <= 1; side += 2)
            {
                spots.AddCone(new float3(side * .2f, 1.88f, 1.12f), .06f, .22f, 8);
                for (int sz = -1; sz <= 1; sz += 2)
                    spots.AddBox(new float3(side * .32f, 0, sz * .62f), new float3(.25f, .12f, .25f), 0, white);
            }
            spots.AddBox(new float3(0, .75f, -1.05f), new float3(.06f, .6f, .06f), 0, white); // tail
            return (body.ToMesh("Vache"), head.ToMesh("Vache (rose)"), spots.ToMesh("Vache (sombre)"));
        }

        /// <summary>
        /// Every position and radius is multiplied by scale, so the whole penguin grows about its
        /// feet; MeshesFor passes 1.4.
        /// </summary>
        internal static (Mesh, Mesh, Mesh) PenguinMeshes(float scale = 1)
        {
            var body = new MeshBuilder();
            body.AddEllipsoid(new float3(0, .55f, 0) * scale, new float3(.3f, .55f, .28f) * scale, quaternion.identity, 14, 10);
            body.AddEllipsoid(new float3(0, 1.02f, .02f) * scale, new float3(.17f, .17f, .17f) * scale, quaternion.identity, 10, 7);
            var face = new MeshBuilder();
            face.AddEllipsoid(new float3(0, 1f, .22f) * scale, new float3(.035f, .035f, .12f) * scale, quaternion.RotateX(.25f), 6, 4); // beak
            for (int side = -1; side <= 1; side += 2)
                face.AddEllipsoid(new float3(side * .1f, .03f, .08f) * scale, new float3(.07f, .03f, .11f) * scale, quaternion.identity, 6, 3); // feet
            var flippers = new MeshBuilder();
            for (int side = -1; side <= 1; side += 2)
                flippers.AddEllipsoid(new float3(side * .29f, .55f, -.02f) * scale, new float3(.05f, .3f, .11f) * scale, quaternion.RotateZ(-side * .2f), 6, 5);
            return (body.ToMesh("Manchot"), face.ToMesh("Manchot (bec)"), flippers.ToMesh("Manchot (nageoires)"));
        }

        /// <summary>
        /// Builds a droid: a cylinder base, a dome head and two side arms leaning outward, an eye
        /// lens and a band at 0.92 m in the second mesh, and wheels in the dark mesh.
        /// </summary>
        internal static (Mesh, Mesh, Mesh) DroidMeshes()
        {
            var body = new MeshBuilder();
            body.AddCylinder(new float3(0, .25f, 0), .48f, .95f);
            body.AddSphere(new float3(0, 1.2f, 0), new float3(.48f, .42f, .48f), 16, 8);
            for (int side = -1; side <= 1; side += 2)
                body.AddBlock(new float3(side * .58f, .6f, 0), new float3(.14f, .85f, .32f), quaternion.RotateZ(side * .12f));
            var lens = new MeshBuilder();
            lens.AddSphere(new float3(0, 1.33f, .4f), new float3(.13f, .13f, .08f), 10, 6);    // lens
            lens.AddCylinder(new float3(0, .92f, 0), .5f, .08f);
            var wheels = new MeshBuilder();
            for (int side = -1; side <= 1; side += 2)
                wheels.AddEllipsoid(new float3(side * .6f, .2f, 0), new float3(.12f, .2f, .28f), quaternion.identity, 10, 6);
            wheels.AddCylinder(new float3(0, 0, 0), .3f, .28f, 10);
            return (body.ToMesh("Droïde"), lens.ToMesh("Droïde (œil)"), wheels.ToMesh("Droïde (roues)"));
        }

        /// <summary>
        /// Builds an astronaut: torso, helmet, and arms and legs as tubes through three points with
        /// one radius per point, a visor in the second mesh, and the backpack and boots in the
        /// third.
        /// </summary>
        internal static (Mesh, Mesh, Mesh) AstronautMeshes()
        {
            var body = new MeshBuilder();
            body.AddEllipsoid(new float3(0, 1.15f, 0), new float3(.36f, .42f, .28f), quaternion.identity, 12, 8); // torso
            body.AddSphere(new float3(0, 1.62f, .02f), new float3(.24f), 12, 8);                                  // helmet
            for (int side = -1; side <= 1; side += 2)
            {
                body.AddTube( // arm
                    new System.Collections.Generic.List<float3>
                    {
                        new float3(side * .38f, 1.4f, 0),
                        new float3(side * .48f, 1.1f, .08f),
                        new float3(side * .44f, .85f, .15f),
                    },
                    new System.Collections.Generic.List<float> { .12f, .11f, .10f }, 8);
                body.AddTube( // leg
                    new System.Collections.Generic.List<float3>
                    {
                        new float3(side * .16f, .85f, 0),
                        new float3(side * .18f, .45f, .03f),
                        new float3(side * .18f, .12f, 0),
                    },
                    new System.Collections.Generic.List<float> { .15f, .14f, .13f }, 8);
            }
            var visor = new MeshBuilder();
            visor.AddEllipsoid(new float3(0, 1.63f, .13f), new float3(.17f, .13f, .12f), quaternion.identity, 10, 6);
            var gear = new MeshBuilder();
            gear.AddBlock(new float3(0, 1.25f, -.36f), new float3(.5f, .6f, .22f), quaternion.identity); // backpack
            for (int side = -1; side <= 1; side += 2)
                gear.AddEllipsoid(new float3(side * .18f, .07f, .06f), new float3(.13f, .08f, .2f), quaternion.identity, 8, 4); // boots
            return (body.ToMesh("Astronaute"), visor.ToMesh("Astronaute (visière)"), gear.ToMesh("Astronaute (sac et bottes)"));
        }

        /// <summary>
        /// Builds a deer: body, thin legs, a neck and head tilted forward, and ears; a lighter
        /// belly, nose and tail spot; and antlers and hooves in the dark mesh.
        /// </summary>
        internal static (Mesh, Mesh, Mesh) DeerMeshes()
        {
            var white = new float2(1, 1);
            var body = new MeshBuilder();
            body.AddSphere(new float3(0, 1.2f, 0), new float3(.38f, .42f, .9f), 14, 9);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    body.AddBox(new float3(sx * .2f, .08f, sz * .58f), new float3(.11f, 1.02f, .12f), 0, white);
            body.AddEllipsoid(new float3(0, 1.62f, .78f), new float3(.16f, .45f, .2f), quaternion.RotateX(.5f), 10, 7); // neck
            body.AddEllipsoid(new float3(0, 1.98f, 1.05f), new float3(.14f, .15f, .32f), quaternion.RotateX(.35f), 10, 7); // head
            for (int side = -1; side <= 1; side += 2)
                body.AddEllipsoid(new float3(side * .16f, 2.1f, .92f), new float3(.11f, .05f, .07f), quaternion.RotateZ(side * .4f), 6, 4); // ears
            var buff = new MeshBuilder();
            buff.AddSphere(new float3(0, .98f, .05f), new float3(.28f, .2f, .7f), 10, 6);
            buff.AddSphere(new float3(0, 1.9f, 1.32f), new float3(.09f, .09f, .1f), 8, 5);              // nose
            buff.AddSphere(new float3(0, 1.28f, -.88f), new float3(.12f, .14f, .08f), 8, 5);            // tail spot
            var antlers = new MeshBuilder();
            for (int side = -1; side <= 1; side += 2)
            {
                // All three antler tubes start from this point: the beam runs through it to the
                // tip, the brow tine branches from the beam's middle point, and the third branch
                // starts near the beam's upper section.
                var root = new float3(side * .08f, 2.1f, 1f);
                antlers.AddTube(new System.Collections.Generic.List<float3> { root, root + new float3(side * .25f, .45f, -.05f), root + new float3(side * .4f, .85f, -.2f) },
                    new System.Collections.Generic.List<float> { .035f, .03f, .015f }, 5);              // beam
                antlers.AddTube(new System.Collections.Generic.List<float3> { root + new float3(side * .25f, .45f, -.05f), root + new float3(side * .2f, .75f, .2f) },
                    new System.Collections.Generic.List<float> { .025f, .012f }, 4);                    // brow tine
                antlers.AddTube(new System.Collections.Generic.List<float3> { root + new float3(side * .35f, .7f, -.15f), root + new float3(side * .55f, .95f, 0) },
                    new System.Collections.Generic.List<float> { .02f, .01f }, 4);                      // bez
                for (int sz = -1; sz <= 1; sz += 2)
                    antlers.AddBox(new float3(side * .2f, 0, sz * .58f), new float3(.13f, .1f, .15f), 0, white); // hoofs
            }
            // A small dark sphere just ahead of the light nose sphere, whose front reaches z =
            // 1.42.
            antlers.AddSphere(new float3(0, 1.97f, 1.37f), new float3(.05f, .05f, .05f), 6, 4);
            return (body.ToMesh("Cerf"), buff.ToMesh("Cerf (clair)"), antlers.ToMesh("Cerf (bois)"));
        }

        /// <summary>
        /// Builds a zebra on the same plan as the cow, with a longer tilted neck and head, a muzzle
        /// as the second mesh, and mane, ears, hooves and tail together in the dark mesh.
        /// </summary>
        internal static (Mesh, Mesh, Mesh) ZebraMeshes()
        {
            var white = new float2(1, 1);
            var body = new MeshBuilder();
            body.AddSphere(new float3(0, 1.25f, 0), new float3(.45f, .48f, 1f), 14, 9);
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                    body.AddBox(new float3(sx * .24f, .08f, sz * .62f), new float3(.16f, 1.05f, .18f), 0, white);
            body.AddEllipsoid(new float3(0, 1.72f, .92f), new float3(.2f, .55f, .28f), quaternion.RotateX(.65f), 10, 7); // long neck
            body.AddEllipsoid(new float3(0, 2.02f, 1.32f), new float3(.17f, .2f, .42f), quaternion.RotateX(.5f), 10, 7); // long head
            var muzzle = new MeshBuilder();
            muzzle.AddSphere(new float3(0, 1.84f, 1.66f), new float3(.15f, .15f, .16f), 8, 5); // dark muzzle
            var mane = new MeshBuilder();
            mane.AddEllipsoid(new float3(0, 1.95f, .85f), new float3(.05f, .55f, .12f), quaternion.RotateX(.65f), 6, 5); // mane
            for (int side = -1; side <= 1; side += 2)
            {
                mane.AddCone(new float3(side * .1f, 2.18f, 1.18f), .06f, .2f, 6);
                for (int sz = -1; sz <= 1; sz += 2)
                    mane.AddBox(new float3(side * .24f, 0, sz * .62f), new float3(.19f, .1f, .21f), 0, white);
            }
            mane.AddBox(new float3(0, .75f, -1.02f), new float3(.05f, .62f, .05f), 0, white);  // tail
            return (body.ToMesh("Zèbre"), muzzle.ToMesh("Zèbre (museau)"), mane.ToMesh("Zèbre (sombre)"));
        }
    }
}
