/*
 * The client hub of sphere smoke. The spawner queues sphere requests and publishes each replicated
 * parcel revision here; every frame the system advances its pooled spheres in fixed steps (they
 * follow their parcels, grow, thin and die), drains the queue into free slots unless the spot is
 * crowded, then writes the live spheres into one instance buffer and draws them with a single
 * instanced call in the OIT stage. The same buffer tells the immersion fog how deep the eye stands
 * in smoke. The system also owns the noise volume every smoke shader shares, the wisp renderer and
 * the immersion pass, and compiles the mod's shader programs.
 */
using System;
using System.Collections.Generic;
using RealSmoke.Config;
using RealSmoke.Smoke.Simulation;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Derives from the game's mod system directly: the mod's own <see cref="ModSystem"/> would run its
/// channel and command registration a second time.
/// </summary>
public sealed class SphereParticleSystem : Vintagestory.API.Common.ModSystem, IRenderer
{
    public const string ShaderName = "smokespheres";
    const float StepSeconds = 0.05f;
    /// <summary>A long frame runs at most this many steps; the rest of its time is dropped.</summary>
    const int MaximumStepsPerFrame = 4;
    const int MaximumQueuedSpawns = 4096;
    const int SphereSubdivisions = 2;
    /// <summary>A distance the shader treats as "never hidden".</summary>
    const float NeverHiddenBlocks = 1e6f;

    ICoreClientAPI? capi;
    ParticlePhysics physics = null!;
    readonly SphereParticle?[] pool = new SphereParticle?[SphereParticleBudget.DefaultMaximumPoolSize];
    readonly int[] freeSlots = new int[SphereParticleBudget.DefaultMaximumPoolSize];
    readonly int[] liveSlots = new int[SphereParticleBudget.DefaultMaximumPoolSize];
    int freeCount;
    int liveCount;
    long spawnOrdinal;
    readonly Queue<SphereParticleSpawn> spawnQueue = new();
    readonly SphereParcelSnapshot.Exchange parcels = new();
    float snapshotAge;
    int updateGroup;
    float stepAccumulator;
    readonly SphereParticleCrowding crowding = new();
    readonly SphereSpawnSites spawnSites = new();
    readonly BlockPos siteProbe = new(0);
    SmokeNoiseTexture noiseTexture = null!;
    readonly SphereParticleImmersion.FadedParticles fadedParticles = new();
    readonly SmokeImmersionFog fog = new();
    SmokeImmersionRenderer immersionRenderer = null!;
    MeshRef sphereMesh = null!;
    MeshRef squareMesh = null!;
    MeshData instanceBuffer = null!;
    IShaderProgram? shader;
    SmokeShaderTextures? shaderTextures;
    readonly Vec3f eyePosition = new();
    readonly Vec3f cameraBlockFraction = new();
    readonly Vec2f frameSize = new();

    public SmokeWispRenderer? Wisps { get; private set; }

    /// <summary>How many spheres may live at once, from the player's particle level.</summary>
    public int LivePoolLimit => capi == null ? 0 : SphereParticleBudget.PoolSizeFor(
        capi.Settings.Int[SphereParticleBudget.ParticleLevelSetting], SphereParticleBudget.DefaultMaximumPoolSize);

    /// <summary>The camera radius that gets spheres: the distance the server replicates within.</summary>
    public float RenderRange => RealSmokeConfig.Instance.MaxSmokeDistanceToPlayer;

    double IRenderer.RenderOrder => 1;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    public override void StartClientSide(ICoreClientAPI api)
    {
        base.StartClientSide(api);
        capi = api;
        physics = new ParticlePhysics(api.World.BlockAccessor);
        for (int slot = 0; slot < freeSlots.Length; slot++) freeSlots[slot] = freeSlots.Length - 1 - slot;
        freeCount = freeSlots.Length;
        noiseTexture = new SmokeNoiseTexture();
        Wisps = new SmokeWispRenderer(api, noiseTexture);
        immersionRenderer = new SmokeImmersionRenderer(api, fadedParticles, noiseTexture);
        sphereMesh = UploadInstanced(SphereParticleMesh.BuildParticle(SphereSubdivisions));
        squareMesh = UploadInstanced(UnitSquare());
        instanceBuffer = SphereParticleMesh.CreateInstanceBuffer(pool.Length);
        api.Event.ReloadShader += LoadShader;
        LoadShader();
        api.Event.RegisterRenderer(this, EnumRenderStage.OIT, "realsmoke-spheres");
    }

