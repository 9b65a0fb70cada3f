// Stand-in for UnityEngine.RenderSettings: the scene's sky, ambient light, fog and sun, kept as
// data (nothing is drawn).
namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
}

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static partial class RenderSettings
    {
        public static Material skybox { get; set; }
        public static Rendering.AmbientMode ambientMode { get; set; } = Rendering.AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f);
        public static float fogDensity { get; set; } = 0.01f;
        public static Light sun { get; set; }
    }
}
