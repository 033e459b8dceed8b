/*
 * Reads a JSON settings file from a given path into an ImportedSettings record whose fields stay
 * null wherever the file gives no value. Load checks the path, rejects .zip archives and parses
 * the text. Read then picks values from fixed sections: SpinConnections, SystemMaintenance,
 * Kestrel and Urls. It hands the proxy and mail-recipient parts to other services. Failures come
 * back as an ImportResult carrying a message instead of as exceptions.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// Načítanie appsettings.json, ktoré deploy pribalí k inštalátoru.
/// Z nej vytiahne nastavenia, ktorými inštalátor predvyplní konfiguráciu.
/// Nikdy z nej nezapisuje naspäť.
/// </summary>
public static class AppsettingsImportService
{
    public sealed record ImportedSettings(
        string? ApiUsername,
        string? ApiPassword,
        string? DlPassword,
        string? DataSource,
        int? Port,
        bool? Https,
        string? CertificatePfxPath,
        string? CertificatePfxPassword,
        string? CertificateSubject,
        string? CertificateStoreName,
        string? CertificateStoreLocation,
        long? MandantId,
        long? UserId,
        string? SummaryMail,
        bool? ProxyEnabled,
        string? ProxyUrl,
        string? ProxyUsername,
        string? ProxyPassword);

    /// <summary>
    /// Load fills either Settings or Error, never both, so Success alone tells which case applies.
    /// </summary>
    public sealed record ImportResult(
        ImportedSettings? Settings,
        string? Error)
    {
        public bool Success => Settings != null;
    }

    public static ImportResult Load(string path)
    {
        // Any exception from reading or from Read lands in the outer catch and becomes the error
        // message. One example is a value of the wrong JSON type for GetValue.
        try
        {
            if (!File.Exists(path))
                return new ImportResult(null, string.Format(
                    LocalizationText("Import_FileNotFound", "Súbor neexistuje: {0}"), path));

            // The check looks only at the extension, case-insensitively, and runs before reading,
            // so an archive is never parsed as text.
            if (string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase))
                return new ImportResult(null, LocalizationText("Import_ZipNotSupported",
                    "Archív .zip sa nedá načítať priamo. Rozbaľte ho (7-Zip) a načítajte appsettings.json."));

            var raw = File.ReadAllText(path);

            JsonObject? root;
            // A JsonException is caught here so that malformed text gets the invalid-JSON message
            // rather than the raw exception text.
            try
            {
                // The cast also turns a valid top-level array or scalar into null, which yields
                // the same invalid-JSON message.
                root = JsonProperties.Parse(raw) as JsonObject;
            }
            catch (JsonException)
            {
                root = null;
            }

            if (root == null)
                return new ImportResult(null, LocalizationText("Import_InvalidJson",
                    "Súbor neobsahuje platný JSON."));

            return new ImportResult(Read(root), null);
        }
        catch (Exception ex)
        {
            return new ImportResult(null, ex.Message);
        }
    }

    // ---------- čítanie ----------

    private static string LocalizationText(string key, string fallback)
    {
        var value = LocalizationManager.Instance[key];
        // A result equal to the key is taken as a missing translation, and the Slovak fallback is
        // used instead.
        return value == key ? fallback : value;
    }

    private static ImportedSettings Read(JsonObject root)
    {
        string? username = null;
        string? password = null;

        // SpinConnections.ConnectionString -> User Id / Password
        var conn = root["SpinConnections"]?["ConnectionString"]?.GetValue<string>();
        // Credentials are read only when a non-empty connection string exists; otherwise both stay
        // null.
        if (!string.IsNullOrEmpty(conn))
        {
            username = ValueFromConnectionString(conn, "User Id");
            password = ValueFromConnectionString(conn, "Password");
        }

        // databáza sa dá vziať aj z Data Source v ConnectionStringu
        var database = root["SystemMaintenance"]?["Database"]?.GetValue<string>();
        // SystemMaintenance.Database wins, and the connection string's Data Source is used only
        // when that setting is absent.
        if (database == null && conn != null)
            database = ValueFromConnectionString(conn, "Data Source");

        // Kestrel.Endpoints.Https
        var cert = root["Kestrel"]?["Endpoints"]?["Https"]?["Certificate"];

        var proxy = ProxyDetectionService.Read(root);

        return new ImportedSettings(
            ApiUsername: username,
            ApiPassword: password,
            DlPassword: root["SystemMaintenance"]?["DLPassword"]?.GetValue<string>(),
            DataSource: database,
            // port: Urls -> Kestrel.Endpoints.Https.Url
            Port: WindowsServiceDetectionService.PortFromUrls(root["Urls"]?.GetValue<string>())
                  ?? WindowsServiceDetectionService.PortFromUrls(cert?.Parent?["Url"]?.GetValue<string>()),
            Https: ReadHttps(root["Urls"]?.GetValue<string>(), cert != null),
            CertificatePfxPath: cert?["Path"]?.GetValue<string>(),
            CertificatePfxPassword: cert?["Password"]?.GetValue<string>(),
            CertificateSubject: cert?["Subject"]?.GetValue<string>(),
            CertificateStoreName: cert?["Store"]?.GetValue<string>(),
            CertificateStoreLocation: cert?["Location"]?.GetValue<string>(),
            MandantId: TryGetLong(root["SpinConnections"]?["defaultMandantId"]),
            UserId: TryGetLong(root["SpinConnections"]?["userId"]),
            SummaryMail: MailRecipients.Read(root["SystemMaintenance"]?["SpinDatabaseUpdate"]?["SummaryMailRecipients"]),
            ProxyEnabled: proxy.Enabled,
            ProxyUrl: proxy.Url,
            ProxyUsername: proxy.Username,
            ProxyPassword: proxy.Password);
    }

    private static bool? ReadHttps(string? urls, bool hasCertificate)
    {
        if (!string.IsNullOrWhiteSpace(urls))
            return urls.Contains("https://", StringComparison.OrdinalIgnoreCase);

        return hasCertificate ? true : null;
    }

    private static string? ValueFromConnectionString(string connectionString, string key)
        => Helper.ValueFromConnectionString(connectionString, key);

    /// <summary>
    /// A numeric node is read directly. If that throws, as for a string node "42", the text is
    /// parsed instead, giving 42. Unparsable text such as "abc" gives null.
    /// </summary>
    private static long? TryGetLong(JsonNode? node)
    {
        if (node == null) return null;
        try { return node.GetValue<long>(); }
        catch { return long.TryParse(node.ToString(), out var v) ? v : null; }
    }
}
