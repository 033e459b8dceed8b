/*
 * Builds small zip archives in a temporary folder and checks two methods. LocalPackages.Find picks
 * the API and Instant Client archives from a folder or reports a localized problem. ReadApiVersion
 * reads the API's version from its archive. Archives are told apart by their entries, not by file
 * name or extension case. Without the exe, without the deps file, with a differently named exe, or
 * with unreadable deps JSON, no version comes out.
 */
using System.IO.Compression;
using LanteRix.Resources;
using LanteRix.Services;
using Xunit;

namespace LanteRix.Tests;

/// <summary>
/// Archives from a package folder: the one API and the one Instant Client archive, or what is wrong,
/// and the API's version read from its archive.
/// </summary>
public sealed class LocalPackagesTests : IDisposable
{
    /// <summary>
    /// Only the project library matching the exe's name counts. Its "-beta" suffix is dropped,
    /// giving 26.9.1, and the package library is ignored.
    /// </summary>
    private const string Deps = """{ "libraries": { "Oracle.ManagedDataAccess.Core/23.26.400": { "type": "package" }, "LorrilioApi/26.9.1-beta": { "type": "project" } } }""";

    private readonly string _dir = Directory.CreateTempSubdirectory("lanterix-packages-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Zip(string name, params string[] entries)
    {
        var path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            // An entry is "name=content" or a bare name holding "x". The split limit of 2 keeps
            // any "=" inside JSON content.
            var (entryName, content) = entry.Split('=', 2) is [var n, var c] ? (n, c) : (entry, "x");
            using var writer = new StreamWriter(zip.CreateEntry(entryName).Open());
            writer.Write(content);
        }

        return path;
    }

    private static string Text(string key, params object[] args) => string.Format(LocalizationManager.Instance[key], args);

    [Fact]
    public void FindsTheOneApiAndTheOneInstantClient()
    {
        var api = Zip("LorrilioApi.ZIP", "Api/Windows/LorrilioApi.exe");
        var client = Zip("ic.zip", "Windows/instantclient_23_9/sqlplus.exe");
        Zip("other.zip", "readme.txt");
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "x");

        // other.zip and notes.txt are passed over, and no problem is reported.
        Assert.Equal(new LocalPackages.Packages(api, client, null), LocalPackages.Find(_dir));
    }

    [Theory]
    [InlineData("none")]
    [InlineData("several")]
    [InlineData("unreadable")]
    [InlineData("missing folder")]
    public void SaysWhatIsWrong(string trouble)
    {
        // Every case has a valid Instant Client archive, so each problem concerns the API archive
        // or the folder.
        Zip("ic.zip", "Windows/sqlplus.exe");
        var dir = _dir;
        string expected;
        switch (trouble)
        {
            case "none":
                expected = Text("Package_NoArchive", _dir, "LORRILIO API", "Api/Windows");
                break;
            case "several":
                Zip("a.zip", "Api/Windows/a.exe");
                Zip("b.zip", "Api/Windows/b.exe");
                // The message lists the clashing archives by name, comma-separated.
                expected = Text("Package_SeveralArchives", _dir, "LORRILIO API", "a.zip, b.zip");
                break;
            case "unreadable":
                Zip("a.zip", "Api/Windows/a.exe");
                var broken = Path.Combine(_dir, "broken.zip");
                // A file that starts like a zip but is cut off makes Find report
                // ArchiveIntegrity's text for it, even though a valid API archive is present.
                File.WriteAllText(broken, "PK but cut off");
                expected = ArchiveIntegrity.Verify(broken).Problem!;
                break;
            default:
                dir = Path.Combine(_dir, "missing");
                expected = Text("Package_DirNotFound", dir);
                break;
        }

        var found = LocalPackages.Find(dir);

        Assert.Equal(expected, found.Problem);
        // With a problem, Api is an empty string, not null.
        Assert.Equal("", found.Api);
    }

    [Theory]
    [InlineData("26.9.1", "Api/Windows/LorrilioApi.exe", "Api/Windows/LorrilioApi.runtimeconfig.json", "Api/Windows/LorrilioApi.deps.json=" + Deps)]
    [InlineData(null, "Api/Windows/LorrilioApi.runtimeconfig.json", "Api/Windows/LorrilioApi.deps.json=" + Deps)]
    [InlineData(null, "Api/Windows/LorrilioApi.exe", "Api/Windows/LorrilioApi.runtimeconfig.json")]
    [InlineData(null, "Api/Windows/Other.exe", "Api/Windows/Other.runtimeconfig.json", "Api/Windows/Other.deps.json=" + Deps)]
    [InlineData(null, "Api/Windows/LorrilioApi.exe", "Api/Windows/LorrilioApi.runtimeconfig.json", "Api/Windows/LorrilioApi.deps.json={ not json")]
    public void ApiVersionComesFromTheEntryAssemblysProject(string? expected, params string[] entries)
    {
        Assert.Equal(expected is null ? null : Version.Parse(expected), LocalPackages.ReadApiVersion(Zip("api.zip", entries)));
    }

    [Fact]
    public void UnreadableArchiveHasNoVersion()
    {
        var path = Path.Combine(_dir, "api.zip");
        File.WriteAllText(path, "not a zip");

        // Content that is not a zip gives null instead of an exception.
        Assert.Null(LocalPackages.ReadApiVersion(path));
    }
}
