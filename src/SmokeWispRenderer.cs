using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace RealSmoke;

/// <summary>
/// Draws every smoke source through one ribbon mesh and one shader, per frame. The CPU ships one
/// instance per wisp and the curve is computed in the vertex shader. The instance buffer is
/// preallocated and overwritten in place each frame.
/// </summary>
public sealed class SmokeWispRenderer : IRenderer
{
    public const string ShaderName = "smokewisps";

    /// <summary>
    /// The instance buffer is sized for this many wisps once; later frames never grow it.
    /// </summary>
    private const int MaximumWisps = 1024;
    private const int SegmentsPerWisp = 16;
    /// <summary>
    /// Compared against each fire's block corner, not the camera's block, so a fire counts as in
    /// range by its exact offset from the eye.
    /// </summary>
    private const float RenderRangeBlocks = 48;
    /// How often every drawn column's clearance is measured again, so something built over a
    /// column is noticed within this long.
    private const float ClearanceRecheckSeconds = 1f;

    private readonly ICoreClientAPI capi;
    private readonly SmokeNoiseTexture noiseTexture;
    private readonly MeshRef ribbonModel;
    private readonly MeshData instanceBuffer;
    /// Boxed once, because the clearance collector takes a delegate, not the interface it wraps, so
    /// binding this field fresh per source per recheck would be a new heap object for every wisp
    /// column on every recheck.
    private readonly Func<int, int, int, Cuboidf[]> collisionBoxesAt;
    private readonly List<SmokeWispSource> sources = new();
    private readonly Vec2f frameSize = new();
    /// Mutable because the program is compiled again on every shader reload.
    private IShaderProgram? shader;
    private SmokeShaderTextures? shaderTextures;
    /// <summary>
    /// Reused for every collision lookup so clearance measuring allocates no positions.
    /// </summary>
    private readonly BlockPos collisionProbe = new(0);
    private float secondsSinceClearance;

    /// Fires seen recently, forgotten once they have not been seen again for a while.
    public SmokeWispSightings Sightings { get; } = new();

    public SmokeWispRenderer(ICoreClientAPI capi, SmokeNoiseTexture noiseTexture)
    {
        this.capi = capi;
        this.noiseTexture = noiseTexture;
        // Bound once here; see the field's note on why not per call.
        collisionBoxesAt = CollisionBoxesAt;
        MeshData ribbon = SmokeWisps.BuildRibbon(SegmentsPerWisp);
        // The ribbon mesh carries the same instanced float layout as the per-frame buffer, so the
        // upload in the render loop lines up attribute for attribute.
        ribbon.CustomFloats = InstanceFloats();
        ribbonModel = capi.Render.UploadMesh(ribbon);
        instanceBuffer = new MeshData(instanced: false) { CustomFloats = InstanceFloats() };
        capi.Event.ReloadShader += LoadShader;
        LoadShader();
        // Drawn in the order-independent transparency stage so overlapping translucent ribbons
        // blend without sorting.
        capi.Event.RegisterRenderer(this, EnumRenderStage.OIT, "realsmoke-wisps");
    }

    public double RenderOrder => 1;
    public int RenderRange => 0;

    public void Add(SmokeWispSource source) => sources.Add(source);
    public void Remove(SmokeWispSource source) => sources.Remove(source);

    public bool LoadShader()
    {
        // A failed compile leaves the shader null, and rendering then skips every frame until a
        // reload succeeds.
        shader = SphereParticleSystem.CompileShader(capi, ShaderName);
        shaderTextures = shader == null ? null : new SmokeShaderTextures(shader, capi.Logger);
        return shader != null;
    }

