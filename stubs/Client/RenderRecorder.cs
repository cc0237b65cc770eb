// Stand-in for the game's renderer and OpenTK's GL (Vintage Story is not available here): what the mod uploads, binds and draws.
using OpenTK.Graphics.OpenGL;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

/// <summary>One draw call: the program in use, the mesh, the instance count and the GL state.</summary>
public readonly record struct RecordedDraw(string Program, MeshRef Mesh, int Instances,
    bool DepthTest, bool DepthMask, bool CullFace, bool Blend);

/// <summary>One RenderLine call: block origin, both ends relative to it.</summary>
public readonly record struct RecordedLine(BlockPos Origin, float X1, float Y1, float Z1,
    float X2, float Y2, float Z2);

/// <summary>
/// Records what the render API, the shader API and GL are asked to do; no pixels are made.
/// GL is static, so everything records into <see cref="Current"/>, which the host replaces with
/// <see cref="Reset"/>. Draws and lines are per frame: <see cref="BeginFrame"/> clears them, so
/// between frames they hold the last frame.
/// </summary>
public sealed class RenderRecorder
{
    public static RenderRecorder Current { get; private set; } = new();

    public static RenderRecorder Reset() => Current = new();

    public List<RecordedDraw> Draws { get; } = new();
    public List<RecordedLine> Lines { get; } = new();
    /// <summary>Compiled programs by program id.</summary>
    public Dictionary<int, ShaderProgram> Programs { get; } = new();
    public ShaderProgram? ProgramInUse { get; internal set; }

    public bool DepthTest = true, DepthMask = true, CullFace = true, Blend;

    /// <summary>Texture names bound per unit and target.</summary>
    public Dictionary<(int Unit, TextureTarget Target), int> BoundTextures { get; } = new();
    public Dictionary<int, int> BoundSamplers { get; } = new();
    public int ActiveUnit;
    public int UnpackAlignment = 4;
    public int TextureUnitCount = 16;
    int lastName;

    public void BeginFrame()
    {
        Draws.Clear();
        Lines.Clear();
    }

    /// <summary>Instances drawn by the named program (its pass name) in the frame.</summary>
    public int InstancesOf(string program) => Draws.Where(d => d.Program == program).Sum(d => d.Instances);

    public int DrawsOf(string program) => Draws.Count(d => d.Program == program);

    /// <summary>The last compiled program with this pass name.</summary>
    public ShaderProgram? ProgramNamed(string passName) =>
        Programs.Values.LastOrDefault(p => p.PassName == passName);

    internal int NewName() => ++lastName;

    internal void RecordDraw(MeshRef mesh, int instances) =>
        Draws.Add(new RecordedDraw(ProgramInUse?.PassName ?? "", mesh, instances, DepthTest, DepthMask, CullFace, Blend));
}
