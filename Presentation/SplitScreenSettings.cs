/*
 * A ScriptableObject asset that holds split-screen tuning: a vertical field of view for each view
 * count, chase-camera offsets and stiffness, and the background colour. Each value is exposed
 * through a read-only property.
 */
using UnityEngine;

namespace ZaltaRel.Presentation
{
    [CreateAssetMenu(menuName = "ZaltaRel/Écran partagé", fileName = "SplitScreenSettings")]
    public sealed class SplitScreenSettings : ScriptableObject
    {
        /// <summary>
        /// Entry i is the field of view for i + 1 views. By default, two views narrow to 42°.
        /// </summary>
        [SerializeField]
        [Tooltip("Champ vertical, en degrés, pour 1, 2, 3 et 4 vues.")]
        private float[] _verticalFov = { 60f, 42f, 60f, 60f };

        [Header("Caméra de poursuite")]
        [SerializeField] private float _distance = 7.5f;
        [SerializeField] private float _height = 2.8f;

        [SerializeField]
        [Tooltip("Point visé, devant la voiture.")]
        private float _lookAhead = 6f;

        [SerializeField]
        [Tooltip("Raideur du suivi en position.")]
        private float _positionStiffness = 6f;

        [SerializeField]
        [Tooltip("Raideur du suivi en orientation.")]
        private float _rotationStiffness = 8f;

        [Header("Fond")]
        [SerializeField] private Color _backgroundColor = new Color(0.05f, 0.05f, 0.08f);

        /// <summary>
        /// The count is clamped to 1..length before the index is taken. Zero views use the first
        /// entry, and with four entries six views use index 3.
        /// </summary>
        public float FovFor(int viewCount) => _verticalFov[Mathf.Clamp(viewCount, 1, _verticalFov.Length) - 1];
        public float Distance => _distance;
        public float Height => _height;
        public float LookAhead => _lookAhead;
        public float PositionStiffness => _positionStiffness;
        public float RotationStiffness => _rotationStiffness;
        public Color BackgroundColor => _backgroundColor;
    }
}