    public void OnRenderFrame(float dt, EnumRenderStage stage)
    {
        EntityPlayer? player = capi.World.Player?.Entity;
        if (shader == null || player == null) return;
        // Sightings queued from other threads are taken in before the fill, so a fire seen this
        // frame can draw this frame.
        Sightings.Update(Environment.TickCount64);
        secondsSinceClearance += dt;
        bool recheckClearance = secondsSinceClearance >= ClearanceRecheckSeconds;
        // Reset to zero rather than reduced by the interval, so a long frame never triggers two
        // rechecks in a row.
        if (recheckClearance) secondsSinceClearance = 0;
        int count = FillInstances(player.CameraPos, recheckClearance);
        if (count == 0) return;
        FrameBufferRef fbref = capi.Render.FrameBuffers[(int)EnumFrameBuffer.Primary];
        // Only the written wisps are uploaded; the rest of the preallocated array is left as it
        // was.
        instanceBuffer.CustomFloats.Count = count * SmokeWisps.FloatsPerInstance;
        capi.Render.UpdateMesh(ribbonModel, instanceBuffer);
        capi.Render.GLEnableDepthTest();
        // Depth is tested but not written, so ribbons behind one another all show instead of
        // hiding each other.
        capi.Render.GLDepthMask(false);
        // The ribbon is a flat strip seen from both sides as it bends.
        capi.Render.GlDisableCullFace();
        capi.Render.GlPushMatrix();
        // Offsets are written relative to the eye, so the camera matrix at the origin is used and
        // positions stay small enough for float precision.
        capi.Render.GlLoadMatrix(capi.Render.CameraMatrixOrigin);
        shader.Use();
        shader.Uniform("rgbaFogIn", capi.Ambient.BlendedFogColor);
        shader.Uniform("rgbaAmbientIn", capi.Ambient.BlendedAmbientColor);
        shader.Uniform("fogMinIn", capi.Ambient.BlendedFogMin);
        shader.Uniform("fogDensityIn", capi.Ambient.BlendedFogDensity);
        shader.UniformMatrix("projectionMatrix", capi.Render.CurrentProjectionMatrix);
        shader.UniformMatrix("modelViewMatrix", capi.Render.CurrentModelviewMatrix);
        frameSize.X = fbref.Width;
        frameSize.Y = fbref.Height;
        shader.Uniform("frameSize", frameSize);
        BindSway();
        // When the noise texture cannot be bound nothing is drawn, yet the shader is still stopped
        // and the matrix popped below.
        if (shaderTextures!.TryBind(noiseTexture, 0)) {
            try { capi.Render.RenderMeshInstanced(ribbonModel, count); }
            finally { shaderTextures.Restore(); }
        }
        shader.Stop();
        capi.Render.GlPopMatrix();
        // Restores depth writes turned off above so later stages are unaffected.
        capi.Render.GLDepthMask(true);
        capi.Render.GlEnableCullFace();
    }

    public void Dispose()
    {
        capi.Event.ReloadShader -= LoadShader;
        ribbonModel?.Dispose();
    }

    /// <summary>
    /// Uploaded every frame rather than set once behind the reload guard, because the shader
    /// object this renderer holds is swapped out from under it on every F6 and a fresh program
    /// starts with none of its uniforms set — one that never saw the guard's short-circuit would
    /// draw its writhing smoke with the swirl switched off.
    /// </summary>
    private void BindSway()
    {
        shader!.Uniform("swayAmplitude", SmokeWisps.SwayAmplitudePerHeight);
        shader.Uniform("swayWavelengths", SmokeWisps.SwayWavelengthsAlongWisp);
        shader.Uniform("secondarySwayShare", SmokeWisps.SecondarySwayShare);
        shader.Uniform("secondarySwayRatio", SmokeWisps.SecondarySwayRatio);
        shader.Uniform("depthSwayRatio", SmokeWisps.DepthSwayRatio);
        shader.Uniform("widenTowardTip", SmokeWisps.WidenTowardTip);
    }

    /// <returns>The number of wisps actually written: the capacity is a hard ceiling, and wisps
    /// past it are not drawn.</returns>
    private int FillInstances(Vec3d eye, bool recheckClearance)
    {
        // Written in place; the array is never replaced, so its length stays MaximumWisps times
        // FloatsPerInstance.
        float[] instances = instanceBuffer.CustomFloats.Values;
        int written = 0;
        foreach (SmokeWispSource source in sources) {
            written = WriteSource(source, instances, written, eye, recheckClearance);
        }
        for (int i = 0; i < Sightings.VisibleCount; i++) {
            written = WriteSource(Sightings.VisibleAt(i), instances, written, eye, recheckClearance);
        }
        return written;
    }

