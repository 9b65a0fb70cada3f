using ZaltaRel.Track;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZaltaRel.Presentation
{
    /// <summary>Le ciel, la lumière ambiante, le brouillard et le soleil d'une ambiance.</summary>
    public static class Ambience
    {
        /// <summary>Le soleil est posé au-dessus du milieu de la zone du circuit, sous <paramref name="root"/>.</summary>
        public static void Apply(TrackTheme theme, Transform root, Bounds area)
        {
            RenderSettings.skybox = theme.Skybox;
            RenderSettings.ambientMode = AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = theme.AmbientSky;
            RenderSettings.ambientEquatorColor = theme.AmbientEquator;
            RenderSettings.ambientGroundColor = theme.AmbientGround;
            // A density of 0 means no fog.
            RenderSettings.fog = theme.FogDensity > 0f;
            RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogColor = theme.FogColor;
            RenderSettings.fogDensity = theme.FogDensity;

            var sun = new GameObject("Soleil").AddComponent<Light>();
            sun.transform.SetParent(root, false);
            sun.transform.SetPositionAndRotation(area.center + Vector3.up * area.extents.y, Quaternion.Euler(theme.SunAngles));
            sun.type = LightType.Directional;
            sun.color = theme.SunColor;
            sun.intensity = theme.SunIntensity;
            sun.shadows = theme.SunShadows ? LightShadows.Soft : LightShadows.None;
            RenderSettings.sun = sun;
        }
    }
}
