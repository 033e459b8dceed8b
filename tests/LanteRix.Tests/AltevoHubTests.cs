/*
 * Runs the installer's hub and licence calls end to end over HTTP on 127.0.0.1. The constructor
 * writes a whole zip, a copy cut to half its bytes and a catalog.json into a fresh temp folder. It
 * then starts two AltevoHubStandIn servers on that folder: one on this machine's clock and one ten
 * minutes ahead. InstallerService and AltevoHubService are pointed at either address,
 * LicenseService at an AlisStandIn or a dead port, and database reads at a data source where
 * nothing is expected to answer. xUnit builds a new instance per test, so each test gets its own
 * folder and ports, and Dispose stops both servers before deleting the folder.
 */
using System.IO.Compression;
using System.Text.Json;
using LanteRix.Models;
using LanteRix.Resources;
using LanteRix.Services;
using LanteRix.Stubs;
using Xunit;

namespace LanteRix.Tests;

/// <summary>
/// AltevoHUB and ALIS through their stand-ins on 127.0.0.1, joined where InstallerService joins them: versions,
/// dependencies, downloads, the hub's two refusals, the licence, and the installation code of a database that
/// cannot be reached.
/// </summary>
public sealed class AltevoHubTests : IDisposable
{
    /// <summary>
    /// The only installation the catalog lists; a correctly signed request with any other code
    /// still gets the 401 problem answer.
    /// </summary>
    private const string Code = "INST-1";
    /// <summary>
    /// Port 1 on loopback, so every database read in these tests is expected to fail rather than
    /// answer.
    /// </summary>
    private const string NoDatabase = "127.0.0.1:1/XE";

    private readonly string _folder = Directory.CreateTempSubdirectory("lanterix-hub-").FullName;
    private readonly AltevoHubStandIn _hub;
    private readonly AltevoHubStandIn _hubClockAhead;
    private readonly string _hubUrl;
    private readonly string _hubClockAheadUrl;
    private readonly InstallSettings _settings = new() { DataSource = NoDatabase, DLPassword = "x" };