    /// <summary>
    /// Compiles assets/realsmoke/shaders/<paramref name="name"/>.vsh and .fsh; null when that fails.
    /// </summary>
    public static IShaderProgram? CompileShader(ICoreClientAPI capi, string name)
    {
        var program = capi.Shader.NewShaderProgram();
        program.AssetDomain = ModSystem.ModId;
        capi.Shader.RegisterFileShaderProgram(name, program);
        return program.Compile() ? program : null;
    }

    public bool LoadShader()
    {
        shader = CompileShader(capi!, ShaderName);
        shaderTextures = shader == null ? null : new SmokeShaderTextures(shader, capi!.Logger);
        return shader != null;
    }

    public bool HasQueueRoomFor(int count) => SphereParticleBudget.HasQueueRoomFor(
        spawnQueue.Count, count, Math.Min(MaximumQueuedSpawns, LivePoolLimit - liveCount));

    /// <summary>Queues one sphere; false when the queue or the pool is full.</summary>
    public bool Spawn(in SphereParticleSpawn spawn)
    {
        if (!HasQueueRoomFor(1)) return false;
        spawnQueue.Enqueue(spawn);
        return true;
    }

    /// <summary>
    /// The spawn sites around a parcel, measured against the particle collision boxes of every
    /// block a site's room can reach. The instance is reused by the next call.
    /// </summary>
    public SphereSpawnSites MeasureSpawnSites(Vec3d parcel, float largestRadius, double siteSpacing)
    {
        spawnSites.Begin(parcel, largestRadius, siteSpacing);
        double reach = spawnSites.Reach;
        var blocks = physics.BlockAccess;
        for (int x = (int)Math.Floor(parcel.X - reach); x <= (int)Math.Floor(parcel.X + reach); x++)
            for (int y = (int)Math.Floor(parcel.Y - reach); y <= (int)Math.Floor(parcel.Y + reach); y++)
                for (int z = (int)Math.Floor(parcel.Z - reach); z <= (int)Math.Floor(parcel.Z + reach); z++)
                {
                    siteProbe.Set(x, y, z);
                    var boxes = blocks.GetBlock(siteProbe, BlockLayersAccess.MostSolid)?
                        .GetParticleCollisionBoxes(blocks, siteProbe);
                    if (boxes == null) continue;
                    foreach (var box in boxes) spawnSites.AddObstacle(box, x, y, z);
                }
        spawnSites.Measure();
        return spawnSites;
    }

    public void BeginParcelRevision() => parcels.BeginPublish();

    public void AppendParcel(in SmokeParcelReplica replica) => parcels.Append(in replica);

    public void CommitParcelRevision() => parcels.CommitPublish();

