// Stand-in for the game's shader API (Vintage Story is not available here): programs read from the assets, uniforms recorded.
using System.Text.RegularExpressions;
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public interface IShaderAPI
{
    IShaderProgram NewShaderProgram();
    int RegisterFileShaderProgram(string name, IShaderProgram program);
}

public interface IShaderProgram : IDisposable
{
    int ProgramId { get; }
    string PassName { get; }
    string AssetDomain { get; set; }
    bool Compile();
    void Use();
    void Stop();
    void Uniform(string uniformName, float value);
    void Uniform(string uniformName, int value);
    void Uniform(string uniformName, Vec2f value);
    void Uniform(string uniformName, Vec3f value);
    void Uniform(string uniformName, Vec4f value);
    void UniformMatrix(string uniformName, float[] matrix);
    void Uniforms4(string uniformName, int count, float[] values);
}

/// <summary>Compiles programs from <c>AssetsRoot/&lt;domain&gt;/shaders/&lt;name&gt;.vsh|.fsh</c>.</summary>
public class ShaderAPI : IShaderAPI
{
    /// <summary>The folder holding the asset domains, e.g. the mod's build output assets/.</summary>
    public string AssetsRoot { get; set; }

    public ShaderAPI(string assetsRoot) => AssetsRoot = assetsRoot;

    public IShaderProgram NewShaderProgram() => new ShaderProgram(this);

    public int RegisterFileShaderProgram(string name, IShaderProgram program)
    {
        ((ShaderProgram)program).PassName = name;
        return 0;
    }
}

/// <summary>A uniform declared in a program's files; arrays take Size consecutive locations.</summary>
public record ShaderUniform(string Name, ActiveUniformType Type, int Size, int Location);

public class ShaderProgram : IShaderProgram
{
    static readonly Regex Comments = new(@"//[^\n]*|/\*.*?\*/", RegexOptions.Singleline);
    static readonly Regex Defines = new(@"#define\s+(\w+)\s+(\d+)");
    static readonly Regex Uniforms = new(@"\buniform\s+(?:(?:lowp|mediump|highp)\s+)?(\w+)\s+(\w+)\s*(?:\[\s*(\w+)\s*\])?\s*;");
    static readonly Dictionary<string, ActiveUniformType> Types = new()
    {
        ["float"] = ActiveUniformType.Float, ["vec2"] = ActiveUniformType.FloatVec2,
        ["vec3"] = ActiveUniformType.FloatVec3, ["vec4"] = ActiveUniformType.FloatVec4,
        ["int"] = ActiveUniformType.Int, ["ivec2"] = ActiveUniformType.IntVec2,
        ["ivec3"] = ActiveUniformType.IntVec3, ["ivec4"] = ActiveUniformType.IntVec4,
        ["bool"] = ActiveUniformType.Bool, ["mat3"] = ActiveUniformType.FloatMat3,
        ["mat4"] = ActiveUniformType.FloatMat4, ["sampler2D"] = ActiveUniformType.Sampler2D,
        ["sampler3D"] = ActiveUniformType.Sampler3D, ["samplerCube"] = ActiveUniformType.SamplerCube,
        ["sampler2DShadow"] = ActiveUniformType.Sampler2DShadow, ["sampler2DArray"] = ActiveUniformType.Sampler2DArray,
    };

    readonly ShaderAPI api;

    public ShaderProgram(ShaderAPI api) => this.api = api;

    public int ProgramId { get; private set; }
    public string PassName { get; internal set; } = "";
    public string AssetDomain { get; set; } = "game";
    /// <summary>The active uniforms in declaration order (vertex file first).</summary>
    public List<ShaderUniform> ActiveUniforms { get; } = new();
    /// <summary>The last value set per uniform name (copies of arrays and vectors).</summary>
    public Dictionary<string, object> UniformValues { get; } = new();
    /// <summary>Integers set through GL.Uniform1, by location (sampler units).</summary>
    public Dictionary<int, int> IntsByLocation { get; } = new();

