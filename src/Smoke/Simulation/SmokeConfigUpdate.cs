using ProtoBuf;

namespace RealSmoke.Smoke.Simulation;

/// <summary>
/// Server-authored, session-scoped sky/chat setting. It changes rendering only;
/// native Smoke always simulates, meshes, and pools with sky enabled.
/// </summary>
[ProtoContract]
public sealed class SmokeConfigUpdate
{
    /// <summary>
    /// Only affects rendering on the client.
    /// </summary>
    [ProtoMember(1)] public bool Enabled { get; set; }
}
