using System.Runtime.CompilerServices;

namespace RealSmoke.Smoke.Simulation
{
    // Quantizes a world position to the 3D climate sample grid. X and Z are
    // quantized into sixteen-block columns, height into two-block bands.
    public static class ClimateSampleGrid
    {
        private const int ColumnWidthBits = 4;
        private const int BandHeightBits = 1;

        public const int ColumnWidth = 1 << ColumnWidthBits;
        public const int BandHeight = 1 << BandHeightBits;

        public static (int X, int Y, int Z) CellOf(int x, int y, int z)
        {
            // An arithmetic shift floors toward negative infinity. For example, x = -1 falls in
            // column -1, not 0.
            return (x >> ColumnWidthBits, y >> BandHeightBits, z >> ColumnWidthBits);
        }

        public static (double X, double Y, double Z) CenterOf(int cellX, int cellY, int cellZ)
        {
            // The centre is offset by half a block. Column 0 has centre 7.5, which floors to block
            // 7, and band 0 has centre 0.5, which floors to block 0.
            return (
                cellX * ColumnWidth + ColumnWidth / 2.0 - 0.5,
                cellY * BandHeight + BandHeight / 2.0 - 0.5,
                cellZ * ColumnWidth + ColumnWidth / 2.0 - 0.5);
        }
    }
}
