using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanteRix.Services;

/// <summary>
/// Where the proxy for the installer comes from: the <c>Proxy</c> section of an existing configuration,
/// or the proxy the system's settings give for an address.
/// </summary>
public static class ProxyDetectionService
{
    /// <summary>The <c>Proxy</c> section as written; <see cref="Url"/> is not normalised yet
    /// (<see cref="InstallerProxy.TryNormalize"/> does that).</summary>
    public sealed record ProxySettings(bool? Enabled, string? Url, string? Username, string? Password)
    {
        public bool HasAddress => !string.IsNullOrWhiteSpace(Url);

        /// <summary>An address that is not switched off; a section without <c>Enabled</c> counts as on.</summary>
        public bool IsOn => HasAddress && Enabled != false;
    }

    /// <summary>The <c>Proxy</c> section of the configuration; every field null when there is none.</summary>
    public static ProxySettings Read(JsonObject root)
    {
        var proxy = JsonProperties.Get(root, "Proxy") as JsonObject;
        return new ProxySettings(
            ReadBool(JsonProperties.Get(proxy, "Enabled")),
            JsonProperties.AsString(JsonProperties.Get(proxy, "Url"))?.Trim(),
            JsonProperties.AsString(JsonProperties.Get(proxy, "Username")),
            JsonProperties.AsString(JsonProperties.Get(proxy, "Password")));
    }

    /// <summary>The proxy of the configuration at <paramref name="path"/>; null when there is no readable file.</summary>
    public static ProxySettings? ReadFromAppsettings(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            return JsonProperties.Parse(File.ReadAllText(path)) is JsonObject root ? Read(root) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The proxy the system's settings give for this address; null when it is reached directly.</summary>
    public static Uri? DetectFor(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var destination) ? DetectFor(destination) : null;

    /// <inheritdoc cref="DetectFor(string)"/>
    public static Uri? DetectFor(Uri destination)
    {
        try
        {
            var system = HttpClient.DefaultProxy;
            if (system.IsBypassed(destination))
                return null;

            var proxy = system.GetProxy(destination);
            return proxy is null || proxy == destination ? null : proxy;
        }
        catch (Exception)
        {
            // Settings that cannot be read (a broken PAC script) leave the address direct.
            return null;
        }
    }

    /// <summary>A boolean as configuration binds it: true/false, or their text in any case.</summary>
    private static bool? ReadBool(JsonNode? node) => node?.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String when bool.TryParse(node.GetValue<string>(), out var value) => value,
        _ => null
    };
}
