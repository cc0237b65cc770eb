/*
 * Draws a full-screen fog quad over the scene at the AfterOIT stage whenever faded particles
 * exist. The constructor uploads the quad once, hooks shader reloads, compiles the shader and
 * registers the renderer. Each frame, BindView sends the inverted projection and view and the
 * wrapped noise origin. BindSmoke sends the light at the eye and the faded particles' spheres and
 * tints. The noise volume and the primary framebuffer's depth are bound for the draw, and the
 * depth, depth-write and cull state are turned back on afterwards.
 */
using RealSmoke.Smoke.Simulation;

using System;
using System.Runtime.CompilerServices;


using OpenTK.Graphics.OpenGL;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// The fog the eye passes through: a full-screen pass that shades the view where the camera is
/// inside smoke, composited over the scene. The faded particles' spheres and tints, the scene's
/// depth and the shared noise volume are the shader's inputs, and the smoke's light is the
/// engine's ambient tint blended with the light at the eye.
/// </summary>
public sealed class SmokeImmersionRenderer : IRenderer, IDisposable
{
	/// <summary>
	/// Name passed to the shared shader compiler.
	/// </summary>
	public const string ShaderName = "smokeimmersion";

	/// <summary>The pass's order within its render stage.</summary>
	const double AfterDecals = 1.0;

	/// <summary>Noise cells per block in the immersion shader.</summary>
	const float NoiseScale = 0.35f;

	private readonly ICoreClientAPI capi;
	private readonly SphereParticleImmersion.FadedParticles fadedParticles;
	private readonly SmokeNoiseTexture noiseTexture;
	private readonly MeshRef screenQuad;
	private IShaderProgram shader;
	/// <summary>
	/// Rebuilt with each shader load, and null whenever the shader failed to compile.
	/// </summary>
	private SmokeShaderTextures shaderTextures;

	const int MatrixLength = 16;

	/// <summary>What the noiseOrigin uniform centres the noise on – reused each frame.</summary>
	readonly Vec3f noiseOrigin = new();


	/// <summary>The smoke-light at the eye – reused each frame.</summary>
	readonly Vec3f lightAtEye = new();

	/// <summary>The block the eye is in – reused each frame.</summary>
	readonly BlockPos eyeBlock = new(0);

	/// <summary>The inverted projection and view matrices – reused each frame.</summary>
	readonly float[] inverseProjection = new float[MatrixLength];
	readonly float[] inverseView = new float[MatrixLength];

	/// <param name="noiseTexture">The noise volume the frame's sample points are matched up with – built once and shared.</param>
	public SmokeImmersionRenderer(ICoreClientAPI capi, SphereParticleImmersion.FadedParticles fadedParticles, SmokeNoiseTexture noiseTexture)
	{
		this.capi = capi;
		this.fadedParticles = fadedParticles;
		this.noiseTexture = noiseTexture;
		// Uploaded once here and released in Dispose.
		this.screenQuad = capi.Render.UploadMesh(ScreenQuad());

		// After a shader reload the program and its texture binder are built again.
		capi.Event.ReloadShader += LoadShader;
		LoadShader();
		capi.Event.RegisterRenderer(this, EnumRenderStage.AfterOIT, "realsmoke-immersion");
	}

	public double RenderOrder => AfterDecals;
	/// <summary>
	/// A range of 0 is what the engine's renderer interface receives here.
	/// </summary>
	public int RenderRange => 0;

	public bool LoadShader()
	{
		shader = SphereParticleSystem.CompileShader(capi, ShaderName);
		// Because a failed compile leaves both null, the frame's shader check also keeps the
		// texture binder from being used while null.
		shaderTextures = shader is null ? null : new SmokeShaderTextures(shader, capi.Logger);
		return shader is not null;
	}

