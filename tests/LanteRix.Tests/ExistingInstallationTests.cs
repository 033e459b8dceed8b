/*
 * Reads the configurations of installations already on the machine. Each test writes hand-made
 * appsettings.json and runtimeconfig files into a temp folder, then checks what
 * IisDetectionService, WindowsServiceDetectionService, MetricsService and LorrilioApiMarker take
 * from them and what they return for broken JSON. The tests also cover which port, folder or
 * backup is derived. The backup test writes into a machine-wide folder under CommonApplicationData
 * and removes only what it added. The last test pins the results when no Windows installation is
 * found.
 */
using ICSharpCode.SharpZipLib.Zip;
using LanteRix.Services;

namespace LanteRix.Tests;

/// <summary>Existing installations: their settings, folder, port and backup, and detection without Windows' tools.</summary>
public sealed class ExistingInstallationTests : IDisposable
{
    /// <summary>
    /// A fresh folder per test instance, deleted with its contents on Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("lanterix-existing-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Write(string name, string content)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public void SettingsOfAnInstallationFoundAreReadAsTheDetectionTakesThem()
    {
        var path = Write("appsettings.json", """
            { "SpinConnections": { "ConnectionString": "UserID=API_USER;Password=tajne;Data Source=x", "userId": "12", "defaultMandantId": 3 },
              "SystemMaintenance": { "Database": "PROD", "DLPassword": "dl",
                "SpinDatabaseUpdate": { "SummaryMailRecipients": [ { "Email": "a@x.sk; b@x.sk" }, { "Email": "A@x.sk" }, { "Name": "bez adresy" } ] } },
              "ServerAgent": { "ApiKey": "key", "Urls": "https://agent" } }
            """);

        // User and password come from the connection string, the other two values from
        // SystemMaintenance.
        Assert.Equal(("API_USER", "tajne", "dl", "PROD"), IisDetectionService.ReadPasswordsFromAppsettings(path));
        // userId is a JSON string and defaultMandantId a number, yet both come back as long.
        Assert.Equal(("PROD", 3L, 12L, "a@x.sk; b@x.sk"), WindowsServiceDetectionService.ReadSettingsFromAppsettings(path));
        Assert.Equal(("key", "https://agent"), MetricsService.DetectExistingServerAgent(path));
    }

    [Fact]
    public void UnreadableConfigurationGivesNothingAndSaysWhy()
    {
        // Truncated JSON, so parsing fails in every reader.
        var path = Write("appsettings.json", "{ \"SpinConnections\": ");
        var log = new List<string>();

        Assert.Equal((null, null, null, null), IisDetectionService.ReadPasswordsFromAppsettings(path, log.Add));
        // Only this reader takes a log, and it writes a single line naming the file.
        Assert.Contains(path, Assert.Single(log));
        Assert.Equal((null, null, null, null), WindowsServiceDetectionService.ReadSettingsFromAppsettings(path));
        Assert.Equal((null, null), MetricsService.DetectExistingServerAgent(path));
        Assert.Null(WindowsServiceDetectionService.ReadPortFromAppsettings(path));
    }

    /// <summary>
    /// Rows: the LorrilioApi runtimeconfig name alone is enough; another runtimeconfig needs an
    /// appsettings.json whose SpinConnections is an object, read despite a comment and a trailing
    /// comma; a string SpinConnections, or appsettings.json with no runtimeconfig, is not an API
    /// folder.
    /// </summary>
    [Theory]
    [InlineData(true, "LorrilioApi.runtimeconfig.json")]
    [InlineData(true, "Host.runtimeconfig.json", """{ /* API */ "SpinConnections": {}, }""")]
    [InlineData(false, "Host.runtimeconfig.json", """{ "SpinConnections": "x" }""")]
    [InlineData(false, null, """{ "SpinConnections": {} }""")]
    public void ApiFolderIsRecognisedByItsContent(bool isApi, string? runtimeConfig, string? appsettings = null)
    {
        if (runtimeConfig is not null)
            Write(runtimeConfig, "{}");
        if (appsettings is not null)
            Write("appsettings.json", appsettings);


        Assert.Equal(isApi, LorrilioApiMarker.IsLorrilioApiDirectory(_dir));
    }

