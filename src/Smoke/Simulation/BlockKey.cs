/*
 * Packs a block position into one long: x in the top 26 bits, z next, height in the low 12.
 */
namespace RealSmoke.Smoke.Simulation
{
    public static class BlockKey
    {
        // Horizontal coordinates keep their low 26 bits, heights their low 12.
        private const int HorizontalBits = 26;
        private const int VerticalBits = 12;
        private const long HorizontalMask = (1L << HorizontalBits) - 1;
        private const long VerticalMask = (1L << VerticalBits) - 1;

        public static long Of(int x, int y, int z)
        {
            // Masking before shifting stops negative coordinates sign-filling the other fields.
            return ((x & HorizontalMask) << (HorizontalBits + VerticalBits))
                | ((z & HorizontalMask) << VerticalBits)
                | (y & VerticalMask);
        }
    }
}
