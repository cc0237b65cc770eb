/*
 * Registers one wisp source per block entity with the shared wisp renderer on the client.
 * Initialize builds a lit test from the JSON "isLit" member name and gives up with a warning when
 * that member can't be read. It then reads one wisp shape from the JSON and adds the source. Both
 * removal and unloading take the same source back out. ReadShape picks the origin by matching the
 * block code against "originByType", then "origin", then the block centre, and turns the origin to
 * the facing variant.
 */
using RealSmoke.Smoke.Simulation;

using System;
using System.Collections.Generic;

using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

using Newtonsoft.Json.Linq;

namespace RealSmoke;

/// <summary>
/// Gives a block-entity light – a forge, a lantern – the same wisps as a candle. Which state makes
/// it a source is the behaviour's own table entry: <c>isLit</c> names the block entity's member
/// the wisps are drawn by.
/// </summary>
public class BlockEntityBehaviorSmokeWisps : BlockEntityBehavior
{
    /// <summary>Fallback number of wisps the source puts out.</summary>
    const int DefaultWispCount = 3;

    /// <summary>Fallback wisp height, in blocks.</summary>
    const float DefaultHeight = 1.2f;
    /// <summary>
    /// Fallback horizontal spread of the wisps, in blocks.
    /// </summary>
    const float DefaultSpread = 0.15f;

    /// <summary>An origin is an x, y, z triple.</summary>
    const int OriginComponents = 3;

    /// <summary>
    /// Both stay null on the server, when the lit member is missing, or when the renderer is
    /// absent; the removal hooks guard only on the renderer.
    /// </summary>
    private SmokeWispRenderer renderer;
    private SmokeWispSource source;

    public BlockEntityBehaviorSmokeWisps(BlockEntity blockentity) : base(blockentity) { }

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);

        // Only the client draws wisps, so the server keeps no source.
        if (api is not ICoreClientAPI) return;

        string isLitMember = properties["isLit"].AsString();
        var isLit = BlockStatePredicate.Create(Blockentity, isLitMember);
        if (isLit is null)
        {   // No readable state means nothing to test, and a source with no test would draw forever
            api.Logger.Warning("[RealSmoke] {0} has no isLit member '{1}'; it draws no wisps", Blockentity.GetType().Name, isLitMember);
            return;
        }

        // Without the particle system or its wisps nothing is registered, and removal later skips
        // through the null renderer.
        renderer = ((ICoreClientAPI)api).ModLoader.GetModSystem<SphereParticleSystem>(true)?.Wisps;
        if (renderer is null) return;

        // The position is copied so the source keeps its own block position.
        source = new SmokeWispSource(Pos.Copy(), isLit, new[] { ReadShape(properties) });
        renderer.Add(source);
    }

    public override void OnBlockRemoved()
    {
        // Removing on both removal and unload keeps the renderer from holding a source for a block
        // that is gone.
        renderer?.Remove(source);
        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        renderer?.Remove(source);
        base.OnBlockUnloaded();
    }

    /// <summary>The wisps' band, read from the behaviour's own table: its origin (the type variant's entry in originByType, else the table's origin), height and spread, turned to the block's facing.</summary>
    private SmokeWispShape ReadShape(JsonObject properties)
    {
        // The first "originByType" pattern that matches the block code path wins; with no match
        // the table's plain "origin" array is used, and it may be null.
        float[] origin = BlockVariantPoints.FirstMatch(OriginsByType(properties["originByType"]), Blockentity.Block.Code.Path,
            properties["origin"].AsArray<float>(null, "game"));
        // A missing origin, or one without exactly three numbers, falls back to the block centre.
        if (origin is not { Length: OriginComponents }) origin = DefaultOrigin;

        string facingVariant = properties["facingVariant"].AsString();
        // With no "facingVariant" entry the facing is null, and the origin goes to RotateToFacing
        // unchanged in form.
        string facing = facingVariant is null ? null : Blockentity.Block.Variant[facingVariant];
        (float turnedX, float turnedZ) = BlockVariantPoints.RotateToFacing(origin[0], origin[2], facing);

        return SmokeWispShape.Create(properties["wispCount"].AsInt(DefaultWispCount),
            properties["height"].AsFloat(DefaultHeight), properties["spread"].AsFloat(DefaultSpread),
            turnedX, origin[1], turnedZ);
    }

    /// <summary>originByType's entries, in file order, as the variant matchers FirstMatch takes.</summary>
    private static (string Pattern, float[] Origin)[] OriginsByType(JsonObject originByType)
    {
        // A missing or non-object "originByType" yields no patterns, so only "origin" or the
        // default can apply.
        if (originByType.Token is not JObject values) return Array.Empty<(string, float[])>();

        var origins = new List<(string, float[])>();
        foreach (JProperty entry in values.Properties())
        {
            // Entries whose value isn't an array are skipped, so they never match.
            if (entry.Value is JArray origin) origins.Add((entry.Name, origin.ToObject<float[]>()));
        }
        return origins.ToArray();
    }

    /// <summary>The middle of the block; the table's origin replaces this where a block's chimney is set elsewhere.</summary>
    private static readonly float[] DefaultOrigin = { 0.5f, 0.5f, 0.5f };
}
