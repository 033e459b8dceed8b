using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanteRix.Services;

/// <summary>
/// Properties of an <c>appsettings.json</c> read the way .NET configuration reads them: names compared
/// ignoring case, comments and trailing commas allowed.
/// </summary>
public static class JsonProperties
{
    private static readonly JsonNodeOptions NodeOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly JsonDocumentOptions DocumentOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };

    /// <summary>
    /// Parses the text into a tree whose objects look their properties up ignoring case
    /// (<c>root["spinconnections"]</c> finds <c>SpinConnections</c>).
    /// </summary>
    /// <exception cref="JsonException">The text is not JSON, or an object names a property twice
    /// (ignoring case, as configuration does).</exception>
    public static JsonNode? Parse(string json)
    {
        var root = JsonNode.Parse(json, NodeOptions, DocumentOptions);
        try
        {
            // The objects are filled lazily; a duplicate name would otherwise surface only at the first lookup.
            Load(root);
        }
        catch (ArgumentException exception)
        {
            throw new JsonException("Vlastnosť je v JSON uvedená viackrát (veľkosť písmen sa nerozlišuje): " +
                exception.Message, exception);
        }

        return root;
    }

    /// <summary>The value of the property, its name compared ignoring case; null when there is none.</summary>
    public static JsonNode? Get(JsonObject? node, string name)
        => node is not null && KeyOf(node, name) is { } key ? node[key] : null;

    /// <summary>Sets the property, under the name it already has in whatever case, else under <paramref name="name"/>.</summary>
    public static void Set(JsonObject node, string name, JsonNode? value) => node[KeyOf(node, name) ?? name] = value;

    /// <summary>Removes the property in every case it is written in.</summary>
    public static void Remove(JsonObject node, string name)
    {
        foreach (var key in node.Where(property => Matches(property.Key, name)).Select(property => property.Key).ToList())
        {
            node.Remove(key);
        }
    }

    /// <summary>The value when the node is a JSON string, otherwise null.</summary>
    public static string? AsString(JsonNode? node)
        => node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;

    /// <summary>The name the property is written under; the last one wins, as in configuration.</summary>
    private static string? KeyOf(JsonObject node, string name)
        => node.LastOrDefault(property => Matches(property.Key, name)).Key;

    private static bool Matches(string key, string name) => string.Equals(key, name, StringComparison.OrdinalIgnoreCase);

    private static void Load(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            foreach (var property in obj) Load(property.Value);
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array) Load(item);
        }
    }
}
