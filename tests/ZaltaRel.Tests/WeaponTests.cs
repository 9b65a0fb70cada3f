/*
 * Runs ItemSystem on a generated layout with a stub ICombatEffects that records knockbacks, and
 * checks item boxes, missiles, shields and the bot item policy. The first test is one sequence
 * whose later checks depend on earlier state. The shooter picks up a box and fires a missile at a
 * stationary target 30 m ahead. It then fires again after the target raises its shield. The bot
 * tests set a held item through ApplyCombatState, tick once, and ask BotItemPolicy whether to use
 * the item.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using Xunit;
using ZaltaRel.Core;
using ZaltaRel.Track;
using ZaltaRel.Weapons;

namespace ZaltaRel.Tests
{
    public class WeaponTests
    {
        // Ce que les armes demandent au directeur de course, ici seulement noté.
        sealed class Effects : ICombatEffects
        {
            /// <summary>
            /// Only knockbacks are recorded, so the tests can count how many hits pushed the
            /// target.
            /// </summary>
            public readonly List<ParticipantId> Knocked = new();
            public void Knockback(ParticipantId id, float3 impulse, float3 spin) => Knocked.Add(id);
            public void Boost(ParticipantId id, float seconds) { }
            public void KnockOut(ParticipantId id) { }
            public void Revive(ParticipantId id) { }
        }

        static readonly ParticipantId Shooter = new(1), Target = new(2);

        static TrackLayout Layout() =>
            TrackGenerator.Generate(new TrackSeed(7027u, new TrackParams(60, 120, 0)), new TrackDimensions(16f, 5f, 0.5f), 8);

        [Fact]
        public void ABoxGivesAnItemAndAMissileDamagesTheCarAheadUnlessItsShieldIsUp()
        {
            var layout = Layout();
            var effects = new Effects();
            var items = new ItemSystem(layout, ScriptableObject.CreateInstance<WeaponSettings>(), 42, effects);
            items.Register(Shooter, 100f);
            items.Register(Target, 100f);
            var hits = new List<HitResult>();
            items.Hit += (victim, result, item) => { if (victim == Target) hits.Add(result); };
            // Le tireur sur la ligne du tracé, la cible 30 m devant lui ; tous deux à l'arrêt.
            int hint = -1;
            // The first box's distance along the layout places both cars on the track.
            float at = layout.Project(items.Boxes.Positions[0], ref hint);
            Combatant Car(ParticipantId id, float distance, bool fire) =>
                new(id, layout.PositionAt(distance), layout.TangentAt(distance), float3.zero, id == Target ? 1 : 2, fire, false);

            // La boîte : passer dessus donne un objet et l'éteint.
            items.Tick(0.02f, new[] { new Combatant(Shooter, items.Boxes.Positions[0] - new float3(0f, 1f, 0f), layout.TangentAt(at), float3.zero, 2, false, false), Car(Target, at + 30f, false) });
            Assert.NotEqual(ItemType.None, items.Get(Shooter).Item);
            Assert.False(items.Boxes.IsAvailable(0));

            void FireMissile()
            {
                // The missile is granted directly, so firing does not depend on what the box gave.
                items.ApplyItemGranted(Shooter, ItemType.Missile);
                int before = hits.Count;
                // Fire is pressed only on the first step, then up to 150 steps (3 s at 0.02 s) run
                // until a new hit on the target is recorded.
                for (int step = 0; step < 150 && hits.Count == before; step++)
                    items.Tick(0.02f, new[] { Car(Shooter, at, step == 0), Car(Target, at + 30f, false) });
            }
            FireMissile();
            Assert.Equal(new[] { HitResult.Damaged }, hits);
            // Health drops by exactly one missile's damage from the registered 100.
            Assert.Equal(100f - items.Settings.MissileDamage, items.Get(Target).Health);
            Assert.Equal(new[] { Target }, effects.Knocked);

            // Bouclier levé : le missile suivant est arrêté, sans dégât ni choc.
            items.ApplyItemUsed(Target, ItemType.Shield);
            FireMissile();
            Assert.Equal(new[] { HitResult.Damaged, HitResult.Blocked }, hits);
            // Health is unchanged from after the first hit, and still only one knockback has been
            // recorded.
            Assert.Equal(100f - items.Settings.MissileDamage, items.Get(Target).Health);
            Assert.Single(effects.Knocked);
        }

        // Un bot garde sa clé (la réparation) tant qu'il tient à 60 % de sa santé ; la brute
        // répare dès 80 %.
        [Fact]
        public void BotsRepairOnlyWhenHurtAndBrawlersSooner()
        {
            var items = new ItemSystem(Layout(), ScriptableObject.CreateInstance<WeaponSettings>(), 42, new Effects());
            items.Register(Shooter, 100f);
            var me = new Combatant(Shooter, new float3(0f, -50f, 0f), new float3(0f, 0f, 1f), float3.zero, 1, false, false);
            bool Uses(float health, BotTrait trait)
            {
                items.ApplyCombatState(Shooter, health, ItemType.Repair, 1, 0f, 0f, false);
                // The system is ticked once by a full second before each decision.
                items.Tick(1f, new[] { me });
                return BotItemPolicy.Decide(items, me, new[] { me }, trait: trait).Use;
            }
            // From 100 health, 70 is above the 60 % threshold, so a steady bot keeps its repair;
            // 50 is below it, and for a brawler 70 is below 80 %.
            Assert.False(Uses(70f, BotTrait.Steady));
            Assert.True(Uses(50f, BotTrait.Steady));
            Assert.True(Uses(70f, BotTrait.Brawler));
        }

        // Le fumigène se pose derrière : un bot le lâche sur qui le suit, pas sur qui le précède.
        [Fact]
        public void BotsDropSmokeOnARacerBehindNotAhead()
        {
            var items = new ItemSystem(Layout(), ScriptableObject.CreateInstance<WeaponSettings>(), 42, new Effects());
            items.Register(Shooter, 100f);
            items.ApplyCombatState(Shooter, 100f, ItemType.Smoke, 1, 0f, 0f, false);
            var me = new Combatant(Shooter, new float3(0f, -50f, 0f), new float3(0f, 0f, 1f), float3.zero, 1, false, false);
            items.Tick(1f, new[] { me });
            bool Uses(float gap) =>
                BotItemPolicy.Decide(items, me, new[] { me, new Combatant(Target, new float3(0f, -50f, gap), new float3(0f, 0f, 1f), float3.zero, 2, false, false) }).Use;
            Assert.True(Uses(-20f));
            Assert.False(Uses(20f));
        }
    }
}
