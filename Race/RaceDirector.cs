using System;
using System.Collections.Generic;
using ZaltaRel.AI;
using ZaltaRel.Core;
using ZaltaRel.Players;
using ZaltaRel.Track;
using ZaltaRel.Vehicles;
using ZaltaRel.Weapons;
using Unity.Mathematics;
using UnityEngine;

namespace ZaltaRel.Race
{
    /// <summary>
    /// Le directeur de course : il aligne la grille (une voiture et un pilote par
    /// concurrent), mène le déroulé (compte à rebours, course, arrivées, résultats),
    /// tient le classement, les écarts, les armes et la ferraille, et remet sur la
    /// piste les voitures sorties, retournées, tombées, bloquées ou assommées.
    /// </summary>
    public sealed class RaceDirector : MonoBehaviour, ICombatEffects
    {
        /// <summary>A placed car starts this far above the road and settles on its wheels.</summary>
        private const float SpawnLift = 0.6f;
        private const float BoostPadSeconds = 1.2f;
        /// <summary>Must stay equal to RoadObjectPlanner.BumperRadius.</summary>
        private const float BumperRadius = 3.6f;
        private const float ImpactRadius = 4.5f;
        /// <summary>Below the road by this much, a car on a floating track has fallen off.</summary>
        private const float FallDepth = 8f;
        private static readonly float3 Up = new float3(0f, 1f, 0f);

        private readonly List<ParticipantBinding> _bindings = new();
        private readonly Dictionary<ParticipantId, BotCharacter> _characters = new();
        private readonly List<Combatant> _combatants = new();
        private ParticipantRegistry _registry;
        private LocalPlayerManager _players;
        private IVehicleFactory _factory;
        private Func<string, CarDefinition> _carFor;
        private IRaceLink _link;
        private ParticipantId? _nemesis;
        private List<IcePatch> _ice = new();
        private List<LavaFlow> _lava = new();
        private bool _ground;
        private float _shoulderSlowdown, _shoulderGrip;
        /// <summary>The last landing seen per road object, so each impact lands once.</summary>
        private readonly Dictionary<int, int> _impacts = new();

        public event Action<RacePhase> PhaseChanged;
        public event Action<ParticipantBinding, RespawnReason> Respawned;
        public event Action<ParticipantBinding> BindingAdded;
        public event Action<ParticipantBinding> BindingRemoved;
        public event Action<ParticipantBinding> BoostPadTaken;
        public event Action<ParticipantBinding> FlipperLaunched;
        public event Action<float3> ImpactLanded;
        public event Action<float3> BumperHit;

        public RaceSetup Setup { get; private set; }
        public RaceRules Rules => Setup.Rules;
        public TrackLayout Layout { get; private set; }
        /// <summary>Null when the race has no items.</summary>
        public ItemSystem Items { get; private set; }
        public RaceProgressTracker Progress { get; private set; }
        public RaceFlow Flow { get; private set; }
        public RaceGaps Gaps { get; private set; }
        /// <summary>Null when the race has no items: nothing to earn.</summary>
        public ScrapTally Scrap { get; private set; }
        public RacePhase Phase => Flow?.Phase ?? RacePhase.Lobby;
        /// <summary>Fixed steps since the director was initialised.</summary>
        public int Tick { get; private set; }
        public IReadOnlyList<ParticipantBinding> Bindings => _bindings;

        /// <summary>The car a bot drives in this race, from its own.</summary>
        public Func<string, string> BotCar { get; set; }
        public Loadout BotLoadout { get; set; }
        /// <summary>Place on the grid of the local players, from 1; 0 puts them behind the bots.</summary>
        public int LocalStartPlace { get; set; }
        /// <summary>Le rival de la course, un bot de la grille ; null sans rival.</summary>
        public BotCharacter Nemesis { get; set; }
        /// <summary>Set for a cup event: the nemesis is then that cup's boss.</summary>
        public BossPlan? Boss { get; set; }
        /// <summary>Seconds off the track before a car is put back on it.</summary>
        public float OutOfBoundsDelay { get; set; } = 2.5f;
        /// <summary>A floating track: a car below it has fallen and is put back.</summary>
        public bool FallRespawn { get; set; }
        public TrafficFlow Traffic { get; set; }

