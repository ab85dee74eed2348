// Stand-in for the Unity engine's render pipeline API (UnityEngine.Rendering, HDRP): state only, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual }
    public enum CullMode { Off }
    [Flags] public enum ClearFlag { None = 0 }
    public enum DepthBits { None = 0 }
    public enum TextureDimension { None = 0, Tex2D = 2 }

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
            return new RTHandle { rt = rt };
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
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 4, R16G16B16A16_SFloat = 48 }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode { None }
        public AntialiasingMode antialiasing;
    }

    public enum LightUnit { Lumen }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float volumetricDimmer = 1f, innerSpotPercent;
        public void SetIntensity(float intensity, LightUnit unit) { }
    }

    public enum CustomPassInjectionPoint { BeforeRendering = 0, BeforePostProcess = 2 }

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
        public string name = "Custom Pass";
        protected virtual void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd) { }
        protected virtual void Execute(CustomPassContext ctx) { }
        protected virtual void Cleanup() { }
    }

    public class CustomPassVolume : MonoBehaviour
    {
        public bool isGlobal = true;
        public CustomPassInjectionPoint injectionPoint;
        public List<CustomPass> customPasses = new();
    }
}
