// Stand-in for Unity's cameras and screen: Camera (its settings kept, nothing rendered; the screen
// projection WorldToScreenPoint is real, from the camera's transform, field of view and viewport),
// Screen (1280x720, or the player's -screen-width/-screen-height switches, or what the host sets
// with Screen.SetResolution), RenderTexture (an inert target of
// a given size), GL, QualitySettings, the render pipeline's requests (UnityEngine.Rendering) and
// the Universal Render Pipeline's camera data and asset (UnityEngine.Rendering.Universal), all
// kept as data.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        float? _aspect;
        Matrix4x4? _worldToCamera;

        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        /// <summary>The viewport, normalised: (0, 0, 1, 1) is the whole target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public Matrix4x4 projectionMatrix { get; set; } = Matrix4x4.identity;

        /// <summary>The viewport in pixels of the target (the render texture, else the screen).</summary>
        public Rect pixelRect
        {
            get
            {
                float width = targetTexture != null ? targetTexture.width : Screen.width;
                float height = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * width, rect.y * height, rect.width * width, rect.height * height);
            }
        }

        /// <summary>Width over height of the viewport, unless set.</summary>
        public float aspect
        {
            get
            {
                if (_aspect != null) return _aspect.Value;
                Rect pixels = pixelRect;
                return pixels.height > 0f ? pixels.width / pixels.height : 1f;
            }
            set => _aspect = value;
        }

        /// <summary>World to camera space (camera looking down its -z), from the transform unless set.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get => _worldToCamera ?? Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, -1f))
                * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => _worldToCamera = value;
        }

        /// <summary>Screen pixels of a world point (origin at the bottom left); z is its distance in
        /// front of the camera, negative behind it.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Rect pixels = pixelRect;
            float tan = MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);
            float depth = local.z;
            float divisor = Math.Abs(depth) > 1e-6f ? depth : 1e-6f;
            float x = local.x / (divisor * tan * aspect);
            float y = local.y / (divisor * tan);
            return new Vector3(pixels.x + (x + 1f) * 0.5f * pixels.width, pixels.y + (y + 1f) * 0.5f * pixels.height, depth);
        }

        /// <summary>The projection clipped by a plane; nothing is rendered, so the projection is kept.</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane) => projectionMatrix;

        /// <summary>Renders nothing: there is no image here.</summary>
        public void Render() { }
    }

    /// <summary>The screen, in pixels; the host program sets its size with SetResolution.</summary>
    public static partial class Screen
    {
        public static int width { get; private set; } = Switch("-screen-width", 1280);
        public static int height { get; private set; } = Switch("-screen-height", 720);
        public static float dpi { get; set; } = 96f;
        public static bool fullScreen { get; set; }
        public static Rect safeArea => new Rect(0f, 0f, width, height);

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }

        // A Unity player's command-line switch followed by a number.
        static int Switch(string name, int otherwise)
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out int value) && value > 0 ? value : otherwise;
        }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, DefaultHDR = 9 }

    /// <summary>A render target of a size; nothing is drawn into it.</summary>
    public partial class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public bool IsCreated() => false;
        public void Release() { }
    }

    public static partial class GL
    {
        public static bool invertCulling { get; set; }
    }

    public static partial class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>The active render pipeline's entry points; requests are accepted and render nothing.</summary>
    public abstract partial class RenderPipeline
    {
        public static bool SupportsRenderRequest<RequestData>(Camera camera, RequestData data) => true;
        public static void SubmitRenderRequest<RequestData>(Camera camera, RequestData data) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }

    /// <summary>URP's settings on a camera, kept as data.</summary>
    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool renderShadows { get; set; } = true;
    }

    public static partial class CameraExtensions
    {
        /// <summary>The camera's URP data, added on first use as URP does.</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    /// <summary>The pipeline asset's quality settings, kept as data.</summary>
    public partial class UniversalRenderPipelineAsset : ScriptableObject
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 4;
        public float shadowDistance { get; set; } = 50f;
        public int mainLightShadowmapResolution { get; set; } = 2048;
    }

    public partial class UniversalRenderPipeline : RenderPipeline
    {
        static UniversalRenderPipelineAsset s_Asset;

        /// <summary>The project's pipeline asset.</summary>
        public static UniversalRenderPipelineAsset asset => s_Asset ??= ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();

        /// <summary>A request to render one camera into a texture.</summary>
        public class SingleCameraRequest
        {
            public RenderTexture destination;
        }
    }
}