        /// <summary>Secondes de course depuis le départ ; 0 avant.</summary>
        public float RaceTime => Phase < RacePhase.Countdown ? 0f : math.max(0f, TicksToSeconds(Tick - Flow.StartTick));

        public float TicksToSeconds(int ticks) => ticks * Time.fixedDeltaTime;

        public static int SecondsToTicks(float seconds) => Mathf.RoundToInt(seconds / Time.fixedDeltaTime);

        public void Initialize(RaceSetup setup, TrackLayout layout, ParticipantRegistry registry,
            LocalPlayerManager players, IVehicleFactory factory, Func<string, CarDefinition> carFor,
            WeaponSettings weapons, IRaceLink link = null)
        {
            Setup = setup;
            Layout = layout;
            _registry = registry;
            _players = players;
            _factory = factory;
            _carFor = carFor;
            _link = link;
            bool mirror = link != null && !link.IsHost;
            Flow = new RaceFlow(SecondsToTicks(setup.Rules.CountdownSeconds), SecondsToTicks(setup.Rules.FinishTimeoutSeconds));
            // A client takes its results from the host.
            Flow.ResultsByAuthority = mirror;
            Flow.PhaseChanged += phase => PhaseChanged?.Invoke(phase);
            Progress = new RaceProgressTracker(layout, setup.Rules.Laps);
            Gaps = new RaceGaps();
            if (setup.Rules.Items)
            {
                Items = new ItemSystem(layout, weapons, setup.Seed.Seed, this, mirror);
                Scrap = new ScrapTally(id => BindingOf(id)?.Participant.Loadout ?? Loadout.Neutral);
                Items.HitReported += hit => Scrap.OnHit(hit.Attacker, hit.Victim, hit.Damage,
                    hit.Result == HitResult.KnockedOut, hit.Result == HitResult.Blocked);
            }
        }

        /// <summary>Shoulders slow and slide as the theme says; black ice lies on the road.</summary>
        public void SetGround(List<IcePatch> patches, float shoulderSlowdown, float shoulderGrip)
        {
            _ice = patches;
            _ground = true;
            _shoulderSlowdown = shoulderSlowdown;
            _shoulderGrip = shoulderGrip;
            foreach (var binding in _bindings)
                (binding.Vehicle as ITopSpeedTunable)?.SetGround(shoulderSlowdown, shoulderGrip);
        }

        public void SetLava(List<LavaFlow> flows) => _lava = flows;

        /// <summary>
        /// Aligne la grille et lance le départ. Seule, la course part aussitôt ; en réseau,
        /// le compte à rebours attend le signal du raccord.
        /// </summary>
        public void StartRace()
        {
            var grid = new List<Participant>();
            if (_link == null)
            {
                // The bots of an earlier race leave the registry; this race draws its own.
                _registry.RemoveAll(ParticipantKind.Bot);
                var humans = new List<Participant>(_registry.All);
                if (Rules.FillWithBots) grid.AddRange(AddBots(Rules.GridSize - humans.Count));
                int place = LocalStartPlace > 0 ? Math.Min(LocalStartPlace - 1, grid.Count) : grid.Count;
                grid.InsertRange(place, humans);
            }
            else
            {
                // Every machine lines the grid up alike: in the order the host numbered it.
                grid.AddRange(_registry.All);
                grid.Sort((a, b) => a.Id.Value.CompareTo(b.Id.Value));
                foreach (var participant in grid)
                    if (participant.Kind == ParticipantKind.Bot)
                        _characters[participant.Id] = BotRoster.Find(participant.DisplayName);
            }
            foreach (var participant in grid) Spawn(participant);

            Flow.BeginLoading();
            if (_link != null) _link.Attach(this);
            else BeginCountdown();
        }

        public void BeginCountdown() => Flow.LoadingComplete(Tick);

        /// <summary>Un concurrent qui arrive en cours de route prend la place suivante de la grille.</summary>
        public void AddLive(Participant participant) => Spawn(participant);