    public AltevoHubTests()
    {
        var archive = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the ZipArchive is disposed, which is when
        // the archive's closing directory is written, so the bytes are complete only once both
        // usings have ended.
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("Api/LorrilioApi.dll").Open()))
            writer.Write(string.Concat(Enumerable.Range(0, 4000).Select(i => $"{i * 7919 % 10007};")));
        File.WriteAllBytes(Path.Combine(_folder, "api.zip"), archive.ToArray());
        // Keeps the first half of the zip's bytes, e.g. 1000 of 2000, so the archive's end is
        // lost; the hub still serves the file whole, which lets the download checks pass while
        // ArchiveIntegrity fails.
        File.WriteAllBytes(Path.Combine(_folder, "cut.zip"), archive.ToArray()[..(int)(archive.Length / 2)]);

        // Property names are camelCase to match catalog.json, which the hub reads with web JSON
        // defaults.
        object Version(int id, string module, string number, bool published, string? file = null, string? description = null) =>
            new { id, system = "SPIN", module, versionNumber = number, releaseDate = "2026-05-04", description, published, file };

        // Version 5 is the only unpublished one; version 1 depends on version 3 and on id 99,
        // which no catalog version has.
        File.WriteAllText(Path.Combine(_folder, "catalog.json"), JsonSerializer.Serialize(new
        {
            installations = new[] { Code },
            versions = new[]
            {
                Version(1, InstallerService.ApiModule, "26.6.3", true, "api.zip"),
                Version(2, InstallerService.ApiModule, "26.8.0", true, "cut.zip"),
                Version(3, InstallerService.InstantClientModule, "23.26.0", true, description: "Instant Client"),
                Version(4, "QASIDAAPI_INSTALLER", "1.2.0", true),
                Version(5, "QASIDAAPI_INSTALLER", "1.3.0", false)
            },
            dependencies = new[] { new { id = 1, versionId = 1, dependencyVersionId = 3 }, new { id = 2, versionId = 1, dependencyVersionId = 99 } }
        }));

        _hub = new AltevoHubStandIn(_folder);
        _hubUrl = _hub.Start();
        // Ten minutes is past the hub's five-minute SignatureValidity, so every signed request to
        // this hub is expected to be refused with 401.
        _hubClockAhead = new AltevoHubStandIn(_folder, TimeSpan.FromMinutes(10));
        _hubClockAheadUrl = _hubClockAhead.Start();
    }

    public void Dispose()
    {
        _hub.Stop();
        _hubClockAhead.Stop();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Binds a new InstallerService to an installation code and hub address, by default Code and
    /// the on-time hub.
    /// </summary>
    private InstallerService Installer(string code = Code, string? hubUrl = null)
    {
        var installer = new InstallerService();
        installer.InitAltevoHubService(code, hubUrl ?? _hubUrl);
        return installer;
    }

    /// <summary>
    /// With current 1.2.0 nothing published is newer, so IsLatest is true and NewerVersion null.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.2.0")] // the newest published one; 1.3.0 is not published
    [InlineData("1.2.0", null)]
    public async Task InstallerVersionIsTheNewestPublishedOne(string current, string? newer)
    {
        var check = await Installer().CheckInstallerVersionAsync(current, _settings, CancellationToken.None);

        Assert.Null(check.Error);
        Assert.Equal(newer is null, check.IsLatest);
        Assert.Equal(newer, check.NewerVersion);
    }

    [Fact]
    public async Task ApiVersionIsNotLookedForWithoutTheDatabasesVersion()
    {
        // The database's script release comes from Oracle, which cannot be had here: the check ends there.
        var check = await Installer().CheckApiVersionForDatabaseAsync(_settings, CancellationToken.None);

        // The hub would drop API versions of a release past the database's major.minor, e.g.
        // 26.8.0 for a database at 26.6, but without the database's version the installer never
        // asks.
        Assert.Null(check.Version);
        Assert.Null(check.DbVersion);
        Assert.Equal(LocalizationManager.Instance["License_DbVersion_NA"], check.Error);
    }

    [Fact]
    public async Task DependenciesAreNamedByModuleAndVersion()
    {
        // Dependency 3 is found and named by module, number and description; 99 is in no catalog
        // version and is named by its id alone, in the catalog's order.
        var dependencies = await Installer().DescribeApiDependenciesAsync(new AltevoHubVersion { Id = 1 }, CancellationToken.None);

        Assert.Null(dependencies.Error);
        Assert.Equal(new[] { "ORACLIENT 23.26.0 (Instant Client)", "ID 99" }, dependencies.Names);
    }

    [Theory]
    [InlineData(1, "api.zip", true)]
    [InlineData(2, "cut.zip", false)] // served whole, but the archive itself was cut short
    public async Task DownloadIsWrittenWholeAndCheckedAsAnArchive(int versionId, string file, bool whole)
    {
        // A subfolder the constructor does not create, so the download has to create it.
        var target = Path.Combine(_folder, "download", file);

        var outcome = await new AltevoHubService(_hubUrl, Code).DownloadVersionContentAsync(versionId, target, CancellationToken.None);

        Assert.True(outcome.Ok, outcome.Report);
        Assert.Equal(200, outcome.Status);
        // Served bytes, written bytes and the reported count all agree; only the archive check
        // tells the cut zip apart.
        Assert.Equal(File.ReadAllBytes(Path.Combine(_folder, file)), File.ReadAllBytes(target));
        Assert.Equal(new FileInfo(target).Length, outcome.Bytes);
        Assert.Equal(whole, ArchiveIntegrity.Verify(target).Ok);
    }

    [Fact]
    public async Task RefusedDownloadLeavesNoFile()
    {
        var target = Path.Combine(_folder, "refused.zip");

        // The clock-ahead hub refuses the signed time, so the 401 must leave no partial file
        // behind.
        var outcome = await new AltevoHubService(_hubClockAheadUrl, Code).DownloadVersionContentAsync(1, target, CancellationToken.None);

        Assert.False(outcome.Ok);
        Assert.Equal(401, outcome.Status);
        Assert.False(string.IsNullOrWhiteSpace(outcome.Problem));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task RefusedSignatureAndUnknownInstallationAreToldApart()
    {
        var signature = await Installer(Code, _hubClockAheadUrl).CheckInstallerVersionAsync("1.0.0", _settings, CancellationToken.None);
        // The hub keys the HMAC with the installation code itself, so "NOBODY" signs validly,
        // passes the time and signature checks, and is refused only because the catalog does not
        // list it.
        var installation = await Installer("NOBODY").CheckInstallerVersionAsync("1.0.0", _settings, CancellationToken.None);

        // The hub's own words reach the operator: its reason for the signature, the traceId of the installation.
        Assert.Contains("Unauthorized: the request was signed at", signature.Error);
        Assert.DoesNotContain("traceId", signature.Error);
        // The problem answer carries a traceId and the signature refusal a message, so each error
        // shows which check failed.
        Assert.Contains("NOBODY", installation.Error);
        Assert.Contains("traceId", installation.Error);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task LicenceIsRefusedByTheServerAndWhenItCannotBeAsked(bool serverRuns)
    {
        using var alis = new AlisStandIn();
        // When serverRuns is false the AlisStandIn is never started and port 1 has no server, so
        // the check fails without an answer; only a refusal from a running server carries an
        // ExpiryReason.
        var url = serverRuns ? alis.Start() : "http://127.0.0.1:1";

        var licence = await LicenseService.CheckLicenseAsync(Code, url);

        Assert.False(licence.IsValid);
        Assert.False(string.IsNullOrWhiteSpace(licence.ErrorMessage));
        Assert.Equal(serverRuns, !string.IsNullOrWhiteSpace(licence.ExpiryReason));
    }

    [Theory]
    [InlineData(NoDatabase)]
    [InlineData(" ")]
    public async Task InstallationCodeOfADatabaseThatCannotBeReadIsAnError(string dataSource)
    {
        // A blank data source and an unreachable one both give a null code and an error text.
        var (installCode, error) = await LicenseService.GetInstallCodeFromDbAsync(dataSource, "x");

        Assert.Null(installCode);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }
}
