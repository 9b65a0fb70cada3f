/*
 * Drives one neon piece in one of three modes: spinning the transform, scrolling the texture
 * offset, or pulsing the brightness. Scroll and pulse write into a MaterialPropertyBlock, so the
 * shared material asset stays unchanged. The static factories add the component and then set its
 * mode; Awake has already read the material's base colour by then. Spin needs no renderer, while
 * the other two modes do nothing without one.
 */
using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Animates a neon piece in one of three ways: its texture scrolls endlessly, its brightness pulses,
    /// or the whole piece spins. The geometry is static and cheap; only the material offset/brightness
    /// changes through a property block, so nothing is re-baked per frame.
    /// </summary>
    public sealed class NeonAnimator : MonoBehaviour
    {
        private enum Mode { Scroll, Pulse, Spin }

        /// <summary>
        /// Set only by the three factories; a component added any other way keeps the first enum
        /// value, Scroll.
        /// </summary>
        private Mode _mode;
        private float _speed;
        private float _period = 1f;
        private float _phase;
        /// <summary>
        /// Stays all-zero when the material has no _BaseColor, and then Pulse writes a zero colour.
        /// </summary>
        private Color _color;
        private Renderer _renderer;
        private MaterialPropertyBlock _block;

        private static readonly int BaseMapSt = Shader.PropertyToID("_BaseMap_ST");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        public static NeonAnimator Scroll(GameObject target, float tilesPerSecond)
        {
            var a = target.AddComponent<NeonAnimator>();
            a._mode = Mode.Scroll;
            a._speed = tilesPerSecond;
            return a;
        }

        public static NeonAnimator Pulse(GameObject target, float period, float phase)
        {
            var a = target.AddComponent<NeonAnimator>();
            a._mode = Mode.Pulse;
            // The floor of 0.1 s keeps t / _period in Update finite and stops the pulse from
            // flickering faster than ten times a second.
            a._period = Mathf.Max(0.1f, period);
            a._phase = phase;
            return a;
        }

        public static NeonAnimator Spin(GameObject target, float degreesPerSecond)
        {
            var a = target.AddComponent<NeonAnimator>();
            a._mode = Mode.Spin;
            a._speed = degreesPerSecond;
            return a;
        }

        private void Awake()
        {
            _renderer = GetComponent<Renderer>();
            _block = new MaterialPropertyBlock();
            if (_renderer != null && _renderer.sharedMaterial != null && _renderer.sharedMaterial.HasProperty(BaseColor))
            {
                _color = _renderer.sharedMaterial.GetColor(BaseColor);
            }
        }

        private void Update()
        {
            if (_mode == Mode.Spin)
            {
                transform.Rotate(0f, _speed * Time.deltaTime, 0f);
                return;
            }

            if (_renderer == null)
            {
                return;
            }

            float t = Time.time;
            if (_mode == Mode.Scroll)
            {
                // C# % keeps the sign of the dividend, so a positive speed gives offsets in (-1,
                // 0]: at t = 3 and speed 0.4 the offset is -1.2 % 1 = -0.2. Wrapping keeps the
                // float small however long the game runs.
                _block.SetVector(BaseMapSt, new Vector4(1f, 1f, 0f, -(t * _speed) % 1f));
            }
            else
            {
                // The sine term runs from 0 to 1, so k swings between 0.45 and 1.0, and the colour
                // never falls below 45% of the material's own.
                float k = 0.45f + 0.55f * (0.5f + 0.5f * Mathf.Sin(Mathf.PI * 2f * t / _period + _phase));
                _block.SetColor(BaseColor, _color * k);
            }

            _renderer.SetPropertyBlock(_block);
        }
    }
}