        public void RemoveLive(Participant participant)
        {
            var binding = BindingOf(participant.Id);
            if (binding == null) return;
            _bindings.Remove(binding);
            Progress.Unregister(participant.Id);
            Items?.Unregister(participant.Id);
            Gaps.Forget(participant.Id);
            _factory.Despawn(binding.Vehicle);
            BindingRemoved?.Invoke(binding);
        }

        /// <summary>Le joueur demande à être remis sur la route (le bouton tactile, R, Entrée ou Y), une fois par seconde au plus.</summary>
        public void RequestRespawn(ParticipantId id)
        {
            var binding = BindingOf(id);
            if (binding == null || Flow == null || !Flow.AllowsDriving || Tick - binding.LastRequestedRespawn < SecondsToTicks(1f)) return;
            binding.LastRequestedRespawn = Tick;
            Respawn(binding, RespawnReason.Requested);
        }

        /// <summary>
        /// Les résultats de l'hôte : chacun avec ses ticks depuis le départ et sa
        /// progression. La course passe alors aux résultats.
        /// </summary>
        public void ApplyResults(List<(ParticipantId id, bool finished, int ticks, float progress)> results)
        {
            foreach (var result in results)
                Progress.ApplyResult(result.id, result.finished, Flow.StartTick + result.ticks, result.progress);
            Progress.Rank();
            if (Phase >= RacePhase.Countdown) Flow.ForceResults();
        }

        /// <summary>Un effet d'arme envoyé par l'hôte à la voiture simulée ici.</summary>
        public void ApplyEffect(ParticipantId id, RemoteEffect effect)
        {
            var binding = BindingOf(id);
            if (binding == null) return;
            switch (effect.Kind)
            {
                case RemoteEffectKind.Knockback:
                    binding.Vehicle.ApplyImpulse(effect.Impulse);
                    binding.Vehicle.ApplySpin(effect.Spin);
                    break;
                case RemoteEffectKind.Boost:
                    binding.Vehicle.AddBoost(effect.Seconds);
                    break;
                case RemoteEffectKind.Revive:
                    Respawn(binding, RespawnReason.KnockedOut);
                    break;
                // A knocked-out car stops by itself: its gate reads the combat state.
            }
        }

        public ParticipantBinding BindingOf(ParticipantId id)
        {
            foreach (var binding in _bindings)
                if (binding.Participant.Id == id) return binding;
            return null;
        }

        public BotCharacter CharacterOf(ParticipantId id) => _characters.TryGetValue(id, out var character) ? character : null;

        public bool IsNemesis(ParticipantId id) => _nemesis == id;

        public bool IsBoss(ParticipantId id) => Boss.HasValue && IsNemesis(id);

        /// <summary>Le rival que doit battre ce concurrent ; null sans rival, et pour le rival lui-même.</summary>
        public Participant NemesisOf(ParticipantId id) => _nemesis is { } nemesis && nemesis != id ? BindingOf(nemesis)?.Participant : null;

        public float? FinishTime(ParticipantId id)
            => Progress.Get(id) is { Finished: true } progress ? TicksToSeconds(progress.FinishTick - Flow.StartTick) : null;

        // --- Grid ----------------------------------------------------------------

        private List<Participant> AddBots(int count)
        {
            var bots = new List<Participant>();
            // The nemesis comes first when there is one, and so takes the pole.
            foreach (var character in BotRoster.Pick(Setup.Seed.Seed, Math.Max(0, count), Nemesis))
            {
                if (_registry.IsFull) break;
                var bot = _registry.AddBot(character.Name, BotCar?.Invoke(character.CarId) ?? character.CarId);
                bot.LiveryIndex = character.Livery;
                bot.Loadout = BotLoadout;
                _characters[bot.Id] = character;
                if (character == Nemesis)
                {
                    _nemesis = bot.Id;
                    // The cup's boss drives its own car, in its colours, with its parts.
                    if (Boss is { } boss)
                    {
                        bot.CarId = boss.CarId;
                        bot.LiveryIndex = boss.Livery;
                        bot.Loadout = BotLoadout.WithEngine(boss.Engine).WithWheels(boss.Wheels);
                    }
                }
                bots.Add(bot);
            }
            return bots;
        }

