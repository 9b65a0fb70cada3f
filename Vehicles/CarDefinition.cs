/*
 * Holds one car's driving figures, shape and paint as a Unity ScriptableObject asset made of
 * public fields edited in the Inspector. It has no logic beyond the read-only OffRoad alias of
 * OffRoadSpeedFactor.
 */
using UnityEngine;

namespace ZaltaRel.Vehicles
{
    /// <summary>
    /// Fiche d'une voiture : caractéristiques de conduite, silhouette et peinture. Un actif par
    /// voiture dans Resources/Cars, nommé d'après son identifiant.
    /// </summary>
    [CreateAssetMenu(menuName = "ZaltaRel/Voiture", fileName = "Voiture")]
    public sealed class CarDefinition : ScriptableObject
    {
        [Tooltip("Identifiant (Participant.CarId, déblocages, « boss- » + clé de la Coupe).")]
        public string Id;
        public string DisplayName;

        /// <summary>
        /// Header and Tooltip only change how the Inspector groups and labels these fields; they
        /// have no effect at run time.
        /// </summary>
        [Header("Conduite")]
        public float MaxSpeedKmh = 165f;
        public float AccelerationKmhPerSecond = 45f;
        /// <summary>
        /// Range only limits the Inspector slider, so Handling, Grip and OffRoadSpeedFactor are not
        /// clamped to 0–1 when code or the asset file sets them.
        /// </summary>
        [Range(0f, 1f), Tooltip("Braquage : 0 = lourd, 1 = vif.")] public float Handling = 0.5f;
        [Range(0f, 1f), Tooltip("Adhérence latérale des pneus.")] public float Grip = 0.5f;
        [Range(0f, 1f), Tooltip("Part de la vitesse gardée hors de la route.")] public float OffRoadSpeedFactor = 0.6f;
        public float MassKg = 1200f;
        [Tooltip("Solidité : points de vie en course.")] public float Toughness = 100f;

        [Header("Aspect")]
        [Tooltip("Livrée de boss imposée (100 + indice de la Coupe), -1 sans.")] public int BossLivery = -1;
        public Color PlaceholderColor = Color.white;
        [Tooltip("Modèle importé ; vide, la voiture garde sa silhouette provisoire.")] public GameObject Model;
        [Tooltip("Longueur du modèle une fois posé, en mètres.")] public float ModelLength = 4f;
        public bool TintModel;
        public bool HasPaintKey;
        public Color PaintKey;
        [Tooltip("Gris repeint avec la clé ; alpha 0 = aucun.")] public Color PaintKeyGrey;

        /// <summary>Tout-terrain : la part de vitesse gardée hors de la route.</summary>
        public float OffRoad => OffRoadSpeedFactor;
    }
}
