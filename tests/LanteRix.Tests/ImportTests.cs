/*
 * Exercises AppsettingsImportService.Load and AppsettingsCarryOver against appsettings.json files
 * written into a fresh temporary folder that Dispose deletes. Load either yields an
 * ImportedSettings record, compared as a whole, or fails with a localized message formatted with
 * the path. The carry-over test reads an old file's sections, extracts its secrets, applies the
 * rest onto the embedded full template and then adds the required API modules, in that order.
 * Property names vary in case across the inputs, so the expectations also show that lookups ignore
 * case.
 */
using System.Text.Json.Nodes;
using LanteRix.Resources;
using LanteRix.Services;

namespace LanteRix.Tests;

/// <summary>Import of an existing appsettings.json: the settings filled in from it, the sections carried on.</summary>
public sealed class ImportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder and never sees
    /// another test's files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lanterix-import-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string content, string name = "appsettings.json")
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Fails the test right here unless Load produced an ImportedSettings, so a failed load is not
    /// mistaken for empty settings later.
    /// </summary>
    private AppsettingsImportService.ImportedSettings Import(string json)
        => Assert.IsType<AppsettingsImportService.ImportedSettings>(AppsettingsImportService.Load(Write(json)).Settings);

    [Fact]
    public void ImportTakesTheSettingsOfAnExistingConfiguration()
    {
        var settings = Import("""
            { "Urls": "http://*:5000",
              "spinConnections": { "ConnectionString": "User Id=API;Password=tajne;Data Source=TEST", "userId": 7, "defaultMandantId": "2" },
              "SystemMaintenance": { "DLPassword": "dl",
                "SpinDatabaseUpdate": { "SummaryMailRecipients": [ { "email": "Ján Novák <jan@x.sk>, b@x.sk" }, { "Email": "B@x.sk" }, "c@x.sk" ] } },
              "Proxy": { "Url": "proxy:3128", "Username": "jan" } }
            """);

        Assert.Equal(new AppsettingsImportService.ImportedSettings("API", "tajne", "dl", "TEST", 5000, false, null, null, null, null, null,
            2, 7, "Ján Novák <jan@x.sk>; b@x.sk", null, "proxy:3128", "jan", null), settings);
    }

    [Theory]
    [InlineData("missing.json", null, "Import_FileNotFound")]
    [InlineData("backup.ZIP", "PK", "Import_ZipNotSupported")]
    [InlineData("appsettings.json", "{ \"Urls\": ", "Import_InvalidJson")]
    [InlineData("appsettings.json", "[]", "Import_InvalidJson")]
    public void FileThatCannotBeImportedSaysWhy(string name, string? content, string key)
    {
        // A null content leaves the file absent. The other cases are an upper-case .ZIP name
        // holding only "PK", truncated JSON, and a top-level array, which is valid JSON but still
        // counts as Import_InvalidJson.
        var path = content is null ? Path.Combine(_dir, name) : Write(content, name);

        var result = AppsettingsImportService.Load(path);

        Assert.False(result.Success);
        // Each message is the localized text with the full path as its only argument.
        Assert.Equal(string.Format(LocalizationManager.Instance[key], path), result.Error);
    }

    [Theory]
    [InlineData("""{ "Urls": "https://*:5443", "Kestrel": { "Endpoints": { "Https": { "Url": "https://*:6000", "Certificate": { "Subject": "api.x.sk", "Store": "My", "Location": "LocalMachine" } } } } }""",
        5443, true, "api.x.sk")]
    [InlineData("""{ "Kestrel": { "Endpoints": { "Https": { "Url": "https://*:7443", "Certificate": { "Path": "api.pfx" } } } } }""", 7443, true, null)]
    [InlineData("""{ "SpinConnections": {} }""", null, null, null)]
    public void PortAndHttpsComeFromUrlsElseFromTheHttpsEndpoint(string json, int? port, bool? https, string? subject)
    {
        // Urls wins over the endpoint: 5443, not 6000, though the certificate subject still comes
        // from the endpoint. Without Urls, the endpoint's 7443 is used, and a file certificate
        // gives no subject. With neither, port and https stay null instead of defaulting.
        var settings = Import(json);

        Assert.Equal((port, https, subject), (settings.Port, settings.Https, settings.CertificateSubject));
    }

    [Theory]
    [InlineData("""{ "SpinConnections": { "ConnectionString": "USERID=API;DATA SOURCE=TEST" }, "SystemMaintenance": { "Database": "PROD" } }""", "API", "PROD")]
    [InlineData("""{ "SpinConnections": { "ConnectionString": "no connection string" } }""", null, null)]
    public void MaintenanceDatabaseGoesBeforeTheConnectionStringsOne(string json, string? user, string? dataSource)
    {
        // Upper-case USERID and DATA SOURCE keys are still recognised, and SystemMaintenance's
        // Database replaces the connection string's TEST. Text without key=value pairs leaves both
        // values null.
        var settings = Import(json);

        Assert.Equal((user, dataSource), (settings.ApiUsername, settings.DataSource));
    }

    [Fact]
    public void InstallCarriesWhatTheApiReadsAndKeepsWhatTheInstallerWrites()
    {
        var log = new List<string>();
        // Read reports through the callback. A line ending in ": Custom" is expected for the one
        // section that appears in none of Outcome's five lists.
        var sections = AppsettingsCarryOver.Read(Write("""
            { "Custom": { "A": 1 }, "Proxy": { "Url": "old" }, "Jira": { "SyncPassword": "j", "Url": "https://jira" },
              "SpinApi": { "EnabledModules": [ "SpinEshop", "Orders" ] },
              "SpinConnections": { "ConnectionString": "User Id=OLD", "userId": 99 },
              "SystemMaintenance": { "DLPassword": "old", "ServerAgent": { "ApiKey": "key", "Port": 1 } },
              "LdapAuth": { "ServiceUserPassword": "" } }
            """), log.Add);

        // The secrets are keyed by their colon-joined path. LdapAuth's empty ServiceUserPassword
        // is not among them.
        var secrets = AppsettingsCarryOver.ExtractSecrets(sections);
        // The target is the appsettings-full template, kept as bytes in the Strings resources.
        var target = JsonNode.Parse((byte[])Strings.ResourceManager.GetObject("appsettings-full")!)!.AsObject();
        var outcome = AppsettingsCarryOver.Apply(target, sections);
        var added = AppsettingsCarryOver.EnsureRequiredModules(target);

        Assert.Contains(log, line => line.EndsWith(": Custom"));
        Assert.Equal(new Dictionary<string, string> { ["SystemMaintenance:ServerAgent:ApiKey"] = "key", ["Jira:SyncPassword"] = "j" }, secrets);
        // strict: true makes Assert.Equivalent also fail on any member Outcome has beyond these
        // five lists. Only the ServerAgent part of SystemMaintenance is listed.
        Assert.Equivalent(new AppsettingsCarryOver.Outcome(["Jira", "LdapAuth"], ["SpinApi"], ["SystemMaintenance:ServerAgent"], ["SpinConnections"], ["Proxy"]),
            outcome, strict: true);
        // ServerAgent arrives with its Port but without ApiKey, which went to the secrets above.
        Assert.Equal("""{"Port":1}""", target["SystemMaintenance"]!["ServerAgent"]!.ToJsonString());
        Assert.Equal(["SpinUpdater"], added);
        // SpinUpdater is appended after the carried modules, which keep their order.
        // EnsureRequiredModules returns only what it added.
        Assert.Equal("""["SpinEshop","Orders","SpinUpdater"]""", target["SpinApi"]!["EnabledModules"]!.ToJsonString());
    }

    [Fact]
    public void EnabledModulesThatAreNoListAreKeptAsItsFirstEntry()
    {
        // Lower-case names still match. A single string becomes the first item of an array before
        // SpinUpdater is appended, and the original property names stay as written.
        var target = JsonProperties.Parse("""{ "spinApi": { "enabledModules": "spineshop" } }""")!.AsObject();

        Assert.Equal(["SpinUpdater"], AppsettingsCarryOver.EnsureRequiredModules(target));
        Assert.Equal("""{"spinApi":{"enabledModules":["spineshop","SpinUpdater"]}}""", target.ToJsonString());
    }
}
