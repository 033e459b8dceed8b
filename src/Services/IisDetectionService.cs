/*
 * Finds IIS sites and applications by running appcmd.exe and parsing its text output, and stops or
 * removes them. It also backs up their appsettings.json before an update. ListSites supplies site
 * names and binding ports, ListApps adds each application's pool, and GetAppPhysicalPath adds its
 * folder; DescribeSiteApps and FindAllLorrilioApiInstallations turn these into IisInstallation
 * records. When appcmd is absent, fails or throws, port lookup falls back to one fixed legacy
 * path. Before touching a pool, the stop and remove operations count the applications that use it.
 * Backups go to a folder under common application data, as an AES-256 zip when a password is
 * known, and icacls then narrows that folder's permissions.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Zip;

namespace LanteRix.Services;

public static class IisDetectionService
{
    /// <summary>
    /// Checked only by FindLegacyInstallation, which also uses its folder as the physical path of
    /// the record it builds.
    /// </summary>
    private const string LegacyAppsettingsPath = @"C:\inetpub\wwwroot\LorrilioApi\appsettings.json";
    private const string AppsettingsFileName = "appsettings.json";

    /// <summary>
    /// Recomputed on each access from the system's Windows folder; every appcmd call and each
    /// existence check goes through it.
    /// </summary>
    private static string AppcmdPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "inetsrv", "appcmd.exe");

    /// <summary>
    /// When appcmd lists sites, that answer is final even if no site matches and null is returned.
    /// The legacy lookup runs only when appcmd is missing, the listing fails (null) or something
    /// throws.
    /// </summary>
    public static IisInstallation? FindInstallationByPort(int port)
    {
        try
        {
            if (File.Exists(AppcmdPath))
            {
                var sites = ListSites();
                if (sites != null)
                    return FindInSites(sites, port);
            }
        }
        catch
        {
            // fall through to legacy detection
        }
        return FindLegacyInstallation(port);
    }

    /// <summary>
    /// Each tuple element stays null when its source value is absent or reading fails. Exceptions
    /// are logged through the callback and never escape.
    /// </summary>
    public static (string? dbUser, string? dbPassword, string? dlPassword, string? database) ReadPasswordsFromAppsettings(
        string appsettingsPath, Action<string>? log = null)
    {
        string? dbUser = null, dbPassword = null, dlPassword = null, database = null;
        try
        {
            // If the parser yields null, all four values are returned as null.
            var root = JsonProperties.Parse(File.ReadAllText(appsettingsPath));
            if (root == null)
                return (dbUser, dbPassword, dlPassword, database);

            // The null-conditional chain gives null rather than throwing when a section or key is
            // missing.
            var connectionString = root["SpinConnections"]?["ConnectionString"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(connectionString))
            {
                // Both keys are extracted only from a non-empty connection string; otherwise user
                // and password stay null.
                dbUser = ExtractFromConnectionString(connectionString, "User Id");
                dbPassword = ExtractFromConnectionString(connectionString, "Password");
            }
            dlPassword = root["SystemMaintenance"]?["DLPassword"]?.GetValue<string>();
            database = root["SystemMaintenance"]?["Database"]?.GetValue<string>();
        }
        catch (Exception ex)
        {
            log?.Invoke($"Pôvodnú konfiguráciu IIS '{appsettingsPath}' sa nepodarilo prečítať: {ex.Message}");
        }
        return (dbUser, dbPassword, dlPassword, database);
    }

    /// <summary>
    /// Zálohuje appsettings.json PRED jeho prepísaním novou verziou. Keď je známe
    /// heslo k update DB, záloha je uložená ako AES-256 šifrovaný zip (v appsettings
    /// je plaintext heslo k databáze).
    /// </summary>
    public static AppsettingsBackup? BackupAppsettings(string appsettingsPath, int port, string? updatePassword,
        Action<string>? log = null)
    {
        // Returns null in two cases: the source file does not exist, or any step below throws.
        // Callers cannot tell these two cases apart.
        try
        {
            if (!File.Exists(appsettingsPath))
                return null;

            var backupDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Syvafen", "LanteRix", "Backup");
            Directory.CreateDirectory(backupDir);

            // The name carries the port and a timestamp to the second, e.g. port 8080 gives
            // appsettings-iis-8080-yyyyMMdd-HHmmss. A second backup for the same port within the
            // same second overwrites the zip but makes the plain copy throw, which yields null.
            var baseName = $"appsettings-iis-{port}-{DateTime.Now:yyyyMMdd-HHmmss}";
            var encrypt = !string.IsNullOrEmpty(updatePassword);
            var backupPath = Path.Combine(backupDir, encrypt ? baseName + ".zip" : baseName + ".json");

            // A null or empty password selects a plain .json copy; a non-empty one selects the
            // encrypted .zip.
            if (encrypt)
            {
                WriteEncryptedZip(appsettingsPath, backupPath, updatePassword!);
                // Verification runs right after writing. On a mismatch it throws, so the method
                // returns null even though the zip file exists on disk.
                VerifyEncryptedZip(backupPath, updatePassword!, appsettingsPath);
            }
            else
            {
                // overwrite:false means an existing backup of the same name is never replaced; the
                // copy throws instead.
                File.Copy(appsettingsPath, backupPath, overwrite: false);
                log?.Invoke("Heslo pre update DB nie je známe – záloha appsettings.json zostáva nezašifrovaná.");
            }

            // Applied to the whole folder on every backup, after the file is written. Its failures
            // only produce warnings, so the backup is still returned.
            RestrictToAdministrators(backupDir, log);
            return new AppsettingsBackup(backupPath, encrypt);
        }
        catch (Exception ex)
        {
            log?.Invoke($"Zálohu appsettings.json sa nepodarilo vytvoriť: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Writes one entry named appsettings.json at maximum compression. Setting the password and
    /// AESKeySize 256 before PutNextEntry makes that entry AES-encrypted. The using declarations
    /// dispose in reverse order, so the zip stream finishes the archive before the file stream
    /// closes.
    /// </summary>
    private static void WriteEncryptedZip(string sourcePath, string zipPath, string password)
    {
        using var fileStream = File.Create(zipPath);
        using var zipStream = new ZipOutputStream(fileStream);
        zipStream.SetLevel(9);
        zipStream.Password = password;
        var entry = new ZipEntry(AppsettingsFileName)
        {
            DateTime = File.GetLastWriteTime(sourcePath),
            AESKeySize = 256,
            Size = new FileInfo(sourcePath).Length
        };
        zipStream.PutNextEntry(entry);
        using var source = File.OpenRead(sourcePath);
        source.CopyTo(zipStream);
        zipStream.CloseEntry();
    }

    /// <summary>
    /// Decrypts the entry with the same password and compares it byte for byte with the current
    /// source file. A missing entry or any difference throws, and BackupAppsettings turns that into
    /// null.
    /// </summary>
    private static void VerifyEncryptedZip(string zipPath, string password, string sourcePath)
    {
        using var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(File.OpenRead(zipPath)) { Password = password };
        var entry = zip.GetEntry(AppsettingsFileName)
                    ?? throw new InvalidOperationException($"V zálohe '{zipPath}' chýba položka '{AppsettingsFileName}'.");
        using var input = zip.GetInputStream(entry);
        using var restored = new MemoryStream();
        input.CopyTo(restored);
        if (!restored.ToArray().SequenceEqual(File.ReadAllBytes(sourcePath)))
            throw new InvalidOperationException(
                $"Kontrola zálohy '{zipPath}' zlyhala – obsah archívu nesúhlasí s originálom.");
    }

    public static async Task StopIisSiteAsync(IisInstallation installation, Action<string>? log = null)
    {
        if (!File.Exists(AppcmdPath))
        {
            log?.Invoke("appcmd.exe not found, skipping IIS stop.");
            return;
        }

        // Only a dedicated site is stopped. An application inside a shared site leaves the site
        // running and affects only its pool.
        if (installation.IsDedicatedSite && !string.IsNullOrEmpty(installation.SiteName))
        {
            log?.Invoke($"Zastavujem IIS stránku '{installation.SiteName}'...");
            await RunAsync(AppcmdPath, $"stop site \"{installation.SiteName}\"", log);
        }

        if (string.IsNullOrEmpty(installation.AppPoolName))
            return;

        // The count includes this application itself. It is checked before anything is stopped, so
        // 1 means no other application shares the pool.
        var poolAppCount = await CountAppsUsingPoolAsync(installation.AppPoolName);
        // A count of -1 (not verified), 0 or more than 1 all leave the pool running.
        if (poolAppCount != 1)
        {
            log?.Invoke($"Application pool '{installation.AppPoolName}' používajú aj iné aplikácie (alebo sa to nepodarilo overiť) – nezastavujem ho.");
            return;
        }

        log?.Invoke($"Zastavujem application pool '{installation.AppPoolName}'...");
        await RunAsync(AppcmdPath, $"stop apppool \"{installation.AppPoolName}\"", log);
    }

    public static async Task RemoveIisSiteAsync(IisInstallation installation, Action<string>? log = null)
    {
        if (!File.Exists(AppcmdPath))
        {
            log?.Invoke("appcmd.exe not found, skipping IIS removal.");
            return;
        }

        // A dedicated site is deleted as a whole. Otherwise only the application path is deleted,
        // and with no path nothing is removed here.
        if (installation.IsDedicatedSite && !string.IsNullOrEmpty(installation.SiteName))
        {
            log?.Invoke($"Odstraňujem IIS stránku '{installation.SiteName}'...");
            await RunAsync(AppcmdPath, $"delete site \"{installation.SiteName}\"", log);
        }
        else if (!string.IsNullOrEmpty(installation.AppPath))
        {
            log?.Invoke($"Odstraňujem IIS aplikáciu '{installation.AppPath}'...");
            await RunAsync(AppcmdPath, $"delete app \"{installation.AppPath}\"", log);
        }

        if (!string.IsNullOrEmpty(installation.AppPoolName))
        {
            // Counted after the site or app was deleted, so 0 means nothing uses the pool any
            // more. Counting before the delete would always see at least this application. A count
            // of -1 also keeps the pool.
            var poolAppCount = await CountAppsUsingPoolAsync(installation.AppPoolName);
            if (poolAppCount == 0)
            {
                log?.Invoke($"Odstraňujem application pool '{installation.AppPoolName}'...");
                await RunAsync(AppcmdPath, $"delete apppool \"{installation.AppPoolName}\"", log);
            }
            else
            {
                log?.Invoke($"Application pool '{installation.AppPoolName}' zostáva – používajú ho iné aplikácie (alebo sa to nepodarilo overiť).");
            }
        }

        // Runs regardless of the steps above, deleting the firewall rule whose name is built from
        // the port. Only netsh's standard output reaches the log.
        await RunAsync("netsh", $"advfirewall firewall delete rule name=\"LorrilioAPI-{installation.Port}\"", log);
    }

    /// <summary>
    /// Zoznam existujúcich Lorrilio API inštalácií v IIS (podľa LorrilioApiMarker.IsLorrilioApiDirectory),
    /// jedna položka pre každý port stránky.
    /// </summary>
    public static IReadOnlyList<IisInstallation> FindAllLorrilioApiInstallations()
    {
        // Any exception discards partial results and yields an empty list.
        try
        {
            if (!File.Exists(AppcmdPath))
                return Array.Empty<IisInstallation>();

            var sites = ListSites();
            if (sites == null)
                return Array.Empty<IisInstallation>();

            var result = new List<IisInstallation>();
            foreach (var site in sites)
            {
                var ports = site.Ports.Distinct().ToList();
                // Sites whose bindings gave no parseable port are skipped, as are sites whose
                // application listing failed.
                if (ports.Count == 0)
                    continue;

                var apps = ListApps(site.Name);
                if (apps == null)
                    continue;

                // Each application costs one appcmd call to resolve its folder. Unresolved folders
                // reach the marker check as null.
                var matches = apps
                    .Select(app => (app, physicalPath: GetAppPhysicalPath(app.Path)))
                    .Where(x => LorrilioApiMarker.IsLorrilioApiDirectory(x.physicalPath))
                    .Select(x => (x.app, x.physicalPath, appsettingsPath: ExistingAppsettingsPath(x.physicalPath)))
                    .ToList();

                foreach (var m in matches)
                {
                    // One record per port: a site bound to 80 and 443 with one marked application
                    // yields two records that share a path and pool.
                    foreach (var port in ports)
                    {
                        result.Add(new IisInstallation(
                            Port: port,
                            SiteName: site.Name,
                            AppPath: m.app.Path,
                            AppPoolName: m.app.AppPool,
                            IsDedicatedSite: apps.Count == 1 && IsRootApp(m.app.Path, site.Name),
                            PhysicalPath: m.physicalPath,
                            AppsettingsPath: m.appsettingsPath,
                            IsLorrilioApi: true));
                    }
                }
            }
            return result;
        }
        catch
        {
            return Array.Empty<IisInstallation>();
        }
    }

    /// <summary>
    /// The first marked application on the port wins, scanning sites in listing order. Otherwise
    /// the first application found is returned, or null.
    /// </summary>
    private static IisInstallation? FindInSites(List<SiteInfo> sites, int port)
    {
        IisInstallation? fallback = null;
        foreach (var site in sites.Where(s => s.Ports.Contains(port)))
        {
            // Passing withCertificate:true adds one appcmd /config call per matching site.
            foreach (var candidate in DescribeSiteApps(site, port, withCertificate: true))
            {
                // Lorrilio API inštalácia na porte má prednosť, inak sa berie prvá nájdená aplikácia.
                if (candidate.IsLorrilioApi)
                    return candidate;
                fallback ??= candidate;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Returns an empty list when the listing fails or the site has no applications. The
    /// certificate is looked up once and shared by every record of the site.
    /// </summary>
    private static List<IisInstallation> DescribeSiteApps(SiteInfo site, int port, bool withCertificate)
    {
        var result = new List<IisInstallation>();
        var apps = ListApps(site.Name);
        if (apps == null || apps.Count == 0)
            return result;

        var certificate = withCertificate ? FindBindingCertificate(site.Name, port) : null;
        foreach (var app in apps)
        {
            var physicalPath = GetAppPhysicalPath(app.Path);
            var appsettingsPath = ExistingAppsettingsPath(physicalPath);
            result.Add(new IisInstallation(
                Port: port,
                SiteName: site.Name,
                AppPath: app.Path,
                AppPoolName: app.AppPool,
                IsDedicatedSite: apps.Count == 1 && IsRootApp(app.Path, site.Name),
                PhysicalPath: physicalPath,
                AppsettingsPath: appsettingsPath,
                IsLorrilioApi: LorrilioApiMarker.IsLorrilioApiDirectory(physicalPath),
                Certificate: certificate));
        }
        return result;
    }

    /// <summary>
    /// Builds a record with fixed site, app and pool names, but only if the legacy file's
    /// configured port equals the requested one. A null configured port never matches.
    /// </summary>
    private static IisInstallation? FindLegacyInstallation(int port)
    {
        if (!File.Exists(LegacyAppsettingsPath))
            return null;

        int? configuredPort = WindowsServiceDetectionService.ReadPortFromAppsettings(LegacyAppsettingsPath);
        if (configuredPort != port)
            return null;

        var physicalPath = Path.GetDirectoryName(LegacyAppsettingsPath)!;
        return new IisInstallation(
            Port: port,
            SiteName: "LorrilioAPI",
            AppPath: "LorrilioAPI/",
            AppPoolName: "LorrilioAPIPool",
            IsDedicatedSite: true,
            PhysicalPath: physicalPath,
            AppsettingsPath: LegacyAppsettingsPath,
            IsLorrilioApi: LorrilioApiMarker.IsLorrilioApiDirectory(physicalPath));
    }

    /// <summary>
    /// Certifikát HTTPS väzby stránky na danom porte (podľa certificateHash v konfigurácii IIS).
    /// </summary>
    private static IisCertificate? FindBindingCertificate(string siteName, int port)
    {
        // The /config output is the site's XML, which holds the binding elements parsed below.
        var (exit, output) = RunAppcmd($"list site \"{siteName}\" /config");
        if (exit != 0 || string.IsNullOrWhiteSpace(output))
            return null;

        // Matches each binding start tag, with or without a self-closing slash; child content is
        // not needed.
        foreach (Match match in Regex.Matches(output, @"<binding\b[^>]*?/?>"))
        {
            var element = match.Value;
            if (!string.Equals(GetXmlAttribute(element, "protocol"), "https", StringComparison.OrdinalIgnoreCase))
                continue;
            if (BindingPort(GetXmlAttribute(element, "bindingInformation")) != port)
                continue;

            // Strips every non-hex character, e.g. spaces, so the value can serve as a thumbprint.
            // A binding with no hash is skipped.
            var thumbprint = Regex.Replace(GetXmlAttribute(element, "certificateHash") ?? string.Empty, @"[^0-9A-Fa-f]", "");
            if (thumbprint.Length == 0)
                continue;

            var storeName = NormalizeStoreName(GetXmlAttribute(element, "certificateStoreName"));
            // The first https binding on the port that carries a hash decides the result; later
            // ones are ignored.
            return ResolveCertificate(thumbprint.ToUpperInvariant(), storeName);
        }
        return null;
    }

    /// <summary>
    /// Never returns null. A certificate missing from the store, or any store error, yields a
    /// record that keeps the thumbprint and store name, with a null Subject and both flags false.
    /// </summary>
    private static IisCertificate ResolveCertificate(string thumbprint, string storeName)
    {
        try
        {
            using var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            // false = aj neplatný/vypršaný certifikát s rovnakým odtlačkom (overuje sa zvlášť).
            var certificate = store.Certificates
                .Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false)
                .FirstOrDefault();
            if (certificate == null)
                return new IisCertificate(thumbprint, storeName, Subject: null, HasPrivateKey: false, IsTrustedForSsl: false);

            return new IisCertificate(thumbprint, storeName,
                Subject: certificate.GetNameInfo(X509NameType.SimpleName, false),
                HasPrivateKey: certificate.HasPrivateKey,
                IsTrustedForSsl: IsTrustedForSsl(certificate));
        }
        catch
        {
            return new IisCertificate(thumbprint, storeName, Subject: null, HasPrivateKey: false, IsTrustedForSsl: false);
        }
    }

    /// <summary>
    /// Overí reťaz certifikátu (platnosť, dôvera) BEZ online kontroly odvolania.
    /// </summary>
    private static bool IsTrustedForSsl(X509Certificate2 certificate)
    {
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Build returns false rather than throwing for an untrusted root or an expired
            // certificate; exceptions are also mapped to false below.
            return chain.Build(certificate);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>IIS môže mať názov store uvedený napr. ako "MY" alebo "WebHosting".</summary>
    private static string NormalizeStoreName(string? iisStoreName)
    {
        // Blank input and "MY" in any case both map to "My"; other names are only trimmed, e.g. "
        // WebHosting " becomes "WebHosting".
        if (string.IsNullOrWhiteSpace(iisStoreName))
            return StoreName.My.ToString();
        return string.Equals(iisStoreName, "MY", StringComparison.OrdinalIgnoreCase) ? StoreName.My.ToString() : iisStoreName.Trim();
    }

    private static int? BindingPort(string? bindingInformation)
    {
        if (string.IsNullOrWhiteSpace(bindingInformation))
            return null;
        // Expects ip:port:host, e.g. "*:443:" splits to ["*","443",""] and gives 443. A missing or
        // non-numeric second part gives null.
        var parts = bindingInformation.Split(':');
        return parts.Length >= 2 && int.TryParse(parts[1], out var port) ? port : null;
    }

    private static string? GetXmlAttribute(string element, string attributeName)
    {
        // Reads only double-quoted values, and the word boundary stops a name from matching inside
        // a longer attribute name.
        var m = Regex.Match(element, @"\b" + Regex.Escape(attributeName) + @"\s*=\s*""(?<v>[^""]*)""");
        return m.Success ? m.Groups["v"].Value : null;
    }

    /// <summary>
    /// Null in, or no appsettings.json in the folder, yields null, so the record's path is set only
    /// for a file that exists.
    /// </summary>
    private static string? ExistingAppsettingsPath(string? physicalPath)
    {
        if (physicalPath == null)
            return null;
        var path = Path.Combine(physicalPath, AppsettingsFileName);
        return File.Exists(path) ? path : null;
    }

    // ---------------------------------------------------------------- appcmd helpers

    private static List<SiteInfo>? ListSites()
    {
        var (exit, output) = RunAppcmd("list sites");
        if (exit != 0)
            return null;

        var result = new List<SiteInfo>();
        foreach (var line in output.Split('\n'))
        {
            var match = Regex.Match(line.Trim(), @"^SITE\s+""(?<name>[^""]+)""\s*\((?<props>.*)\)$");
            if (!match.Success)
                continue;

            var name = match.Groups["name"].Value;
            var props = match.Groups["props"].Value;
            // The lazy group stops at ",state:", or at the end when no state follows.
            var bindingsMatch = Regex.Match(props, @"bindings:(?<b>.*?)(?:,state:|$)");
            var ports = bindingsMatch.Success
                ? ParseBindingPorts(bindingsMatch.Groups["b"].Value).Distinct().ToList()
                : new List<int>();
            result.Add(new SiteInfo(name, ports));
        }
        return result;
    }

    private static IEnumerable<int> ParseBindingPorts(string bindings)
    {
        foreach (var binding in bindings.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // format: protocol/ip:port:host
            var slash = binding.IndexOf('/');
            var colonParts = (slash >= 0 ? binding.Substring(slash + 1) : binding).Split(':');
            if (colonParts.Length >= 2 && int.TryParse(colonParts[1], out int port))
                yield return port;
        }
    }

    private static List<AppInfo>? ListApps(string siteName)
    {
        var (exit, output) = RunAppcmd($"list apps /site.name:\"{siteName}\"");
        if (exit != 0)
            return null;

        var result = new List<AppInfo>();
        foreach (var line in output.Split('\n'))
        {
            // Expected lines look like APP "Site/" (applicationPool:Pool); an empty pool is stored
            // as null.
            var match = Regex.Match(line.Trim(), @"^APP\s+""(?<path>[^""]+)""\s*\(applicationPool:(?<pool>[^)]*)\)$");
            if (!match.Success)
                continue;
            var pool = match.Groups["pool"].Value.Trim();
            result.Add(new AppInfo(match.Groups["path"].Value, string.IsNullOrEmpty(pool) ? null : pool));
        }
        return result;
    }

    private static string? GetAppPhysicalPath(string appPath)
    {
        // The vdir name needs a trailing slash, so "Site" becomes "Site/".
        var vdirPath = appPath.EndsWith('/') ? appPath : appPath + "/";
        // The exit code is ignored. Empty output, or a folder that does not exist after expanding
        // environment variables, yields null.
        var (_, output) = RunAppcmd($"list vdir \"{vdirPath}\" /text:physicalPath");

        var path = output.Trim();
        if (string.IsNullOrEmpty(path))
            return null;

        // Only the first output line is used.
        path = Environment.ExpandEnvironmentVariables(path.Split('\n')[0].Trim());
        return Directory.Exists(path) ? path : null;
    }

    private static bool IsRootApp(string appPath, string siteName)
    {
        // A root application lists as "SiteName/". Trimming the slash and comparing without case
        // therefore identifies it.
        var normalized = appPath.TrimEnd('/');
        return string.Equals(normalized, siteName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Počet aplikácií používajúcich pool. Vráti -1, keď sa to nepodarilo overiť
    /// (appcmd/IIS zlyhalo) – volajúci NIKDY nemá pool zastaviť/zmazať pri neistote.
    /// </summary>
    private static async Task<int> CountAppsUsingPoolAsync(string appPoolName)
    {
        var (exit, output) = await RunAppcmdAsync($"list apps /apppool.name:\"{appPoolName}\"");
        if (exit != 0)
            return -1;
        // Counts only lines starting with "APP ", so blank lines and other text are ignored.
        return output.Split('\n').Count(line => line.TrimStart().StartsWith("APP ", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// icacls vie skončiť s kódom 0 aj keď zlyhal – spočítané chyby sú uvedené
    /// v jeho výpise ("Failed processing N files"), nie v exit kóde.
    /// </summary>
    internal static bool IcaclsFailed(string output)
    {
        // Returns true for empty output, a positive failed count, or a success count of 0. E.g.
        // "Successfully processed 1 files; Failed processing 0 files" returns false. Non-empty
        // text matching neither pattern also returns false.
        if (string.IsNullOrWhiteSpace(output))
            return true; // nepotvrdené – radšej varovanie

        var failedMatch = Regex.Match(output, @"Failed processing (\d+) files");
        if (failedMatch.Success && int.TryParse(failedMatch.Groups[1].Value, out int failedCount) && failedCount > 0)
            return true;

        // 0 úspešne spracovaných súborov je nepotvrdený výsledok.
        var okMatch = Regex.Match(output, @"Successfully processed (\d+) files");
        return okMatch.Success && int.TryParse(okMatch.Groups[1].Value, out int okCount) && okCount == 0;
    }

    /// <summary>
    /// Obmedzí zálohovací adresár – záloha obsahuje heslo k databáze (Password
    /// z connection stringu aj DLPassword). Výsledok icacls sa overuje a pri zlyhaní
    /// sa vypíše varovanie.
    /// </summary>
    private static void RestrictToAdministrators(string directory, Action<string>? log)
    {
        // Every failure path below only warns through the log; nothing is thrown to the backup
        // caller.
        void Warn(string reason) => log?.Invoke(
            $"Oprávnenia zálohovacieho adresára '{directory}' sa nepodarilo obmedziť ({reason}). " +
            "Záloha obsahuje heslo k databáze a môže byť čitateľná aj pre ostatných používateľov tohto počítača.");

        try
        {
            var currentSid = WindowsIdentity.GetCurrent().User?.Value;
            // When the current user has no SID, the grant is left out and only the two fixed SIDs
            // receive full control.
            var grantCurrentUser = currentSid == null ? string.Empty : $" /grant *{currentSid}:(OI)(CI)F";

            var psi = new ProcessStartInfo
            {
                FileName = "icacls",
                Arguments = $"\"{directory}\" /inheritance:r /grant *S-1-5-18:(OI)(CI)F /grant *S-1-5-32-544:(OI)(CI)F{grantCurrentUser} /Q /C",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                Warn("icacls sa nepodarilo spustiť");
                return;
            }
            // Both streams are read to the end before the 10-second wait, so that limit only
            // covers the exit after output has closed.
            var output = proc.StandardOutput.ReadToEnd().Trim();
            var stderr = proc.StandardError.ReadToEnd().Trim();
            if (!proc.WaitForExit(10000))
            {
                Warn("icacls neskončil do 10 s");
                return;
            }
            // A non-zero exit code reports stderr when present, otherwise stdout. A zero exit code
            // is still checked against the output.
            if (proc.ExitCode != 0)
                Warn($"icacls skončil s kódom {proc.ExitCode}: {(stderr.Length > 0 ? stderr : output)}");
            else if (IcaclsFailed(output))
                Warn("icacls neprepisal oprávnenia: " + output.ReplaceLineEndings(" "));
        }
        catch (Exception ex)
        {
            Warn(ex.Message);
        }
    }

    private static string? ExtractFromConnectionString(string connectionString, string key)
    {
        return Helper.ValueFromConnectionString(connectionString, key);
    }

    /// <summary>
    /// Returns -1 when the process cannot start, throws, or runs past 30 seconds. On a timeout,
    /// whatever output was read so far is kept.
    /// </summary>
    private static (int exitCode, string output) RunAppcmd(string arguments)
    {
        try
        {
            using var process = Process.Start(AppcmdStartInfo(arguments));
            if (process == null)
                return (-1, string.Empty);
            string output = process.StandardOutput.ReadToEnd();
            if (!process.WaitForExit(30000))
                return (-1, output);
            return (process.ExitCode, output);
        }
        catch
        {
            return (-1, string.Empty);
        }
    }

    /// <summary>
    /// Same contract as RunAppcmd, except that it waits for exit without a time limit.
    /// </summary>
    private static async Task<(int exitCode, string output)> RunAppcmdAsync(string arguments)
    {
        try
        {
            using var process = Process.Start(AppcmdStartInfo(arguments));
            if (process == null)
                return (-1, string.Empty);
            string output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (process.ExitCode, output);
        }
        catch
        {
            return (-1, string.Empty);
        }
    }

    /// <summary>
    /// Shared by both appcmd runners, so both read redirected standard output from a hidden
    /// process.
    /// </summary>
    private static ProcessStartInfo AppcmdStartInfo(string arguments) => new()
    {
        FileName = AppcmdPath,
        Arguments = arguments,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        UseShellExecute = false,
        CreateNoWindow = true,
    };

    /// <summary>
    /// The exit code is not inspected. A failing command shows up only through its standard output
    /// or a logged exception, and a process that cannot start is silently ignored.
    /// </summary>
    private static async Task RunAsync(string fileName, string arguments, Action<string>? log)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null)
                return;
            string output = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            if (!string.IsNullOrWhiteSpace(output))
                log?.Invoke(output.Trim());
        }
        catch (Exception ex)
        {
            log?.Invoke($"Warning: {ex.Message}");
        }
    }

    /// <summary>
    /// Certificate is set only on the port-lookup path through DescribeSiteApps; the other builders
    /// leave it null.
    /// </summary>
    public sealed record IisInstallation(
        int Port,
        string SiteName,
        string AppPath,
        string? AppPoolName,
        bool IsDedicatedSite,
        string? PhysicalPath,
        string? AppsettingsPath,
        bool IsLorrilioApi,
        IisCertificate? Certificate = null);

    /// <summary>
    /// Thumbprint holds uppercase hex digits only. Subject is null when no certificate with that
    /// thumbprint was found in the store.
    /// </summary>
    public sealed record IisCertificate(
        string Thumbprint,
        string StoreName,
        string? Subject,
        bool HasPrivateKey,
        bool IsTrustedForSsl);

    /// <summary>
    /// Záloha appsettings.json pred jeho aktualizáciou (zašifrovaný zip keď je heslo k DB známe,
    /// inak kópia .json – v appsettings je plaintext heslo).
    /// </summary>
    public sealed record AppsettingsBackup(string Path, bool IsEncrypted);

    /// <summary>
    /// Ports are already de-duplicated by ListSites.
    /// </summary>
    private sealed record SiteInfo(string Name, IReadOnlyList<int> Ports);

    /// <summary>
    /// AppPool is null when the listing showed an empty pool name.
    /// </summary>
    private sealed record AppInfo(string Path, string? AppPool);
}
