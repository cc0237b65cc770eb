// Stand-in for the game's client render API (Vintage Story is not available here): records draws, lines and GL state.
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public enum EnumRenderStage { Opaque, OIT, AfterOIT }

public enum EnumFrameBuffer { Primary = 0 }

public enum EnumBlendMode { Standard }

public interface IRenderer : IDisposable
{
    double RenderOrder { get; }
    void OnRenderFrame(float deltaTime, EnumRenderStage stage);
}

public class FrameBufferRef
{
    public int DepthTextureId;
    public int Width;
    public int Height;
}

public interface IRenderAPI
{
    List<FrameBufferRef> FrameBuffers { get; }
    float[] CurrentProjectionMatrix { get; }
    float[] CurrentModelviewMatrix { get; }
    double[] CameraMatrixOrigin { get; }
    float[] CameraMatrixOriginf { get; }
    MeshRef UploadMesh(MeshData data);
    void UpdateMesh(MeshRef meshRef, MeshData updatedata);
    void RenderMesh(MeshRef meshRef);
    void RenderMeshInstanced(MeshRef meshRef, int quantity = 1);
    void RenderLine(BlockPos origin, float posX1, float posY1, float posZ1, float posX2, float posY2, float posZ2, int color);
    void GlPushMatrix();
    void GlLoadMatrix(double[] matrix);
    void GlPopMatrix();
    void GLEnableDepthTest();
    void GLDisableDepthTest();
    void GLDepthMask(bool on);
    void GlEnableCullFace();
    void GlDisableCullFace();
    void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard);
}

/// <summary>
/// Records into <see cref="RenderRecorder.Current"/>. The host sets the camera: projection and
/// camera-at-origin matrices (column-major, identity by default) and the primary frame size.
/// GlLoadMatrix loads the modelview, which CurrentModelviewMatrix returns.
/// </summary>
public class RenderAPI : IRenderAPI
{
    static RenderRecorder Rec => RenderRecorder.Current;
    readonly Stack<double[]> modelviewStack = new();
    double[] modelview = Identity();
    readonly float[] modelviewf = new float[16];
    readonly float[] cameraOriginf = new float[16];

    public List<FrameBufferRef> FrameBuffers { get; } = new();
    public float[] CurrentProjectionMatrix { get; set; } = Array.ConvertAll(Identity(), v => (float)v);
    public double[] CameraMatrixOrigin { get; set; } = Identity();

    public RenderAPI(int width = 1280, int height = 720)
    {
        FrameBuffers.Add(new FrameBufferRef { DepthTextureId = Rec.NewName(), Width = width, Height = height });
    }

    public float[] CurrentModelviewMatrix => ToFloats(modelview, modelviewf);
    public float[] CameraMatrixOriginf => ToFloats(CameraMatrixOrigin, cameraOriginf);

    /// <summary>
    /// No GPU upload happens in this stub: the reference only wraps the data, and UpdateMesh only
    /// stores the latest update on it.
    /// </summary>
    public MeshRef UploadMesh(MeshData data) => new(data);

    public void UpdateMesh(MeshRef meshRef, MeshData updatedata) => meshRef.LastUpdate = updatedata;

    public void RenderMesh(MeshRef meshRef) => Rec.RecordDraw(meshRef, 1);

    public void RenderMeshInstanced(MeshRef meshRef, int quantity = 1) => Rec.RecordDraw(meshRef, quantity);

    /// <summary>
    /// The colour argument is dropped, unlike the game, which draws the line in that colour; only a
    /// copy of the origin and both end points are recorded.
    /// </summary>
    public void RenderLine(BlockPos origin, float posX1, float posY1, float posZ1, float posX2, float posY2, float posZ2, int color) =>
        Rec.Lines.Add(new RecordedLine(origin.Copy(), posX1, posY1, posZ1, posX2, posY2, posZ2));

    public void GlPushMatrix() => modelviewStack.Push((double[])modelview.Clone());
    public void GlLoadMatrix(double[] matrix) => modelview = (double[])matrix.Clone();
    public void GlPopMatrix() => modelview = modelviewStack.Count > 0 ? modelviewStack.Pop() : Identity();
    public void GLEnableDepthTest() => Rec.DepthTest = true;
    public void GLDisableDepthTest() => Rec.DepthTest = false;
    public void GLDepthMask(bool on) => Rec.DepthMask = on;
    public void GlEnableCullFace() => Rec.CullFace = true;
    public void GlDisableCullFace() => Rec.CullFace = false;

    /// <summary>
    /// The blend mode argument is ignored; only whether blending is on is recorded, while the game
    /// also applies the given mode.
    /// </summary>
    public void GlToggleBlend(bool blend, EnumBlendMode blendMode = EnumBlendMode.Standard) => Rec.Blend = blend;

    static double[] Identity() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    static float[] ToFloats(double[] source, float[] target)
    {
        for (int i = 0; i < 16; i++) target[i] = (float)source[i];
        return target;
    }
}

public interface IAmbientManager
{
    Vec3f BlendedAmbientColor { get; }
    Vec4f BlendedFogColor { get; }
    float BlendedFogMin { get; }
    float BlendedFogDensity { get; }
}

/// <summary>Fixed ambient light and fog the host may change.</summary>
public class AmbientManager : IAmbientManager
{
    public Vec3f BlendedAmbientColor { get; set; } = new(1, 1, 1);
    public Vec4f BlendedFogColor { get; set; } = new(0.8f, 0.85f, 0.9f, 1);
    public float BlendedFogMin { get; set; }
    public float BlendedFogDensity { get; set; } = 0.001f;
}
