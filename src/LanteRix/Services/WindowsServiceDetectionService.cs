using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace LanteRix.Services;

/// <summary>
/// Finds Qasída installations on this computer by asking Windows: every service whose
/// registry entry points at a directory recognised as a Qasída API directory. A service
/// with another name does not escape discovery; the marker does not depend on the name.
/// </summary>
public static class WindowsServiceDetectionService
{
    /// <summary>Canonical name for the first installation; further ones get it suffixed with their port.</summary>
    public const string BaseServiceName = "SyvafenLorrilioAPI";

    /// <summary>What SCM itself accepts in a service name (sc.exe and services.msc reject the rest).</summary>
    static readonly Regex ServiceNamePattern = new("^[A-Za-z][A-Za-z0-9_.-]{0,79}$", RegexOptions.CultureInvariant);

    const string ServicesKeyPath = @"SYSTEM\CurrentControlSet\Services";

    public sealed record Installation(
        string ServiceName,
        string? InstallDir,
        string? AppsettingsPath,
        int? Port);

    /// The service name to use for an installation exposed on the given port.
    public static string ServiceNameForPort(int port) => $"{BaseServiceName}_{port}";

    public static IReadOnlyList<Installation> FindAllInstallations()
    {
        var results = new List<Installation>();

        try
        {
            using var servicesKey = Registry.LocalMachine.OpenSubKey(ServicesKeyPath);
            if (servicesKey is null)
            {
                return results;
            }

            // Describe swallows its own errors, so one unreadable service does not stop the scan
            // of the others.
            foreach (var name in servicesKey.GetSubKeyNames())
            {
                var installation = Describe(name);
                if (installation != null)
                {
                    results.Add(installation);
                }
            }
        }
        catch
        {
            // An unreadable registry is reported as no detection, not as a failure of the installer.
        }

        return results;
    }

    /// Checks that a service name can be given to SCM before an installation is started.
    /// Returns an error message, or null when the name is usable.
    public static string? ValidateServiceName(string? serviceName, IEnumerable<string>? namesBeingRemoved = null)
    {
        var name = serviceName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            return Text("Error_ServiceNameRequired");
        }

        // The pattern is checked on the trimmed name, so surrounding spaces do not cause a
        // rejection.
        if (!ServiceNamePattern.IsMatch(name))
        {
            return Text("Error_ServiceNameInvalid");
        }

        // A name held by a service that is about to be removed counts as free. The comparison
        // ignores case, matching SCM.
        var freed = namesBeingRemoved?.ToList() ?? [];
        if (freed.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        // ServiceExists returns false when the registry cannot be read, so such a name is reported
        // as usable.
        if (!ServiceExists(name))
        {
            return null;
        }

        return Format("Error_ServiceNameTaken", name);
    }

    static string Text(string key) => Resources.LocalizationManager.Instance[key];

    static string Format(string key, params object[] arguments)
    {
        var template = Text(key);
        try
        {
            return string.Format(template, arguments);
        }
        catch (FormatException)
        {
            return template;
        }
    }

    /// The installation whose appsettings Urls currently exposes the given port.
    public static Installation? FindByPort(int port)
    {
        // When several installations share a port, the first one in registry enumeration order
        // wins.
        return FindAllInstallations().FirstOrDefault(x => x.Port == port);
    }

    /// <summary>
    /// The service name an installation exposed on <paramref name="port"/> must be given in
    /// Services.msc: its own suffixed name when that service exists; the base name when no
    /// service holds it yet, or when the installation holding it points at that port.
    /// Otherwise the suffixed name.
    /// </summary>
    public static string ResolveServiceName(int port)
    {
        // For port 5000: SyvafenLorrilioAPI_5000 is used if it exists. Otherwise the base name is
        // used if it is free or already serves port 5000. Otherwise SyvafenLorrilioAPI_5000 is
        // used.
        var suffixed = ServiceNameForPort(port);
        if (ServiceExists(suffixed))
        {
            return suffixed;
        }

        if (!ServiceExists(BaseServiceName))
        {
            return BaseServiceName;
        }

        var baseInstallation = FindByServiceName(BaseServiceName);
        // A base installation whose port cannot be read has a null Port, so the suffixed name is
        // returned.
        if (baseInstallation?.Port == port)
        {
            return BaseServiceName;
        }

        return suffixed;
    }

    /// <summary>
    /// Process id reported by SCM for a service, taken from `sc queryex`.
    /// </summary>
    public static int? ServiceProcessId(string serviceName)
    {
        try
        {
            // ArgumentList passes the service name as a single argument, so any quoting is left to
            // the runtime.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "sc",
                ArgumentList = { "queryex", serviceName ?? string.Empty },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (process is null)
            {
                return null;
            }

            // Output is read to the end before waiting, so a full pipe cannot block exit.
            var output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(15000))
            {
                return null;
            }

            var match = Regex.Match(output, @"PID\s*:\s*(\d+)");
            // A PID of 0, or no PID line at all, yields null.
            return match.Success && int.TryParse(match.Groups[1].Value, out var processId) && processId > 0
                ? processId
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static bool ServiceExists(string serviceName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServicesKeyPath + @"\" + serviceName);

            return key != null;
        }
        catch
        {
            return false;
        }
    }

    public static Installation? FindByServiceName(string serviceName) => Describe(serviceName);

