/*
 * Runs the race's combat items. Tick is the authoritative frame: it counts down per-participant
 * timers, hands out items from boxes, fires held items on a fresh button press, pulses magnets,
 * grows shockwaves, and flies projectiles until they hit, are intercepted, dodged or expire.
 * TickMirror and the Apply* methods instead replay state received from elsewhere and run no
 * collision checks. Per-participant CombatState lives in a dictionary filled by Register, and most
 * steps skip anyone absent from it. Results leave through the events and through ICombatEffects
 * calls (boost, knockback, knock-out, revive). Projectile removals found during a pass are queued
 * and applied once the pass is done.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using ZaltaRel.Core;

namespace ZaltaRel.Weapons
{
    public sealed class ItemSystem
    {
        /// <summary>
        /// Set once from the constructor's mirror argument and only exposed here; the caller
        /// chooses between Tick and TickMirror.
        /// </summary>
        public bool IsMirror { get; }

        /// <summary>
        /// World up. It lifts the pickup test point, adds the vertical part of impulses, and is the
        /// fallback rotation axis in Turn.
        /// </summary>
        private static readonly float3 Up = new float3(0f, 1f, 0f);

        private readonly TrackLayout _layout;
        private readonly WeaponSettings _settings;
        private readonly ICombatEffects _effects;
        private readonly Rng _rng;
        /// <summary>
        /// One entry per registered participant. Register overwrites an existing entry for the same
        /// id.
        /// </summary>
        private readonly Dictionary<ParticipantId, CombatState> _combat = new Dictionary<ParticipantId, CombatState>();
        /// <summary>
        /// Live projectiles, whether spawned locally by Spawn or replayed by
        /// ApplyProjectileSpawned.
        /// </summary>
        private readonly List<Projectile> _projectiles = new List<Projectile>();
        /// <summary>
        /// Scratch buffer reused every UpdateTimers call. Boxes.Tick fills it with the indices of
        /// boxes that came back this frame.
        /// </summary>
        private readonly List<int> _respawned = new List<int>();
        /// <summary>
        /// Projectiles queued for removal during the current UpdateProjectiles pass. Intercepting
        /// also reads it so that a mine already used up this pass is not reused.
        /// </summary>
        private readonly List<Projectile> _removed = new List<Projectile>();
        private readonly List<ActiveShockwave> _shockwaves = new List<ActiveShockwave>();
        /// <summary>
        /// Ids from Spawn start at 1 and only increase. Replayed projectiles bring their own id and
        /// leave this counter alone.
        /// </summary>
        private int _nextProjectileId = 1;

        public ItemSystem(
            TrackLayout layout,
            WeaponSettings settings,
            ulong seed,
            ICombatEffects effects,
            bool mirror = false)
        {
            IsMirror = mirror;
            _layout = layout;
            _settings = settings;
            _effects = effects;
            // Item draws and box placement get separate Rng streams, both derived from the same
            // seed under different labels.
            _rng = Rng.For(seed, "items");
            Boxes = new ItemBoxField(layout, settings, Rng.For(seed, "item-boxes"));
        }

        public ItemBoxField Boxes { get; }
        public IReadOnlyList<Projectile> Projectiles => _projectiles;
        public WeaponSettings Settings => _settings;

        public event Action<int> BoxTaken;
        public event Action<int> BoxRespawned;
        public event Action<ParticipantId, ItemType> ItemGranted;
        public event Action<ParticipantId, ItemType> ItemUsed;
        public event Action<Projectile> ProjectileSpawned;
        public event Action<Projectile, bool> ProjectileRemoved;
        public event Action<ParticipantId, float3> ShockwaveFired;
        public event Action<ParticipantId, HitResult, ItemType> Hit;
        public event Action<HitReport> HitReported;
        public event Action<ParticipantId> KnockedOut;
        public event Action<ParticipantId> Revived;
        public event Action<ParticipantId> Dodged;

        /// <summary>
        /// Replaces any previous state for the same id and returns the fresh state so the caller
        /// can keep a reference.
        /// </summary>
        public CombatState Register(ParticipantId id, float maxHealth, Loadout loadout = default(Loadout))
        {
            var state = new CombatState(id, maxHealth) { Loadout = loadout };
            _combat[id] = state;
            return state;
        }

        /// <summary>
        /// Shockwaves from this source are dropped on their next update, because Get then returns
        /// null.
        /// </summary>
        public void Unregister(ParticipantId id) { _combat.Remove(id); }

        /// <summary>
        /// Returns null for an unregistered id. Every caller in this class checks for that and
        /// skips.
        /// </summary>
        public CombatState Get(ParticipantId id)
        {
            CombatState state;
            return _combat.TryGetValue(id, out state) ? state : null;
        }

        public float ShockwaveRadiusAt(float age, float reach = 1f)
        {
            // The radius starts at a quarter of full size and grows linearly to full size by
            // ShockwaveGrowSeconds; saturate then holds it there. With radius 10, reach 1 and grow
            // 0.5: age 0 gives 2.5, age 0.25 gives 6.25, and age 1 gives 10. The 0.01 floor keeps
            // a zero grow time from dividing by zero.
            return _settings.ShockwaveRadius * reach *
                math.saturate(0.25f + 0.75f * age / math.max(_settings.ShockwaveGrowSeconds, 0.01f));
        }

        /// <summary>How far this participant's shockwave reaches right now.</summary>
        public float ShockwaveReach(ParticipantId id)
        {
            // An unregistered participant counts as level 0.
            return WeaponUpgrades.Reach(ItemType.Shockwave, Level(id, ItemType.Shockwave));
        }

        private int Level(ParticipantId id, ItemType item)
        {
            var state = Get(id);
            return state != null ? state.Loadout.Level(item) : 0;
        }

        /// <summary>A shield, upgraded: higher levels buy more blows and last longer.</summary>
        private void RaiseShield(CombatState state)
        {
            int level = state.Loadout.Level(ItemType.Shield);
            // Overwrites whatever shield time and charges remain rather than adding to them.
            state.ShieldTime = _settings.ShieldSeconds *
                               WeaponUpgrades.Duration(ItemType.Shield, level);
            state.ShieldCharges = WeaponUpgrades.ShieldCharges(level);
        }

        /// <summary>True while a shockwave is still rolling out from this participant.</summary>
        public bool HasShockwave(ParticipantId id)
        {
            // Shockwave keeps at most one wave per source, so this is a plain existence test.
            foreach (var wave in _shockwaves) if (wave.Source == id) return true;
            return false;
        }

        /// <summary>Something is inbound and homing on this participant right now.</summary>
        public bool IsTargeted(ParticipantId id)
        {
            // Only projectiles that carry a Target count. Rockets, mines and smoke are spawned
            // without one.
            foreach (var projectile in _projectiles)
                if (projectile.Target.HasValue && projectile.Target.Value == id) return true;
            return false;
        }

        /// <summary>Simulation frame.</summary>
        public void Tick(float dt, IReadOnlyList<Combatant> racers)
        {
            // Timers run first, so a cooldown ending this frame allows a shot. Pickups run before
            // Fire, so an item taken now can be fired on the same press. Shockwaves and
            // projectiles update after firing, so anything just spawned already ages and moves one
            // step this frame.
            UpdateTimers(dt);
            Pickups(racers);
            foreach (var racer in racers) Fire(racer, racers);
            UpdateMagnets(dt, racers);
            UpdateShockwaves(dt, racers);
            UpdateProjectiles(dt, racers);
        }

        /// <summary>Mirror frame: cosmetic only. No collisions run here.</summary>
        public void TickMirror(float dt)
        {
            // Counts down the same timers as UpdateTimers, except the fire and dodge cooldowns.
            // The knock-out timer is floored at 0.01 instead of reviving here; revival comes from
            // ApplyRevived or ApplyCombatState.
            foreach (var state in _combat.Values)
            {
                state.ShieldTime = math.max(0f, state.ShieldTime - dt);
                state.InvulnerableTime = math.max(0f, state.InvulnerableTime - dt);
                state.MagnetTime = math.max(0f, state.MagnetTime - dt);
                if (state.KnockedOutTime > 0f) state.KnockedOutTime = math.max(0.01f, state.KnockedOutTime - dt);
                if (state.Item != ItemType.None) state.ItemHeldTime += dt;
            }
            // Dead reckoning only. There is no steering, hit test or lifetime removal; replayed
            // state and removals correct these positions.
            foreach (var projectile in _projectiles)
            {
                projectile.Age += dt;
                projectile.Position += projectile.Velocity * dt;
            }
        }

        public void ApplyBoxTaken(int index)
        {
            // Out-of-range indices are ignored.
            if (index < 0 || index >= Boxes.Count) return;
            // Passes float.MaxValue where Pickups passes BoxRespawnSeconds, so the box comes back
            // through ApplyBoxRespawned rather than a local delay.
            Boxes.Take(index, float.MaxValue);
            BoxTaken?.Invoke(index);
        }

        public void ApplyBoxRespawned(int index)
        {
            if (index < 0 || index >= Boxes.Count) return;
            Boxes.Restore(index);
            BoxRespawned?.Invoke(index);
        }

        public void ApplyItemGranted(ParticipantId id, ItemType item)
        {
            var state = Get(id);
            if (state == null) return;
            state.Give(item);
            ItemGranted?.Invoke(id, item);
        }

        public void ApplyItemUsed(ParticipantId id, ItemType item)
        {
            var state = Get(id);
            if (state == null) return;
            // Consumes only when the held item matches the one reported used, so a stale or
            // duplicate report does not eat a different item.
            if (state.Item == item) state.Consume();
            // Shield and magnet timers are local state, so their effects are replayed here. Unlike
            // Fire, the magnet pulse is not reset.
            if (item == ItemType.Shield) RaiseShield(state);
            if (item == ItemType.Magnet) state.MagnetTime = _settings.MagnetSeconds;
            ItemUsed?.Invoke(id, item);
        }

        public void ApplyProjectileSpawned(int id, ItemType type, ParticipantId owner,
                                           float3 position, float3 velocity, float lifetime,
                                           ParticipantId? target)
        {
            var projectile = new Projectile(id, type, owner, position, velocity, lifetime) { Target = target };
            // The caller's id is kept as given, so later ApplyProjectileState and
            // ApplyProjectileRemoved calls can find this projectile.
            _projectiles.Add(projectile);
            ProjectileSpawned?.Invoke(projectile);
        }

        public void ApplyProjectileState(int id, float3 position, float3 velocity)
        {
            // Updates the first projectile with a matching id. An unknown id is silently ignored.
            foreach (var p in _projectiles)
            {
                if (p.Id != id) continue;
                p.Position = position;
                p.Velocity = velocity;
                return;
            }
        }

        public void ApplyProjectileRemoved(int id, bool exploded)
        {
            // Removes immediately rather than queuing. This is safe because it runs outside
            // UpdateProjectiles' enumeration.
            for (int i = 0; i < _projectiles.Count; i++)
            {
                var p = _projectiles[i];
                if (p.Id != id) continue;
                _projectiles.RemoveAt(i);
                ProjectileRemoved?.Invoke(p, exploded);
                return;
            }
        }

        /// <summary>
        /// Only raises the event. No ActiveShockwave is added, so HasShockwave stays false for
        /// replayed waves.
        /// </summary>
        public void ApplyShockwave(ParticipantId id, float3 position) { ShockwaveFired?.Invoke(id, position); }

        public void ApplyHit(ParticipantId id, HitResult result, ItemType source,
                             ParticipantId attacker, float damage)
        {
            // Health is not changed here; the replayed damage value is only passed on in the
            // report. A blocked hit calls BlockOne. Any other hit records the attacker unless it
            // was self-inflicted.
            var state = Get(id);
            if (state == null) return;
            if (result == HitResult.Blocked)
                state.BlockOne();
            else if (attacker != id)
                state.LastHitBy = attacker;
            Hit?.Invoke(id, result, source);
            HitReported?.Invoke(new HitReport(id, attacker, source, result, damage));
        }

        public void ApplyKnockedOut(ParticipantId id)
        {
            var state = Get(id);
            if (state == null) return;
            // Matches the knock-out branch of Damage: health goes to zero, the full knock-out
            // timer starts, and held items and ammo are cleared.
            state.Health = 0f;
            state.KnockedOutTime = _settings.KnockOutSeconds;
            state.Item = ItemType.None;
            state.Reserve = ItemType.None;
            state.Ammo = 0;
            KnockedOut?.Invoke(id);
        }

        public void ApplyRevived(ParticipantId id)
        {
            var state = Get(id);
            if (state == null) return;
            // Revive is given InvulnerableSeconds, the same value used by the local revive in
            // UpdateTimers.
            state.Revive(_settings.InvulnerableSeconds);
            Revived?.Invoke(id);
        }

        /// <summary>Give a racer who just respawned a beat of breathing room.</summary>
        public void ProtectAfterRespawn(ParticipantId id)
        {
            var state = Get(id);
            if (state == null || state.IsKnockedOut) return;
            // Never shortens invulnerability that is already longer. Knocked-out racers are left
            // alone.
            state.InvulnerableTime = math.max(state.InvulnerableTime, _settings.RespawnInvulnerableSeconds);
        }

        public void ApplyCombatState(ParticipantId id, float health, ItemType item, int ammo,
                                     float shield, float invulnerable, bool knockedOut,
                                     ItemType reserve = ItemType.None)
        {
            var state = Get(id);
            if (state == null) return;
            state.Health = health;
            // The held-time clock restarts only when the item actually changes, so repeated
            // snapshots of the same item do not reset it.
            if (state.Item != item) state.ItemHeldTime = 0f;
            state.Item = item;
            state.Reserve = reserve;
            state.Ammo = ammo;
            state.ShieldTime = shield;
            state.InvulnerableTime = invulnerable;
            // A knocked-out snapshot keeps a timer that is already running and starts the full
            // KnockOutSeconds only if none is running. A not-knocked-out snapshot clears the
            // timer. Fields not in the argument list, such as MagnetTime and ShieldCharges, keep
            // their local values.
            if (!knockedOut)
                state.KnockedOutTime = 0f;
            else if (state.KnockedOutTime <= 0f)
                state.KnockedOutTime = _settings.KnockOutSeconds;
        }

        // ------------------------------------------------------------------
        // Timers, pickups and revive.

        private void UpdateTimers(float dt)
        {
            // Revival happens on the frame the knock-out timer crosses zero. The effect call and
            // the event fire once per knock-out because the timer then stays at or below zero
            // until the next knock-out.
            foreach (var state in _combat.Values)
            {
                state.ShieldTime = math.max(0f, state.ShieldTime - dt);
                state.InvulnerableTime = math.max(0f, state.InvulnerableTime - dt);
                state.FireCooldown = math.max(0f, state.FireCooldown - dt);
                state.DodgeCooldown = math.max(0f, state.DodgeCooldown - dt);
                if (state.Item != ItemType.None) state.ItemHeldTime += dt;
                if (state.KnockedOutTime > 0f)
                {
                    state.KnockedOutTime -= dt;
                    if (state.KnockedOutTime <= 0f)
                    {
                        state.Revive(_settings.InvulnerableSeconds);
                        _effects.Revive(state.Id);
                        // Rebound: the revival comes with a surge of speed.
                        if (state.Loadout.Has(ModKind.Rebound)) _effects.Boost(state.Id, 1.5f);
                        Revived?.Invoke(state.Id);
                    }
                }
            }
            // Cleared first because Boxes.Tick appends to the list.
            _respawned.Clear();
            Boxes.Tick(dt, _respawned);
            foreach (var index in _respawned) BoxRespawned?.Invoke(index);
        }

        private void Pickups(IReadOnlyList<Combatant> racers)
        {
            // Racers are visited in list order, so when two reach the same box in one frame the
            // earlier one takes it. One racer may collect several boxes in a single frame.
            foreach (var racer in racers)
            {
                var state = Get(racer.Id);
                if (state == null || state.IsKnockedOut) continue;

                // The box magnet widens the reach around the car.
                float radius = _settings.PickupRadius *
                               (state.Loadout.Has(ModKind.BoxMagnet) ? Mods.BoxMagnetReach : 1f);
                // Squared radius lets the test skip a square root. For example, a PickupRadius of
                // 2 with a BoxMagnetReach of 1.5 gives a radius of 3 and r2 of 9.
                float r2 = radius * radius;
                for (int i = 0; i < Boxes.Count; i++)
                {
                    if (!Boxes.IsAvailable(i)) continue;
                    float3 position = Boxes.Positions[i];
                    // Distance is measured from a point one unit above the racer's position.
                    if (math.distancesq(racer.Position + Up, position) > r2) continue;

                    // The box is taken and starts its respawn delay even when the racer cannot
                    // hold another item, so a full racer still uses up the box.
                    Boxes.Take(i, _settings.BoxRespawnSeconds);
                    BoxTaken?.Invoke(i);
                    if (!state.CanTake) continue;
                    // The draw depends on the racer's rank, the field size and the loadout.
                    var item = ItemTable.Draw(_rng, racer.Rank, racers.Count, state.Loadout);
                    state.Give(item);
                    ItemGranted?.Invoke(racer.Id, item);
                }
            }
        }

        // ------------------------------------------------------------------
        // Firing.

        private void Fire(Combatant racer, IReadOnlyList<Combatant> racers)
        {
            var state = Get(racer.Id);
            if (state == null) return;
            // Fires only on the press edge, when Fire is down now but was not down last frame.
            // FireHeld is updated before the other checks, so holding the button through a
            // cooldown or an empty slot does not fire later; a new press is needed.
            bool pressed = racer.Fire && !state.FireHeld;
            state.FireHeld = racer.Fire;
            if (!pressed || state.IsKnockedOut || state.Item == ItemType.None || state.FireCooldown > 0f) return;

            var item = state.Item;
            bool rearward = racer.LookBack;
            // Horizontal facing, flipped when looking back. If the car faces straight up or down,
            // this falls back to a zero vector.
            float3 forward = math.normalizesafe(new float3(racer.Forward.x, 0f, racer.Forward.z), float3.zero) *
                             (rearward ? -1f : 1f);

            switch (item)
            {
                case ItemType.Missile:
                    // Spawned 3 units ahead and 0.8 up, homing on FindTarget's choice, which may
                    // be null.
                    Spawn(item, racer.Id, racer.Position + forward * 3f + new float3(0f, 0.8f, 0f),
                          forward * _settings.MissileSpeed, _settings.MissileLifetime,
                          FindTarget(racer, forward, racers, _settings.MissileRange, _settings.MissileCone));
                    break;

                case ItemType.Rockets:
                    float3 muzzle = racer.Position + forward * 3f + new float3(0f, 0.7f, 0f);
                    Spawn(item, racer.Id, muzzle,
                          RocketAim(racer, forward, muzzle, racers) * _settings.RocketSpeed,
                          _settings.RocketLifetime, null);
                    // Only rockets set a fire cooldown, which spaces out repeated presses.
                    state.FireCooldown = _settings.RocketInterval;
                    break;

                case ItemType.Mine:
                    // Uses the unflipped facing, so the mine lands 3.5 units behind the car
                    // whether or not the racer looks back.
                    float3 behind = math.normalizesafe(new float3(racer.Forward.x, 0f, racer.Forward.z), float3.zero);
                    Spawn(item, racer.Id, racer.Position - behind * 3.5f + new float3(0f, 0.25f, 0f),
                          float3.zero, _settings.MineLifetime, null);
                    break;

                case ItemType.Shockwave:
                    Shockwave(racer);
                    break;

                case ItemType.Shield:
                    RaiseShield(state);
                    break;

                case ItemType.Nitro:
                    _effects.Boost(racer.Id, _settings.NitroSeconds *
                        WeaponUpgrades.Duration(ItemType.Nitro, state.Loadout.Level(ItemType.Nitro)));
                    break;

                case ItemType.LeaderBolt:
                    // Leader excludes the shooter, so the race leader's bolt goes to the
                    // best-ranked other racer.
                    var leader = Leader(racer, racers);
                    Spawn(item, racer.Id, racer.Position + new float3(0f, _settings.BoltHeight, 0f),
                          forward * _settings.BoltSpeed, lifetime: 15f, target: leader);
                    break;

                case ItemType.Repair:
                    state.Repair(state.MaxHealth *
                        (_settings.RepairFraction + WeaponUpgrades.RepairBonus(state.Loadout.Level(ItemType.Repair))));
                    break;

                case ItemType.Smoke:
                    float3 tail = math.normalizesafe(new float3(racer.Forward.x, 0f, racer.Forward.z), float3.zero);
                    // The cloud's centre sits SmokeRadius + 3 behind the car, which puts the car
                    // outside the cloud's horizontal radius as it forms.
                    Spawn(item, racer.Id, racer.Position - tail * (_settings.SmokeRadius + 3f) + new float3(0f, 0.5f, 0f),
                          float3.zero, _settings.SmokeSeconds, null);
                    break;

                case ItemType.StickyBomb:
                    Spawn(item, racer.Id, racer.Position + forward * 3f + new float3(0f, 1f, 0f),
                          forward * _settings.StickySpeed, lifetime: 4f,
                          target: FindTarget(racer, forward, racers, _settings.MissileRange, 40f));
                    break;

                case ItemType.Magnet:
                    // Zeroing the pulse makes the first magnet pull eligible on the next
                    // UpdateMagnets.
                    state.MagnetTime = _settings.MagnetSeconds;
                    state.MagnetPulse = 0f;
                    break;
            }

            // Reached for every item type that got past the early return, including types with no
            // case above.
            state.Consume();
            ItemUsed?.Invoke(racer.Id, item);
        }

        private void Spawn(ItemType type, ParticipantId owner, float3 position, float3 velocity,
                           float lifetime, ParticipantId? target)
        {
            // Post-increment: the current id is used and the counter then advances.
            var projectile = new Projectile(_nextProjectileId++, type, owner, position, velocity, lifetime) { Target = target };
            _projectiles.Add(projectile);
            ProjectileSpawned?.Invoke(projectile);
        }

        /// <summary>
        /// A rocket doesn't need a perfect aim — it just has to be close. If something is roughly ahead of the
        /// shooter, the rocket leads it so it would pass through them; otherwise it flies straight.
        /// </summary>
        private float3 RocketAim(Combatant shooter, float3 direction, float3 muzzle,
                                 IReadOnlyList<Combatant> racers)
        {
            // Lead aiming: travel time is distance over rocket speed, and the aim point is where
            // the target would be after that time. A target 60 units away at rocket speed 40 gives
            // 1.5 s; moving at (0, 0, 10), it is led by 15 units along z. The aim is flattened,
            // and with no target or a degenerate aim the rocket flies along the given direction.
            var target = Find(FindTarget(shooter, direction, racers, _settings.RocketAimRange, _settings.RocketAimCone), racers);
            if (!target.HasValue) return direction;

            var quarry = target.Value;
            float travel = math.distance(quarry.Position, muzzle) / math.max(_settings.RocketSpeed, 1f);
            float3 aim = (quarry.Position + quarry.Velocity * travel) - muzzle;
            aim = new float3(aim.x, 0f, aim.z);
            return math.normalizesafe(aim, direction);
        }

        /// <summary>
        /// A free target just ahead, for homing and for aiming. The player's chosen target is preferred while
        /// they are still ahead of the shooter — so selection feels precise — but the assist always works, so
        /// a missile fired while nobody is selected still makes sense.
        /// </summary>
        public Func<ParticipantId, ParticipantId?> PreferredTarget { get; set; }

        /// <summary>
        /// The preferred target is accepted if its horizontal distance is over 1 and under 1.2
        /// times range and it lies within 60 degrees of the direction (dot above 0.5). The
        /// coneDegrees argument does not apply to it. Otherwise the choice falls to NearestTarget.
        /// </summary>
        private ParticipantId? FindTarget(Combatant shooter, float3 direction,
                                          IReadOnlyList<Combatant> racers, float range, float coneDegrees)
        {
            if (PreferredTarget != null)
            {
                var preferred = PreferredTarget(shooter.Id);
                if (preferred.HasValue)
                {
                    var chosen = Find(preferred, racers);
                    if (chosen.HasValue)
                    {
                        float3 offset = chosen.Value.Position - shooter.Position;
                        offset.y = 0f;
                        float distance = math.length(offset);
                        if (distance > 1f && distance < range * 1.2f && math.dot(offset / distance, direction) > 0.5f)
                            return preferred.Value;
                    }
                }
            }
            return NearestTarget(shooter, direction, racers, range, coneDegrees);
        }

        private static ParticipantId? NearestTarget(Combatant shooter, float3 direction,
                                                    IReadOnlyList<Combatant> racers, float range, float coneDegrees)
        {
            // Cone is a half-angle: 40 degrees gives a cosine of about 0.766, and anything whose
            // unit offset dots lower is outside.
            float cos = math.cos(math.radians(coneDegrees));
            ParticipantId? best = null;
            // Starting the best distance at range rejects anyone farther than range. The strict
            // comparison lets a later racer at an equal distance replace the earlier one.
            float bestDistance = range;
            foreach (var other in racers)
            {
                if (other.Id == shooter.Id) continue;
                float3 offset = other.Position - shooter.Position;
                offset.y = 0f;
                float distance = math.length(offset);
                // Racers closer than 1 unit are skipped; this also avoids dividing by a near-zero
                // distance.
                if (distance < 1f || distance > bestDistance) continue;
                if (math.dot(offset / distance, direction) < cos) continue;
                best = other.Id;
                bestDistance = distance;
            }
            return best;
        }

        private static ParticipantId? Leader(Combatant shooter, IReadOnlyList<Combatant> racers)
        {
            ParticipantId? best = null;
            int bestRank = int.MaxValue;
            foreach (var other in racers)
            {
                // Lowest Rank value wins, and ties keep the first in list order. Returns null when
                // the shooter is alone.
                if (other.Id == shooter.Id || other.Rank >= bestRank) continue;
                bestRank = other.Rank;
                best = other.Id;
            }
            return best;
        }

        private void Shockwave(Combatant source)
        {
            // Firing again restarts the wave instead of stacking a second one. Reach is captured
            // at firing time.
            _shockwaves.RemoveAll(w => w.Source == source.Id);
            _shockwaves.Add(new ActiveShockwave { Source = source.Id, Reach = ShockwaveReach(source.Id) });
            ShockwaveFired?.Invoke(source.Id, source.Position);
        }

        private void UpdateShockwaves(float dt, IReadOnlyList<Combatant> racers)
        {
            // Iterates backwards so RemoveAt does not skip the next wave.
            for (int s = _shockwaves.Count - 1; s >= 0; s--)
            {
                var wave = _shockwaves[s];
                wave.Age += dt;
                var source = Find(wave.Source, racers);
                var sourceState = Get(wave.Source);
                // A wave ends once it outlives ShockwaveSeconds, or when its source has left the
                // racer list, is unregistered, or is knocked out.
                if (wave.Age > _settings.ShockwaveSeconds || !source.HasValue || sourceState == null || sourceState.IsKnockedOut)
                {
                    _shockwaves.RemoveAt(s);
                    continue;
                }

                // The centre follows the source's current position each frame, so the ring travels
                // with the car.
                float3 center = source.Value.Position;
                float radius = ShockwaveRadiusAt(wave.Age, wave.Reach);
                foreach (var victim in racers)
                {
                    // Touched limits each victim to one hit per wave, however long they stay
                    // inside the ring.
                    if (victim.Id == wave.Source || wave.Touched.Contains(victim.Id)) continue;
                    var victimState = Get(victim.Id);
                    if (victimState == null || victimState.IsKnockedOut) continue;
                    var delta = victim.Position - center;
                    // Racers more than ShockwaveHeight above or below the source are outside the
                    // wave's vertical band.
                    if (math.abs(delta.y) > _settings.ShockwaveHeight) continue;
                    delta.y = 0f;
                    float distance = math.length(delta);
                    if (distance > radius) continue;
                    wave.Touched.Add(victim.Id);
                    Shake(wave.Source, victim, delta, distance);
                }
            }
        }

        private void Shake(ParticipantId attacker, Combatant victim, float3 offset, float distance)
        {
            // The side is where the victim lies relative to the source, measured against the
            // victim's own right vector, so the lateral push shoves them away from the source.
            // Falloff runs from full strength at the centre to 0.6 at full radius; radius 10,
            // reach 1 and distance 5 gives 0.8. The impulse also subtracts part of the victim's
            // horizontal velocity to slow them, and is scaled by ReferenceMass.
            float3 forward = math.normalizesafe(new float3(victim.Forward.x, 0f, victim.Forward.z), new float3(0f, 0f, 1f));
            float3 right = math.cross(Up, forward);
            float side = math.dot(offset, right) >= 0f ? 1f : -1f;
            // Damage and impulse fall off with distance from the source.
            float sureness = math.lerp(1f, 0.6f, math.saturate(distance /
                math.max(_settings.ShockwaveRadius * ShockwaveReach(attacker), 0.1f)));
            float3 lateral = new float3(victim.Velocity.x, 0f, victim.Velocity.z);
            float3 impulse = right * side * _settings.ShockwavePush * sureness + Up * 3.5f
                             - lateral * (_settings.ShockwaveSlowdown * sureness);
            Damage(attacker, victim.Id, ItemType.Shockwave, _settings.ShockwaveDamage * sureness,
                   impulse * _settings.ReferenceMass, Up * 5f * sureness * side);
        }

        private void UpdateMagnets(float dt, IReadOnlyList<Combatant> racers)
        {
            // The magnet timer drains here rather than in UpdateTimers, and it keeps draining
            // while knocked out.
            foreach (var racer in racers)
            {
                var state = Get(racer.Id);
                if (state == null || state.MagnetTime <= 0f) continue;
                state.MagnetTime = math.max(0f, state.MagnetTime - dt);
                state.MagnetPulse -= dt;
                // The pulse keeps counting down while no target is found, so a pull fires on the
                // first frame someone enters range.
                if (state.MagnetPulse > 0f || state.IsKnockedOut) continue;

                // Draw the next racer ahead, weakly, until the time runs out.
                float3 forward = math.normalizesafe(new float3(racer.Forward.x, 0f, racer.Forward.z), float3.zero);
                var ahead = FindTarget(racer, forward, racers, _settings.MagnetRange, 35f);
                if (!ahead.HasValue) continue;
                // Each pull is a 0.35 boost, repeated every 0.25 s while a racer lies within
                // MagnetRange and 35 degrees ahead.
                _effects.Boost(racer.Id, 0.35f);
                state.MagnetPulse = 0.25f;
            }
        }

        /// <summary>Is this position inside any deployed smoke?</summary>
        public bool InSmoke(float3 position)
        {
            // A point counts as inside smoke if it is within 4 units vertically and strictly
            // inside SmokeRadius horizontally of any smoke projectile.
            foreach (var projectile in _projectiles)
            {
                if (projectile.Type != ItemType.Smoke) continue;
                var delta = position - projectile.Position;
                if (math.abs(delta.y) > 4f) continue;
                delta.y = 0f;
                if (math.lengthsq(delta) < _settings.SmokeRadius * _settings.SmokeRadius) return true;
            }
            return false;
        }

        /// <summary>
        /// The airborne sticky follows its target, may jump to a racer adjoining that target (held for a short
        /// stretch between jumps), and detonates on a fuse.
        /// </summary>
        private void StepSticky(Projectile p, IReadOnlyList<Combatant> racers, float dt)
        {
            // In flight, the bomb turns up to 240 degrees per second toward a point 0.8 above its
            // target, then sticks to the first non-owner racer it touches. That racer need not be
            // the target, and invulnerable racers are passed over. Sticking rewrites Lifetime so
            // the fuse runs StickyFuse seconds from the moment of attachment.
            if (!p.Attached)
            {
                var locked = Find(p.Target, racers);
                if (locked.HasValue)
                    p.Velocity = Turn(p.Velocity, locked.Value.Position + Up * 0.8f - p.Position,
                                      math.radians(240f) * dt);
                p.Position += p.Velocity * dt;
                foreach (var racer in racers)
                {
                    if (racer.Id == p.Owner) continue;
                    var state = Get(racer.Id);
                    if (state == null || state.IsInvulnerable) continue;
                    if (math.distancesq(p.Position, racer.Position + Up * 0.6f) > _settings.HitRadius * _settings.HitRadius) continue;

                    p.Attached = true;
                    p.Target = racer.Id;
                    p.Lifetime = p.Age + _settings.StickyFuse;
                    p.TransferCooldown = 0.6f;
                    break;
                }
                // A bomb that never attached expires without exploding.
                if (!p.Attached && p.Age >= p.Lifetime) Remove(p, exploded: false);
                return;
            }

            var carrier = Find(p.Target, racers);
            // If the carrier has gone, is unregistered or is knocked out, the bomb is dropped
            // without exploding.
            if (!carrier.HasValue || Get(carrier.Value.Id) == null || Get(carrier.Value.Id).IsKnockedOut)
            {
                Remove(p, exploded: false);
                return;
            }
            // Rides 1.5 above the carrier and takes on its velocity.
            p.Position = carrier.Value.Position + new float3(0f, 1.5f, 0f);
            p.Velocity = carrier.Value.Velocity;

            p.TransferCooldown -= dt;
            // After the 0.6 s hold, the bomb moves to the first other registered, active racer in
            // list order within StickyTransferRadius of the carrier, and the hold restarts.
            if (p.TransferCooldown <= 0f)
            {
                foreach (var racer in racers)
                {
                    if (racer.Id == carrier.Value.Id) continue;
                    var state = Get(racer.Id);
                    if (state == null || state.IsKnockedOut) continue;
                    if (math.distancesq(racer.Position, carrier.Value.Position) > _settings.StickyTransferRadius * _settings.StickyTransferRadius) continue;
                    p.Target = racer.Id;
                    p.TransferCooldown = 0.6f;
                    break;
                }
            }

            // Detonates on the frame the fuse runs out. The bearer is the newest target if it is
            // still present; otherwise it is the carrier found this frame.
            if (p.Age < p.Lifetime) return;
            var bearer = Find(p.Target, racers) ?? carrier.Value;
            // The spin direction comes from the bearer's velocity against its facing. A stationary
            // bearer falls back to its facing, which yields +1.
            float side = Side(math.normalizesafe(bearer.Velocity, bearer.Forward), bearer.Forward);
            Damage(p.Owner, bearer.Id, ItemType.StickyBomb, _settings.StickyDamage,
                   Up * 6f * _settings.ReferenceMass, Up * 7f * side);
            Remove(p, exploded: true);
        }

        private void Remove(Projectile p, bool exploded)
        {
            // Only queues the projectile; UpdateProjectiles removes it after its loop. The event
            // still fires immediately.
            _removed.Add(p);
            ProjectileRemoved?.Invoke(p, exploded);
        }

        private void UpdateProjectiles(float dt, IReadOnlyList<Combatant> racers)
        {
            // Removals are queued because the foreach below cannot change _projectiles while
            // enumerating it. The Contains check skips projectiles already consumed earlier in
            // this pass, such as a mine that intercepted a missile.
            _removed.Clear();
            foreach (var projectile in _projectiles)
            {
                if (_removed.Contains(projectile)) continue;
                projectile.Age += dt;

                // Sticky bombs do their own moving, hit handling and expiry.
                if (projectile.Type == ItemType.StickyBomb) { StepSticky(projectile, racers, dt); continue; }

                // Smoke is stationary and only expires.
                if (projectile.Type == ItemType.Smoke)
                {
                    if (projectile.Age >= projectile.Lifetime) Remove(projectile, exploded: false);
                    continue;
                }

                if (projectile.Type == ItemType.Missile) SteerMissile(projectile, racers, dt);
                else if (projectile.Type == ItemType.LeaderBolt) SteerBolt(projectile, racers, dt);

                // Rockets and bolts fly on their current velocity. A mine's velocity is zero, so
                // it stays put.
                projectile.Position += projectile.Velocity * dt;

                // A live mine can swat down an incoming missile.
                if (projectile.Type == ItemType.Missile)
                {
                    // Interception destroys both projectiles as explosions without damaging
                    // anyone.
                    var interceptor = Intercepting(projectile);
                    if (interceptor != null)
                    {
                        _removed.Add(projectile);
                        _removed.Add(interceptor);
                        ProjectileRemoved?.Invoke(projectile, true);
                        ProjectileRemoved?.Invoke(interceptor, true);
                        continue;
                    }
                }

                var victim = FindHit(projectile, racers);
                // Dodge: the first missile each half-minute is waved off.
                if (victim.HasValue && projectile.Type == ItemType.Missile)
                {
                    var defender = Get(victim.Value.Id);
                    // Dodge requires the mod and an expired cooldown. It removes the missile
                    // without an explosion and does no damage.
                    if (defender != null && defender.Loadout.Has(ModKind.Dodge) && defender.DodgeCooldown <= 0f)
                    {
                        defender.DodgeCooldown = Mods.DodgeCooldown;
                        _removed.Add(projectile);
                        ProjectileRemoved?.Invoke(projectile, false);
                        Dodged?.Invoke(victim.Value.Id);
                        continue;
                    }
                }
                // Mines hit other racers before arming; arming only matters for their owner, as
                // set out in FindHit.
                if (victim.HasValue)
                {
                    Impact(projectile, victim.Value);
                    _removed.Add(projectile);
                    ProjectileRemoved?.Invoke(projectile, true);
                }
                else if (projectile.Age >= projectile.Lifetime)
                {
                    _removed.Add(projectile);
                    ProjectileRemoved?.Invoke(projectile, false);
                }
            }
            foreach (var projectile in _removed) _projectiles.Remove(projectile);
        }

        private Projectile Intercepting(Projectile missile)
        {
            // Only armed mines not yet consumed this pass can intercept. The first one in range is
            // used.
            float reach = _settings.MineInterceptRadius;
            foreach (var other in _projectiles)
            {
                if (other.Type != ItemType.Mine || other.Age < _settings.MineArmDelay) continue;
                if (_removed.Contains(other)) continue;
                if (math.distancesq(other.Position, missile.Position) <= reach * reach) return other;
            }
            return null;
        }

        /// <summary>
        /// Proximity fuses. Missiles use their own hit radius and a mine's reach grows with its upgrades.
        /// A projectile spares the racer who fired it, except a mine once it has armed.
        /// </summary>
        private Combatant? FindHit(Projectile p, IReadOnlyList<Combatant> racers)
        {
            // The radius depends on type. Missiles use MissileHitRadius, mines use HitRadius
            // scaled by the owner's mine Reach upgrade, and everything else uses HitRadius.
            float radius = p.Type == ItemType.Missile ? _settings.MissileHitRadius
                         : p.Type == ItemType.Mine
                         ? _settings.HitRadius * WeaponUpgrades.Reach(ItemType.Mine, Level(p.Owner, ItemType.Mine))
                         : _settings.HitRadius;
            foreach (var racer in racers)
            {
                // The owner is spared, except by a mine that has passed its arming delay.
                if (racer.Id == p.Owner && (p.Type != ItemType.Mine || p.Age < _settings.MineArmDelay)) continue;
                var state = Get(racer.Id);
                if (state == null || state.IsKnockedOut) continue;
                // Tested against a point 0.6 above the racer. The first racer in list order within
                // range is the one hit.
                if (math.distancesq(p.Position, racer.Position + new float3(0f, 0.6f, 0f)) > radius * radius) continue;
                return racer;
            }
            return null;
        }

        private void Impact(Projectile p, Combatant victim)
        {
            // The push direction is the projectile's horizontal travel direction. A mine, with
            // zero velocity, falls back to the victim's facing, which makes its Side come out as
            // +1.
            float3 push = math.normalizesafe(new float3(p.Velocity.x, 0f, p.Velocity.z), victim.Forward);
            float side = Side(push, victim.Forward);
            float mass = _settings.ReferenceMass;
            switch (p.Type)
            {
                case ItemType.Missile:
                    Damage(p.Owner, victim.Id, p.Type, _settings.MissileDamage,
                           (new float3(0f, 5f, 0f) + push * 6f) * mass,
                           new float3(0f, 9f, 0f) * side);
                    break;
                case ItemType.Rockets:
                    Damage(p.Owner, victim.Id, p.Type, _settings.RocketDamage,
                           (new float3(0f, 2.5f, 0f) + push * 4f) * mass,
                           new float3(0f, 5f, 0f) * side);
                    break;
                case ItemType.Mine:
                    Damage(p.Owner, victim.Id, p.Type, _settings.MineDamage,
                           new float3(0f, 7f, 0f) * mass,
                           (new float3(0f, 6f, 0f) + victim.Forward * 2f) * side);
                    break;
                case ItemType.LeaderBolt:
                    Damage(p.Owner, victim.Id, p.Type, _settings.BoltDamage,
                           new float3(0f, 8f, 0f) * mass,
                           new float3(0f, 10f, 0f) * side);
                    break;
                // Other types deal nothing through this path.
                default:
                    return;
            }
        }

        /// <summary>Which way the victim gets spun: clockwise or counter-clockwise, from the blow's line.</summary>
        private static float Side(float3 push, float3 forward)
        {
            // Returns the sign of the y component of forward × push, with 0 counted as +1.
            return math.cross(forward, push).y >= 0f ? 1f : -1f;
        }

        private void Damage(ParticipantId attacker, ParticipantId victim, ItemType source,
                            float amount, float3 impulse, float3 spin)
        {
            // Multipliers apply in order: attacker upgrade, then Riposte against whoever last hit
            // the attacker, then the victim's Armor. Self-inflicted damage, such as an owner
            // caught by their own armed mine, gets no attacker bonuses but is still reduced by
            // armor. For example, 20 base with a 1.2 upgrade and an armor factor of 0.8 gives
            // 19.2.
            var state = Get(victim);
            if (state == null) return;
            var attackerState = Get(attacker);
            if (attackerState != null && attacker != victim)
            {
                amount *= WeaponUpgrades.Damage(source, attackerState.Loadout.Level(source));
                // Riposte: a comeback for being on the wrong end is worth milking.
                if (attackerState.Loadout.Has(ModKind.Riposte) && attackerState.LastHitBy.HasValue &&
                    attackerState.LastHitBy.Value == victim) amount *= Mods.RiposteDamage;
            }
            // Armor: the armoured car simply takes less of every hit.
            if (state.Loadout.Has(ModKind.Armor)) amount *= Mods.ArmorFactor;

            float before = state.Health;
            var result = state.TakeDamage(amount);
            // A None result ends here with no event, report or knockback.
            if (result == HitResult.None) return;
            if (result != HitResult.Blocked && attacker != victim) state.LastHitBy = attacker;
            Hit?.Invoke(victim, result, source);
            // The report carries the health actually lost, taken as before minus after, rather
            // than the computed amount.
            HitReported?.Invoke(new HitReport(victim, attacker, source, result, before - state.Health));
            // A blocked hit still raises Hit and HitReported but applies no knockback.
            if (result == HitResult.Blocked) return;
            _effects.Knockback(victim, impulse, spin);
            if (result != HitResult.KnockedOut) return;

            // Same knock-out bookkeeping as ApplyKnockedOut, plus the effects call.
            state.KnockedOutTime = _settings.KnockOutSeconds;
            state.Item = ItemType.None;
            state.Reserve = ItemType.None;
            state.Ammo = 0;
            _effects.KnockOut(victim);
            KnockedOut?.Invoke(victim);
        }

        // ------------------------------------------------------------------
        // Missiles: home on their target while they're close, follow the track ahead until then.

        private void SteerMissile(Projectile p, IReadOnlyList<Combatant> racers, float dt)
        {
            var target = Find(p.Target, racers);
            float3 aim;
            // Reach upgrades sharpen the turn.
            float turn = _settings.MissileTurnRate *
                         WeaponUpgrades.Reach(ItemType.Missile, Level(p.Owner, ItemType.Missile));
            // Within 45 units of its target, the missile aims at a point 0.6 above it using the
            // faster homing turn rate. Otherwise it follows the track. Both turn rates are scaled
            // by the owner's missile Reach upgrade.
            if (target.HasValue && math.distance(target.Value.Position, p.Position) < 45f)
            {
                aim = target.Value.Position + new float3(0f, 0.6f, 0f);
                turn = _settings.MissileHomingTurnRate *
                       WeaponUpgrades.Reach(ItemType.Missile, Level(p.Owner, ItemType.Missile));
            }
            else
            {
                // The projectile's own Hint is passed by reference so the layout can update it
                // between frames.
                float offset = _layout.Project(p.Position, ref p.Hint);
                // Aims 25 units along the track in the direction the missile is already
                // travelling, forward or backward, raised 0.8 above the track.
                float ahead = math.dot(math.normalizesafe(p.Velocity), _layout.TangentAt(offset)) >= 0f ? 25f : -25f;
                aim = _layout.PositionAt(offset + ahead) + new float3(0f, 0.8f, 0f);
            }
            p.Velocity = Turn(p.Velocity, aim - p.Position, math.radians(turn) * dt);
        }

        private void SteerBolt(Projectile p, IReadOnlyList<Combatant> racers, float dt)
        {
            var target = Find(p.Target, racers);
            // Without a live target the bolt keeps its current velocity.
            if (!target.HasValue) return;
            var toTarget = target.Value.Position - p.Position;
            toTarget.y = 0f;
            // Beyond 35 units horizontally, the bolt follows the track 30 units ahead of its
            // projected position at BoltHeight. Closer in, it dives at the target. It turns up to
            // 300 degrees per second.
            float3 aim = math.length(toTarget) < 35f
                ? target.Value.Position + new float3(0f, 0.6f, 0f)
                : _layout.PositionAt(_layout.Project(p.Position, ref p.Hint) + 30f) + new float3(0f, _settings.BoltHeight, 0f);
            p.Velocity = Turn(p.Velocity, aim - p.Position, math.radians(300f) * dt);
        }

        private static Combatant? Find(ParticipantId? id, IReadOnlyList<Combatant> racers)
        {
            // A linear scan that returns a copy of the racer entry. A null id, or an id not in the
            // list, gives null.
            if (!id.HasValue) return null;
            foreach (var racer in racers) if (racer.Id == id.Value) return racer;
            return null;
        }

        /// <summary>
        /// Turns the velocity toward a direction by at most maxRadians while keeping its speed.
        /// With current along +x, desired along +z (90 degrees) and a 30-degree limit, the result
        /// is rotated 30 degrees toward +z. A zero velocity stays zero. When current and desired
        /// are exactly opposite, the cross product vanishes and Up becomes the rotation axis.
        /// </summary>
        private static float3 Turn(float3 velocity, float3 toward, float maxRadians)
        {
            float speed = math.length(velocity);
            var current = velocity / math.max(speed, 0.0001f);
            var desired = math.normalizesafe(toward, current);
            float angle = math.acos(math.clamp(math.dot(current, desired), -1f, 1f));
            if (angle <= maxRadians || angle < 0.0001f) return desired * speed;

            var axis = math.normalizesafe(math.cross(current, desired), Up);
            quaternion rotation = quaternion.AxisAngle(axis, maxRadians);
            return math.mul(rotation, current) * speed;
        }

        /// <summary>
        /// A class rather than a struct, so changes made through the list entry in
        /// UpdateShockwaves, such as to Age and Touched, persist between frames.
        /// </summary>
        private sealed class ActiveShockwave
        {
            public ParticipantId Source;
            public float Age;
            public float Reach = 1f;
            public readonly List<ParticipantId> Touched = new List<ParticipantId>();
        }
    }
}
