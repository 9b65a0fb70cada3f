using ZaltaRel.Core;
using ZaltaRel.Vehicles;
using UnityEngine;
using Unity.Mathematics;

namespace ZaltaRel.AI
{
    /// <summary>A race AI: follows the centre line, holding a lane. Speed is governed by the on-the-limit
    /// rule (brake for what the road ahead can carry), so bots slow for corners with their own profile.
    /// Opponents are these with different lane/profile settings.</summary>
    public sealed class BotDriver : IDriverInputSource
    {
        private readonly TrackLayout _layout;
        private readonly System.Func<VehicleState> _state;
        private readonly float _laneOffset, _pace, _maxSpeed, _cornerSpeed;
        private readonly bool _drifts;
        private readonly System.Func<(bool use, bool back)> _itemUse;
        private readonly System.Func<float> _paceScale;
        private readonly System.Func<float> _straightScale;
        private readonly System.Func<float?> _passingLane;
        private bool _drifting;
        private float _driftDirection;
        private float _noDriftUntil;
        private float _reverseUntil, _reverseStarted;

        public float LaneOffset => _laneOffset;
        public float Pace => _pace;
        public bool Drifts => _drifts;
        private int _hint = -1;
        private float _driftAskedAt = -1f;
        // Stopped for too long off the road: reverse to where the road is.
        private const float ReverseAlignedAngle = 0.6f;
        private const float MinReverseSeconds = 0.6f;
        private const float MaxReverseSeconds = 2.5f;
        private float _stuckSince = -1f;
        public static float DriftSpeedFactor = 1.1f, DriftEntryBend = 0.5f;
        internal const float StraightBend = 0.25f;
        public float InsideLane;
        public float TightCornerScale = 1f;
        private const float TurnLaneShare = 0.35f;
        // A drift holds while the road still bends, even if it straightens ahead (a hairpin keeps its angle).
        private const float DriftReleaseBend = 0.12f;
        // How far a drifting bot brings in toward its lane: short of the radius where the tyres break.
        private const float DriftLaneShare = 0.35f;

        public BotDriver(TrackLayout layout, System.Func<VehicleState> state, float laneOffset, float pace,
            float maxSpeedKmh, bool drifts = false, System.Func<(bool use, bool back)> itemUse = null,
            System.Func<float> paceScale = null, System.Func<float?> passingLane = null,
            float cornerSpeedKmh = 0f, System.Func<float> straightScale = null)
        {
            _straightScale = straightScale;
            // When no corner speed is given, the maximum speed is used for it. Both speeds are
            // converted from km/h to m/s.
            _cornerSpeed = (cornerSpeedKmh > 0f ? cornerSpeedKmh : maxSpeedKmh) / 3.6f;
            _paceScale = paceScale;
            _passingLane = passingLane;
            _drifts = drifts;
            _itemUse = itemUse;
            _layout = layout;
            _state = state;
            // A lane is limited to 30% of the road width either side of the centre line.
            _laneOffset = math.clamp(laneOffset, -layout.Width * 0.3f, layout.Width * 0.3f);
            _pace = pace;
            _maxSpeed = maxSpeedKmh / 3.6f;
        }

