/*
 * Pixelates two regions of a character body, placed at hips and chest anchors, for every camera
 * that renders the body's layer. Attach must run first: it creates a global volume and anchors
 * parented to those bones. Setup builds an unlit material, a quad and small render targets.
 * Execute, each frame, crops the camera color under each visible region, shrinks it to 32 and then
 * 8 pixels, and draws it back as a point-filtered quad facing the camera. Cleanup releases what
 * Setup created.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace CompanyGym;

internal sealed class ShowerMosaic : CustomPass
{
    /// <summary>
    /// The offsets are in the body's local space and are converted to world points once. The
    /// anchors then follow the hips and chest bones.
    /// </summary>
    internal static void Attach(Transform body, Transform hips, Transform chest)
    {
        CustomPassVolume volume = body.gameObject.AddComponent<CustomPassVolume>();
        volume.isGlobal = true;
        volume.injectionPoint = CustomPassInjectionPoint.BeforePostProcess;
        ShowerMosaic pass = new() { name = "Shower privacy mosaic", body = body };
        pass.anchors[0] = Anchor(hips, body.TransformPoint(new Vector3(0f, 0.9f, 0.045f)));
        pass.anchors[1] = Anchor(chest, body.TransformPoint(new Vector3(0f, 1.445f, 0.055f)));
        volume.customPasses.Add(pass);
    }

    private static Transform Anchor(Transform parent, Vector3 point)
    {
        Transform anchor = new GameObject("Privacy anchor").transform;
        // With worldPositionStays false, the position is set afterwards in world space, so the
        // anchor lands exactly on the given point.
        anchor.SetParent(parent, false);
        anchor.position = point;
        return anchor;
    }

    protected override void Setup(ScriptableRenderContext context, CommandBuffer cmd)
    {
        Shader shader = Shader.Find("HDRP/Unlit");
        // If the shader is missing, surface stays null and Execute draws nothing.
        if (!shader) return;
        surface = CoreUtils.CreateEngineMaterial(shader);
        surface.EnableKeyword("_UNLIT_COLOR_MAP");
        surface.SetColor("_UnlitColor", Color.white);
        // Depth testing without depth writes or culling lets geometry in front hide the tile
        // without the tile hiding anything, and shows it from either side.
        surface.SetInt("_ZTestDepthEqualForOpaque", (int)CompareFunction.LessEqual);
        surface.SetInt("_ZWrite", 0);
        surface.SetInt("_CullMode", (int)CullMode.Off);
        forwardPass = surface.FindPass("ForwardOnly");
        // Flips the quad's V coordinate on platforms whose texture origin is at the top, matching
        // the flipped crop in Execute.
        float top = SystemInfo.graphicsUVStartsAtTop ? 1f : 0f, bottom = 1f - top;
        quad = new Mesh { name = "Shower privacy tile" };
        quad.vertices = [new Vector3(-0.5f, -0.5f), new Vector3(-0.5f, 0.5f), new Vector3(0.5f, 0.5f), new Vector3(0.5f, -0.5f)];
        quad.uv = [new Vector2(0f, top), new Vector2(0f, bottom), new Vector2(1f, bottom), new Vector2(1f, top)];
        quad.triangles = [0, 1, 2, 0, 2, 3];
        quad.RecalculateNormals();
        sample = Buffer(32, "Gym mosaic source");
        for (int i = 0; i < tiles.Length; i++) tiles[i] = Buffer(8, "Gym mosaic cells");
    }

    /// <summary>
    /// Point filtering keeps the 8x8 cells as hard blocks, and the half-float format keeps HDR
    /// color from the camera buffer.
    /// </summary>
    private static RTHandle Buffer(int size, string label) =>
        RTHandles.Alloc(size, size, 1, DepthBits.None, UnityEngine.Experimental.Rendering.GraphicsFormat.R16G16B16A16_SFloat,
        FilterMode.Point, TextureWrapMode.Clamp, TextureDimension.Tex2D, useMipMap: false,
        autoGenerateMips: true, name: label);

    protected override void Execute(CustomPassContext ctx)
    {
        Camera camera = ctx.hdCamera.camera;
        // Nothing is drawn when setup failed, the body is inactive, or this camera's culling mask
        // excludes the body's layer.
        if (!surface || forwardPass < 0 || !body || !body.gameObject.activeInHierarchy
            || (camera.cullingMask & 1 << body.gameObject.layer) == 0) return;
        Transform view = camera.transform;
        bool visibleTile = false;
        // rtHandleScale maps viewport coordinates into the possibly larger RTHandle. Unscaled
        // buffers use 1.
        Vector4 scale = ctx.cameraColorBuffer.rtHandleProperties.rtHandleScale;
        if (!ctx.cameraColorBuffer.useScaling) scale = Vector4.one;
        for (int i = 0; i < anchors.Length; i++)
        {
            visible[i] = false;
            Transform anchor = anchors[i];
            float size = Mathf.Max(anchor.lossyScale.x, anchor.lossyScale.z);
            float diameter = (i == 0 ? 0.5f : 0.485f) * size;
            Vector3 point = anchor.position;
            float distance = Vector3.Dot(point - view.position, view.forward);
            if (distance < camera.nearClipPlane || distance > camera.farClipPlane) continue;
            // Moves the tile toward the camera by up to 0.265 times the size, but never within
            // 0.01 of the near plane. Example: size 1, distance 3, near 0.1 gives push 0.265.
            float push = Mathf.Min(0.265f * size, Mathf.Max(0f, distance - camera.nearClipPlane - 0.01f));
            point -= camera.orthographic ? view.forward * push : (point - view.position) * (push / distance);
            // Along a perspective ray, shrinking by the same ratio keeps the on-screen size.
            // Example: push 0.265 at distance 3 multiplies the diameter by about 0.912.
            if (!camera.orthographic) diameter *= 1f - push / distance;
            Vector3 half = (view.right + view.up) * (diameter * 0.5f);
            Vector3 min = camera.WorldToViewportPoint(point - half), max = camera.WorldToViewportPoint(point + half);
            // Skips tiles whose viewport rectangle lies fully off screen.
            if (max.x <= 0f || max.y <= 0f || min.x >= 1f || min.y >= 1f) continue;
            // Crop is width, height and offset in scaled UV. Y is measured from the top on
            // platforms whose UV origin is at the top.
            Vector4 crop = new((max.x - min.x) * scale.x, (max.y - min.y) * scale.y, min.x * scale.x,
                (SystemInfo.graphicsUVStartsAtTop ? 1f - max.y : min.y) * scale.y);
            Downsample(ctx.cmd, ctx.cameraColorBuffer, sample, crop);
            Downsample(ctx.cmd, sample, tiles[i], new Vector4(1f, 1f, 0f, 0f));
            planes[i] = Matrix4x4.TRS(point, view.rotation, new Vector3(diameter, diameter, 1f));
            visible[i] = true;
            visibleTile = true;
        }
        if (!visibleTile) return;
        CoreUtils.SetRenderTarget(ctx.cmd, ctx.cameraColorBuffer, ctx.cameraDepthBuffer);
        for (int i = 0; i < tiles.Length; i++)
            if (visible[i])
            {
                MaterialPropertyBlock properties = ctx.propertyBlock;
                properties.Clear();
                properties.SetTexture("_UnlitColorMap", tiles[i].rt);
                ctx.cmd.DrawMesh(quad, planes[i], surface, 0, forwardPass, properties);
            }
    }

    private static void Downsample(CommandBuffer cmd, RTHandle source, RTHandle target, Vector4 crop)
    {
        CoreUtils.SetRenderTarget(cmd, target, ClearFlag.None);
        // The Tex2D variant is used for plain 2D sources; other dimensions, such as a texture
        // array camera buffer, use the general blit.
        if (source.rt.dimension == TextureDimension.Tex2D) Blitter.BlitTexture2D(cmd, source, crop, 0f, true);
        else Blitter.BlitTexture(cmd, source, crop, 0f, true);
    }

    protected override void Cleanup()
    {
        sample?.Release();
        for (int i = 0; i < tiles.Length; i++) tiles[i]?.Release();
        CoreUtils.Destroy(surface);
        CoreUtils.Destroy(quad);
    }

    private readonly Transform[] anchors = new Transform[2];
    private readonly Matrix4x4[] planes = new Matrix4x4[2];
    /// <summary>
    /// Indexed like anchors. Reset at the start of each Execute so a tile skipped this frame is not
    /// drawn from stale data.
    /// </summary>
    private readonly bool[] visible = new bool[2];
    private readonly RTHandle[] tiles = new RTHandle[2];
    private Transform body;
    private RTHandle sample;
    private Material surface;
    private Mesh quad;
    private int forwardPass;
}
