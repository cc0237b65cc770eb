namespace RealSmoke;

using System;
using System.Diagnostics.CodeAnalysis;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

/// <summary>
/// Draws the smoke immersion fog as one fullscreen pass, with the view's inverse matrices, the faded puffs,
/// the light at the eye and the smoke noise volume bound to its shader.
/// </summary>
public sealed class SmokeImmersionRenderer : IRenderer, IDisposable
{
    /// <summary>The shader the pass draws with.</summary>
    public const string ShaderName = "smokeimmersion";

    /// <summary>The pass's order within its render stage.</summary>
    private const double AfterDecals = 1;

    /// <summary>A 4×4 matrix's element count.</summary>
    private const int MatrixLength = 16;

    /// <summary>Noise cells per block.</summary>
    private const float NoiseScale = 0.35f;

    private readonly ICoreClientAPI capi;
    private readonly SphereParticleImmersion.FadedPuffs fadedPuffs;
    private readonly SmokeNoiseTexture noiseTexture;
    private readonly MeshRef screenQuad;

    private IShaderProgram? shader;

    /// <summary>Built beside the shader.</summary>
    private SmokeShaderTextures? shaderTextures;

    /// <summary>Reused every frame.</summary>
    private readonly Vec3f noiseOrigin = new();
    private readonly Vec3f lightAtEye = new();
    private readonly BlockPos eyeBlock = new(0);

    /// <summary>
    /// The inverse projection and view, one frame at a time — scratch space, so the pass allocates nothing.
    /// </summary>
    private readonly float[] inverseProjection = new float[MatrixLength];
    private readonly float[] inverseView = new float[MatrixLength];

    /// <param name="fadedPuffs">The puffs the fog draws.</param>
    /// <param name="noiseTexture">The smoke noise volume.</param>
    public SmokeImmersionRenderer(ICoreClientAPI capi, SphereParticleImmersion.FadedPuffs fadedPuffs, SmokeNoiseTexture noiseTexture)
    {
        this.capi = capi;
        this.fadedPuffs = fadedPuffs;
        this.noiseTexture = noiseTexture;

        // The quad covers the whole screen in clip space.
        this.screenQuad = capi.Render.UploadMesh(ScreenQuad());

        // A shader reload recompiles through the same path as the first load.
        capi.Event.ReloadShader += LoadShader;
        LoadShader();
        capi.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "realsmoke-immersion");
    }

    /// <summary>The pass's order within its render stage.</summary>
    public double RenderOrder => AfterDecals;

    /// <summary>Renders regardless of camera distance.</summary>
    public int RenderRange => 0;

    /// <summary>Compiles the shader and its texture bindings.</summary>
    public bool LoadShader()
    {
        this.shader = SphereParticleSystem.CompileShader(this.capi, ShaderName);
        // The texture bindings belong to one compiled program, so they are rebuilt with each new
        // shader.
        this.shaderTextures = this.shader is null ? null : new SmokeShaderTextures(this.shader, this.capi.Logger);
        return this.shader is not null;
    }

    /// <summary>
    /// Draws the fullscreen quad with depth test, depth writes and face culling off, blended over the scene.
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming", Justification = "GL API convention")]
    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        Vec3d? cameraPos = this.capi.World.Player?.Entity?.CameraPos;
        // With no faded puffs, the pass is skipped entirely and no GL state is changed.
        if (this.shader is null || cameraPos is null || this.fadedPuffs.Count == 0) return;

        // The scene's depth texture, read by the shader.
        FrameBufferRef frameBufferRef = this.capi.Render.FrameBuffers[0];

        // Depth test, depth writes and culling are turned back on at the end, after the draw.
        this.capi.Render.GLDisableDepthTest();
        this.capi.Render.GLDepthMask(false);
        this.capi.Render.GlDisableCullFace();
        this.capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);

        this.shader.Use();

        // The inverse projection and view, for reconstructing the view rays.
        Mat4f.Invert(this.inverseProjection, this.capi.Render.CurrentProjectionMatrix);
        Mat4f.Invert(this.inverseView, this.capi.Render.CameraMatrixOriginf);

        this.shader.UniformMatrix("inverseProjection", this.inverseProjection);
        this.shader.UniformMatrix("inverseView", this.inverseView);

        this.BindView(cameraPos);
        this.BindSmoke(cameraPos);

        // The quad is drawn only when both textures bind; the finally restores the texture units
        // even if the draw throws.
        if (this.shaderTextures.TryBind(this.noiseTexture, frameBufferRef.DepthTextureId)) {
            try { this.capi.Render.RenderMesh(this.screenQuad); }
            finally { this.shaderTextures.Restore(); }
        }

        this.shader.Stop();

        this.capi.Render.GLEnableDepthTest();
        this.capi.Render.GLDepthMask(true);
        this.capi.Render.GlEnableCullFace();
    }

    /// <summary>Frees the screen quad.</summary>
    public void Dispose() => this.screenQuad?.Dispose();

    /// <summary>The noise origin, wrapped into the noise volume's period, and the noise scale.</summary>
    private void BindView(Vec3d eye)
    {
        // 16 cells / 0.35 ≈ 45.7 blocks, the distance after which the noise repeats in the world.
        float noisePeriod = SmokeNoiseVolume.CellsPerSide / NoiseScale;
        this.noiseOrigin.Set(
            SmokeImmersionFog.NoiseOrigin(eye.X, noisePeriod),
            SmokeImmersionFog.NoiseOrigin(eye.Y, noisePeriod),
            SmokeImmersionFog.NoiseOrigin(eye.Z, noisePeriod));
        this.shader!.Uniform("noiseOrigin", this.noiseOrigin);
        this.shader.Uniform("noiseScale", NoiseScale);
    }

    /// <summary>The light at the eye block and the faded puffs.</summary>
    private void BindSmoke(Vec3d eye)
    {
        // Floor, not a cast: an eye at x = −0.5 lies in block −1, where truncation would give 0.
        this.eyeBlock.Set((int)Math.Floor(eye.X), (int)Math.Floor(eye.Y), (int)Math.Floor(eye.Z));
        this.shader!.Uniform("lightAtEye", SmokeImmersionFog.LightAtEye(
            this.capi.Ambient.BlendedAmbientColor,
            this.capi.World.BlockAccessor.GetLightRGBs(this.eyeBlock),
            this.lightAtEye));

        this.shader.Uniform("fadedPuffCount", this.fadedPuffs.Count);
        // Only the first Count entries of the arrays are uploaded.
        this.shader.Uniforms4("fadedSpheres", this.fadedPuffs.Count, this.fadedPuffs.Spheres);
        this.shader.Uniforms4("fadedTints", this.fadedPuffs.Count, this.fadedPuffs.Tints);
    }

    /// <summary>A quad covering clip space, with vertex positions only.</summary>
    private static MeshData ScreenQuad()
    {
        // The quad starts at (−1, −1) and spans 2 units each way, covering clip space from −1 to
        // 1.
        MeshData mesh = QuadMeshUtil.GetCustomQuadModelData(-1, -1, 0, 2, 2);
        mesh.Normals = null;
        mesh.Rgba = null;
        mesh.Uv = null;
        return mesh;
    }
}
