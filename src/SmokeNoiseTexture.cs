/*
 * Uploads the baked noise volume once as a repeating, linearly filtered 3D float texture, and
 * keeps a running noise time. Advance adds each frame's seconds to that time. Bind sends the
 * period and the time to a shader, points its sampler at a texture unit and binds the volume
 * there. The constructor saves and restores the previous 3D binding and unpack alignment, so the
 * upload leaves that GL state as it found it.
 */
using System;

using OpenTK.Graphics.OpenGL;

using Vintagestory.API.Client;

namespace RealSmoke;

/// <summary>
/// The wrapping value-noise volume the smoke shaders share, baked once by
/// <see cref="SmokeNoiseVolume"/> and uploaded as a linearly filtered, repeating 3D texture –
/// one texture channel per noise layer.
/// </summary>
public sealed class SmokeNoiseTexture : IDisposable
{
	/// <summary>
	/// The GL texture name; it is deleted in Dispose.
	/// </summary>
	private readonly int textureId;
	/// <summary>
	/// Grows only through Advance; it is never reset.
	/// </summary>
	private float unpausedSeconds;

	private const string SamplerUniform = "smokeNoiseVolume";
	private const string PeriodUniform = "noiseVolumePeriod";
	private const string TimeUniform = "noiseTime";

	public SmokeNoiseTexture()
	{
		// 16 cells of 8 texels gives 128 texels per side.
		int edge = SmokeNoiseVolume.CellsPerSide * SmokeNoiseVolume.TexelsPerCell;
		float[] texels = SmokeNoiseVolume.Bake(SmokeNoiseVolume.CellsPerSide, SmokeNoiseVolume.TexelsPerCell);
		textureId = GL.GenTexture();
		int previousTexture = GL.GetInteger(GetPName.TextureBinding3D);
		int previousUnpackAlignment = GL.GetInteger(GetPName.UnpackAlignment);

		GL.BindTexture(TextureTarget.Texture3D, textureId);
		// Rows of three floats are 4-byte sized, and an alignment of 1 makes sure no padding is
		// expected between rows.
		GL.PixelStore(PixelStoreParameter.UnpackAlignment, 1);   // tightly packed rows
		GL.TexImage3D(TextureTarget.Texture3D, 0, PixelInternalFormat.Rgb16f,
			edge, edge, edge,
			0, PixelFormat.Rgb, PixelType.Float, texels);
		GL.PixelStore(PixelStoreParameter.UnpackAlignment, previousUnpackAlignment);

		GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
		GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
		// Repeat wrapping on all three axes, together with the baked volume's wrapping, lets the
		// noise tile without seams.
		GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
		GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
		GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapR, (int)TextureWrapMode.Repeat);
		GL.BindTexture(TextureTarget.Texture3D, previousTexture);
	}

	/// <summary>
	/// Advances the shared noise time by the frame's seconds.
	/// </summary>
	public void Advance(float frameSeconds)
	{
		unpausedSeconds += frameSeconds;
	}

	/// <summary>
	/// Sets the shader's noise period and time uniforms and binds the volume to the given texture unit.
	/// </summary>
	public void Bind(IShaderProgram shader, int textureUnit)
	{
		// The period is sent in cells (16), not texels.
		shader.Uniform(PeriodUniform, (float)SmokeNoiseVolume.CellsPerSide);
		shader.Uniform(TimeUniform, unpausedSeconds);

		// GL.Uniform1 writes to the program currently in use, so Bind is called after the shader
		// is started.
		GL.Uniform1(GL.GetUniformLocation(shader.ProgramId, SamplerUniform), textureUnit);
		GL.ActiveTexture(TextureUnit.Texture0 + textureUnit);
		GL.BindTexture(TextureTarget.Texture3D, textureId);
	}

	public void Dispose()
	{
		GL.DeleteTexture(textureId);
	}
}
