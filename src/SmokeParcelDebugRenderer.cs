/*
 * Draws a debug overlay of smoke parcel records as world lines each frame while the shared debug
 * state is enabled. Each record gets a three-axis cross whose size follows its amount, plus a
 * velocity line capped at one block. Positions are split into a block and an offset within it,
 * because the line calls take that form.
 */
using System;

using RealSmoke.Smoke.Simulation;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace RealSmoke;

/// <summary>
/// Draws the render copy of the server's parcel records as world lines.
/// </summary>
public sealed class SmokeParcelDebugRenderer : IRenderer, IDisposable
{
    private const int ExtentColor = unchecked((int)0xFF00FFFF);
    private const int VelocityColor = unchecked((int)0xFFFFA000);
    /// <summary>
    /// Half-length limits for a cross, in blocks.
    /// </summary>
    private const float MinimumExtent = 0.08f;
    private const float MaximumExtent = 0.50f;
    /// <summary>
    /// The longest velocity line drawn, in blocks.
    /// </summary>
    private const double MaximumVelocityLine = 1.0;

    private readonly ICoreClientAPI clientApi;
    private readonly SmokeParcelDebugState state;

    /// <summary>
    /// Creates the world-line consumer for the parcel render copy.
    /// </summary>
    /// <param name="clientApi">The client API used to draw world lines.</param>
    /// <param name="state">The latest copied parcel records.</param>
    public SmokeParcelDebugRenderer(ICoreClientAPI clientApi, SmokeParcelDebugState state)
    {
        this.clientApi = clientApi;
        this.state = state;
    }

    /// <summary>
    /// The overlay's order within its render stage.
    /// </summary>
    public double RenderOrder => 1.0;

    /// <summary>
    /// Large enough that the overlay is never culled by distance.
    /// </summary>
    public int RenderRange => 2048;

    /// <summary>
    /// Draws each record's extent as a cross sized by its amount, and its velocity as a line
    /// capped at one block.
    /// </summary>
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // When the overlay is off, nothing is drawn.
        if (!state.Enabled) return;
        foreach (SmokeParcelDebugRecord record in state.Records)
        {
            // Floor keeps negative coordinates in the right block, so the local offsets stay in
            // [0, 1).
            var block = new BlockPos(
                (int)Math.Floor(record.PositionX),
                (int)Math.Floor(record.PositionY),
                (int)Math.Floor(record.PositionZ));
            float localX = (float)(record.PositionX - block.X);
            float localY = (float)(record.PositionY - block.Y);
            float localZ = (float)(record.PositionZ - block.Z);
            // The half-size follows the cube root of the amount: 64 gives 0.5, 1 gives 0.125, and
            // 0 or a negative amount is clamped up to 0.08.
            float half = Math.Clamp(MathF.Cbrt(Math.Max(0f, record.Amount) / 64f) * 0.5f, MinimumExtent, MaximumExtent);

            clientApi.Render.RenderLine(block, localX - half, localY, localZ, localX + half, localY, localZ, ExtentColor);
            clientApi.Render.RenderLine(block, localX, localY - half, localZ, localX, localY + half, localZ, ExtentColor);
            clientApi.Render.RenderLine(block, localX, localY, localZ - half, localX, localY, localZ + half, ExtentColor);

            double speed = Math.Sqrt(record.VelocityX * record.VelocityX + record.VelocityY * record.VelocityY + record.VelocityZ * record.VelocityZ);
            // Speeds over one block are scaled down to length 1, so (3,0,4) with speed 5 becomes
            // (0.6,0,0.8); slower velocities are drawn at full length.
            double scale = speed > MaximumVelocityLine ? MaximumVelocityLine / speed : MaximumVelocityLine;
            clientApi.Render.RenderLine(
                block, localX, localY, localZ,
                localX + (float)(record.VelocityX * scale), localY + (float)(record.VelocityY * scale), localZ + (float)(record.VelocityZ * scale),
                VelocityColor);
        }
    }

    /// <summary>
    /// No resources to release.
    /// </summary>
    public void Dispose()
    {
    }
}