    private int WriteSource(SmokeWispSource source, float[] instances, int written,
        Vec3d eye, bool recheckClearance)
    {
        BlockPos at = source.Position;
        // Checked before range and light, so once the buffer is full each remaining source costs
        // only this comparison.
        if (written == MaximumWisps) return written;
        if (!SmokeWisps.IsInRange(at.X - eye.X, at.Y - eye.Y, at.Z - eye.Z, RenderRangeBlocks)) return written;
        if (!source.IsLit()) return written;
        // A new source has no clip yet, so it is measured on its first drawn frame even between
        // rechecks.
        if (recheckClearance || !source.IsClearanceMeasured) MeasureClearance(source);
        IBlockAccessor blocks = capi.World.BlockAccessor;
        int lightRgbs = blocks.GetLightRGBsAsInt(at.X, at.Y, at.Z);
        // Numbers run on across a source's shapes, so two shapes on one block never share wisp
        // seeds.
        int startNumber = 0;
        foreach (SmokeWispShape shape in source.ClearShapes) {
            // Both loops clamp at MaximumWisps, so the returned count never exceeds the
            // preallocated instance buffer.
            written = SmokeWisps.Write(instances, written, MaximumWisps, shape, startNumber,
                at.X, at.Y, at.Z, eye.X, eye.Y, eye.Z, lightRgbs);
            startNumber += shape.Count;
        }
        return written;
    }

    private void MeasureClearance(SmokeWispSource source)
    {
        BlockPos at = source.Position;
        for (int i = 0; i < source.Shapes.Length; i++) {
            SmokeWispShape shape = source.Shapes[i];
            float clearHeight = SmokeWispClearance.Measure(
                at.X + shape.OriginX, at.Y + shape.OriginY, at.Z + shape.OriginZ,
                shape.Height, collisionBoxesAt);
            // Clipping is from the unclipped shape each time, so a column regrows once what
            // covered it is removed.
            source.ClearShapes[i] = shape.ClippedTo(clearHeight);
        }
        source.IsClearanceMeasured = true;
    }

    private Cuboidf[] CollisionBoxesAt(int x, int y, int z)
    {
        IBlockAccessor blocks = capi.World.BlockAccessor;
        collisionProbe.Set(x, y, z);
        return blocks.GetBlock(collisionProbe).GetCollisionBoxes(blocks, collisionProbe);
    }

    private static CustomMeshDataPartFloat InstanceFloats()
    {
        // Capacity in floats, for example 1024 wisps times 11 floats is 11264.
        int capacity = MaximumWisps * SmokeWisps.FloatsPerInstance;
        return new CustomMeshDataPartFloat {
            Values = new float[capacity],
            Count = capacity,
            Instanced = true,
            StaticDraw = false,
            InterleaveSizes = SmokeWisps.FloatInterleaveSizes,
            InterleaveStride = SmokeWisps.FloatsPerInstance * 4,
            InterleaveOffsets = SmokeWisps.FloatInterleaveOffsets
        };
    }
}

/// <summary>
/// One group of columns a fire draws, as a struct so sources carry it without heap allocations.
/// </summary>
public readonly record struct SmokeWispShape(
    int Count, float Height, float Spread, float OriginX, float OriginY, float OriginZ)
{
    /// <summary>
    /// The most columns one shape writes.
    /// </summary>
    public const int MaximumWispsPerFire = 8;
    /// <summary>
    /// Below this a nearly-clipped shape simply draws nothing.
    /// </summary>
    public const float ShortestVisibleHeight = 0.1f;

    public static SmokeWispShape Create(
        int count, float height, float spread, float originX, float originY, float originZ)
    {
        // A shape too short, infinite or NaN in height gets no columns, so it draws nothing rather
        // than a sliver.
        int boundedCount = float.IsFinite(height) && height >= ShortestVisibleHeight
            ? Math.Clamp(count, 0, MaximumWispsPerFire)
            : 0;
        // Negative, NaN or infinite spread collapses to zero, stacking the columns on the origin.
        float boundedSpread = float.IsFinite(spread) && spread > 0 ? spread : 0;
        return new SmokeWispShape(
            boundedCount, height, boundedSpread, originX, originY, originZ);
    }

    /// <summary>
    /// This shape cut down to the measured clear height. NaN means the collector could not say,
    /// and the shape then draws nothing.
    /// </summary>
    public SmokeWispShape ClippedTo(float clearHeight) => Create(
        Count, float.IsNaN(clearHeight) ? 0 : Math.Min(Height, clearHeight),
        Spread, OriginX, OriginY, OriginZ);
}