	public void OnRenderFrame(float dt, EnumRenderStage stage)
	{
		var eye = capi.World.Player?.Entity?.CameraPos;
		// With no faded particles the pass draws nothing and leaves the GL state alone.
		if (shader is null || eye is null || fadedParticles.Count == 0) return;

		// The primary framebuffer supplies the scene depth the shader reads.
		var framebuffer = capi.Render.FrameBuffers[(int)EnumFrameBuffer.Primary];

		capi.Render.GLDisableDepthTest();   // a fullscreen pass: no depth test or depth writes,
		capi.Render.GLDepthMask(false);     //   blended over the scene
		capi.Render.GlDisableCullFace();
		capi.Render.GlToggleBlend(true, EnumBlendMode.Standard);

		shader.Use();
		BindView(eye);
		BindSmoke(eye);

		// The noise volume and the primary framebuffer's depth texture
		if (shaderTextures.TryBind(noiseTexture, framebuffer.DepthTextureId))
		{
			// The finally block restores the texture bindings even if the draw throws.
			try { capi.Render.RenderMesh(screenQuad); }
			finally { shaderTextures.Restore(); }
		}

		shader.Stop();

		// These undo the depth and cull changes made before the draw.
		capi.Render.GLEnableDepthTest();
		capi.Render.GLDepthMask(true);
		capi.Render.GlEnableCullFace();
	}

	public void Dispose()
	{
		screenQuad?.Dispose();
	}

	/// <summary>
	/// The frame's eye: the projection and the view un-applied so the shader can place the camera
	/// ray, and the noise volume's origin wrapped around the camera.
	/// </summary>
	private void BindView(Vec3d eye)
	{
		// Inverting both matrices lets the shader turn screen positions back into view rays.
		Mat4f.Invert(inverseProjection, capi.Render.CurrentProjectionMatrix);
		Mat4f.Invert(inverseView, capi.Render.CameraMatrixOriginf);

		shader.UniformMatrix("inverseProjection", inverseProjection);
		shader.UniformMatrix("inverseView", inverseView);

		// 16 cells at 0.35 cells per block gives a period of about 45.7 blocks, so each eye
		// coordinate is wrapped into that range.
		float noisePeriod = SmokeNoiseVolume.CellsPerSide / NoiseScale;
		noiseOrigin.Set(SmokeImmersionFog.NoiseOrigin(eye.X, noisePeriod),
			            SmokeImmersionFog.NoiseOrigin(eye.Y, noisePeriod),
			            SmokeImmersionFog.NoiseOrigin(eye.Z, noisePeriod));
		shader.Uniform("noiseOrigin", noiseOrigin);
		shader.Uniform("noiseScale", NoiseScale);
	}

	/// <summary>
	/// The eye's smoke-light, from the engine's ambient tint and the light at the eye's block, plus
	/// the faded particles' spheres and tints.
	/// </summary>
	private void BindSmoke(Vec3d eye)
	{
		// Floor, not truncation, keeps negative positions in the right block: −0.5 maps to −1, not
		// 0.
		eyeBlock.Set((int)System.Math.Floor(eye.X), (int)System.Math.Floor(eye.Y), (int)System.Math.Floor(eye.Z));
		shader.Uniform("lightAtEye", SmokeImmersionFog.LightAtEye(
			capi.Ambient.BlendedAmbientColor, capi.World.BlockAccessor.GetLightRGBs(eyeBlock), lightAtEye));
		// The count is sent with the arrays so the shader reads only the filled entries.
		shader.Uniform("fadedParticleCount", fadedParticles.Count);
		shader.Uniforms4("fadedSpheres", fadedParticles.Count, fadedParticles.Spheres);
		shader.Uniforms4("fadedTints", fadedParticles.Count, fadedParticles.Tints);
	}

	/// <summary>A fullscreen quad in clip space, positions only.</summary>
	static MeshData ScreenQuad()
	{
		// A quad from (−1,−1) with size 2 covers all of clip space; the normals, colours and UVs
		// are dropped because the shader uses positions only.
		var quad = QuadMeshUtil.GetCustomQuadModelData(-1f, -1f, 0f, 2f, 2f);
		quad.Normals = null;
		quad.Rgba = null;
		quad.Uv = null;
		return quad;
	}
}
