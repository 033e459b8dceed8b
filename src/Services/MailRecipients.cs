using System.Text.Json.Nodes;

namespace LanteRix.Services;

/// <summary>Recipient list handling: splits joined address strings and reads and writes the
/// <c>Recipients</c> array of a settings file.</summary>
public static class MailRecipients
{
    /// <summary>Separator of the joined single-string form.</summary>
    public const string Separator = "; ";

    static readonly char[] Separators = [';', ',', '\r', '\n'];
    static readonly char[] Spaces = [' ', '\t'];

    /// <summary>Splits a joined recipient string into distinct addresses, ignoring case.</summary>
    public static List<string> Split(string value)
    {
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(value)) return result;
        foreach (var token in value.Split(Separators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            foreach (var address in Expand(token))
                if (!result.Any(known => string.Equals(known, address, StringComparison.OrdinalIgnoreCase)))
                    result.Add(address);
        }
        return result;
    }

    /// <summary>A token with a display name ("Name &lt;address&gt;") stays one recipient, spaces
    /// included; any other token is split on spaces and tabs.</summary>
    static IEnumerable<string> Expand(string token)
        => token.Contains('<') ? [token] : token.Split(Spaces, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static string Join(IEnumerable<string> addresses) => string.Join(Separator, addresses);

    /// <summary>Every address of the recipients array, joined; null when the node is not an array
    /// or holds no address.</summary>
    public static string? Read(JsonNode? recipients)
    {
        if (recipients is not JsonArray array) return null;
        var addresses = new List<string>();
        foreach (JsonNode? entry in array)
        {
            var email = JsonProperties.AsString(JsonProperties.Get(entry as JsonObject, "Email"));
            if (!string.IsNullOrWhiteSpace(email)) addresses.AddRange(Split(email));
        }
        return addresses.Count == 0 ? null : Join(addresses.Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>Recipients array from a joined string; input without any address falls through as one entry.</summary>
    public static JsonArray ToJson(string? value)
    {
        var addresses = Split(value);
        if (addresses.Count == 0)
        {
            JsonNode whole = new JsonObject { ["Email"] = value ?? string.Empty };
            return [whole];
        }
        return [.. addresses.Select(address => (JsonNode)new JsonObject { ["Email"] = address })];
    }
}
