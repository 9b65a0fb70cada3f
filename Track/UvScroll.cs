using UnityEngine;

namespace ZaltaRel.Track
{
    /// <summary>
    /// Scrolls a renderer’s base map along the road — the data lanes stepping
    /// along, the current streaming by. Uses a property block so every segment
    /// sharing the material can be offset independently.
    /// </summary>
    public sealed class UvScroll : MonoBehaviour
    {
        public float Speed = 1.5f;

        private static readonly int BaseMapSt = Shader.PropertyToID("_BaseMap_ST");

        private MeshRenderer _renderer;
        private MaterialPropertyBlock _block;

        private void Awake()
        {
            _renderer = GetComponent<MeshRenderer>();
            _block = new MaterialPropertyBlock();
        }

        private void Update()
        {
            // The remainder keeps the offset between -1 and 0, which avoids float precision loss
            // as time grows; the texture repeats every unit, so the wrap does not show.
            float offset = -(Time.time * Speed) % 1f;
            // Only the V offset moves, so the texture scrolls along the road; tiling stays at 1.
            _block.SetVector(BaseMapSt, new Vector4(1f, 1f, 0f, offset));
            _renderer.SetPropertyBlock(_block);
        }
    }
}