        public DriverInputFrame Read()
        {
            var s = _state();
            float speed = math.length(s.Velocity);
            float d = _layout.Project(s.Position, ref _hint);
            var heading = _layout.TangentAt(d);
            // The second tangent is taken further ahead as speed rises; at 30 m/s it is 38 m
            // ahead.
            var aheadTangent = _layout.TangentAt(d + 20f + speed * 0.6f);
            // Clamping guards acos against dot products just outside -1..1 from rounding.
            float bend = math.acos(math.clamp(math.dot(heading, aheadTangent), -1f, 1f));

            // A chosen passing lane is used verbatim: crossing what was once the wrong side is the
            // point, not a mistake. Otherwise hold the usual lane, its inside edge to the bend.
            float lane = _passingLane?.Invoke()
                ?? _laneOffset * math.lerp(1f, TurnLaneShare, math.saturate(bend / 0.8f));
            if (InsideLane != 0f)
            {
                // The sign is positive when the road ahead turns right of the current heading and
                // zero on a dead straight.
                float rightness = math.sign(math.dot(math.cross(heading, aheadTangent),
                    new float3(0f, 1f, 0f)));
                lane += InsideLane * rightness * math.saturate(bend / 0.8f);
            }

            // Turn in at a distance that grows with speed, so a fast vehicle has
            // to start the corner far earlier (which is why corner speed, not track speed, sets lap time).
            float lookAhead = 7f + speed * 0.55f;
            float driveDistance = d + lookAhead;
            var driveTangent = _layout.TangentAt(driveDistance);
            var driveRight = math.normalizesafe(math.cross(new float3(0, 1, 0), driveTangent));
            var target = _layout.PositionAt(driveDistance) + driveRight * lane;

            var up = new float3(0, 1, 0);
            var flatVelocity = s.Velocity - up * math.dot(s.Velocity, up);
            // Below 5 m/s (25 squared) the velocity direction is unreliable, so the body's forward
            // vector is used instead.
            var travel = math.lengthsq(flatVelocity) > 25f ? math.normalize(flatVelocity) : s.Forward;
            var toTarget = target - s.Position;
            // Dividing by 0.45 means full lock for a target 0.45 rad or more off the direction of
            // travel.
            float steer = math.clamp(math.atan2(math.dot(math.cross(travel, toTarget), up),
                math.dot(travel, toTarget)) / 0.45f, -1f, 1f);

            bool accelerate;
            float brake;
            float pace = _pace * (_paceScale?.Invoke() ?? 1f);
            // Straights again: keep the nimble line and its convoy for longer, then worry about the corner.
            float allowFactor = 1f + ((_straightScale?.Invoke() ?? 1f) - 1f)
                * math.saturate(1f - bend / StraightBend);
            // The cornering skill applies over the coming corner, not just as it opens: a line that is
            // too tight for a vehicle is held back going in, not only overshot at the apex.
            float cornerSpeed = _cornerSpeed * (TightCornerScale == 1f ? 1f
                : math.lerp(1f, TightCornerScale, math.saturate((bend - 0.4f) / 0.2f)));
            float allowed = CornerRule.Speed(bend, _maxSpeed * pace * allowFactor, cornerSpeed * pace);
            // Do not lift off when the car is already pointing along the lane being asked for: that is
            // steering slip in a held line (or the carryover after a sudden cut), not a corner to slow for.
            float headingError = math.acos(math.clamp(math.dot(s.Forward, heading), -1f, 1f));
            if (!s.IsDrifting)
                allowed *= math.lerp(1f, 0.3f, math.saturate((headingError - 0.6f) / 0.9f));
            accelerate = speed < allowed;
            // A boost keeps the throttle open up to 25% over the allowed speed.
            if (s.IsBoosting && speed < allowed * 1.25f) accelerate = true;
            // The 4 m/s band between letting off and braking keeps the bot from flickering between
            // throttle and brake.
            brake = speed > allowed + 4f ? 0.7f : 0f;

            float now = Time.time;
            if (_drifts)
            {
                // Drift a bend the vehicle can hold on the tyres, and only
                // while it is slow enough that the grip is there. Once sliding, hold the angle in.
                float driftMaxSpeed = allowed * DriftSpeedFactor;
                float wantDirection = math.sign(math.dot(math.cross(heading, aheadTangent), up));
                // The 2 m/s margin lets a bot slightly over the drift limit still start a drift;
                // below 18 m/s no drift starts.
                if (!_drifting && bend > DriftEntryBend && speed > 18f && speed < driftMaxSpeed + 2f
                         && wantDirection != 0f && now >= _noDriftUntil)
                {
                    _drifting = true;
                    _driftDirection = wantDirection;
                    _driftAskedAt = now;
                }
                else if (_drifting && (bend < DriftReleaseBend || speed < 10f))
                {
                    _drifting = false;
                }
                else if (_drifting && !s.IsDrifting && now - _driftAskedAt > 0.4f)
                {
                    // The drift came up dead; stop asking for a while so a stuck bot gets on with straightening out.
                    _drifting = false;
                    _noDriftUntil = now + 1.5f;
                }

                if (_drifting)
                {
                    // Holding the slip: wind the steering up with the angle instead of pointing at the lane,
                    // and carry the slide with the throttle so it does not die into a spin out.
                    steer = s.IsDrifting ? DriftSteer(s, d, speed, travel, up) : _driftDirection * 0.8f;
                    // While drifting, throttle is judged against the higher drift limit and
                    // braking is off, so the slide is carried rather than scrubbed.
                    accelerate = speed < driftMaxSpeed;
                    brake = 0f;
                }
            }

            // Reversing out wins over everything until it straightens again: pointing the wrong way
            // there is no line to hold any more. Items (and their chance to set the timer off) wait.
            if (now < _reverseUntil)
            {
                // The projection is taken again because the stored heading was taken ahead of the
                // car, and reversing needs the road direction where it stands.
                heading = _layout.TangentAt(_layout.Project(s.Position, ref _hint));
                float angle = math.atan2(math.dot(math.cross(s.Forward, heading), up),
                    math.dot(s.Forward, heading));
                float reversed = now - _reverseStarted;
                // A minimum reverse time is kept even when already aligned, so a bot stuck nose-in
                // backs out some distance before driving on.
                if (math.abs(angle) > ReverseAlignedAngle || reversed < MinReverseSeconds)
                {
                    if (reversed < MaxReverseSeconds)
                        return new DriverInputFrame(-math.sign(angle == 0f ? 1f : angle), 0f, 1f, false, false, false);
                }
                // Clearing the timer here also covers the maximum-time case, so a bot that never
                // straightens still gives up after MaxReverseSeconds.
                _reverseUntil = 0f;   // straightened out, or reversed too long: back to the route
            }

            // Held up by something for long enough: back off the way it faced off course. Facing the
            // right way, or clear of the thing, it just waits its turn.
            if (accelerate && speed < 1.5f)
            {
                if (_stuckSince < 0f) _stuckSince = now;
                else if (now - _stuckSince > 1.2f)
                {
                    _stuckSince = -1f;
                    _reverseStarted = now;
                    _reverseUntil = now + MaxReverseSeconds;
                    // Drift state is dropped so the bot does not resume a slide after backing out.
                    _drifting = false;
                }
            }
            else _stuckSince = -1f;

            var (itemUse, itemBack) = _itemUse?.Invoke() ?? (false, false);
            return new DriverInputFrame(steer, accelerate ? 1f : 0f, brake, _drifting, itemUse, itemBack);
        }

