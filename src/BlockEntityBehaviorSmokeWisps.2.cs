namespace RealSmoke;

using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;

/// <summary>
/// Draws smoke wisps from a block entity while the member named by its <c>isLit</c> property reports it lit.
/// </summary>
public class BlockEntityBehaviorSmokeWisps(BlockEntity blockentity) : BlockEntityBehavior(blockentity)
{
    private const int DefaultWispCount = 3;
    private const float DefaultHeight = 1.2f;
    private const float DefaultSpread = 0.15f;

    /// <summary>An origin is an x, a y and a z component.</summary>
    private const int OriginComponents = 3;

    /// <summary>Where a block without a valid <c>origin</c> property draws — its centre.</summary>
    private static readonly float[] DefaultOrigin = [0.5f, 0.5f, 0.5f];

    private SmokeWispRenderer? renderer;
    private SmokeWispSource? source;

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        // On the server this returns before any source is made, so removal later has nothing to
        // take away.
        if (api is not ICoreClientAPI capi) return;

        // An unresolved member only logs a warning, and the block draws no wisps.
        string? memberName = properties["isLit"].AsString();
        // The named member is resolved once here; the predicate is then asked each time to decide
        // whether the wisps show.
        var isLit = BlockStatePredicate.Create(this.Blockentity, memberName);
        if (isLit is null)
        {
            api.Logger.Warning("[RealSmoke] {0} has no isLit member '{1}'; it draws no wisps", this.Blockentity.GetType().Name, memberName);
            return;
        }

        // Without the particle system's wisp renderer, no source is made or added.
        this.renderer = (capi as ICoreAPI)?.ModLoader.GetModSystem<SphereParticleSystem>(true)?.Wisps;
        if (this.renderer is null) return;

        this.source = new SmokeWispSource(this.Pos.Copy(), isLit, [ReadShape(properties)]);
        this.renderer.Add(this.source);
    }

    /// <summary>Removes the wisp source when the block is removed.</summary>
    public override void OnBlockRemoved()
    {
        // The renderer is non-null only once a source was added, so this removes only what
        // Initialize registered.
        this.renderer?.Remove(this.source);
        base.OnBlockRemoved();
    }

    /// <summary>Removes the wisp source when the block is unloaded.</summary>
    public override void OnBlockUnloaded()
    {
        this.renderer?.Remove(this.source);
        base.OnBlockUnloaded();
    }

    /// <summary>
    /// The wisp shape read from the behavior's properties: the origin — chosen by block code where
    /// <c>originByType</c> matches, else <c>origin</c> — is turned by the facing variant.
    /// </summary>
    private SmokeWispShape ReadShape(JsonObject properties)
    {
        // The first originByType entry in written order whose key matches the block code wins;
        // with no match, the plain origin is used.
        float[]? origin = SmokeWisps.FirstMatch(OriginsByType(properties["originByType"]), this.Blockentity.Block.Code.Path,
            properties["origin"].AsArray<float>(null));
        // Any origin that is missing or not exactly three numbers, such as a two-element array,
        // falls back to the block centre.
        if (origin is not { Length: OriginComponents }) origin = DefaultOrigin;

        // The variant the origin turns with — absent on a block that faces one way.
        string? facingVariant = properties["facingVariant"].AsString();
        // Without a facingVariant property, no facing is passed and the origin is handed over as
        // written.
        string? facing = facingVariant is null ? null : this.Blockentity.Block.Variant[facingVariant];

        (float x, float z) = SmokeWisps.RotateToFacing(origin[0], origin[2], facing);

        return SmokeWispShape.Create(
            properties["wispCount"].AsInt(DefaultWispCount),
            properties["height"].AsFloat(DefaultHeight), properties["spread"].AsFloat(DefaultSpread),
            x, origin[1], z);
    }

    /// <summary>Reads the <c>originByType</c> entries in their written order.</summary>
    private static (string Key, float[] Value)[] OriginsByType(JsonObject originByType)
    {
        // An absent or non-object originByType yields no entries, leaving only the plain origin.
        if (originByType.Token is not JObject byType) return [];

        var pairs = new System.Collections.Generic.List<(string, float[])>();
        foreach (JProperty entry in byType.Properties())
        {
            // Entries whose value is not an array are skipped.
            if (entry.Value is JArray array) pairs.Add((entry.Name, array.ToObject<float[]>()!));
        }
        return pairs.ToArray();
    }
}