        private ParticipantBinding Spawn(Participant participant)
        {
            int slot = _bindings.Count;
            GridPose(slot, out var position, out var rotation);
            var car = _carFor(participant.CarId);
            var vehicle = _factory.Spawn(participant, car, position, rotation);
            var id = participant.Id;

            ParticipantBinding binding = null;
            Func<IDriverInputSource> input;
            if (participant.Kind == ParticipantKind.Bot)
            {
                input = () => binding.Bot;
            }
            else if (participant.Kind == ParticipantKind.LocalHuman)
            {
                // Read each frame: the player may change device.
                input = () => _players?.GetBySlot(participant.LocalSlot)?.Input;
            }
            else
            {
                var remote = _link?.RemoteInput(participant);
                input = () => remote;
            }
            binding = new ParticipantBinding(participant, vehicle, input, _link?.SimulatesHere(participant) ?? true);

            var skill = SkillOf(id);
            if (participant.Kind == ParticipantKind.Bot)
                binding.Bot = NewBot(binding, car, skill, slot);
            if (binding.SimulatedHere)
                vehicle.BindInput(new GatedInputSource(binding.InputProvider, () => Flow.AllowsDriving,
                    () => Progress.Get(id)?.Finished == true, () => Items?.Get(id)?.IsKnockedOut == true));
            else if (vehicle is IRemoteVehicle remoteVehicle)
                remoteVehicle.SetRemote(true);
            if (vehicle is IHumanDriven driven) driven.HumanDriven = participant.IsHuman;
            if (vehicle is ITopSpeedTunable tunable)
            {
                tunable.SetPower(Setup.Tuning.Power);
                if (_ground) tunable.SetGround(_shoulderSlowdown, _shoulderGrip);
                if (binding.Bot != null) tunable.SetTopSpeedFactor(skill.TopSpeed);
            }

            Progress.Register(id, position);
            Items?.Register(id, car.Toughness, participant.Loadout);
            _bindings.Add(binding);
            BindingAdded?.Invoke(binding);
            return binding;
        }

        private BotSkill SkillOf(ParticipantId id)
            => BotSkill.For(Setup.Tuning.BotLevel + (IsBoss(id) ? Boss.Value.LevelBonus : 0f));

        private BotDriver NewBot(ParticipantBinding binding, CarDefinition car, BotSkill skill, int slot)
        {
            var character = CharacterOf(binding.Participant.Id);
            var rng = Rng.For(Setup.Seed.Seed, "pilote " + binding.Participant.Id.Value);
            binding.NominalPace = rng.Range(skill.PaceMin, skill.PaceMax);
            bool drifts = character?.Trait == BotTrait.Drifter || rng.Chance(skill.DriftChance);
            // Three lanes, taken in turn down the grid.
            float lane = (slot % 3 - 1) * Layout.Width * 0.2f;
            var trait = character?.Trait ?? BotTrait.Steady;
            return new BotDriver(Layout, () => binding.Vehicle.State, lane, binding.NominalPace, car.MaxSpeedKmh, drifts,
                () => BotItem(binding, skill.ItemReaction, trait), () => binding.PaceScale,
                () => binding.PassingLane, 0f, () => binding.StraightScale);
        }

        private (bool use, bool back) BotItem(ParticipantBinding binding, float reaction, BotTrait trait)
        {
            if (Items == null || Items.IsMirror) return (false, false);
            var id = binding.Participant.Id;
            var state = binding.Vehicle.State;
            var me = new Combatant(id, state.Position, state.Forward, state.Velocity, Progress.Get(id)?.Rank ?? 0, false, false);
            return BotItemPolicy.Decide(Items, me, _combatants, reaction, trait);
        }

        /// <summary>The layout's grid slot, facing the way of the race.</summary>
        private void GridPose(int slot, out float3 position, out quaternion rotation)
        {
            int hint = -1;
            float3 spot = Layout.Grid[slot % Layout.Grid.Count];
            position = spot + Up * SpawnLift;
            rotation = quaternion.LookRotation(Layout.TangentAt(Layout.Project(spot, ref hint)), Up);
        }

        // --- Race ----------------------------------------------------------------

