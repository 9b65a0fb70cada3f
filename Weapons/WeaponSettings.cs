/*
 * Gathers the weapon and item balancing numbers in one ScriptableObject asset, created from the
 * editor's asset menu, so they are tuned in the inspector rather than in code. The fields are
 * public and mutable, and their initializers give the values a newly created asset starts with.
 * Header and Tooltip only group and label the fields in the inspector.
 */
using UnityEngine;

namespace ZaltaRel.Weapons
{
    /// <summary>Toutes les constantes d'équilibrage des armes et des objets — un seul actif, de quoi régler sans toucher au code.</summary>
    [CreateAssetMenu(menuName = "ZaltaRel/Réglages des armes", fileName = "WeaponSettings")]
    public sealed class WeaponSettings : ScriptableObject
    {
        /// <summary>
        /// By its tooltip, the row count grows with track length: at 3 rows per km, a 2 km circuit
        /// gets 6 rows, or 24 boxes at 4 per row.
        /// </summary>
        [Header("Boîtes à objets")]
        [Tooltip("Rangées de boîtes par kilomètre de circuit.")]
        public float RowsPerKm = 3f;
        public int BoxesPerRow = 4;
        public float BoxSpacing = 4f;
        public float BoxRespawnSeconds = 3f;
        public float PickupRadius = 2.4f;

        [Header("Missile")]
        public float MissileSpeed = 75f;
        [Tooltip("Degrés par seconde, en suivant le tracé.")]
        public float MissileTurnRate = 170f;
        [Tooltip("Degrés par seconde dans la dernière approche (cible à moins de 45 m) : un virage serré peut le semer.")]
        public float MissileHomingTurnRate = 75f;
        [Tooltip("Rayon de touche du missile (plus petit que celui des autres objets : il peut frôler).")]
        public float MissileHitRadius = 2.0f;
        public float MissileLifetime = 6f;
        public float MissileDamage = 35f;
        public float MissileRange = 120f;
        [Tooltip("Demi-angle du cône de visée, en degrés.")]
        public float MissileCone = 55f;

        [Header("Roquettes")]
        public float RocketSpeed = 95f;
        public float RocketLifetime = 1.4f;
        public float RocketDamage = 20f;
        public float RocketInterval = 0.25f;
        [Tooltip("Visée légère : une voiture dans ce demi-angle (degrés) devant est visée là où elle sera.")]
        public float RocketAimCone = 13f;
        public float RocketAimRange = 70f;

        [Header("Mine")]
        public float MineDamage = 30f;
        public float MineArmDelay = 0.7f;
        public float MineLifetime = 40f;
        [Tooltip("Un missile qui passe aussi près d'une mine explose avec elle (parade : poser sa mine derrière soi).")]
        public float MineInterceptRadius = 2.5f;

        [Header("Onde de choc")]
        [Tooltip("Durée de l'onde, en secondes : elle suit la voiture qui l'a lancée et touche une fois chaque adversaire qui y entre.")]
        public float ShockwaveSeconds = 1.5f;
        [Tooltip("Temps que met l'onde à atteindre son rayon, en secondes.")]
        public float ShockwaveGrowSeconds = 0.3f;
        /// <summary>
        /// By the tooltips, the wave reaches this radius after ShockwaveGrowSeconds and then lasts
        /// until ShockwaveSeconds.
        /// </summary>
        public float ShockwaveRadius = 12f;
        [Tooltip("Écart de hauteur au-delà duquel l'onde ne touche pas (une voiture sur le pont, l'autre dessous), en mètres.")]
        public float ShockwaveHeight = 4f;
        public float ShockwaveDamage = 20f;
        [Tooltip("Vitesse donnée de côté aux voitures touchées, en m/s (au plus près).")]
        public float ShockwavePush = 10f;
        [Tooltip("Part de sa vitesse que perd une voiture touchée (au plus près).")]
        public float ShockwaveSlowdown = 0.35f;

        [Header("Défense et bonus")]
        public float ShieldSeconds = 6f;
        public float NitroSeconds = 2f;
        /// <summary>
        /// Range only limits the inspector slider to between 0 and 1. None of the other fields has
        /// such a bound.
        /// </summary>
        [Range(0f, 1f)]
        public float RepairFraction = 0.4f;

        [Header("Éclair du leader")]
        public float BoltSpeed = 110f;
        public float BoltDamage = 40f;
        public float BoltHeight = 12f;

        [Header("Armes de l'atelier")]
        [Tooltip("Fumigène : durée et rayon du nuage (on y roule comme dans la terre).")]
        public float SmokeSeconds = 7f;
        public float SmokeRadius = 6.5f;

        [Tooltip("Bombe collante : vitesse, mèche une fois collée, dégâts, distance à laquelle elle passe à un voisin.")]
        public float StickySpeed = 70f;
        public float StickyFuse = 3f;
        public float StickyDamage = 35f;
        public float StickyTransferRadius = 3.4f;

        [Tooltip("Aimant : durée, portée de l'aspiration vers la voiture devant.")]
        public float MagnetSeconds = 4f;
        public float MagnetRange = 55f;

        [Header("Touches, KO")]
        public float HitRadius = 2.6f;
        [Tooltip("Durée du KO avant la remise sur la piste.")]
        public float KnockOutSeconds = 2.2f;
        [Tooltip("Invulnérabilité après la remise sur la piste.")]
        public float InvulnerableSeconds = 2.5f;
        [Tooltip("Invulnérabilité après une remise sur la piste hors KO (demandée, voiture retournée, hors limites, bloquée).")]
        public float RespawnInvulnerableSeconds = 1.5f;

        /// <summary>
        /// By its tooltip, heavier cars are shaken less than one of this mass.
        /// </summary>
        [Tooltip("Masse de référence des chocs : plus lourd, moins secoué.")]
        public float ReferenceMass = 1200f;
    }
}
