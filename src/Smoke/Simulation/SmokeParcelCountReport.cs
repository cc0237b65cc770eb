/*
 * Protobuf message that carries one integer parcel count as field 1.
 */
using ProtoBuf;

namespace RealSmoke.Smoke.Simulation;

[ProtoContract]
public sealed class SmokeParcelCountReport
{
    [ProtoMember(1)] public int ServerParcelCount { get; set; }
}