        private void FixedUpdate()
        {
            if (Flow == null) return;
            Tick++;
            float dt = Time.fixedDeltaTime;
            float now = RaceTime;
            bool driving = Flow.AllowsDriving;

            _combatants.Clear();
            foreach (var binding in _bindings)
            {
                var id = binding.Participant.Id;
                var state = binding.Vehicle.State;
                Progress.Update(id, state.Position, Tick);
                var progress = Progress.Get(id);
                if (driving) Gaps.Record(id, progress.Progress, now);
                if (binding.SimulatedHere) Watch(binding, state, progress, dt, now, driving);
                if (Items != null)
                {
                    var frame = driving && !progress.Finished
                        ? binding.InputProvider()?.Read() ?? DriverInputFrame.Idle : DriverInputFrame.Idle;
                    _combatants.Add(new Combatant(id, state.Position, state.Forward, state.Velocity,
                        progress.Rank, frame.Fire, frame.LookBack));
                }
            }
            Progress.Rank();
            if (driving)
            {
                Escort(now);
                Impacts(now);
                if (Items != null && Items.IsMirror) Items.TickMirror(dt);
                else Items?.Tick(dt, _combatants);
            }
            Flow.Tick(Tick, Progress.FinishedCount, _bindings.Count);
        }

        /// <summary>
        /// L'escorte des bots : l'allure de chacun suit son écart en secondes au joueur de tête, dans
        /// les bornes que donne la difficulté. Devant, ou juste derrière, il lève le pied (le coup de
        /// pouce au joueur) ; loin derrière, il revient. La fin de la course reste aux pilotes.
        /// </summary>
        private void Escort(float now)
        {
            ParticipantProgress lead = null;
            foreach (var binding in _bindings)
            {
                var progress = Progress.Get(binding.Participant.Id);
                if (binding.Participant.IsHuman && !progress.Finished && (lead == null || progress.Progress > lead.Progress))
                    lead = progress;
            }
            float length = Layout.Length * Rules.Laps;
            foreach (var binding in _bindings)
            {
                if (binding.Bot == null) continue;
                var progress = Progress.Get(binding.Participant.Id);
                // A player still behind the line counts from the line.
                float? gap = lead == null ? null : Gaps.Gap(lead.Id, math.max(0f, lead.Progress), progress.Id, progress.Progress, now);
                float remaining = length - progress.Progress;
                binding.PaceScale = binding.StraightScale = 1f;
                if (gap == null || BotEscort.IsFinal(remaining, length)) continue;
                var skill = SkillOf(binding.Participant.Id);
                // Without the coup de pouce, nobody is held back for the player: only the catch-up is left.
                float scale = Setup.Tuning.HumanCatchUp
                    ? BotEscort.PaceScale(gap.Value, remaining, length, binding.NominalPace)
                    : BotEscort.Boost(gap.Value, binding.NominalPace);
                binding.PaceScale = math.clamp(scale, 1f - skill.CatchUpBrake, 1f + skill.CatchUpBoost);
                binding.StraightScale = math.min(BotEscort.Straight(gap.Value), 1f + skill.CatchUpTopSpeed);
            }
        }

