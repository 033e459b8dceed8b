/*
 * Checks InstallDirectoryLayout's rules for an install folder: which entries inside it it treats
 * as foreign, and its IsInside containment test. Also checks InstantClientService.FindSqlPlus
 * choosing among versioned client folders. All files go under a GUID-named folder in the temp
 * path, created only by the tests that need it and removed by Dispose if it exists.
 */
using LanteRix.Resources;
using LanteRix.Services;
using Xunit;

namespace LanteRix.Tests;

/// <summary>
/// Where an installation may go, what in its folder belongs to it, and what may be deleted there.
/// </summary>
public sealed class InstallDirectoryLayoutTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "lanterix-layout-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir))
            Directory.Delete(_dir, true);
    }

    [Theory]
    [InlineData("", "Error_InstallDirRequired")]
    [InlineData("Lorrilio", "Error_InstallDirInvalid")]
    [InlineData("{temp}/a*b", "Error_InstallDirInvalid")]
    [InlineData("{root}", "Error_InstallDirDangerous")]
    [InlineData("{profile}", "Error_InstallDirDangerous")]
    [InlineData("{temp}/Lorrilio/LorrilioAPI", null)]
    public void InstallDirRules(string dir, string? expectedKey)
    {
        // InlineData takes only constants, so the placeholders are filled in here. {temp}/ becomes
        // the test folder, {root} the root of the temp path's drive, and {profile} the user's
        // profile folder.
        dir = dir
            .Replace("{temp}/", _dir + Path.DirectorySeparatorChar)
            .Replace("{root}", Path.GetPathRoot(Path.GetTempPath()))
            .Replace("{profile}", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        var expected = expectedKey is null
            ? null
            : string.Format(LocalizationManager.Instance[expectedKey], expectedKey.EndsWith("Dangerous") ? Path.GetFullPath(dir) : "");

        Assert.Equal(expected, InstallDirectoryLayout.WhyNotAnInstallDir(dir));
    }

    [Fact]
    public void ForeignIsWhatTheInstallerDoesNotOwn()
    {
        // Api and logs count as the installer's own. The foreign entries, both a folder and a
        // file, are expected in the order notes.txt, Other.
        Directory.CreateDirectory(Path.Combine(_dir, "Api"));
        Directory.CreateDirectory(Path.Combine(_dir, "logs"));
        Directory.CreateDirectory(Path.Combine(_dir, "Other"));
        File.WriteAllText(Path.Combine(_dir, "notes.txt"), "x");

        Assert.Equal(["notes.txt", "Other"], InstallDirectoryLayout.Foreign(_dir));
        // A folder that does not exist gives null rather than an empty list.
        Assert.Null(InstallDirectoryLayout.Foreign(Path.Combine(_dir, "missing")));
    }

    [Fact]
    public void TheHighestVersionedInstantClientFolderIsUsed()
    {
        // 23_10 must win over 23_9, which holds only if the numbers are compared as numbers: as
        // text, "23_9" sorts after "23_10".
        foreach (var version in new[] { "instantclient_23_9", "instantclient_23_10" })
        {
            Directory.CreateDirectory(Path.Combine(_dir, "InstantClient", version));
            File.WriteAllText(Path.Combine(_dir, "InstantClient", version, "sqlplus.exe"), "x");
        }

        Assert.Equal(Path.Combine(_dir, "InstantClient", "instantclient_23_10", "sqlplus.exe"), InstantClientService.FindSqlPlus(_dir));
    }

    [Theory]
    [InlineData("a/Api", true)]
    [InlineData("a/Api/../../b", false)]
    [InlineData("a", false)]
    [InlineData("ab", false)]
    public void OnlyWhatLiesBelowTheFolderIsInside(string dir, bool inside)
    {
        // a/Api/../../b resolves to b, outside a. "ab" begins with the text "a" but is not below
        // it. A folder does not count as inside itself.
        Assert.Equal(inside, InstallDirectoryLayout.IsInside(Path.Combine(_dir, dir), Path.Combine(_dir, "a")));
    }
}
