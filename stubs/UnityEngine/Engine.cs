// Stand-in for Unity's engine services and built-in components (part of the UnityEngine
// stand-in). Values a real engine reads from the machine (batch mode, the graphics device) are set
// by the host; time is advanced by EngineLoop.Step.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLCore = 17,
        Vulkan = 21
    }
}

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        /// <summary>Set by the host: true for a headless (dedicated server) start.</summary>
        public static bool isBatchMode { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>Set by the host; Null means no graphics device.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public class Collider : Component { }
    public class Renderer : Component { }
    public sealed class ParticleSystem : Component { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class AudioSource : Behaviour { }
    public sealed class Light : Behaviour { }
    public sealed class Animator : Behaviour { }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>The rectangle around the pivot, in the canvas plane.</summary>
        public Rect rect { get; set; }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The screen point is taken into the rectangle's plane (through the camera's position
        /// when a camera renders the canvas) and tested against its rect.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 origin = rect.position;
            if (cam != null) origin -= (Vector2)cam.transform.position;
            return rect.rect.Contains(screenPoint - origin);
        }
    }
}