    /// <summary>
    /// No GLSL is compiled or linked: true only means both files exist, and uniforms are read from
    /// the text by pattern, whereas a real compile also fails on source errors.
    /// </summary>
    public bool Compile()
    {
        string basePath = Path.Combine(api.AssetsRoot, AssetDomain, "shaders", PassName);
        if (!File.Exists(basePath + ".vsh") || !File.Exists(basePath + ".fsh")) return false;
        ActiveUniforms.Clear();
        // Locations are handed out in declaration order from 0 and every declared uniform counts
        // as active, while a GL driver picks its own locations and drops uniforms the shaders
        // never use.
        int location = 0;
        foreach (string file in new[] { basePath + ".vsh", basePath + ".fsh" })
        {
            string source = Comments.Replace(File.ReadAllText(file), "");
            var defines = Defines.Matches(source).ToDictionary(m => m.Groups[1].Value, m => int.Parse(m.Groups[2].Value));
            foreach (Match m in Uniforms.Matches(source))
            {
                string name = m.Groups[2].Value;
                if (ActiveUniforms.Any(u => u.Name == name)) continue;
                string sizeText = m.Groups[3].Value;
                // An array size named by something other than a digit #define in the same file
                // falls back to 1, where the GL preprocessor would give the true size.
                int size = sizeText == "" ? 1 : int.TryParse(sizeText, out int n) ? n : defines.GetValueOrDefault(sizeText, 1);
                string typeName = m.Groups[1].Value;
                var type = Types.TryGetValue(typeName, out var known) ? known
                    : typeName.Contains("sampler") ? ActiveUniformType.Sampler2D : ActiveUniformType.Float;
                ActiveUniforms.Add(new ShaderUniform(name, type, size, location));
                location += size;
            }
        }
        ProgramId = RenderRecorder.Current.NewName();
        RenderRecorder.Current.Programs[ProgramId] = this;
        return true;
    }

    /// <summary>GL's answer: the location of "name" or "name[i]", -1 when not declared.</summary>
    public int LocationOf(string name)
    {
        int index = 0;
        int bracket = name.IndexOf('[');
        if (bracket >= 0)
        {
            if (!int.TryParse(name.AsSpan(bracket + 1, name.Length - bracket - 2), out index)) return -1;
            name = name[..bracket];
        }
        var uniform = ActiveUniforms.FirstOrDefault(u => u.Name == name);
        return uniform == null || index >= uniform.Size ? -1 : uniform.Location + index;
    }

    internal void SetInt(int location, int value)
    {
        IntsByLocation[location] = value;
        var uniform = ActiveUniforms.FirstOrDefault(u => location >= u.Location && location < u.Location + u.Size);
        if (uniform != null) UniformValues[uniform.Name] = value;
    }

    /// <summary>
    /// Use, Stop and the Uniform setters only record into the recorder and this object; nothing is
    /// sent to GL.
    /// </summary>
    public void Use() => RenderRecorder.Current.ProgramInUse = this;
    public void Stop() => RenderRecorder.Current.ProgramInUse = null;
    public void Uniform(string uniformName, float value) => UniformValues[uniformName] = value;
    public void Uniform(string uniformName, int value) => UniformValues[uniformName] = value;
    public void Uniform(string uniformName, Vec2f value) => UniformValues[uniformName] = new[] { value.X, value.Y };
    public void Uniform(string uniformName, Vec3f value) => UniformValues[uniformName] = new[] { value.X, value.Y, value.Z };
    public void Uniform(string uniformName, Vec4f value) => UniformValues[uniformName] = new[] { value.X, value.Y, value.Z, value.W };
    public void UniformMatrix(string uniformName, float[] matrix) => UniformValues[uniformName] = (float[])matrix.Clone();
    public void Uniforms4(string uniformName, int count, float[] values) => UniformValues[uniformName] = values[..(count * 4)];

    public void Dispose() => RenderRecorder.Current.Programs.Remove(ProgramId);
}