        /// <summary>Ground under a car simulated here, the road's specials, and the respawns.</summary>
        private void Watch(ParticipantBinding binding, VehicleState state, ParticipantProgress progress,
            float dt, float now, bool driving)
        {
            float d = Layout.Project(state.Position, ref binding.SurfaceHint);
            float3 centre = Layout.PositionAt(d);
            float3 tangent = Layout.TangentAt(d);
            float3 right = math.normalizesafe(math.cross(Up, tangent));
            float lateral = math.dot(state.Position - centre, right);
            var surface = SurfaceAt(d, lateral, now);
            binding.Vehicle.SetSurface(surface);
            if (!driving || progress.Finished) return;
            Specials(binding, state, d, lateral, right, tangent, now);
            // A bot goes round an island by the lane beside it.
            if (binding.Bot != null) binding.PassingLane = BesideIsland(d, lateral, 40f);

            var id = binding.Participant.Id;
            float speed = math.length(state.Velocity);
            binding.SlowTime = speed < 1.5f ? binding.SlowTime + dt : 0f;
            binding.WrongWayTime = speed > 3f && math.dot(state.Velocity, tangent) < -0.5f * speed ? binding.WrongWayTime + dt : 0f;
            binding.OutOfBoundsTime = surface == TrackSurface.OutOfBounds ? binding.OutOfBoundsTime + dt : 0f;
            binding.MissedTime = Progress.Missed(id, out float resume) ? binding.MissedTime + dt : 0f;
            var stall = binding.Bot != null ? binding.Stall : binding.HumanStall;

            if (state.IsUpsideDown)
                Respawn(binding, RespawnReason.FlippedOver);
            else if (FallRespawn && state.Position.y < centre.y - FallDepth)
                Respawn(binding, RespawnReason.ThrownOut);
            else if (binding.OutOfBoundsTime > OutOfBoundsDelay)
                Respawn(binding, RespawnReason.OutOfBounds);
            // A checkpoint left behind: a short cut. The car goes back before it.
            else if (binding.MissedTime > 1f)
                Respawn(binding, RespawnReason.Teleported, resume);
            // A human turns round by himself; a bot the wrong way for long is lost.
            else if (stall.Stalled(progress.Progress, now) || (binding.Bot != null && binding.WrongWayTime > 3f))
                Respawn(binding, RespawnReason.BlockedOnTrack);
        }

        private TrackSurface SurfaceAt(float d, float lateral, float now)
        {
            float half = Layout.Width * 0.5f;
            float side = math.abs(lateral);
            if (side > half + Layout.ShoulderWidth) return TrackSurface.OutOfBounds;
            // A flow runs in from the wall on its side to Inner from the middle, once risen.
            foreach (var flow in _lava)
                if (now >= flow.RiseAt && d >= flow.Start && d <= flow.End && lateral * flow.Side >= flow.Inner)
                    return TrackSurface.Lava;
            if (side > half) return TrackSurface.Shoulder;
            foreach (var patch in _ice)
                if (d >= patch.Start && d <= patch.End && lateral >= patch.From && lateral <= patch.To)
                    return TrackSurface.Ice;
            return TrackSurface.Road;
        }

        /// <summary>The middle of the lane beside an island at d or this far ahead, on the car's side; null without one.</summary>
        private float? BesideIsland(float d, float lateral, float ahead)
        {
            float half = Layout.Width * 0.5f;
            foreach (var o in Layout.RoadObjects)
                if (o.Kind == RoadObjectKind.Island && d >= o.Start - ahead && d <= o.End + 5f)
                    return lateral >= o.Center ? (o.To + half) * 0.5f : (o.From - half) * 0.5f;
            return null;
        }

        /// <summary>Boost pads, bumpers and flippers under or beside a car.</summary>
        private void Specials(ParticipantBinding binding, VehicleState state, float d, float lateral,
            float3 right, float3 tangent, float now)
        {
            float mass = Items?.Settings.ReferenceMass ?? 1200f;
            foreach (var o in Layout.RoadObjects)
            {
                if (d < o.Start - BumperRadius || d > o.End + BumperRadius) continue;
                switch (o.Kind)
                {
                    case RoadObjectKind.BoostPad:
                        if (d >= o.Start && d <= o.End && lateral >= o.From && lateral <= o.To
                            && now - binding.LastBoostPad > 1f)
                        {
                            binding.LastBoostPad = now;
                            binding.Vehicle.AddBoost(BoostPadSeconds);
                            BoostPadTaken?.Invoke(binding);
                        }
                        break;
                    case RoadObjectKind.Bumper:
                        float3 at = Layout.PositionAt(o.Middle) + math.normalizesafe(math.cross(Up, Layout.TangentAt(o.Middle))) * o.Center;
                        float3 away = state.Position - at;
                        away.y = 0f;
                        // Half a second between two bounces, so one touch pushes once.
                        if (math.length(away) < BumperRadius + 1.5f && now - binding.LastBumper > 0.5f)
                        {
                            binding.LastBumper = now;
                            binding.Vehicle.ApplyImpulse((math.normalizesafe(away) * 9f + Up * 2f) * mass);
                            BumperHit?.Invoke(at);
                        }
                        break;
                    case RoadObjectKind.Flipper:
                        // One launch per swing of the bats, while they are up.
                        long swing = (long)math.floor((now + o.Phase) / math.max(o.Period, 0.01f));
                        if (d >= o.Start && d <= o.End && binding.LastFlip != swing
                            && FlipperBat.Lift(now, o.Period, o.Phase) > 0.5f)
                        {
                            binding.LastFlip = swing;
                            binding.Vehicle.ApplyImpulse((tangent * 6f + Up * 7f) * mass);
                            FlipperLaunched?.Invoke(binding);
                        }
                        break;
                }
            }
        }

