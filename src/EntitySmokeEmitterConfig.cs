/*
 * Reads the behavior's JSON attributes into an immutable config, once per entity code. Every
 * setting is either a constant or the name of a member to sample later. When both are given the
 * constant wins and the member name is discarded, so each pair has exactly one side set. The
 * constant temperature is mapped at parse time, and the member names are left for the behavior to
 * bind.
 */
using System;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using RealSmoke.Config;

namespace RealSmoke;

/// <summary>
/// The smoke an entity vents, read once from the behavior's attributes and
/// compiled per entity code. Binding the named members is the work of the
/// behavior's AfterInitialized.
/// </summary>
public sealed class EntitySmokeEmitterConfig {
    /// <summary>
    /// The constant smoke production, or null when
    /// <see cref="SmokeProductionFunction"/> is used instead.
    /// </summary>
    public int? SmokeProduction { get; private init; }

    /// <summary>
    /// The member whose number getter is sampled as smoke production in
    /// place of the constant, or null when a constant is configured.
    /// </summary>
    public string SmokeProductionFunction {
        get;
        private init;
    }

    /// <summary>
    /// The constant smoke temperature, mapped through
    /// <see cref="SmokeEmitterConfigurator.SmokeTemperature"/> from the
    /// <c>temperature</c> attribute, or null when
    /// <see cref="TemperatureFunction"/> is used instead.
    /// </summary>
    public int? SmokeTemperature { get; private init; }

    /// <summary>
    /// The member whose number getter, mapped through
    /// <see cref="SmokeEmitterConfigurator.SmokeTemperature"/>, is sampled as
    /// the smoke temperature, or null when a constant is configured.
    /// </summary>
    public string TemperatureFunction {
        get;
        private init;
    }

    /// <summary>
    /// The bool member telling whether the entity smokes, or null when it
    /// smokes always.
    /// </summary>
    public string IsSmoking { get; private init; }

    /// <summary>
    /// The point in model coordinates the smoke vents from, or null when
    /// none is configured.
    /// </summary>
    public Vec3f EmitFrom { get; private init; }

    /// <summary>
    /// Reads <c>smokeProduction</c> (a whole number of at least 1) or
    /// <c>smokeProductionFunction</c>, <c>temperature</c> (a finite number)
    /// or <c>temperatureFunction</c>, the optional <c>emitFrom</c> point and
    /// the optional <c>isSmoking</c> member name.
    /// </summary>
    /// <remarks>
    /// Returns false, warning through <paramref name="warn"/>, when the smoke
    /// production or the temperature is missing or invalid, or when
    /// <c>emitFrom</c> is invalid.
    /// </remarks>
    public static bool TryParse(
        JsonObject properties,
        string entityCode,
        Action<string> warn,
        out EntitySmokeEmitterConfig config) {
        // Builds the one-line warning used for each failed field. Each one ends with the
        // consequence that the entity gives no smoke.
        void Warn(string @field, string problem) =>
            warn($"RealSmoke: {EntityBehaviorRealSmokeEmitter.Code}.{@field} on {entityCode} {problem}; the entity gives no smoke.");

        config = null;
        var productionToken = properties["smokeProduction"].Token;
        string productionFunction = MemberName(properties["smokeProductionFunction"].Token);
        int smokeProduction = 0;
        // A present constant must parse, even when a member name is also given. Only when the
        // constant is absent is the member name required. Example: "smokeProduction": 0 fails the
        // at-least-1 rule here and no config is made.
        if (productionToken != null
                ? !CarriedSmokeConfig.TryReadSmokeProduction(productionToken, out smokeProduction)
                : productionFunction == null) {
            Warn(
                "smokeProduction",
                "must be a whole number of at least 1, or smokeProductionFunction a member name");
            return false;
        }

        var temperatureToken = properties["temperature"].Token;
        string temperatureFunction = MemberName(properties["temperatureFunction"].Token);
        float temperature = 0f;
        // Works the same way as production: a present but non-finite temperature is rejected, even
        // when temperatureFunction names a valid member.
        if (temperatureToken != null
                ? !CarriedSmokeConfig.TryReadFinite(temperatureToken, out temperature)
                : temperatureFunction == null) {
            Warn(
                "temperature",
                "must be a finite number, or temperatureFunction a member name");
            return false;
        }

        Vec3f emitFrom = null;
        var pointToken = properties[nameof(emitFrom)].Token;
        // The Vec3f is allocated only when the attribute is present, and TryReadPoint fills it in
        // place. With no attribute, emitFrom stays null and the behavior uses the selection box
        // top.
        if (pointToken != null &&
            !CarriedSmokeConfig.TryReadPoint(pointToken, emitFrom = new Vec3f())) {
            Warn(nameof(emitFrom), "needs finite numbers for x, y and z");
            return false;
        }

        config = new EntitySmokeEmitterConfig {
            SmokeProduction = productionToken != null
                ? smokeProduction
                : null,
            SmokeProductionFunction = productionToken == null
                ? productionFunction
                : null,
            SmokeTemperature = temperatureToken != null
                ? (int?) SmokeEmitterConfigurator.SmokeTemperature(temperature)
                : null,
            TemperatureFunction = temperatureToken == null
                ? temperatureFunction
                : null,
            IsSmoking = MemberName(properties["isSmoking"].Token),
            EmitFrom = emitFrom
        };
        return true;
    }

    /// <summary>
    /// The token's text when it is a non-empty string, otherwise null.
    /// </summary>
    private static string MemberName(JToken nameToken) =>
        nameToken is { Type: JTokenType.String } &&
            nameToken.Value<string>() is { Length: > 0 } name
            ? name
            : null;
}
