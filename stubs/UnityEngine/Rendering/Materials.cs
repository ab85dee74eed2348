// Stand-in for the Unity engine (UnityEngine): shaders, materials, textures, sprites, lights (plain storage).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // Known shaders with the properties and passes the plug-in asks for; other names are not found.
        static readonly Dictionary<string, string[][]> known = new()
        {
            ["HDRP/Lit"] = new[] { new[] { "_BaseColor", "_BaseColorMap", "_NormalMap", "_MaskMap", "_EmissiveColor", "_EmissiveColorMap", "_Metallic", "_Smoothness" }, new[] { "GBuffer", "Forward", "ShadowCaster" } },
            ["HDRP/Unlit"] = new[] { new[] { "_UnlitColor", "_UnlitColorMap", "_ZTestDepthEqualForOpaque", "_ZWrite", "_CullMode" }, new[] { "ForwardOnly", "ShadowCaster" } },
            ["Standard"] = new[] { new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_BumpMap", "_EmissionColor" }, new[] { "FORWARD", "ShadowCaster" } },
        };
        static readonly Dictionary<string, Shader> loaded = new();
        internal string[] properties, passes;
        Shader() { }
        public static Shader Find(string name)
        {
            if (name == null || !known.TryGetValue(name, out var info)) return null;
            if (!loaded.TryGetValue(name, out var s) || !s) loaded[name] = s = new Shader { name = name, properties = info[0], passes = info[1] };
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> values = new();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            values = new(source.values);
        }
        protected internal override Object Duplicate()
        {
            var m = (Material)base.Duplicate();
            m.values = new(values);
            return m;
        }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => values.ContainsKey(name) || (shader && Array.IndexOf(shader.properties, name) >= 0);
        public void SetColor(string name, Color value) => values[name] = value;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) && v is Color c ? c : default;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = (float)value;
        // Scale and offset live in the texture's "_ST" vector, as in Unity: (scale.x, scale.y, offset.x, offset.y).
        public void SetTextureScale(string name, Vector2 value) { var st = ST(name); st.x = value.x; st.y = value.y; values[name + "_ST"] = st; }
        public void SetTextureOffset(string name, Vector2 value) { var st = ST(name); st.z = value.x; st.w = value.y; values[name + "_ST"] = st; }
        Vector4 ST(string name) => values.TryGetValue(name + "_ST", out var v) ? (Vector4)v : new Vector4(1, 1, 0, 0);
        public void EnableKeyword(string keyword) { }
        public int FindPass(string passName) => shader ? Array.FindIndex(shader.passes, p => string.Equals(p, passName, StringComparison.OrdinalIgnoreCase)) : -1;
    }

    public sealed class MaterialPropertyBlock
    {
        public void Clear() { }
        public void SetTexture(string name, Texture value) { }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
        public int anisoLevel = 1;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white;
        Color32[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        { this.width = width; this.height = height; }
        public static Texture2D whiteTexture => white ? white : white = Solid("UnityWhite", 255);
        static Texture2D Solid(string name, byte v)
        {
            var t = new Texture2D(4, 4) { name = name };
            t.SetPixels32(Array.ConvertAll(new int[16], _ => new Color32(v, v, v, 255)));
            return t;
        }
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels ??= new Color32[width * height];
            pixels[y * width + x] = new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255), (byte)Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255), (byte)Mathf.RoundToInt(Mathf.Clamp01(color.a) * 255));
        }
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != width * height) throw new ArgumentException("Texture2D.SetPixels32: size of data does not match the texture");
            pixels = (Color32[])colors.Clone();
        }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        // Stand-in only: the pixels as shown on screen, for the host's view of the HUD.
        public Color32[] Shown => pixels;
        // Stand-in helper for ImageConversion: takes a decoded size; the pixels stay blank.
        internal void Resize(int w, int h) { width = w; height = h; pixels = null; }
    }

    public static class ImageConversion
    {
        // Reads the size from a PNG header (IHDR); other data is refused, as an undecodable image would be.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(sig) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            int w = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), h = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        { this.width = width; this.height = height; }
        public TextureDimension dimension = TextureDimension.Tex2D;
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object { }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float spotAngle = 30f, range = 10f;
        public Color color = Color.white;
        public LightShadows shadows;
    }

    public static class SystemInfo
    {
        // Settable in the stand-in (true as on Direct3D/Vulkan/Metal).
        public static bool graphicsUVStartsAtTop { get; set; } = true;
    }
}
