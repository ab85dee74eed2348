// Stand-in for the Unity engine's render pipeline API (UnityEngine.Rendering, HDRP): state only, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    [Flags] public enum ClearFlag { None = 0, Color = 1, Depth = 2, Stencil = 4, DepthStencil = 6, All = 7 }
    public enum DepthBits { None = 0, Depth8 = 8, Depth16 = 16, Depth24 = 24, Depth32 = 32 }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    public class CommandBuffer
    {
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
    }

    public struct RTHandleProperties { public Vector4 rtHandleScale; }

    public class RTHandle
    {
        public RenderTexture rt;
        public RTHandleProperties rtHandleProperties = new RTHandleProperties { rtHandleScale = Vector4.one };
        public bool useScaling;
        public string name;
        public void Release() { if (rt) { rt.Release(); Object.Destroy(rt); } rt = null; }
    }

    public static class RTHandles
    {
        public static RTHandle Alloc(int width, int height, int slices = 1, DepthBits depthBufferBits = DepthBits.None, GraphicsFormat colorFormat = GraphicsFormat.R8G8B8A8_SRGB,
            FilterMode filterMode = FilterMode.Point, TextureWrapMode wrapMode = TextureWrapMode.Repeat, TextureDimension dimension = TextureDimension.Tex2D,
            bool enableRandomWrite = false, bool useMipMap = false, bool autoGenerateMips = true, string name = "")
        {
            var rt = new RenderTexture(width, height, (int)depthBufferBits, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
            { name = name, filterMode = filterMode, wrapMode = wrapMode, dimension = dimension };
            rt.Create();
            return new RTHandle { rt = rt, name = name };
        }
    }

    public static class Blitter
    {
        public static void BlitTexture2D(CommandBuffer cmd, RTHandle source, Vector4 scaleBias, float mipLevel, bool bilinear) { }
        public static void BlitTexture(CommandBuffer cmd, RTHandle source, Vector4 scaleBias, float mipLevel, bool bilinear) { }
    }

    public static class CoreUtils
    {
        public static Material CreateEngineMaterial(Shader shader) => shader ? new Material(shader) { name = "Hidden/" + shader.name } : null;
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle buffer, ClearFlag clearFlag = ClearFlag.None) { }
        public static void SetRenderTarget(CommandBuffer cmd, RTHandle colorBuffer, RTHandle depthBuffer) { }
        public static void Destroy(Object obj) { if (obj) Object.Destroy(obj); }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 4, R8G8B8A8_UNorm = 8, R16G16B16A16_SFloat = 48 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }
        public AntialiasingMode antialiasing;
    }

    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100, Watt }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; private set; } = 600f;
        public LightUnit lightUnit { get; private set; } = LightUnit.Lumen;
        public float volumetricDimmer = 1f, innerSpotPercent;
        public void SetIntensity(float intensity, LightUnit unit) { this.intensity = intensity; lightUnit = unit; }
    }

    public enum CustomPassInjectionPoint { BeforeRendering = 0, BeforeTransparent = 1, BeforePostProcess = 2, AfterPostProcess = 3, BeforePreRefraction = 4, AfterOpaqueDepthAndNormal = 5 }

    public class HDCamera { public Camera camera; }

    public struct CustomPassContext
    {
        public HDCamera hdCamera;
        public RTHandle cameraColorBuffer, cameraDepthBuffer;
        public CommandBuffer cmd;
        public MaterialPropertyBlock propertyBlock;
    }

    public abstract class CustomPass
    {
        bool ready;
        public string name = "Custom Pass";
        public bool enabled = true;
        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) { }
        protected virtual void Execute(CustomPassContext ctx) { }
        protected virtual void Cleanup() { }
        internal void Run(CustomPassContext ctx) { if (!ready) { ready = true; Setup(default, ctx.cmd); } Execute(ctx); }
        internal void Done() { if (ready) { ready = false; Cleanup(); } }
    }

    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint;
        public List<CustomPass> customPasses = new();
        RTHandle color, depth;

        // Stand-in control: runs the enabled passes for one camera as HDRP would (Setup once, then
        // Execute) against blank 1920x1080 buffers. Nothing is drawn.
        public void Render(Camera camera)
        {
            if (!isActiveAndEnabled) return;
            color ??= RTHandles.Alloc(1920, 1080, name: "Camera color");
            depth ??= RTHandles.Alloc(1920, 1080, depthBufferBits: DepthBits.Depth32, name: "Camera depth");
            var ctx = new CustomPassContext { hdCamera = new HDCamera { camera = camera }, cameraColorBuffer = color, cameraDepthBuffer = depth, cmd = new CommandBuffer(), propertyBlock = new MaterialPropertyBlock() };
            foreach (var pass in customPasses) if (pass != null && pass.enabled) pass.Run(ctx);
        }

        void OnDestroy()
        {
            foreach (var pass in customPasses) pass?.Done();
            color?.Release(); depth?.Release();
        }
    }
}
