namespace RealSmoke;

using System;
using Vintagestory.API.Client;
using OpenTK.Graphics.OpenGL;

/// <summary>
/// The smoke noise as a repeating 3D texture, with the unpaused time the noise evolves along.
/// </summary>
/// <remarks>
/// The upload side of <see cref="SmokeNoiseVolume"/>: one single-channel float volume, its period in cells
/// published as its own uniform.
/// </remarks>
public sealed class SmokeNoiseTexture : IDisposable
{
    /// <summary>The noise volume's period in cells.</summary>
    private const string PeriodUniform = "noiseVolumePeriod";

    /// <summary>The unpaused seconds the noise evolves along.</summary>
    private const string TimeUniform = "noiseTime";

    /// <summary>The sampler the shader reads the volume from.</summary>
    private const string SamplerUniform = "smokeNoiseVolume";

    /// <summary>The volume the shaders sample.</summary>
    private readonly int textureId;

    /// <summary>Unpaused seconds, advanced by <see cref="Advance"/> once a frame.</summary>
    private float unpausedSeconds;

    /// <summary>
    /// Bakes the noise volume and uploads it as a linearly filtered, repeating 3D texture.
    /// </summary>
    public SmokeNoiseTexture()
    {
        // 16 cells × 8 texels gives 128 texels per side, so 128³ floats are baked on the CPU.
        const int period = SmokeNoiseVolume.CellsPerSide * SmokeNoiseVolume.TexelsPerCell;

        this.textureId = GL.GenTexture();
        // The current 3D binding is saved so it can be restored after the upload.
        int previousTexture = GL.GetInteger(GetPName.TextureBinding3D);

        GL.BindTexture(TextureTarget.Texture3D, this.textureId);
        GL.TexImage3D(
            TextureTarget.Texture3D, 0,
            PixelInternalFormat.R16f,
            period, period, period, 0,
            PixelFormat.Red, PixelType.Float, SmokeNoiseVolume.Bake(
                SmokeNoiseVolume.CellsPerSide, SmokeNoiseVolume.TexelsPerCell));
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.Linear);
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        // Repeat wrapping works because Bake is periodic over the volume, so the seams line up.
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
        GL.TexParameter(TextureTarget.Texture3D, TextureParameterName.TextureWrapR, (int)TextureWrapMode.Repeat);

        // Restore the binding the game had before this one.
        GL.BindTexture(TextureTarget.Texture3D, previousTexture);
    }

    /// <summary>Advances the noise time by <paramref name="frameSeconds"/> of unpaused time, once a frame.</summary>
    public void Advance(float frameSeconds) => this.unpausedSeconds += frameSeconds;

    /// <summary>
    /// Publishes the volume's period and the noise time, and binds the volume to <paramref name="textureUnit"/>
    /// for the shader's sampler.
    /// </summary>
    public void Bind(IShaderProgram shader, int textureUnit)
    {
        // The period is sent in cells, not texels, matching the noiseOrigin and noiseScale units.
        shader.Uniform(PeriodUniform, (float)SmokeNoiseVolume.CellsPerSide);
        shader.Uniform(TimeUniform, this.unpausedSeconds);
        // The sampler is pointed at the unit before the volume is bound to that same unit.
        GL.Uniform1(GL.GetUniformLocation(shader.ProgramId, SamplerUniform), textureUnit);
        GL.ActiveTexture(TextureUnit.Texture0 + textureUnit);
        GL.BindTexture(TextureTarget.Texture3D, this.textureId);
    }

    /// <summary>Frees the volume.</summary>
    public void Dispose() => GL.DeleteTexture(this.textureId);
}