        /// <summary>Rocks and bombs that land this step, and the cars they throw.</summary>
        private void Impacts(float now)
        {
            var objects = Layout.RoadObjects;
            for (int i = 0; i < objects.Count; i++)
            {
                var o = objects[i];
                if (o.Kind != RoadObjectKind.Impact) continue;
                var (epoch, since) = o.ImpactAt(now);
                bool seen = _impacts.TryGetValue(i, out int last);
                if (epoch < 0 || (seen && last == epoch)) continue;
                _impacts[i] = epoch;
                // A landing already old when first seen has landed before the race: it throws nobody.
                if (!seen && since > 0.5f) continue;
                float3 at = Layout.PositionAt(o.Middle) + math.normalizesafe(math.cross(Up, Layout.TangentAt(o.Middle))) * o.Center;
                ImpactLanded?.Invoke(at);
                foreach (var binding in _bindings)
                {
                    float3 away = binding.Vehicle.State.Position - at;
                    if (!binding.SimulatedHere || math.length(away) > ImpactRadius) continue;
                    away.y = 0f;
                    binding.Vehicle.ApplyImpulse((math.normalizesafe(away) * 4f + Up * 6f) * (Items?.Settings.ReferenceMass ?? 1200f));
                }
            }
        }

        /// <summary>
        /// Puts a car back on the middle of the road (beside an island, on its side), where it left
        /// it or at a given distance.
        /// </summary>
        private void Respawn(ParticipantBinding binding, RespawnReason reason, float? at = null)
        {
            int hint = -1;
            float3 position = binding.Vehicle.State.Position;
            float d = at ?? Layout.Project(position, ref hint);
            float3 tangent = Layout.TangentAt(d);
            float3 right = math.normalizesafe(math.cross(Up, tangent));
            float lateral = BesideIsland(d, math.dot(position - Layout.PositionAt(d), right), 10f) ?? 0f;
            binding.Vehicle.Teleport(Layout.PositionAt(d) + right * lateral + Up * SpawnLift, quaternion.LookRotation(tangent, Up));
            binding.OutOfBoundsTime = binding.MissedTime = binding.WrongWayTime = binding.SlowTime = 0f;
            binding.Stall.Reset();
            binding.HumanStall.Reset();
            var id = binding.Participant.Id;
            // The jump crosses no checkpoint; the one just ahead is still owed.
            Progress.AllowCatchUp(id);
            Items?.ProtectAfterRespawn(id);
            Respawned?.Invoke(binding, reason);
        }

        // --- ICombatEffects: what the weapons do to a car ---------------------------

        void ICombatEffects.Knockback(ParticipantId id, float3 impulse, float3 spin)
            => Affect(id, new RemoteEffect(RemoteEffectKind.Knockback, impulse, spin, 0f));

        void ICombatEffects.Boost(ParticipantId id, float seconds)
            => Affect(id, new RemoteEffect(RemoteEffectKind.Boost, float3.zero, float3.zero, seconds));

        void ICombatEffects.KnockOut(ParticipantId id)
            => Affect(id, new RemoteEffect(RemoteEffectKind.KnockOut, float3.zero, float3.zero, 0f));

        void ICombatEffects.Revive(ParticipantId id)
            => Affect(id, new RemoteEffect(RemoteEffectKind.Revive, float3.zero, float3.zero, 0f));

        /// <summary>Here on a car simulated here, else sent to the machine that simulates it.</summary>
        private void Affect(ParticipantId id, RemoteEffect effect)
        {
            var binding = BindingOf(id);
            if (binding == null) return;
            if (binding.SimulatedHere) ApplyEffect(id, effect);
            else _link?.SendEffect(binding.Participant, effect);
        }
    }
}
