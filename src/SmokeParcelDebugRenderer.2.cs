namespace RealSmoke;

using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

using RealSmoke.Smoke.Simulation;

/// <summary>
/// Draws each smoke parcel as a cross sized by its amount, and its velocity as a line from its centre.
/// </summary>
/// <remarks>
/// The cross's half-size is the cube root of the amount over 64, times half a block, clamped between
/// <see cref="MinimumExtent"/> and <see cref="MaximumExtent"/>. The velocity line is capped at one block long.
/// </remarks>
public sealed class SmokeParcelDebugRenderer : IRenderer
{
    /// <summary>The colour of the extent cross.</summary>
    private const int ExtentColor = unchecked((int)0xFF00FFFF);

    /// <summary>The colour of the velocity line.</summary>
    private const int VelocityColor = unchecked((int)0xFFFFA000);

    /// <summary>The smallest half-size of the cross.</summary>
    private const float MinimumExtent = 0.08f;

    /// <summary>The largest half-size of the cross.</summary>
    private const float MaximumExtent = 0.5f;

    /// <summary>The longest velocity line, in blocks.</summary>
    private const double MaximumVelocityLine = 1;

    private readonly ICoreClientAPI clientApi;
    private readonly SmokeParcelDebugState state;

    public SmokeParcelDebugRenderer(ICoreClientAPI clientApi, SmokeParcelDebugState state)
    {
        this.clientApi = clientApi;
        this.state = state;
    }

    public double RenderOrder => 1;

    public int RenderRange => 2048;

    /// <summary>Draws both markers for every recorded parcel while the debug view is enabled.</summary>
    public void OnRenderFrame(float deltaTime, EnumRenderStage stage)
    {
        // While the debug view is off, nothing is drawn.
        if (!state.Enabled) return;

        foreach (SmokeParcelDebugRecord item in state.Records)
        {
            // Lines are drawn relative to the parcel's block, found with Floor so negative
            // coordinates land in the right cell.
            BlockPos cell = new((int)System.Math.Floor(item.PositionX), (int)System.Math.Floor(item.PositionY), (int)System.Math.Floor(item.PositionZ));
            float centreX = (float)(item.PositionX - cell.X), centreY = (float)(item.PositionY - cell.Y), centreZ = (float)(item.PositionZ - cell.Z);

            // Half-size = cbrt(amount / 64) × 0.5: an amount of 64 gives 0.5 and 8 gives 0.25.
            // Small amounts clamp to 0.08, and a negative amount counts as 0.
            float halfExtent = System.Math.Clamp(
                System.MathF.Cbrt(System.Math.Max(0, item.Amount) / 64f) * MaximumExtent,
                MinimumExtent, MaximumExtent);

            clientApi.Render.RenderLine(cell, centreX - halfExtent, centreY, centreZ, centreX + halfExtent, centreY, centreZ, ExtentColor);
            clientApi.Render.RenderLine(cell, centreX, centreY - halfExtent, centreZ, centreX, centreY + halfExtent, centreZ, ExtentColor);
            clientApi.Render.RenderLine(cell, centreX, centreY, centreZ - halfExtent, centreX, centreY, centreZ + halfExtent, ExtentColor);

            // The velocity vector, shortened to the cap where longer.
            double speed = System.Math.Sqrt(item.VelocityX * item.VelocityX + item.VelocityY * item.VelocityY + item.VelocityZ * item.VelocityZ);
            // Speeds at or below one block are drawn as they are, so a zero speed never causes a
            // division.
            double scale = speed > MaximumVelocityLine ? MaximumVelocityLine / speed : 1;
            clientApi.Render.RenderLine(
                cell,
                centreX, centreY, centreZ,
                centreX + (float)(item.VelocityX * scale), centreY + (float)(item.VelocityY * scale), centreZ + (float)(item.VelocityZ * scale),
                VelocityColor);
        }
    }

    /// <summary>Nothing to release.</summary>
    public void Dispose() { }
}
