// Stand-in for the game's API (Vintage Story is not available here): JSON values over Newtonsoft's JToken.
using Newtonsoft.Json.Linq;

namespace Vintagestory.API.Datastructures;

/// <summary>
/// A JSON value that may be missing: indexing a missing key gives a JsonObject whose Token is null,
/// and every As* on it returns the default given.
/// </summary>
public class JsonObject
{
    public JToken? Token { get; }

    public JsonObject(JToken? token) { Token = token; }

    public JsonObject this[string key] => new((Token as JObject)?[key]);

    public bool Exists => Token != null;

    JValue? Value => Token is JValue { Type: not JTokenType.Null } value ? value : null;

    bool IsNumber => Token?.Type is JTokenType.Integer or JTokenType.Float;

    /// <summary>A string value as it is; a number or a bool as its JSON text.</summary>
    public string? AsString(string? defaultValue = null) =>
        Value is { } value ? (value.Type == JTokenType.String ? (string?)value : value.ToString(Newtonsoft.Json.Formatting.None)) : defaultValue;

    public int AsInt(int defaultValue = 0) => IsNumber ? (int)(double)Token! : defaultValue;

    public float AsFloat(float defaultValue = 0f) => IsNumber ? (float)Token! : defaultValue;

    /// <summary>A bool, or a string "true"/"false" in any case.</summary>
    public bool AsBool(bool defaultValue = false) => Token?.Type switch
    {
        JTokenType.Boolean => (bool)Token,
        JTokenType.String => bool.TryParse((string?)Token, out bool parsed) ? parsed : defaultValue,
        _ => defaultValue
    };

    /// <summary>The elements of an array, or null when this is not one.</summary>
    public JsonObject[]? AsArray() => (Token as JArray)?.Select(element => new JsonObject(element)).ToArray();

    /// <summary>An array converted element by element; defaultDomain is for asset codes, which need none here.</summary>
    public T[]? AsArray<T>(T[]? defaultValue = null, string? defaultDomain = null) =>
        Token is JArray array ? array.Select(element => element.ToObject<T>()!).ToArray() : defaultValue;

    public T AsObject<T>(T defaultValue = default!) => Token == null ? defaultValue : Token.ToObject<T>()!;

    public override string ToString() => Token?.ToString() ?? "";
}
