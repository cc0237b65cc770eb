/*
 * Reads and validates the smoke an item declares for being held, worn or lying on the ground, and
 * keeps one result per item code. For checks that the attribute exists, then asks ConfigCache for
 * the item's entry. On a miss, TryParse checks the fields in a fixed order, stops at the first one
 * that fails and sends a warning to the logger. On success, WithTransformsOf attaches the item's
 * placement transforms before the result is shared.
 */
using System;
using Newtonsoft.Json.Linq;
using RealSmoke.Smoke;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace RealSmoke
{
    /// <summary>
    ///     How a held item's smoke column is described, written under an item's JSON
    ///     Attributes as <c>"realSmokeCarried"</c>.
    /// </summary>
    /// <remarks>
    ///     Immutable, and cached by the item code that declared it: the attribute is
    ///     parsed and validated once, however many stacks or hands show the same item.
    /// </remarks>
    public sealed class CarriedSmokeConfig
    {
        /// <summary>The attribute key under which an item declares its smoke.</summary>
        public const string AttributeKey = "realSmokeCarried";

        // Model space is 16 units to the block, with the block's own centre at (8, 8, 8).
        const float ModelCenterCoordinate = 8f;

        /// <summary>
        ///     "smokeProduction" values below this are not carried at all.
        /// </summary>
        public const int MinimumSmokeProduction = 1;

        /// <summary>
        /// At least MinimumSmokeProduction, since TryReadSmokeProduction rejects anything lower.
        /// </summary>
        public int SmokeProduction { get; }
        /// <summary>
        /// The JSON temperature after SmokeEmitterConfigurator.SmokeTemperature has converted it.
        /// </summary>
        public int SmokeTemperature { get; }
        /// <summary>
        /// Flags taken from the 'when' list. It is never None, because TryParse refuses that.
        /// </summary>
        public CarriedSmokeSituation When { get; }

        /// <summary>
        ///     The emission point in the item's model space, read straight from the
        ///     attribute.
        /// </summary>
        public Vec3f EmitFrom { get; }

        /// <summary>
        ///     The named clothing element the column leaves from when the item is worn;
        ///     null when the attribute names none.
        /// </summary>
        public string Element { get; }

        /// <summary>
        ///     Where the item is placed, per situation: the item's own held transforms and
        ///     its ground transform. The off hand falls back to the main hand's.
        /// </summary>
        public ModelTransform HandTransform { get; private set; }

        public ModelTransform OffHandTransform { get; private set; }

        public ModelTransform GroundTransform { get; private set; }

        /// <summary>
        /// Private: instances come only from TryParse, and the transforms are filled in afterwards
        /// by WithTransformsOf.
        /// </summary>
        CarriedSmokeConfig(
                    int smokeProduction,
                    int smokeTemperature,
                    CarriedSmokeSituation when,
                    Vec3f emitFrom,
                    string element)
        {
            SmokeProduction = smokeProduction;
            SmokeTemperature = smokeTemperature;
            When = when;
            EmitFrom = emitFrom;
            Element = element;
        }

        /// <summary>
        /// When is a set of flags, so this is true if the situation shares any bit with it; for
        /// example, Held|Ground smokes when held.
        /// </summary>
        public bool SmokesWhen(CarriedSmokeSituation situation) => (When & situation) != 0;

        /// <summary>
        ///     Whether a situation's smoke has been switched off in the config: the
        ///     "disableEquippedEmitters" option covers everything a character carries or
        ///     wears, and leaves item-entity smoke, like world emitters, alone.
        /// </summary>
        public static bool IsSituationDisabled(CarriedSmokeSituation situation, bool disableEquippedEmitters)
        {
            // For example, with the option on, Held and Worn return true and Ground returns false.
            return disableEquippedEmitters && situation != CarriedSmokeSituation.Ground;
        }

        /// <summary>
        ///     Cached by item code: the declaration is parsed and validated once per item
        ///     type however many stacks or hands show it. Null when the item declares no
        ///     smoke or its declaration is invalid; an invalid one is cached like any
        ///     other answer.
        /// </summary>
        public static CarriedSmokeConfig For(CollectibleObject collectible, ILogger logger)
        {
            // Items without the attribute return before the cache is consulted, so they add no
            // entries to it.
            if (collectible?.Attributes == null || !collectible.Attributes[AttributeKey].Exists)
            {
                return null;
            }

            string itemCode = collectible.Code.ToString();
            // Parsing warnings reach the logger as errors.
            return ConfigCache<CarriedSmokeConfig>.GetOrCreate(
                        itemCode,
                        () => TryParse(
                                    collectible.Attributes[AttributeKey],
                                    itemCode,
                                    message => logger.Error(message),
                                    out CarriedSmokeConfig config)
                                  ? config.WithTransformsOf(collectible)
                                  : null);
        }

        /// <summary>
        /// Sets the transform properties on the freshly parsed instance and returns it. It runs
        /// once, inside the cache factory, before the config is shared.
        /// </summary>
        CarriedSmokeConfig WithTransformsOf(CollectibleObject collectible)
        {
            HandTransform = collectible.TpHandTransform;
            OffHandTransform = collectible.TpOffHandTransform ?? collectible.TpHandTransform;
            GroundTransform = collectible.GroundTransform;
            return this;
        }

        /// <returns>False when the declaration carries no smoke and should be ignored.</returns>
        public static bool TryParse(JsonObject attribute, string itemCode, Action<string> warn, out CarriedSmokeConfig config)
        {
            // Left null on every false return.
            config = null;

            void warnField(string field, string problem) => warn($"RealSmoke: {AttributeKey}.{field} on {itemCode} {problem}.");

            // Checks run in this order and the first failure ends parsing, so a later bad field is
            // not reported until the earlier ones are fixed.
            if (!TryReadSmokeProduction(attribute["smokeProduction"].Token, out int smokeProduction))
            {
                warnField("smokeProduction", $"must be a whole number of at least {MinimumSmokeProduction}; " +
                                                                    "the item gives no smoke");
                return false;
            }

            if (!TryReadFinite(attribute["temperature"].Token, out float temperature))
            {
                warnField("temperature", "must be a finite number; the item gives no smoke");
                return false;
            }

            // Unknown entries only warn; the item is rejected only when no entry is known.
            var when = ReadSituations(attribute["when"].Token, unknown => warnField("when", $"has unknown value '{unknown}', which is ignored"));
            if (when == CarriedSmokeSituation.None)
            {
                warnField("when", "must list at least one of held, worn or ground; the item gives no smoke");
                return false;
            }

            // A missing emitFrom keeps the model centre (8, 8, 8). A present but malformed one
            // rejects the item.
            var emitFrom = new Vec3f(ModelCenterCoordinate, ModelCenterCoordinate, ModelCenterCoordinate);
            JToken emitFromToken = attribute["emitFrom"].Token;
            if (emitFromToken != null && !TryReadPoint(emitFromToken, emitFrom))
            {
                warnField("emitFrom", "needs finite numbers for x, y and z; the item gives no smoke");
                return false;
            }

            string element = attribute["element"].AsString(null);
            // A stray element is reported but kept, and the item still smokes.
            if (element != null && (when & CarriedSmokeSituation.Worn) == 0)
            {
                warnField("element", "is only used when the item is worn, and 'when' does not include worn");
            }

            config = new CarriedSmokeConfig(
                        smokeProduction,
                        SmokeEmitterConfigurator.SmokeTemperature(temperature),
                        when,
                        emitFrom,
                        element);
            return true;
        }

        /// <summary>
        /// A 'when' that is not an array gives None. Known entries are OR'd together first, and
        /// unknown ones are reported only if at least one entry is known; when none is, TryParse
        /// reports the whole list instead. For example, ["held", "smoky"] gives Held and warns
        /// about 'smoky'.
        /// </summary>
        static CarriedSmokeSituation ReadSituations(JToken whenToken, Action<string> warnUnknown)
        {
            var result = CarriedSmokeSituation.None;
            if (!(whenToken is JArray situations))
            {
                return result;
            }

            foreach (JToken situation in situations)
            {
                result |= ParseSituation(situation);
            }

            if (result == CarriedSmokeSituation.None)
            {
                return result;
            }

            foreach (JToken situation in situations)
            {
                if (ParseSituation(situation) == CarriedSmokeSituation.None)
                {
                    warnUnknown(situation.ToString());
                }
            }

            return result;
        }

        static CarriedSmokeSituation ParseSituation(JToken situationToken)
        {
            // Matching ignores case, and numbers or other non-string tokens count as unknown.
            string situation = situationToken.Type == JTokenType.String
                                       ? (string)situationToken
                                       : null;
            switch (situation?.ToLowerInvariant())
            {
                case "held": return CarriedSmokeSituation.Held;
                case "worn": return CarriedSmokeSituation.Worn;
                case "ground": return CarriedSmokeSituation.Ground;
                default: return CarriedSmokeSituation.None;
            }
        }

        /// <summary>
        /// point is written only when x, y and z all read as finite numbers; otherwise it is left
        /// unchanged. A non-object token or a missing coordinate fails.
        /// </summary>
        internal static bool TryReadPoint(JToken pointToken, Vec3f point)
        {
            if (!(pointToken is JObject pointObject) ||
                !TryReadFinite(pointObject["x"], out float x) ||
                !TryReadFinite(pointObject["y"], out float y) ||
                !TryReadFinite(pointObject["z"], out float z))
            {
                return false;
            }

            point.Set(x, y, z);
            return true;
        }

        internal static bool TryReadSmokeProduction(JToken productionToken, out int smokeProduction)
        {
            smokeProduction = 0;
            if (productionToken?.Type != JTokenType.Integer)
            {
                return false;
            }

            // Read as a long so that values above int.MaxValue are rejected rather than wrapped.
            // Zero and negatives fail the minimum, and 3.0 already failed the Integer type test.
            long value = (long)productionToken;
            if (value < MinimumSmokeProduction || value > int.MaxValue)
            {
                return false;
            }

            smokeProduction = (int)value;
            return true;
        }

        internal static bool TryReadFinite(JToken numberToken, out float number)
        {
            number = 0f;
            // Integers are accepted as well as floats; other token types, and null, fail.
            bool isNumber = numberToken?.Type == JTokenType.Float || numberToken?.Type == JTokenType.Integer;
            if (!isNumber)
            {
                return false;
            }

            // A number too large for a float becomes infinite here and is rejected by the
            // finiteness test.
            number = (float)numberToken;
            return float.IsFinite(number);
        }
    }
}
