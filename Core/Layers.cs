/*
 * Names layer 30 as the studio layer, and its one-bit mask 1 << 30.
 */
namespace ZaltaRel.Core
{
    public static class Layers
    {
        public const int Studio = 30;
        public const int StudioMask = 1 << Studio;
    }
}
