/*
 * Holds one participant's combat status: health, a held item with ammo plus an optional reserve
 * item, and countdown timers for shield, knockout, invulnerability and magnet. HitReport records
 * the outcome of one hit. TakeDamage checks invulnerability first, then shield, then health, and
 * Give and Consume move items through the held and reserve slots. The properties count a timer as
 * active only while it is above zero.
 */
using System;using ZaltaRel.Core;
namespace ZaltaRel.Weapons
{
    public readonly struct HitReport
    {
        public readonly ParticipantId Victim, Attacker; public readonly ItemType Item; public readonly HitResult Result; public readonly float Damage;
        public HitReport(ParticipantId victim, ParticipantId attacker, ItemType item, HitResult result, float damage) { Victim=victim; Attacker=attacker; Item=item; Result=result; Damage=damage; }
    }
    public sealed class CombatState
    {
        internal float MagnetPulse;
        internal bool FireHeld; internal float FireCooldown;
        internal CombatState(ParticipantId id, float maxHealth){Id=id;MaxHealth=Health=maxHealth;}
        public ParticipantId Id{get;}
        public float Health{get;internal set;}
        public float MaxHealth{get;}
        public ItemType Item{get;internal set;}
        public int Ammo{get;internal set;}
        public float ShieldTime{get;internal set;}
        public float KnockedOutTime{get;internal set;}
        public float InvulnerableTime{get;internal set;}
        public ItemType Reserve{get;internal set;}
        public float MagnetTime{get;internal set;}
        /// <summary>
        /// True when the main slot is empty, or when the loadout has a second slot and the reserve
        /// is empty.
        /// </summary>
        public bool CanTake => Item==ItemType.None || (Loadout.HasSecondSlot && Reserve==ItemType.None);
        public Loadout Loadout{get;internal set;}
        public int ShieldCharges{get;internal set;}
        public float DodgeCooldown{get;internal set;}
        public ParticipantId? LastHitBy{get;internal set;}
        public float ItemHeldTime{get;internal set;}

        public bool HasShield=>ShieldTime>0f;
        public bool IsKnockedOut=>KnockedOutTime>0f;
        public bool IsInvulnerable=>InvulnerableTime>0f||IsKnockedOut;
        public float HealthFraction=>MaxHealth>0f?Health/MaxHealth:0f;
        public HitResult TakeDamage(float amount)
        {
            // Knocked-out participants are counted as invulnerable, so they take no further
            // damage.
            if(IsInvulnerable)return HitResult.Ignored;
            // A shield absorbs the whole hit whatever the amount, at the cost of one charge.
            if(HasShield){ BlockOne(); return HitResult.Blocked; }
            // Health clamps at zero on knockout: Health 10 and amount 15 give -5, which is set to
            // 0 and reported as KnockedOut.
            Health-=amount; if(Health>0f)return HitResult.Damaged; Health=0f; return HitResult.KnockedOut;
        }
        internal void BlockOne()
        {
            ShieldCharges--;
            if(ShieldCharges>0)return;
            // Once charges reach zero, ShieldTime is cleared so HasShield turns false at once.
            ShieldCharges=0; ShieldTime=0f;
        }
        public void Repair(float amount){if(!IsKnockedOut)Health=Math.Min(MaxHealth,Health+amount);}
        /// <summary>
        /// When an item is already held and a second slot exists, the new item fills an empty
        /// reserve or is dropped, leaving ammo and held time alone. Without a second slot it
        /// replaces the held item.
        /// </summary>
        internal void Give(ItemType item){if(Item!=ItemType.None) { if(Loadout.HasSecondSlot) { if(Reserve==ItemType.None)Reserve=item; return; } } Item=item; Ammo=WeaponUpgrades.Ammo(item,Loadout.Level(item)); ItemHeldTime=0f;}
        internal void Consume()
        {
            Ammo--;
            if(Ammo>0)return;
            Item=Reserve;
            Reserve=ItemType.None;
            // When ammo runs out, the reserve moves up with fresh ammo for its upgrade level; with
            // no reserve the slot becomes None with 0 ammo.
            Ammo=Item==ItemType.None?0:WeaponUpgrades.Ammo(Item,Loadout.Level(Item));
            ItemHeldTime=0f;
        }
        internal void Revive(float invulnerableSeconds){Health=MaxHealth;KnockedOutTime=0f;InvulnerableTime=invulnerableSeconds;}
    }
}
