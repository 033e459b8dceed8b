/*
 * Checks pure rules used by the installer, each against fixed inputs. They cover switch parsing in
 * AdvancedMode, inserting an ACE into a service SDDL string and picking the failure out of a
 * service log. The rest cover deciding whether packages are loaded into the database and splitting
 * a SQL script into statements. The last test writes the first appsettings.json of an HTTPS
 * install to a temporary file and reads the JSON back.
 */
using System.Text.Json.Nodes;
using LanteRix.Models;
using LanteRix.Services;

namespace LanteRix.Tests;

/// <summary>
/// The rules the install rests on: the advanced switch, the service's SDDL, the service log's failure line,
/// whether the packages go into the database, and how a script is split into statements.
/// </summary>
public class InstallRulesTests
{
    /// <summary>
    /// The switch counts with a -, / or -- prefix, in any letter case and with surrounding spaces,
    /// but only as the exact word. EnabledBy is the trimmed switch, which is the last argument in
    /// these rows.
    /// </summary>
    [Theory]
    [InlineData(true, "-advanced")]
    [InlineData(true, "/ADVANCED")]
    [InlineData(true, "x", " --Advanced ")]
    [InlineData(false, "advanced")]
    [InlineData(false, "-advancedx")]
    [InlineData(false, "-")]
    public void AdvancedModeIsOnlyTheSwitch(bool on, params string[] arguments)
    {
        // AdvancedMode holds its state on the type, so each row sets it anew with ReadFrom before
        // reading IsOn.
        AdvancedMode.ReadFrom(arguments);

        Assert.Equal(on, AdvancedMode.IsOn);
        Assert.Equal(on ? arguments[^1].Trim() : null, AdvancedMode.EnabledBy);
    }

    /// <summary>
    /// The ACE is appended at the end of the D: part, before any S: part. A descriptor without D:
    /// gets one inserted after owner and group. Text that is not a descriptor, or is empty, yields
    /// null.
    /// </summary>
    [Theory]
    [InlineData("D:(A;;CCLC;;;SY)S:(AU;FA;CC;;;WD)", "D:(A;;CCLC;;;SY)(A;;RP;;;S-1)S:(AU;FA;CC;;;WD)")]
    [InlineData("D:(A;;CCLC;;;SY)", "D:(A;;CCLC;;;SY)(A;;RP;;;S-1)")]
    [InlineData("O:SYS:(AU;FA;CC;;;WD)", "O:SYD:(A;;RP;;;S-1)S:(AU;FA;CC;;;WD)")]
    [InlineData("not a descriptor", null)]
    [InlineData("", null)]
    public void AceGoesIntoTheDacl(string sddl, string? expected)
    {
        Assert.Equal(expected, InstallerService.AddAceToSddl(sddl, "(A;;RP;;;S-1)"));
    }

    [Fact]
    public void ServiceFailureReasonIsTheLastErrorWithItsException()
    {
        var lines = new[]
        {
            "2026-01-01 [ERR] first",
            "2026-01-01 [INF] started",
            "2026-01-01 [FTL] Host terminated",
            "",
            "System.InvalidOperationException: no database",
            "2026-01-01 [INF] closing",
        };

        // The last [FTL] line wins over the earlier [ERR] one. The blank line is skipped, and the
        // exception line is joined on with a space.
        Assert.Equal("2026-01-01 [FTL] Host terminated System.InvalidOperationException: no database",
            InstallerService.FindServiceFailureReason(lines));
        // Without bracket markers, a line with "fatal error" is taken on its own, and the line
        // after it is not appended.
        Assert.Equal("fatal error: x", InstallerService.FindServiceFailureReason(["ok", "fatal error: x", "next line"]));
        Assert.Null(InstallerService.FindServiceFailureReason(["[INF] all well"]));
    }

    /// <summary>
    /// Only 26.9.3 with a script dated 2026-10-27 runs. The same release dated 2026-10-28 does not,
    /// and neither do missing values or other minor releases. Every decision carries a non-blank
    /// reason.
    /// </summary>
    [Theory]
    [InlineData(null, null, false)]
    [InlineData("26.8", "2026-01-01", false)]
    [InlineData("26.10", "2026-01-01", false)]
    [InlineData("26.9", null, false)]
    [InlineData("26.9.3", "2026-10-28", false)]
    [InlineData("26.9.3", "2026-10-27", true)]
    public void PackagesAreLoadedOnlyIntoOlderScriptsOfTheRelease(string? release, string? generated, bool run)
    {
        var decision = DatabaseScriptService.Decide(
            release is null ? null : Version.Parse(release),
            generated is null ? null : DateTime.Parse(generated));

        Assert.Equal(run, decision.Run);
        Assert.False(string.IsNullOrWhiteSpace(decision.Reason));
    }

    [Fact]
    public void ScriptSplitsIntoStatements()
    {
        // set and prompt lines produce no statement, and "/" ends a PL/SQL block. Semicolons
        // inside comments, string literals and PL/SQL bodies do not split, so four statements come
        // out.
        var script = string.Join("\n",
            "set define off",
            "prompt creating",
            "create or replace package body pkA as",
            "  procedure p is begin null; end; -- ; in a comment",
            "end pkA;",
            "/",
            "insert into t values ('a;b'); /* c; */",
            "",
            "begin",
            "  x := ';';",
            "end;",
            "/",
            "select 1 from dual;");

        var statements = SqlScript.Split(script);

        Assert.Collection(statements,
            s =>
            {
                Assert.True(s.IsPlSql);
                Assert.Equal("PKA", s.PackageName);
                Assert.Equal(3, s.Line);
                Assert.EndsWith("end pkA;", s.Text);
            },
            s =>
            {
                Assert.False(s.IsPlSql);
                // Plain SQL loses its closing semicolon and the block comment after it.
                Assert.Equal("insert into t values ('a;b')", s.Text);
            },
            s =>
            {
                Assert.True(s.IsPlSql);
                Assert.Null(s.PackageName);
                Assert.Contains("x := ';';", s.Text);
            },
            s => Assert.Equal("select 1 from dual", s.Text));
        // The editionable keyword does not hide the package name, which comes out upper-cased.
        Assert.Equal("PKB", SqlScript.Split("create or replace editionable package pkB as\nend pkB;\n/").Single().PackageName);
    }

    [Fact]
    public void FirstConfigurationOfAnHttpsInstallServesHttps()
    {
        var path = Path.GetTempFileName();
        try
        {
            var settings = new InstallSettings { Port = 5443, Https = true, UsePfxCertificate = true, CertificatePfxPath = "api.pfx" };

            // For an HTTPS install with a PFX file, Urls uses the https scheme on the port, and
            // the PFX path lands under Kestrel:Endpoints:Https:Certificate.
            new InstallerService().CreateInitialAppsettings(path, settings);

            var root = JsonNode.Parse(File.ReadAllText(path))!;
            Assert.Equal("https://*:5443", (string?)root["Urls"]);
            Assert.Equal("api.pfx", (string?)root["Kestrel"]!["Endpoints"]!["Https"]!["Certificate"]!["Path"]);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
