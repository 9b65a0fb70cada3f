/*
 * Draws the weapons side of a race from the item simulation. Initialize builds the item boxes once
 * and subscribes to the simulation's events, which create or remove projectile views and fire
 * one-shot particle effects. LateUpdate then reads the simulation state each frame to animate the
 * boxes, move projectiles and update shields, damage smoke and blinking on each car. If Items or
 * the visuals are missing, the item reference is cleared, and LateUpdate and OnDestroy do nothing.
 * Per-car views are keyed by participant id, and projectile views by projectile id. The replay
 * helpers reuse the same builders outside the simulation's event flow.
 */
using System.Collections.Generic;
using ZaltaRel.Core;
using ZaltaRel.Track;
using ZaltaRel.Race;
using ZaltaRel.Vehicles;
using ZaltaRel.Weapons;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Presentation
{
    /// <summary>
    /// Vue des armes : boîtes à objets, projectiles, mines, flaques, boucliers,
    /// bouffées d'explosion et secousses de caméra en écran partagé.
    /// </summary>
    public sealed class WeaponsPresenter : MonoBehaviour
    {
        /// <summary>
        /// Worked example with the fallback body used in UpdateCar, size (2, 1.4, 4.4) centred at
        /// (0, 0.8, 0): the shield is 2*1.22+0.25 = 2.69 wide, 1.4*1.45+0.25 = 2.28 high and
        /// 4.4*1.12+0.3 = 5.228 long, centred at (0, 0.8, 0) in the car's local space.
        /// </summary>
        public static (Vector3 Center, Vector3 Size) ShieldFit(Bounds body)
        {
            // Les voitures n'ont pas la même carrosserie : un bouclier de taille fixe ne les
            // couvrait pas toutes. On garde environ un quart de mètre de marge et on place
            // l'ancre au centre réel de la carrosserie.
            Vector3 size = body.size;
            return (body.center, new Vector3(size.x * 1.22f + 0.25f, size.y * 1.45f + 0.25f, size.z * 1.12f + 0.3f));
        }

        RaceDirector _director;
        ItemSystem _items;
        WeaponVisuals _visuals;
        SplitScreenController _split;

        /// <summary>
        /// Index i matches index i in _items.Boxes.Positions, so box events and the LateUpdate
        /// bobbing address the same slot.
        /// </summary>
        readonly List<Transform> _boxes = new List<Transform>();
        /// <summary>
        /// Filled on ProjectileSpawned and emptied on ProjectileRemoved or ClearLive; projectiles
        /// without an entry are ignored by LateUpdate.
        /// </summary>
        readonly Dictionary<int, Transform> _projectiles = new Dictionary<int, Transform>();
        readonly Dictionary<ParticipantId, GameObject> _shields = new Dictionary<ParticipantId, GameObject>();
        /// <summary>
        /// Base size from ShieldFit, kept apart from the live localScale so the pulse scales the
        /// fitted size each frame instead of compounding on the last frame's scale.
        /// </summary>
        readonly Dictionary<ParticipantId, Vector3> _shieldSizes = new Dictionary<ParticipantId, Vector3>();
        /// <summary>
        /// One looping smoke emitter per participant, created the first time the car is updated and
        /// only throttled afterwards, never destroyed here.
        /// </summary>
        readonly Dictionary<ParticipantId, ParticleSystem> _smoke = new Dictionary<ParticipantId, ParticleSystem>();
        /// <summary>
        /// Last blink state applied to each car, so the renderer walk in UpdateCar runs only when
        /// the state flips.
        /// </summary>
        readonly Dictionary<ParticipantId, bool> _hidden = new Dictionary<ParticipantId, bool>();
        readonly List<ShockwaveView> _shockwaves = new List<ShockwaveView>();

        // Cadence des pulsations d'une onde de choc.
        const float ShockwavePulse = 0.25f;
        /// <summary>
        /// Lifetime of every ring particle, also used as the time offset and divisor when the ring
        /// speed is derived in UpdateShockwaves.
        /// </summary>
        const float ShockwaveRingLife = 0.35f;
        /// <summary>
        /// Multiplying by 3 pushes the colour channels above 1.
        /// </summary>
        static readonly Color SparkColor = new Color(1f, 0.7f, 0.25f) * 3f;

        /// <summary>
        /// Age counts seconds since the wave fired, NextPulse is the age at which the next ring is
        /// emitted, and Reach is the value handed back to ShockwaveRadiusAt.
        /// </summary>
        sealed class ShockwaveView
        {
            public Transform Follow;
            public ParticleSystem Rings;
            public float Age;
            public float NextPulse;
            public float Reach = 1f;
        }

        /// <summary>
        /// Only sets the visuals, which the replay helpers need; it builds no boxes and subscribes
        /// to nothing, so LateUpdate stays idle until Initialize supplies Items.
        /// </summary>
        public void InitializeVisuals(WeaponVisuals visuals)
        {
            _visuals = visuals;
        }

        public void Initialize(RaceDirector director, SplitScreenController split, WeaponVisuals visuals, TrackTheme theme)
        {
            _director = director;
            _items = director.Items;
            _visuals = visuals;
            _split = split;
            // The director, split view and visuals are still stored, but clearing _items turns
            // LateUpdate and OnDestroy into no-ops.
            if (_items == null || visuals == null)
            {
                _items = null;
                return;
            }

            // A theme material takes priority; the default visuals' box material is used
            // otherwise.
            var boxMaterial = theme != null && theme.ItemBox != null ? theme.ItemBox : visuals.ItemBox;
            for (int i = 0; i < _items.Boxes.Count; i++)
            {
                var box = Shape(PrimitiveType.Cube, $"Boîte {i + 1}", boxMaterial, Vector3.one * 1.1f);
                box.position = _items.Boxes.Positions[i];
                _boxes.Add(box);
            }

            _items.BoxTaken += OnBoxTaken;
            // Respawn only reactivates the existing cube at that index; nothing is rebuilt.
            _items.BoxRespawned += i => _boxes[i].gameObject.SetActive(true);
            _items.ProjectileSpawned += OnProjectileSpawned;
            _items.ProjectileRemoved += OnProjectileRemoved;
            _items.ShockwaveFired += OnShockwave;
            _items.Hit += OnHit;
            _items.KnockedOut += OnKnockedOut;
        }

        void LateUpdate()
        {
            if (_items == null)
            {
                return;
            }

            float time = Time.time;
            for (int i = 0; i < _boxes.Count; i++)
            {
                var box = _boxes[i];
                if (box.gameObject.activeSelf)
                {
                    // Yaw turns 90 degrees per second, with 40 degrees of offset per box, so at
                    // time 1 box 2 sits at 90+80 = 170 degrees.
                    box.rotation = Quaternion.Euler(25f, time * 90f + i * 40f, 15f);
                    // Bobs up to 0.2 above and below the stored position, with the phase offset by
                    // the box index.
                    box.position = (Vector3)_items.Boxes.Positions[i] + Vector3.up * (Mathf.Sin(time * 2.5f + i) * 0.2f);
                }
            }

            foreach (var projectile in _items.Projectiles)
            {
                if (_projectiles.TryGetValue(projectile.Id, out var view))
                {
                    view.position = projectile.Position;
                    if (projectile.Type == ItemType.Mine)
                    {
                        // The mine breathes between 0.75 and 1.05 of its base scale.
                        view.localScale = Vector3.one * (0.9f + 0.15f * Mathf.Sin(time * 12f));
                    }
                    else if (((Vector3)projectile.Velocity).sqrMagnitude > 0.01f)
                    {
                        // The squared-speed threshold of 0.01 (a speed of 0.1) keeps LookRotation
                        // away from a near-zero vector; slower projectiles keep their last facing.
                        view.rotation = Quaternion.LookRotation((Vector3)projectile.Velocity);
                    }
                }
            }

            foreach (var binding in _director.Bindings)
            {
                UpdateCar(binding);
            }

            UpdateShockwaves(Time.deltaTime);
        }

        /// <summary>
        /// Skips participants with no item state or whose vehicle is not a Component, since every
        /// view here is parented to its transform.
        /// </summary>
        void UpdateCar(ParticipantBinding binding)
        {
            var id = binding.Participant.Id;
            var state = _items.Get(id);
            if (state == null || !(binding.Vehicle is Component carComponent))
            {
                return;
            }

            // Bouclier.
            bool hasShield = state.HasShield;
            if (hasShield && !_shields.ContainsKey(id))
            {
                // Created once, when the shield first appears, and parented to the car so it moves
                // with it.
                var shield = Shape(PrimitiveType.Sphere, "Bouclier", _visuals.Shield, Vector3.one);
                shield.SetParent(carComponent.transform, false);
                var carVisual = carComponent.GetComponent<CarVisual>();
                // Cars without a CarVisual get a fixed default body instead of their real bounds.
                var fit = ShieldFit(carVisual != null
                    ? carVisual.BodyBounds
                    : new Bounds(new Vector3(0f, 0.8f, 0f), new Vector3(2f, 1.4f, 4.4f)));
                shield.localPosition = fit.Center;
                shield.localScale = fit.Size;
                _shields[id] = shield.gameObject;
                _shieldSizes[id] = fit.Size;
            }

            // shieldObject stays null when the car has no shield view; the blink filter below
            // relies on that.
            if (_shields.TryGetValue(id, out var shieldObject))
            {
                // Losing the shield destroys the view and its stored size together, so the next
                // shield is fitted again.
                if (!hasShield)
                {
                    Destroy(shieldObject);
                    _shields.Remove(id);
                    _shieldSizes.Remove(id);
                }
                else
                {
                    // Légère pulsation autour de la taille ajustée à la carrosserie.
                    shieldObject.transform.localScale = _shieldSizes[id] * (1f + 0.03f * Mathf.Sin(Time.time * 9f));
                }
            }

            // Fumée d'avarie.
            if (!_smoke.TryGetValue(id, out var smoke))
            {
                smoke = Particles(carComponent.transform, "Fumée d'avarie", _visuals.Puff,
                    new Color(0.35f, 0.35f, 0.38f, 0.55f), true);
                // Sits 1.1 up and 1 forward in the car's local frame.
                smoke.transform.localPosition = new Vector3(0f, 1.1f, 1f);
                _smoke[id] = smoke;
            }

            var emission = smoke.emission;
            // For example, HealthFraction 0.25 on a running car gives 14 particles per second; at
            // 0.3 or above, or once knocked out, emission stops, but live particles finish their
            // lifetime.
            emission.rateOverTime = state.HealthFraction < 0.3f && !state.IsKnockedOut ? 14f : 0f;

            // Clignotement pendant le bref état invulnérable : on cache les renderers de la voiture
            // à rythme fixe, sauf le bouclier.
            bool blink = state.InvulnerableTime > 0f && !state.IsKnockedOut && (Time.time % 0.2f) < 0.08f;
            // The blink hides the car for 0.08 s of every 0.2 s period; the first update of each
            // car always applies the state because no entry exists yet.
            if (!_hidden.TryGetValue(id, out var wasHidden) || wasHidden != blink)
            {
                foreach (var renderer in carComponent.GetComponentsInChildren<MeshRenderer>())
                {
                    // Renderers under the shield are left alone so the shield stays visible while
                    // the car flickers.
                    if (shieldObject == null || !renderer.transform.IsChildOf(shieldObject.transform))
                    {
                        renderer.forceRenderingOff = blink;
                    }
                }

                _hidden[id] = blink;
            }
        }

        void OnBoxTaken(int index)
        {
            _boxes[index].gameObject.SetActive(false);
            // 18 cyan sparks at the box's stored position, not at its bobbing height.
            Burst(_items.Boxes.Positions[index], new Color(0.5f, 0.9f, 1f) * 2.5f, 18, 6f);
        }

        void OnProjectileSpawned(Projectile projectile)
        {
            // Views are built from the projectile's type and start position; LateUpdate moves them
            // afterwards.
            _projectiles[projectile.Id] = CreateView(projectile.Type, projectile.Position);
        }

        /// <summary>Détruit les projectiles vivants sans toucher aux boîtes, aux effets temporaires
        /// ni aux abonnements de la simulation.</summary>
        public void ClearLive()
        {
            foreach (var view in _projectiles.Values)
            {
                // Views may already be destroyed along with their parent, so null entries are
                // skipped.
                if (view != null)
                {
                    Destroy(view.gameObject);
                }
            }
            _projectiles.Clear();
        }

        /// <summary>Crée une apparition de replay déjà libre du cycle normal de la simulation.</summary>
        public Transform ReplayProjectile(ItemType type, Vector3 position)
        {
            // The returned view is not stored in _projectiles, so LateUpdate does not move it and
            // ClearLive does not remove it; the caller owns it.
            return CreateView(type, position);
        }

        public void ReplayExplosion(Vector3 position, float size)
        {
            Explosion(position, size);
        }

        public void ReplaySparks(Vector3 position)
        {
            // Same spark burst as a non-shielded hit in OnHit.
            Burst(position, SparkColor, 30, 9f);
        }

        /// <summary>
        /// Each branch returns a root transform under the presenter; LateUpdate positions and
        /// rotates that root while the child carries the shape's scale.
        /// </summary>
        Transform CreateView(ItemType type, Vector3 position)
        {
            Transform view;
            switch (type)
            {
                case ItemType.Missile:
                    view = Shape(PrimitiveType.Capsule, "Missile", _visuals.Missile,
                        new Vector3(0.35f, 0.45f, 0.35f));
                    // Turning the capsule child 90 degrees on X lays its long axis along the
                    // root's forward axis, which LateUpdate aims along the velocity.
                    view.GetChild(0).localRotation = Quaternion.Euler(90f, 0f, 0f);
                    Trail(view, new Color(1f, 0.55f, 0.2f) * 2f, 0.5f, 0.35f);
                    break;
                case ItemType.Rockets:
                    view = Shape(PrimitiveType.Sphere, "Roquette", _visuals.Rocket, Vector3.one * 0.45f);
                    Trail(view, new Color(0.4f, 0.8f, 1f) * 2f, 0.25f, 0.3f);
                    break;
                case ItemType.Mine:
                    view = Shape(PrimitiveType.Sphere, "Mine", _visuals.Mine, new Vector3(1f, 0.4f, 1f));
                    break;
                case ItemType.Smoke:
                    // Le nuage est indépendant du véhicule : on le pose sous le présentateur.
                    view = new GameObject("Fumigène").transform;
                    view.SetParent(transform, false);
                    var smoke = Particles(view, "Nuage", _visuals.Puff, new Color(0.55f, 0.5f, 0.62f, 0.85f), true);
                    var main = smoke.main;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.6f);
                    main.startSize = new ParticleSystem.MinMaxCurve(4f, 7f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
                    main.simulationSpace = ParticleSystemSimulationSpace.Local;
                    var shape = smoke.shape;
                    // The emission radius is 70 percent of the simulated smoke radius; without
                    // Items, as in replays, it falls back to 5, which gives 3.5.
                    shape.radius = (_items?.Settings.SmokeRadius ?? 5f) * 0.7f;
                    var rate = smoke.emission;
                    rate.rateOverTime = Application.isMobilePlatform ? 14f : 30f;
                    // The initial burst makes the cloud visible at once instead of building up
                    // from the emission rate.
                    smoke.Emit(Application.isMobilePlatform ? 12 : 25);
                    break;
                case ItemType.StickyBomb:
                    // The sticky bomb reuses the mine material at a different scale and adds a
                    // pink trail.
                    view = Shape(PrimitiveType.Sphere, "Bombe collante", _visuals.Mine, Vector3.one * 0.75f);
                    Trail(view, new Color(1f, 0.32f, 0.62f) * 2.5f, 0.35f, 0.3f);
                    break;
                default:
                    // Any type not listed above is drawn as the bolt.
                    view = Shape(PrimitiveType.Sphere, "Éclair", _visuals.Bolt, Vector3.one * 0.9f);
                    Trail(view, new Color(1f, 0.95f, 0.4f) * 3f, 1.2f, 0.7f);
                    break;
            }

            view.position = position;
            return view;
        }

        void OnProjectileRemoved(Projectile projectile, bool exploded)
        {
            if (_projectiles.TryGetValue(projectile.Id, out var view))
            {
                Destroy(view.gameObject);
                _projectiles.Remove(projectile.Id);
            }

            if (exploded)
            {
                // The explosion uses the projectile's last simulated position; rockets get a 0.6
                // size and all others 1.
                Explosion(projectile.Position, projectile.Type == ItemType.Rockets ? 0.6f : 1f);
            }
        }

        void OnShockwave(ParticipantId source, float3 position)
        {
            // When the source has a bound vehicle, the rings follow it; otherwise they stay at the
            // event position.
            var carComponent = _director.BindingOf(source)?.Vehicle as Component;
            Transform follow = carComponent != null ? carComponent.transform : null;

            // L'onde de choc possède son propre système de particules et le libère avec l'effet.
            var rings = Particles(transform, "Onde de choc", _visuals.Burst,
                new Color(0.4f, 0.9f, 1f) * 2.5f, false);
            // Half a metre up, matching the offset UpdateShockwaves uses while following.
            rings.transform.position = (follow != null ? follow.position : (Vector3)position) + Vector3.up * 0.5f;
            var shape = rings.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 1.5f;
            // Rotating the circle 90 degrees on X lays it flat in the horizontal plane.
            shape.rotation = new Vector3(90f, 0f, 0f);
            var main = rings.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = ShockwaveRingLife;
            main.startSize = 0.8f;
            // Raised above the default of 200 so several overlapping pulses of 60 to 90 particles
            // fit.
            main.maxParticles = 600;
            // Reach is read once when the wave fires and reused for every pulse.
            _shockwaves.Add(new ShockwaveView { Follow = follow, Rings = rings, Reach = _items.ShockwaveReach(source) });
        }

        void UpdateShockwaves(float dt)
        {
            // Iterating backwards keeps RemoveAt from skipping the next wave.
            for (int i = _shockwaves.Count - 1; i >= 0; i--)
            {
                var wave = _shockwaves[i];
                // A wave is dropped once its non-looping ring system has been destroyed or its age
                // passes the configured duration.
                if (wave.Rings == null || wave.Age > _items.Settings.ShockwaveSeconds)
                {
                    _shockwaves.RemoveAt(i);
                    continue;
                }

                if (wave.Follow != null)
                {
                    wave.Rings.transform.position = wave.Follow.position + Vector3.up * 0.5f;
                }

                if (wave.Age >= wave.NextPulse)
                {
                    // L'anneau s'élargit le long de sa durée de vie des particules : sa vitesse est
                    // donc le rayon final de cette pulsation divisé par la durée de vie, ce qui donne
                    // une collerette qui s'étire au lieu de criblage.
                    var main = wave.Rings.main;
                    // For example, if ShockwaveRadiusAt returns 7 for Age+0.35, the speed is
                    // 7/0.35 = 20, so each particle travels 7 m in its 0.35 s life.
                    main.startSpeed = _items.ShockwaveRadiusAt(wave.Age + ShockwaveRingLife, wave.Reach) / ShockwaveRingLife;
                    // Age is exactly 0 only on the wave's first update, so the opening ring is
                    // denser: 90 particles, then 60 for each later pulse.
                    wave.Rings.Emit(wave.Age == 0f ? 90 : 60);
                    // Adding the pulse interval, rather than resetting from Age, keeps the 0.25 s
                    // cadence from drifting with frame time.
                    wave.NextPulse += ShockwavePulse;
                }

                wave.Age += dt;
            }
        }

        void OnHit(ParticipantId victim, HitResult result, ItemType source)
        {
            var binding = _director.BindingOf(victim);
            if (binding == null)
            {
                return;
            }

            Vector3 position = (Vector3)binding.Vehicle.State.Position + Vector3.up;
            // Shielded hits burst in cyan, other hits in the spark colour, both with 30 particles
            // one metre above the car.
            Burst(position, result == HitResult.Shielded ? new Color(0.4f, 0.9f, 1f) * 3f : SparkColor, 30, 9f);

            if (result == HitResult.Shielded)
            {
                return;
            }

            // Only the split-screen views that belong to the victim shake: at full strength on a
            // knockout and at 0.6 on other unshielded hits.
            foreach (var view in _split.Views)
            {
                if (view.Participant.Id == victim)
                {
                    view.Rig.Shake(result == HitResult.KnockedOut ? 1f : 0.6f);
                }
            }
        }

        void OnKnockedOut(ParticipantId victim)
        {
            var binding = _director.BindingOf(victim);
            if (binding != null)
            {
                // A knockout gets a 1.6-sized explosion, bigger than any projectile explosion
                // here.
                Explosion((Vector3)binding.Vehicle.State.Position + Vector3.up, 1.6f);
            }
        }

        /// <summary>
        /// Counts scale with size and are truncated: size 1 gives 14 puffs and 24 sparks, 0.6 gives
        /// 8 and 14, and 1.6 gives 22 and 38.
        /// </summary>
        void Explosion(Vector3 position, float size)
        {
            var puff = Particles(transform, "Bouffée", _visuals.Puff,
                new Color(1f, 0.95f, 0.9f, 0.8f), false);
            puff.transform.position = position;
            var main = puff.main;
            main.startSize = new ParticleSystem.MinMaxCurve(1.5f * size, 3f * size);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 4f * size);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            puff.Emit((int)(14f * size));
            Burst(position, SparkColor, (int)(24f * size), 10f * size);
        }

        /// <summary>
        /// Sparks leave at 40 to 100 percent of speed and fall under full gravity.
        /// </summary>
        void Burst(Vector3 position, Color color, int count, float speed)
        {
            var sparks = Particles(transform, "Éclats", _visuals.Burst, color, false);
            sparks.transform.position = position;
            var main = sparks.main;
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.3f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
            main.gravityModifier = 1f;
            sparks.Emit(count);
        }

        /// <summary>
        /// Builds a particle system with a zero emission rate, so it emits only through Emit or
        /// when a caller raises the rate. Non-looping systems destroy themselves when they stop and
        /// are removed after 3 s in any case.
        /// </summary>
        static ParticleSystem Particles(Transform parent, string name, Material material, Color color, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Partie en pause tant que nous n'avons pas attribué le moteur de rendu : sans cela, la
            // simulation démarre pendant la frame de construction avec des particules encore sans
            // matériau.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = loop;
            main.playOnAwake = false;
            main.startColor = color;
            main.startLifetime = 1f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            if (!loop)
            {
                main.stopAction = ParticleSystemStopAction.Destroy;
            }

            var emission = ps.emission;
            emission.rateOverTime = 0f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.4f;

            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            // The gradient keeps white so the tint comes from startColor, while alpha fades from 1
            // to 0 over each particle's life.
            gradient.colorKeys = new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
            gradient.alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
            colorOverLifetime.color = gradient;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Playback starts only after the material is assigned, pairing with the Stop at
            // creation.
            ps.Play();
            if (!loop)
            {
                Destroy(go, 3f);
            }

            return ps;
        }

        /// <summary>
        /// An empty root under the presenter holds a scaled primitive child, so callers can move,
        /// rotate or rescale the root without touching the shape's own proportions.
        /// </summary>
        Transform Shape(PrimitiveType type, string name, Material material, Vector3 scale)
        {
            var root = new GameObject(name).transform;
            root.SetParent(transform, false);
            var render = GameObject.CreatePrimitive(type);
            // The collider is removed at once so the visual does not take part in physics.
            DestroyImmediate(render.GetComponent<Collider>());
            render.transform.SetParent(root, false);
            render.transform.localScale = scale;
            var meshRenderer = render.GetComponent<Renderer>();
            meshRenderer.sharedMaterial = material;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return root;
        }

        void Trail(Transform parent, Color color, float time, float width)
        {
            var trail = parent.gameObject.AddComponent<TrailRenderer>();
            trail.sharedMaterial = _visuals.Trail;
            trail.time = time;
            // The trail tapers linearly from the given width to zero, and its alpha fades out over
            // the trail time.
            trail.widthCurve = AnimationCurve.Linear(0f, width, 1f, 0f);
            trail.colorGradient = new Gradient
            {
                colorKeys = new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                alphaKeys = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }
            };
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Only handlers added in Initialize are removed; when _items is null, Initialize never
        /// subscribed.
        /// </summary>
        void OnDestroy()
        {
            if (_items == null)
            {
                return;
            }

            _items.BoxTaken -= OnBoxTaken;
            _items.ProjectileSpawned -= OnProjectileSpawned;
            _items.ProjectileRemoved -= OnProjectileRemoved;
            _items.ShockwaveFired -= OnShockwave;
            _items.Hit -= OnHit;
            _items.KnockedOut -= OnKnockedOut;
        }
    }
}
