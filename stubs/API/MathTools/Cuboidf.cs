// Stand-in for the game's API (Vintage Story is not available here): axis-aligned boxes in block-local units.
namespace Vintagestory.API.MathTools;

/// <summary>A box from (X1, Y1, Z1) to (X2, Y2, Z2); block JSON writes it as x1..z2.</summary>
public class Cuboidf
{
    public float X1, Y1, Z1, X2, Y2, Z2;

    public Cuboidf() { }

    public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        X1 = x1; Y1 = y1; Z1 = z1; X2 = x2; Y2 = y2; Z2 = z2;
    }

    public override string ToString() => $"{X1}, {Y1}, {Z1} -> {X2}, {Y2}, {Z2}";
}
