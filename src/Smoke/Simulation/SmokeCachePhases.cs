/*
 * Integer identifiers zero to four that name five smoke cache phases, from cells through wind.
 */
namespace RealSmoke.Smoke.Simulation;

public static class SmokeCachePhases
{
    public const int Cells       = 0;
    public const int Fields      = 1;
    public const int Environment = 2;
    public const int Temperature = 3;
    public const int Wind        = 4;
}
