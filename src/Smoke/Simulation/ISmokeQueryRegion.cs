/*
 * The shape a spatial query searches. The bounds pick the index buckets to visit, Contains is the
 * exact inclusive test per parcel, and the horizontal centre ranks parcels by nearness. Regions are
 * structs, so generic queries over them allocate nothing.
 */
namespace RealSmoke.Smoke.Simulation;

public interface ISmokeQueryRegion
{
    double MinX { get; }
    double MinY { get; }
    double MinZ { get; }
    double MaxX { get; }
    double MaxY { get; }
    double MaxZ { get; }
    double CenterX { get; }
    double CenterZ { get; }

    bool Contains(double x, double y, double z);
}
