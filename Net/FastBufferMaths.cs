/*
 * Adds extension methods that write and read float3 and quaternion values through Netcode's
 * bounds-checked buffer calls, as matching Write and Read pairs.
 */
using Unity.Mathematics;
using Unity.Netcode;

namespace ZaltaRel.Net
{
    /// <summary>Les vecteurs et rotations sur le fil : leurs flottants, l'un après l'autre.</summary>
    public static class FastBufferMaths
    {
        /// <summary>
        /// The type isn't marked on the wire, so each read must match the write at the same
        /// position.
        /// </summary>
        public static void Write(this FastBufferWriter writer, float3 value) => writer.WriteValueSafe(value);
        public static void Write(this FastBufferWriter writer, quaternion value) => writer.WriteValueSafe(value);
        public static float3 ReadFloat3(this FastBufferReader reader) { reader.ReadValueSafe(out float3 value); return value; }
        public static quaternion ReadQuaternion(this FastBufferReader reader) { reader.ReadValueSafe(out quaternion value); return value; }
    }
}
