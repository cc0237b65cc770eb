/*
 * Binds the smoke noise volume, and the depth texture when the program has a depthTex uniform, to
 * texture units that no other sampler uniform of the program points at. The constructor records
 * the location of every other active sampler uniform, including each array element. TryBind reads
 * the unit values those uniforms currently hold, picks the highest free units, saves the 3D or 2D
 * texture and the sampler object on each, and puts the active unit back. Restore must follow the
 * draw; it returns the saved bindings to the units chosen by the last successful TryBind.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace RealSmoke;

/// <summary>
/// Selects high sampler units for optional smoke-owned shader samplers after
/// the engine and other mods have recorded their shader uniforms.
/// </summary>
public sealed class SmokeShaderTextures
{
  /// <summary>
  /// Written to every slot of selectedUnits when selection fails.
  /// </summary>
  const int UnassignedUnit = -1;
  const string DepthSampler = "depthTex";
  const string NoiseSampler = "smokeNoiseVolume";
  readonly IShaderProgram shader;
  readonly ILogger logger;
  readonly int depthLocation;
  /// <summary>
  /// The lower of the fragment and combined unit limits, so a chosen unit is within both.
  /// </summary>
  readonly int textureUnitCount;
  readonly int[] otherSamplerLocations;
  readonly int[] occupiedUnits;
  readonly int[] selectedUnits;
  readonly int[] previousTextures;
  readonly int[] previousSamplers;
  bool exhaustionLogged;
  public SmokeShaderTextures(
    IShaderProgram shader,
    ILogger logger)
  {
    this.shader = shader;
    this.logger = logger;
    depthLocation = GL.GetUniformLocation(shader.ProgramId, DepthSampler);
    var noiseLocation = GL.GetUniformLocation(
      shader.ProgramId, NoiseSampler);
    textureUnitCount = Math.Min(
      GL.GetInteger(GetPName.MaxTextureImageUnits),
      GL.GetInteger(GetPName.MaxCombinedTextureImageUnits));
    otherSamplerLocations = FindOtherSamplers(
      shader.ProgramId, depthLocation, noiseLocation);
    occupiedUnits = new int[otherSamplerLocations.Length];
    // Slot 0 is always the noise volume; slot 1, for depth, exists only when depthTex is an active
    // uniform.
    selectedUnits = new int[depthLocation >= 0 ? 2 : 1];
    previousTextures = new int[selectedUnits.Length];
    previousSamplers = new int[selectedUnits.Length];
  }

  /// <summary>
  /// Binds Smoke-owned samplers on high texture units during a render call.
  /// </summary>
  public bool TryBind(
    SmokeNoiseTexture noiseTexture,
    int depthTextureId = 0)
  {
    // Unit values are read on each call rather than at construction, so units assigned by other
    // code after construction are avoided.
    for (var binding = 0; binding < otherSamplerLocations.Length; binding++)
    {
      GL.GetUniform(shader.ProgramId,
        otherSamplerLocations[binding], ref occupiedUnits[binding]);
    }
    if (!TrySelectUnits(occupiedUnits, textureUnitCount, selectedUnits))
    {
      // Logged once per instance so a shader that keeps failing does not repeat the warning each
      // frame.
      if (!exhaustionLogged)
      {
        logger.Warning(
          "[RealSmoke] Skipping {0}: no free texture units after engine/mod " +
          "sampler bindings.",
          shader.PassName);
        exhaustionLogged = true;
      }
      return false;
    }
    var activeTexture = GL.GetInteger(GetPName.ActiveTexture);
    try
    {
      for (var slot = 0; slot < selectedUnits.Length; slot++)
      {
        GL.ActiveTexture(TextureUnit.Texture0 + selectedUnits[slot]);
        // Slot 0 saves the 3D binding and slot 1 the 2D binding, matching the target each slot is
        // bound with and the target Restore rebinds.
        previousTextures[slot] = GL.GetInteger(slot == 0
          ? GetPName.TextureBinding3D
          : GetPName.TextureBinding2D);
        previousSamplers[slot] = GL.GetInteger(
          GetPName.SamplerBinding);
        // Sampler object 0 lets the texture's own parameters apply on that unit.
        GL.BindSampler(selectedUnits[slot], 0);
      }
      noiseTexture.Bind(shader, selectedUnits[0]);
      if (depthLocation >= 0)
      {
        GL.Uniform1(depthLocation, selectedUnits[1]);
        GL.ActiveTexture(
          TextureUnit.Texture0 + selectedUnits[1]);
        GL.BindTexture(TextureTarget.Texture2D, depthTextureId);
      }
    }
    finally
    {
      // Restores the active unit even if a GL call throws.
      GL.ActiveTexture((TextureUnit)activeTexture);
    }
    return true;
  }

  /// <summary>
  /// Restores bindings on units modified by this owner after drawing.
  /// </summary>
  public void Restore()
  {
    var activeTexture = GL.GetInteger(GetPName.ActiveTexture);
    for (var slot = 0; slot < selectedUnits.Length; slot++)
    {
      GL.ActiveTexture(TextureUnit.Texture0 + selectedUnits[slot]);
      GL.BindTexture(slot == 0
        ? TextureTarget.Texture3D
        : TextureTarget.Texture2D, previousTextures[slot]);
      GL.BindSampler(selectedUnits[slot], previousSamplers[slot]);
    }
    GL.ActiveTexture((TextureUnit)activeTexture);
  }

  /// <summary>
  /// Chooses high missing units and leaves the destination unassigned on
  /// failure.
  /// </summary>
  public static bool TrySelectUnits(
    ReadOnlySpan<int> occupiedUnits,
    int textureUnitCount,
    Span<int> selectedUnits)
  {
    // Scans from the highest unit downward; for example, 16 units with 0, 1 and 15 occupied and
    // two slots gives 14 and 13.
    selectedUnits.Fill(UnassignedUnit);
    if (textureUnitCount < selectedUnits.Length)
      return false;
    var selected = 0;
    for (var unit = textureUnitCount - 1; unit >= 0 &&
         selected < selectedUnits.Length; unit--)
    {
      if (!occupiedUnits.Contains(unit))
        selectedUnits[selected++] = unit;
    }
    if (selected == selectedUnits.Length)
      return true;
    // A partial selection is not kept.
    selectedUnits.Fill(UnassignedUnit);
    return false;
  }

  static int[] FindOtherSamplers(
    int programId, int depthLocation, int noiseLocation)
  {
    // An array uniform is reported once under a name ending in [0], so each element is looked up
    // by replacing that index; the depth and noise locations and missing ones are excluded.
    GL.GetProgram(programId, GetProgramParameterName.ActiveUniforms,
      out var count);
    var locations = new List<int>();
    for (var index = 0; index < count; index++)
    {
      var name = GL.GetActiveUniform(
        programId, index, out var size, out var type);
      if (!IsSampler(type))
        continue;
      for (var item = 0; item < size; item++)
      {
        var itemName = size == 1
          ? name
          : name.Replace("[0]", $"[{item}]");
        var location = GL.GetUniformLocation(programId, itemName);
        if (location >= 0 && location != depthLocation &&
            location != noiseLocation)
          locations.Add(location);
      }
    }
    return [.. locations];
  }

  static bool IsSampler(ActiveUniformType type) => type is
    >= ActiveUniformType.Sampler1D and <= ActiveUniformType.Sampler2DRectShadow or
    >= ActiveUniformType.Sampler1DArray and <= ActiveUniformType.SamplerCubeShadow or
    >= ActiveUniformType.IntSampler1D and <= ActiveUniformType.UnsignedIntSamplerBuffer or
    >= ActiveUniformType.SamplerCubeMapArray and <= ActiveUniformType.UnsignedIntSamplerCubeMapArray or
    >= ActiveUniformType.Sampler2DMultisample and <= ActiveUniformType.UnsignedIntSampler2DMultisampleArray;
}
