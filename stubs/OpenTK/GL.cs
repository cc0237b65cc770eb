// Stand-in for OpenTK's GL (the game's renderer is not available here): records textures, bindings and uniforms in RenderRecorder.Current.
using Vintagestory.API.Client;

namespace OpenTK.Graphics.OpenGL;

/// <summary>
/// Keeps GL state in RenderRecorder.Current, not in a GL context: new texture names, the textures
/// and samplers bound on each unit, the unpack alignment and each program's int uniforms; nothing
/// is drawn or uploaded.
/// </summary>
public enum TextureTarget { Texture2D = 0x0DE1, Texture3D = 0x806F }

public enum TextureUnit { Texture0 = 0x84C0 }

public enum GetPName
{
    UnpackAlignment = 0x0CF5,
    TextureBinding2D = 0x8069,
    TextureBinding3D = 0x806A,
    ActiveTexture = 0x84E0,
    MaxTextureImageUnits = 0x8872,
    SamplerBinding = 0x8919,
    MaxCombinedTextureImageUnits = 0x8B4D,
}

public enum GetProgramParameterName { ActiveUniforms = 0x8B86 }

public enum PixelStoreParameter { UnpackAlignment = 0x0CF5 }

public enum PixelInternalFormat { Rgb16f = 0x881B }

public enum PixelFormat { Rgb = 0x1907 }

public enum PixelType { Float = 0x1406 }

public enum TextureParameterName
{
    TextureMagFilter = 0x2800, TextureMinFilter = 0x2801, TextureWrapS = 0x2802, TextureWrapT = 0x2803, TextureWrapR = 0x8072,
}

public enum TextureMinFilter { Linear = 0x2601 }

public enum TextureMagFilter { Linear = 0x2601 }

public enum TextureWrapMode { Repeat = 0x2901 }

/// <summary>GL's uniform types with GL's numbers (the sampler ranges are range-tested).</summary>
public enum ActiveUniformType
{
    Int = 0x1404,
    Float = 0x1406,
    FloatVec2 = 0x8B50, FloatVec3 = 0x8B51, FloatVec4 = 0x8B52,
    IntVec2 = 0x8B53, IntVec3 = 0x8B54, IntVec4 = 0x8B55,
    Bool = 0x8B56,
    FloatMat3 = 0x8B5B, FloatMat4 = 0x8B5C,
    Sampler1D = 0x8B5D, Sampler2D = 0x8B5E, Sampler3D = 0x8B5F, SamplerCube = 0x8B60,
    Sampler2DShadow = 0x8B62, Sampler2DRectShadow = 0x8B64,
    Sampler1DArray = 0x8DC0, Sampler2DArray = 0x8DC1, SamplerCubeShadow = 0x8DC5,
    IntSampler1D = 0x8DC9, UnsignedIntSamplerBuffer = 0x8DD8,
    SamplerCubeMapArray = 0x900C, UnsignedIntSamplerCubeMapArray = 0x900F,
    Sampler2DMultisample = 0x9108, UnsignedIntSampler2DMultisampleArray = 0x910D,
}

public static class GL
{
    static RenderRecorder Rec => RenderRecorder.Current;

    static ShaderProgram? Program(int program) => Rec.Programs.GetValueOrDefault(program);

    public static int GenTexture() => Rec.NewName();

    /// <summary>
    /// This does nothing here, whereas GL frees the name and unbinds it from any unit it is bound
    /// to.
    /// </summary>
    public static void DeleteTexture(int texture) { }

    public static void BindTexture(TextureTarget target, int texture) => Rec.BoundTextures[(Rec.ActiveUnit, target)] = texture;

    public static void ActiveTexture(TextureUnit texture) => Rec.ActiveUnit = texture - TextureUnit.Texture0;

    public static void BindSampler(int unit, int sampler) => Rec.BoundSamplers[unit] = sampler;

    public static void PixelStore(PixelStoreParameter pname, int param) => Rec.UnpackAlignment = param;

    /// <summary>
    /// The pixels and sizes are dropped here, so unlike GL nothing about the texture's image can be
    /// read back.
    /// </summary>
    public static void TexImage3D(TextureTarget target, int level, PixelInternalFormat internalformat, int width, int height, int depth,
        int border, PixelFormat format, PixelType type, float[] pixels) { }

    /// <summary>
    /// Parameters are dropped too, so unlike GL a filter or wrap mode set here cannot be read back.
    /// </summary>
    public static void TexParameter(TextureTarget target, TextureParameterName pname, int param) { }

    public static int GetInteger(GetPName pname) => pname switch
    {
        GetPName.UnpackAlignment => Rec.UnpackAlignment,
        GetPName.TextureBinding2D => Rec.BoundTextures.GetValueOrDefault((Rec.ActiveUnit, TextureTarget.Texture2D)),
        GetPName.TextureBinding3D => Rec.BoundTextures.GetValueOrDefault((Rec.ActiveUnit, TextureTarget.Texture3D)),
        GetPName.ActiveTexture => (int)TextureUnit.Texture0 + Rec.ActiveUnit,
        GetPName.SamplerBinding => Rec.BoundSamplers.GetValueOrDefault(Rec.ActiveUnit),
        GetPName.MaxTextureImageUnits or GetPName.MaxCombinedTextureImageUnits => Rec.TextureUnitCount,
        _ => 0,
    };

    public static int GetUniformLocation(int program, string name) => Program(program)?.LocationOf(name) ?? -1;

    /// <summary>Sets an int uniform of the program in use.</summary>
    public static void Uniform1(int location, int v0)
    {
        if (location >= 0) Rec.ProgramInUse?.SetInt(location, v0);
    }

    /// <summary>An int uniform's value; 0 until set, as in GL.</summary>
    public static void GetUniform(int program, int location, ref int @params) =>
        @params = Program(program)?.IntsByLocation.GetValueOrDefault(location) ?? 0;

    public static void GetProgram(int program, GetProgramParameterName pname, out int @params) =>
        @params = Program(program)?.ActiveUniforms.Count ?? 0;

    /// <summary>An active uniform's name ("name[0]" for arrays), size and type.</summary>
    public static string GetActiveUniform(int program, int uniformIndex, out int size, out ActiveUniformType type)
    {
        // An unknown program throws a NullReferenceException here, where GL only raises
        // GL_INVALID_VALUE.
        var uniform = Program(program)!.ActiveUniforms[uniformIndex];
        size = uniform.Size;
        type = uniform.Type;
        return uniform.Size > 1 ? uniform.Name + "[0]" : uniform.Name;
    }
}