    /// <summary>
    /// The settings the installer keeps in the installation's appsettings.json: the
    /// maintenance database name, the connection mandant, the connection user and the
    /// recipients of the database-update summary. When the file cannot be read, every
    /// field is null.
    /// </summary>
    public static (string? Database, long? MandantId, long? UserId, string? SummaryMailRecipients) ReadSettingsFromAppsettings(string appsettingsPath)
    {
        try
        {
            var root = JsonProperties.Parse(File.ReadAllText(appsettingsPath));
            if (root is null)
            {
                return (null, null, null, null);
            }

            // A non-string Database throws inside the try, so every field of the tuple becomes
            // null, not just this one.
            var database = root["SystemMaintenance"]?["Database"]?.GetValue<string>();
            var mandantId = TryGetLong(root["SpinConnections"]?["defaultMandantId"]);
            var userId = TryGetLong(root["SpinConnections"]?["userId"]);
            var recipients = MailRecipients.Read(root["SystemMaintenance"]?["SpinDatabaseUpdate"]?["SummaryMailRecipients"]);

            return (database, mandantId, userId, recipients);
        }
        catch
        {
            return (null, null, null, null);
        }
    }

    /// <summary>
    /// The port the API installed at this appsettings listens on: the HTTP port from
    /// Urls, then Kestrel endpoints. Null when none can be read.
    /// </summary>
    public static int? ReadPortFromAppsettings(string appsettingsPath)
    {
        try
        {
            return ReadPort(JsonProperties.Parse(File.ReadAllText(appsettingsPath)));
        }
        catch
        {
            return null;
        }
    }

    static Installation? Describe(string serviceName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(ServicesKeyPath + @"\" + serviceName);

            if (key == null)
            {
                return null;
            }

            // A missing or non-string ImagePath gives no executable path, and the service is
            // skipped.
            var imagePath = key.GetValue("ImagePath") as string;
            var executablePath = ExtractExecutablePath(imagePath);

            if (string.IsNullOrEmpty(executablePath))
            {
                return null;
            }

            var serviceDir = Path.GetDirectoryName(executablePath);

            // The directory marker decides membership, not the service name.
            if (!LorrilioApiMarker.IsLorrilioApiDirectory(serviceDir))
            {
                return null;
            }

            // The installation root is the parent of the service's directory.
            var installRoot = serviceDir != null
                ? Path.GetDirectoryName(serviceDir)
                : null;

            string? appsettingsPath = null;
            if (serviceDir != null)
            {
                // appsettings.json is expected beside the executable. Without it, the installation
                // is still listed, with a null path and port.
                var candidate = Path.Combine(serviceDir, "appsettings.json");
                if (File.Exists(candidate))
                {
                    appsettingsPath = candidate;
                }
            }

            var port = appsettingsPath != null ? ReadPortFromAppsettings(appsettingsPath) : null;

            return new Installation(serviceName, installRoot, appsettingsPath, port);
        }
        catch
        {
            return null;
        }
    }

    static int? ReadPort(JsonNode? root)
    {
        // Urls takes precedence. Kestrel endpoints are tried only when Urls yields no port, and
        // they are read in JSON order.
        var fromUrls = PortFromUrls(root?["Urls"]?.GetValue<string>());
        if (fromUrls != null)
        {
            return fromUrls;
        }

        if (root?["Kestrel"]?["Endpoints"] is JsonObject endpoints)
        {
            foreach (var endpoint in endpoints)
            {
                var port = PortFromUrls(endpoint.Value?["Url"]?.GetValue<string>());
                if (port != null)
                {
                    return port;
                }
            }
        }

        return null;
    }

    public static int? PortFromUrls(string? urls)
    {
        if (string.IsNullOrWhiteSpace(urls))
        {
            return null;
        }

        // Urls can list several addresses; the first one with a readable port is used.
        foreach (var entry in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var scheme = entry.IndexOf("://", StringComparison.Ordinal);
            var rest = scheme >= 0 ? entry[(scheme + 3)..] : entry; // "host:port/path"
            var slash = rest.IndexOf('/');
            if (slash >= 0)
            {
                rest = rest[..slash];
            }

            // LastIndexOf keeps IPv6 hosts working. For example, "[::1]:8080" gives 8080.
            var colon = rest.LastIndexOf(':');
            if (colon >= 0 && int.TryParse(rest[(colon + 1)..], out var port) && port is > 0 and <= 65535)
            {
                return port;
            }
        }

        return null;
    }

    static long? TryGetLong(JsonNode? node)
    {
        if (node == null)
        {
            return null;
        }

        try
        {
            // A quoted number such as "42" makes GetValue<long> throw. It is then parsed from the
            // node's text instead.
            return node.GetValue<long>();
        }
        catch
        {
            return long.TryParse(node.ToString(), out var parsed) ? parsed : null;
        }
    }

    // ImagePath may be `C:\dir\LorrilioAPI.exe --service`, `"C:\dir\LorrilioAPI.exe" --service`,
    // or occasionally just the executable. We return the path part in either case.
    static string? ExtractExecutablePath(string? imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            return null;
        }

        imagePath = imagePath.Trim();

        if (imagePath.StartsWith('"'))
        {
            var closing = imagePath.IndexOf('"', 1);
            // Empty quotes or a missing closing quote give no path.
            if (closing <= 1)
            {
                return null;
            }
            // For "C:\Program Files\x\a.exe" --service, this gives the text inside the quotes,
            // spaces included.
            return imagePath[1..closing];
        }

        // An unquoted path is cut at the first space. Anything with a space in it yields only the
        // part before that space.
        var spaceIndex = imagePath.IndexOf(' ');
        return spaceIndex > 0 ? imagePath[..spaceIndex] : imagePath;
    }
}
