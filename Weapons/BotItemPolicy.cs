using ZaltaRel.Core;
using Unity.Mathematics;
using System.Collections.Generic;
namespace ZaltaRel.Weapons
{
    /// <summary>
    /// Chooses per frame whether a bot fires its held item and whether the shot goes backwards;
    /// returns (false, false) to keep holding.
    /// </summary>
    public static class BotItemPolicy
    {
        public static (bool Use, bool Reverse) Decide(ItemSystem items, Combatant me,
            IReadOnlyList<Combatant> racers, float reaction = 0.6f, BotTrait trait = BotTrait.Steady)
        {
            var state = items.Get(me.Id);
            // Cautious bots react in half the time, so the default 0.6 s wait becomes 0.3 s before
            // any use.
            if (trait == BotTrait.Careful) reaction *= 0.5f;
            if (state == null || state.Item == ItemType.None || state.IsKnockedOut || state.ItemHeldTime < reaction) return (false, false);
            // Heading is flattened to the ground plane so slopes do not tilt the aim cones.
            var f = math.normalizesafe(new float3(me.Forward.x, 0f, me.Forward.z));

            switch (trait)
            {
                case BotTrait.Careful:
                    if ((state.Item == ItemType.StickyBomb || state.Item == ItemType.Shockwave)
                        && Nearest(me, racers, f, 90f, 0.75f) < 90f) return (true, false);
                    // Backward sticky bomb only when someone sits within 40 units behind, inside a cone
                    // of about 53 degrees either side.
                    if (state.Item == ItemType.StickyBomb && Nearest(me, racers, -f, 40f, 0.6f) < 40f) return (true, true); // reverse shot if pinned
                    break;
                case BotTrait.Brawler:
                    // Rough bots hold a Magnet until targeted and use a Repair at 80% health
                    // instead of the usual 60%.
                    if (state.Item == ItemType.Magnet) return (items.IsTargeted(me.Id), false);
                    if (state.Item == ItemType.Repair) return (state.HealthFraction < 0.8f, false);
                    break;
                case BotTrait.Speedster:
                    if ((state.Item == ItemType.Shield || state.Item == ItemType.Missile)
                        && Nearest(me, racers, -f, 45f, 0.5f) < 45f) return (true, false);
                    break;
            }
            var fwd = math.normalizesafe(new float3(me.Forward.x, 0f, me.Forward.z));
            float foe = Nearest(me, racers, fwd, 70f, 0.8f);
            float chaser = Nearest(me, racers, -fwd, 35f, 0.6f);
            // A zero direction skips the cone test, so this is the nearest racer within 10 units
            // in any direction; the -2 cosine never filters.
            float trouble = Nearest(me, racers, float3.zero, 10f, -2f);
            switch (state.Item)
            {
                case ItemType.StickyBomb:
                    if (foe < 70f) return (true, false);
                    // A sticky bomb held over 4 s is fired backwards at a chaser within 30 units rather
                    // than kept waiting for a target ahead.
                    if (chaser < 30f && state.ItemHeldTime > 4f) return (true, true);
                    return (false, false);
                // Rockets need a near-straight line: cosine 0.97 is about 14 degrees off the
                // heading.
                case ItemType.Rockets: return (Nearest(me, racers, fwd, 45f, .97f) < 45f, false);
                case ItemType.Shield: return (chaser < 30f || items.IsTargeted(me.Id) || state.ItemHeldTime > 12f, false);
                case ItemType.LeaderBolt: return (trouble < 9f || Catching(me, racers, fwd, 24f, 1f) < 9f, false);
                case ItemType.Magnet: return (items.IsTargeted(me.Id) || state.ItemHeldTime > 10f, false);
                case ItemType.Repair: return (state.HealthFraction < 0.6f, false);
                case ItemType.Missile: return (chaser < 25f || state.ItemHeldTime > 10f, false);
                case ItemType.Shockwave: return (foe < 60f, false);
                case ItemType.Smoke:
                    float behind = Nearest(me, racers, -fwd, 55f, .82f);
                    // Smoke uses the rear cone; racers closer than 10 units are excluded.
                    return (behind < 55f && behind > 10f, false);
                // Items with no rule are used as soon as the reaction delay has passed.
                default: return (true, false);
            }
        }
        // how close the nearest racer along `forward` gets in `seconds` more
        static float Catching(Combatant me, IReadOnlyList<Combatant> racers, float3 forward, float range, float seconds)
        {
            float best = float.MaxValue;
            foreach (var racer in racers)
            {
                if (racer.Id == me.Id) continue;
                var d = racer.Position - me.Position; d.y = 0f;
                float distance = math.length(d);
                // The 0.5 unit floor keeps the division by distance away from zero.
                if (distance > range || distance < .5f || math.dot(d / distance, forward) < .85f) continue;
                float closing = math.dot(me.Velocity - racer.Velocity, d / distance);
                best = math.min(best, distance - closing * seconds);
            }
            return best;
        }
        /// <summary>
        /// Returns float.MaxValue when no racer is in range and cone, so every "&lt; range" test
        /// reads false.
        /// </summary>
        static float Nearest(Combatant me, IReadOnlyList<Combatant> racers, float3 direction, float range, float minCos)
        {
            float best = float.MaxValue;
            foreach (var racer in racers)
            {
                if (racer.Id == me.Id) continue;
                var d = racer.Position - me.Position; d.y = 0f;
                float distance = math.length(d);
                if (distance > range || distance < .5f) continue;
                if (math.lengthsq(direction) > 0f && math.dot(d / distance, direction) < minCos) continue;
                best = math.min(best, distance);
            }
            return best;
        }
    }
}
