using System.Collections.Concurrent;
using System.Net;
using LanteRix.Models;

namespace LanteRix.Services;

/// <summary>
/// The single proxy the installer's network requests go through.
/// <para>
/// The address configured for a run is captured once by <see cref="Use"/>, so every request of that run
/// uses the SAME proxy. Without a configured proxy, the system proxy Windows reports for the destination
/// is used, looked up once per scheme and host.
/// </para>
/// <para>
/// HTTPS still goes THROUGH the proxy as a CONNECT tunnel - the proxy adds a transport, it does not
/// replace, verify or inspect TLS.
/// </para>
/// </summary>
public sealed class InstallerProxy : System.Net.IWebProxy
{
    /// <summary>Address probed only to ask Windows whether a system proxy serves this machine - never contacted.</summary>
    private static readonly Uri AnyRemoteAddress = new("https://updates.example");

    /// <summary>ONE process-wide proxy, configured once per run.</summary>
    public static InstallerProxy Current { get; } = new();

    private static readonly ConcurrentDictionary<string, Uri?> SystemProxyByDestination = new();

    private volatile Configured _configured = Configured.None;

    private InstallerProxy()
    {
    }

    /// <summary>Short, non-secret description for the UI/logs - address plus whether it authenticates, never the password. Null when direct.</summary>
    public string? Describe()
    {
        var configured = _configured;
        if (configured.Enabled && configured.Address is not null)
            return configured.Address + (configured.Credentials is null ? string.Empty : " (s prihlásením)");

        // Without a configured proxy, say what the machine's own system settings report.
        var system = SystemProxyFor(AnyRemoteAddress);
        return system is null ? "bez proxy" : $"bez proxy (systémové nastavenie tohto zariadenia: {system})";
    }

    /// <summary>Captures the proxy for the coming run. Call once per run, BEFORE any request goes out.</summary>
    public void Use(InstallSettings settings)
    {
        if (!settings.UseProxy || !TryNormalize(settings.ProxyUrl, out _, out var address, out var implicitUsername, out var implicitPassword))
        {
            _configured = Configured.None;
            return;
        }

        var username = string.IsNullOrWhiteSpace(settings.ProxyUsername) ? implicitUsername : settings.ProxyUsername;
        var password = string.IsNullOrWhiteSpace(settings.ProxyUsername) ? implicitPassword : settings.ProxyPassword;
        NetworkCredential? credentials = string.IsNullOrWhiteSpace(username)
            ? null
            : new NetworkCredential(username, password ?? string.Empty);

        _configured = new Configured(true, address, credentials);
    }

    /// <summary>
    /// Parses a proxy address the way the configuration may write it - <c>host:port</c> without a
    /// scheme included - and reports whether it is usable.
    /// </summary>
    public static bool TryParseAddress(string? value, out Uri? address) =>
        TryNormalize(value, out _, out address, out _, out _);

    /// <summary>
    /// Full normalisation: the working address (scheme
    /// defaulted to <c>http</c> when a bare <c>host:port</c> was given), the fixed form to display back
    /// to the user, and - when the address carried an embedded <c>user:password@</c> - those credentials,
    /// which MUST NOT stay embedded (they would end up in logs that surface <see cref="GetProxy"/>).
    /// </summary>
    public static bool TryNormalize(string? value, out string normalized, out Uri? address, out string? username, out string? password)
    {
        normalized = value?.Trim() ?? string.Empty;
        address = null;
        username = null;
        password = null;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        var candidate = value.Trim();
        if (!candidate.Contains("://", StringComparison.Ordinal))
            candidate = "http://" + candidate;

        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
            return false;

        // SOCKS proxies address differently - not supported.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;

        if (string.IsNullOrEmpty(uri.Host))
            return false;

        if (!string.IsNullOrEmpty(uri.UserInfo))
        {
            var separator = uri.UserInfo.IndexOf(':');
            username = Uri.UnescapeDataString(separator < 0 ? uri.UserInfo : uri.UserInfo[..separator]);
            password = separator < 0 ? null : Uri.UnescapeDataString(uri.UserInfo[(separator + 1)..]);

            uri = new UriBuilder(uri) { UserName = string.Empty, Password = string.Empty }.Uri;
        }

        address = uri;
        normalized = uri.ToString();
        return true;
    }

    /// <summary>
    /// What Windows itself reports as the proxy for this destination, through
    /// <see cref="ProxyDetectionService.DetectFor"/>. Cached per scheme+host, so the detection
    /// does not run again for every connection of a run.
    /// </summary>
    private static Uri? SystemProxyFor(Uri destination) =>
        SystemProxyByDestination.GetOrAdd(
            destination.Scheme + "://" + destination.Authority,
            _ => ProxyDetectionService.DetectFor(destination));

    public System.Net.ICredentials? Credentials
    {
        get => _configured.Credentials;
        set
        {
            // Credentials are set only through Use() - captured together with the address, never one without it.
        }
    }

    public Uri? GetProxy(Uri destination) => _configured.Enabled ? _configured.Address : SystemProxyFor(destination);

    public bool IsBypassed(Uri host) => host.IsLoopback || (!_configured.Enabled && SystemProxyFor(host) is null);

    private sealed record Configured(bool Enabled, Uri? Address, System.Net.ICredentials? Credentials)
    {
        public static readonly Configured None = new(false, null, null);
    }
}