        // Steer the hold for the drift from the vehicle's own motion.
        // The ratio of speed to the turn it is already making fixes the radius it can sustain; aiming on the
        // seat of a circle of that radius counter-steers the vehicle into a slide it holds (and lets it
        // unwind).
        // Aimed on the bot's own lane a little ahead, so it feeds steering in and out of the hold and drifts
        // around its racing line, not down the middle of the road.
        private float DriftSteer(VehicleState state, float d, float speed, float3 heading, float3 up)
        {
            float aimDistance = math.max(10f, 6f + speed * 0.45f);
            var aimTangent = _layout.TangentAt(d + aimDistance);
            var aimRight = math.normalizesafe(math.cross(up, aimTangent));
            var aim = _layout.PositionAt(d + aimDistance) + aimRight * (_laneOffset * DriftLaneShare) - state.Position;
            aim -= up * math.dot(aim, up);
            float range = math.max(math.length(aim), 1f);
            float toward = math.atan2(math.dot(math.cross(heading, aim), up), math.dot(heading, aim));
            // A car sliding through a radius takes its steering for that radius: 2*sin(angle to the seat)
            // over the distance, in turns per metre, with a sign for the side it is turning.
            float demanded = 2f * math.sin(toward) / range * _driftDirection;
            // A non-positive demand means the aim lies on the other side of the slide or straight
            // ahead, so the fixed -1 is returned; otherwise 1/demanded is the radius that is
            // passed on. The outer multiply turns the result back to the drift's side.
            return (demanded <= 0f ? -1f : DriftModel.IntoForRadius(1f / demanded)) * _driftDirection;
        }
    }
}