    /// <summary>
    /// Rows: a URL without a port is skipped; 70000 is past TCP's highest port, 65535, and the
    /// expected port is Kestrel's Http 5001; an endpoint without Url gives way to the Https one; no
    /// port anywhere gives null.
    /// </summary>
    [Theory]
    [InlineData(5443, """{ "Urls": "http://localhost; https://[::]:5443/api" }""")]
    [InlineData(5001, """{ "Urls": "http://*:70000", "Kestrel": { "Endpoints": { "Http": { "Url": "http://*:5001" } } } }""")]
    [InlineData(7443, """{ "Kestrel": { "Endpoints": { "Http": { "Protocols": "Http1" }, "Https": { "Url": "https://*:7443" } } } }""")]
    [InlineData(null, """{ "Urls": "http://localhost" }""")]
    public void InstallationIsMatchedToThePortItsConfigurationListensOn(int? port, string json)
    {
        Assert.Equal(port, WindowsServiceDetectionService.ReadPortFromAppsettings(Write("appsettings.json", json)));
    }

    [Theory]
    [InlineData(8871, "heslo")]
    [InlineData(8872, null)]
    public void ConfigurationIsBackedUpEncryptedWhenTheUpdatePasswordIsKnown(int port, string? password)
    {
        const string content = """{ "SystemMaintenance": { "DLPassword": "heslo" } }""";
        var source = Write("appsettings.json", content);
        // The backup folder lies outside the test's temp folder, so the finally block has to clean
        // it up.
        var backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Syvafen", "LanteRix", "Backup");
        // Remembered so the folder is deleted only if this test created it and left it empty.
        var backupDirExisted = Directory.Exists(backupDir);
        var log = new List<string>();

        var backup = IisDetectionService.BackupAppsettings(source, port, password, log.Add);
        try
        {
            // Each row's port goes into the backup's file name under the backup folder.
            Assert.StartsWith(Path.Combine(backupDir, $"appsettings-iis-{port}-"), backup!.Path);
            Assert.Equal(password is not null, backup.IsEncrypted);
            Assert.Contains(log, line => line.Contains("sa nepodarilo obmedziť")); // off Windows the folder stays open
            if (password is null)
            {
                Assert.Equal(content, File.ReadAllText(backup.Path));
                Assert.Contains(log, line => line.Contains("nezašifrovaná"));
                return;
            }

            // With a password the backup is a zip whose entry must open with that password, use
            // 256-bit AES and hold the original text.
            using var zip = new ZipFile(backup.Path) { Password = password };
            var entry = zip.GetEntry("appsettings.json");
            Assert.Equal(256, entry.AESKeySize);
            Assert.Equal(content, new StreamReader(zip.GetInputStream(entry)).ReadToEnd());
            zip.Password = "iné";
            // A wrong password must fail as soon as the entry is read.
            Assert.ThrowsAny<Exception>(() => zip.GetInputStream(entry).ReadByte());
        }
        finally
        {
            if (backup is not null)
                File.Delete(backup.Path);
            if (!backupDirExisted && Directory.Exists(backupDir) && !Directory.EnumerateFileSystemEntries(backupDir).Any())
                Directory.Delete(backupDir);
        }
    }

    /// <summary>
    /// Only a summary with zero failures and at least one file processed counts as restricted;
    /// empty output, any failure or nothing processed counts as failed.
    /// </summary>
    [Theory]
    [InlineData("", true)]
    [InlineData("Successfully processed 1 files; Failed processing 0 files", false)]
    [InlineData("Successfully processed 0 files; Failed processing 1 files", true)]
    [InlineData("Successfully processed 0 files; Failed processing 0 files", true)]
    public void BackupFolderCountsAsRestrictedOnlyWhenIcaclsConfirmsIt(string output, bool failed)
    {
        Assert.Equal(failed, IisDetectionService.IcaclsFailed(output));
    }

    [Fact]
    public void WithoutWindowsToolsNothingIsDetected()
    {
        // With no installation found, lookups give null or empty, and ResolveServiceName falls
        // back to BaseServiceName unchanged.
        Assert.Null(IisDetectionService.FindInstallationByPort(8888));
        Assert.Empty(IisDetectionService.FindAllLorrilioApiInstallations());
        Assert.Empty(WindowsServiceDetectionService.FindAllInstallations());
        Assert.Null(WindowsServiceDetectionService.FindByPort(8888));
        Assert.Equal(WindowsServiceDetectionService.BaseServiceName, WindowsServiceDetectionService.ResolveServiceName(8888));
    }
}