    void IRenderer.OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        var camera = capi!.World.Player?.Entity?.CameraPos;
        if (camera == null) return;
        if (!capi.IsGamePaused && float.IsFinite(deltaTime) && deltaTime > 0f)
        {
            stepAccumulator = Math.Min(stepAccumulator + deltaTime, StepSeconds * MaximumStepsPerFrame);
            while (stepAccumulator >= StepSeconds)
            {
                Step(StepSeconds);
                stepAccumulator -= StepSeconds;
            }
            noiseTexture.Advance(deltaTime);
        }
        // The fog level of the frame before: spheres its smoke already hides are not drawn.
        float hiddenBeyond = SmokeImmersionFog.ParticlesHiddenBeyondBlocks(fog.Level);
        int count = FillInstances(camera, hiddenBeyond);
        SphereParticleImmersion.CameraPosition(capi.Render.CameraMatrixOriginf, eyePosition);
        float inside = SphereParticleImmersion.Measure(instanceBuffer.CustomFloats.Values,
            instanceBuffer.CustomBytes.Values, count, eyePosition, fadedParticles);
        fog.Advance(inside, deltaTime);
        if (count == 0 || shader == null) return;
        Draw(camera, count, hiddenBeyond);
    }

    /// <summary>
    /// One fixed step: every live sphere follows its parcel and moves, the dead go back to the
    /// free stack, the living are counted for crowding, and then queued spawns are admitted.
    /// </summary>
    void Step(float seconds)
    {
        if (parcels.Consume()) snapshotAge = 0f;
        var step = new SphereParticleFollowStep(seconds, updateGroup);
        updateGroup = (updateGroup + 1) % SphereParticleFollowStep.UpdateGroupCount;
        crowding.Clear();
        // Backwards, so the last live slot swapped into a freed place has already been stepped.
        for (int index = liveCount - 1; index >= 0; index--)
        {
            var particle = pool[liveSlots[index]]!;
            double startX = particle.Position.X, startY = particle.Position.Y, startZ = particle.Position.Z;
            particle.TickFollowing(in step, parcels.Current, snapshotAge, capi!, physics);
            // The draw blends back along this step's displacement; nothing else records it.
            particle.prevPosDeltaX = (float)(particle.Position.X - startX);
            particle.prevPosDeltaY = (float)(particle.Position.Y - startY);
            particle.prevPosDeltaZ = (float)(particle.Position.Z - startZ);
            if (!particle.Alive)
            {
                freeSlots[freeCount++] = liveSlots[index];
                liveSlots[index] = liveSlots[--liveCount];
                continue;
            }
            crowding.AddLive(particle.Position.X, particle.Position.Y, particle.Position.Z,
                SphereParticleCrowding.CountedRadius(particle.StartRadius, particle.GrowthRate, particle.LifeLength),
                SphereParticleMotion.AgeFraction(particle.SecondsAlive, particle.LifeLength),
                particle.Following.OpacityMultiplier);
        }
        DrainSpawns();
        snapshotAge += seconds;
    }

    void DrainSpawns()
    {
        int limit = Math.Min(LivePoolLimit, pool.Length);
        while (spawnQueue.Count > 0)
        {
            var request = spawnQueue.Dequeue();
            float counted = SphereParticleCrowding.CountedRadius(request.Radius, request.GrowthRate, request.LifeLength);
            if (crowding.IsCrowded(request.PositionX, request.PositionY, request.PositionZ, counted)) continue;
            crowding.Add(request.PositionX, request.PositionY, request.PositionZ, counted);
            if (liveCount >= limit)
            {
                // The particle level was lowered after these were queued.
                spawnQueue.Clear();
                return;
            }
            int slot = freeSlots[--freeCount];
            var particle = pool[slot] ??= new SphereParticle();
            particle.Reset(request.PositionX, request.PositionY, request.PositionZ,
                request.VelocityX, request.VelocityY, request.VelocityZ, request.Radius, request.LifeLength);
            particle.GrowthRate = request.GrowthRate;
            particle.PersistentDepth = request.PersistentDepth;
            particle.SteamDepth = request.SteamDepth;
            particle.SteamEvaporationSeconds = request.SteamEvaporationSeconds;
            particle.Buoyancy = request.Buoyancy;
            particle.Bounciness = request.Bounciness;
            particle.RollMultiplier = request.RollMultiplier;
            particle.SpinAxis.Set(request.RollAxisX, request.RollAxisY, request.RollAxisZ);
            particle.ColorRed = request.ColorRed;
            particle.ColorGreen = request.ColorGreen;
            particle.ColorBlue = request.ColorBlue;
            particle.ColorAlpha = request.ColorAlpha;
            particle.VertexFlags = request.VertexFlags;
            particle.HighlightRed = request.HighlightRed;
            particle.HighlightGreen = request.HighlightGreen;
            particle.HighlightBlue = request.HighlightBlue;
            particle.HighlightShare = request.HighlightShare;
            particle.ContentLayer = request.ContentLayer;
            particle.NoiseSeed = SphereParticleMotion.NoiseSeedFor(spawnOrdinal);
            particle.Following = new SphereParticleFollowing(in request, spawnOrdinal);
            particle.OnSpawned(physics, spawnOrdinal);
            if (particle.Alive) liveSlots[liveCount++] = slot;
            else freeSlots[freeCount++] = slot;
            spawnOrdinal++;
        }
    }

    /// <summary>
    /// Writes every visible live sphere relative to the camera, skipping those the smoke at the
    /// eye already hides; returns how many were written.
    /// </summary>
    int FillInstances(Vec3d camera, float hiddenBeyond)
    {
        float advance = stepAccumulator / StepSeconds;
        int floatPosition = 0, bytePosition = 0, flagPosition = 0, count = 0;
        for (int index = 0; index < liveCount; index++)
        {
            var particle = pool[liveSlots[index]]!;
            if (particle.ColorAlpha == 0) continue;
            if (float.IsFinite(hiddenBeyond))
            {
                double dx = particle.Position.X - camera.X, dy = particle.Position.Y - camera.Y, dz = particle.Position.Z - camera.Z;
                double reach = hiddenBeyond + particle.Radius;
                if (dx * dx + dy * dy + dz * dz > reach * reach) continue;
            }
            particle.prevPosAdvance = advance;
            particle.UpdateBuffers(instanceBuffer, camera, ref floatPosition, ref bytePosition, ref flagPosition);
            count++;
        }
        return count;
    }

    void Draw(Vec3d camera, int count, float hiddenBeyond)
    {
        var render = capi!.Render;
        bool square = RealSmokeClientConfig.Instance.SquareSmokeParticles;
        var mesh = square ? squareMesh : sphereMesh;
        instanceBuffer.CustomFloats.Count = count * SphereParticle.FloatsPerInstance;
        instanceBuffer.CustomBytes.Count = count * SphereParticle.BytesPerInstance;
        render.UpdateMesh(mesh, instanceBuffer);

        var framebuffer = render.FrameBuffers[(int)EnumFrameBuffer.Primary];
        render.GLEnableDepthTest();
        render.GLDepthMask(false);
        // A sphere shows its front faces only; a camera-facing square has no back to cull.
        if (square) render.GlDisableCullFace();
        else render.GlEnableCullFace();
        render.GlPushMatrix();
        render.GlLoadMatrix(render.CameraMatrixOrigin);
        shader!.Use();
        shader.Uniform("rgbaFogIn", capi.Ambient.BlendedFogColor);
        shader.Uniform("rgbaAmbientIn", capi.Ambient.BlendedAmbientColor);
        shader.Uniform("fogMinIn", capi.Ambient.BlendedFogMin);
        shader.Uniform("fogDensityIn", capi.Ambient.BlendedFogDensity);
        shader.UniformMatrix("projectionMatrix", render.CurrentProjectionMatrix);
        shader.UniformMatrix("modelViewMatrix", render.CurrentModelviewMatrix);
        frameSize.X = framebuffer.Width;
        frameSize.Y = framebuffer.Height;
        shader.Uniform("frameSize", frameSize);
        shader.Uniform("nearPlane", SphereParticleDepth.NearPlane(render.CurrentProjectionMatrix));
        shader.Uniform("farPlane", SphereParticleDepth.FarPlane(render.CurrentProjectionMatrix));
        shader.Uniform("eyePosition", eyePosition);
        cameraBlockFraction.Set(
            (float)(camera.X - Math.Floor(camera.X)),
            (float)(camera.Y - Math.Floor(camera.Y)),
            (float)(camera.Z - Math.Floor(camera.Z)));
        shader.Uniform("cameraBlockFraction", cameraBlockFraction);
        shader.Uniform("hiddenBeyond", float.IsFinite(hiddenBeyond) ? hiddenBeyond : NeverHiddenBlocks);
        shader.Uniform("squareParticles", square ? 1 : 0);
        if (shaderTextures!.TryBind(noiseTexture, framebuffer.DepthTextureId))
        {
            try { render.RenderMeshInstanced(mesh, count); }
            finally { shaderTextures.Restore(); }
        }
        shader.Stop();
        render.GlPopMatrix();
        render.GLDepthMask(true);
        render.GlEnableCullFace();
    }

    /// <summary>The mesh with this system's instance layout attached, uploaded.</summary>
    MeshRef UploadInstanced(MeshData mesh)
    {
        SphereParticleMesh.AttachInstanceBuffers(mesh, pool.Length);
        return capi!.Render.UploadMesh(mesh);
    }

    /// <summary>
    /// A unit square in the sphere mesh's vertex layout (position, uv, colour), for square mode;
    /// the shader turns it to face the camera.
    /// </summary>
    static MeshData UnitSquare()
    {
        var square = new MeshData(4, 6, false, true, true, false);
        square.AddVertex(-0.5f, -0.5f, 0f, 0f, 0f, -1);
        square.AddVertex(0.5f, -0.5f, 0f, 1f, 0f, -1);
        square.AddVertex(0.5f, 0.5f, 0f, 1f, 1f, -1);
        square.AddVertex(-0.5f, 0.5f, 0f, 0f, 1f, -1);
        square.AddIndices(0, 1, 2, 0, 2, 3);
        return square;
    }

    public override void Dispose()
    {
        if (capi != null)
        {
            // Neither the wisp nor the immersion renderer unregisters itself or, for the
            // immersion pass, drops its reload handler.
            capi.Event.UnregisterRenderer(this, EnumRenderStage.OIT);
            capi.Event.UnregisterRenderer(Wisps!, EnumRenderStage.OIT);
            capi.Event.UnregisterRenderer(immersionRenderer, EnumRenderStage.AfterOIT);
            capi.Event.ReloadShader -= LoadShader;
            capi.Event.ReloadShader -= immersionRenderer.LoadShader;
            Wisps!.Dispose();
            immersionRenderer.Dispose();
            sphereMesh.Dispose();
            squareMesh.Dispose();
            shader?.Dispose();
            noiseTexture.Dispose();
            capi = null;
        }
        base.Dispose();
    }
}
