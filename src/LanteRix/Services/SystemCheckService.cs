/*
 * Gathers facts about the running Windows system and turns them into a supported-or-not verdict
 * with a localized summary and a list of detail lines. The facts come from the registry
 * CurrentVersion key, the runtime, and the output of `dotnet --list-runtimes`.
 * CheckOperatingSystem builds the details first and refuses an x86 OS outright. It then hands off
 * to CheckServer or CheckClient, depending on whether InstallationType mentions Server. Both
 * branches refuse only a matched refused edition; every other finding becomes a note in the
 * summary while the result stays supported.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;
using LanteRix.Resources;

namespace LanteRix.Services;

public static class SystemCheckService
{
    /// <summary>
    /// A server below this build is only noted, never refused.
    /// </summary>
    const int MinimumServerBuild = 17763; // Windows Server 2019
    /// <summary>
    /// Compared with a strict greater-than, so a build equal to this one gets no note.
    /// </summary>
    const int NewestTestedServerBuild = 26100; // Windows Server 2025

    // Builds before this one are Windows 10; later builds are Windows 11.
    const int MinimumClientBuild = 22000;

    /// <summary>
    /// Only shown in a detail line; nothing here checks for it.
    /// </summary>
    const string SupportedLinux = "Oracle Linux 8 – 10";

    /// What the Windows edition must contain for the installer to refuse it.
    static readonly string[] RefusedServerEditions = ["ServerWeb", "Storage", "HyperCore", "AzureStackHCI", "Nano"];

    /// What the Windows edition must contain for the installer to know it was tested.
    static readonly string[] TestedServerEditions = ["ServerStandard", "ServerDatacenter", "ServerSolution"];

    /// Prefixes a client edition must start with for the installer to refuse it.
    static readonly string[] RefusedClientEditionPrefixes = ["Core", "Cloud"];

    /// What the Windows edition must contain for the installer to know it was tested.
    static readonly string[] TestedClientEditions = ["Professional", "Enterprise", "Education"];

    public static DotNetSupportResult CheckOperatingSystem()
    {
        var details = new List<string>();

        // The runtime's build number drives every version check; the registry values below only
        // feed display text.
        var build = Environment.OSVersion.Version.Build;
        var isServer = IsWindowsServer();

        var productName = ReadRegistryString("ProductName") ?? "Windows";
        // DisplayVersion is tried first and ReleaseId is the fallback; when neither exists,
        // osVersion is just the name.
        var displayVersion = ReadRegistryString("DisplayVersion") ?? ReadRegistryString("ReleaseId");
        // Null unless the value is stored as a DWORD (see ReadRegistryInt).
        var ubr = ReadRegistryInt("UBR");

        // For example, product name "Windows 10 Pro" with build 22631 becomes "Windows 11 Pro",
        // while build 19045 keeps "Windows 10 Pro".
        var osName = MarketingName(productName, build);
        var osVersion = displayVersion is null ? osName : $"{osName} {displayVersion}";

        // An edition that cannot be read is reported as such rather than left out.
        var editionId = ReadRegistryString("EditionID")?.Trim() is { Length: > 0 } editionFound ? editionFound : null;

        var architecture = RuntimeInformation.OSArchitecture;
        // For example, build 22631 with UBR 4460 gives "22631.4460"; without UBR it is "22631".
        var buildText = ubr is { } update ? $"{build}.{update}" : build.ToString();

        // The details are complete before any verdict, so refused results carry them too.
        details.Add($"Windows: {osVersion}, build {buildText}, {(isServer ? "server" : "klient")}");
        details.Add("Edícia (EditionID): " + (editionId ?? "nezistená"));
        details.Add($"Architektúra OS: {architecture}");
        details.Add($"Verzia CLR inštalátora: {Environment.Version}");
        details.Add($"Podporovaný je aj {SupportedLinux} (mimo dosahu tohto inštalátora).");

        // This may block while dotnet runs, bounded by the timeouts in DescribeInstalledRuntimes.
        details.AddRange(DescribeInstalledRuntimes());

        // Only X86 is refused here; any other architecture continues, and Arm64 picks up a note
        // later.
        if (architecture == Architecture.X86)
        {
            return new DotNetSupportResult(false, Format("Os_Not64Bit", osVersion), details);
        }

        // Servers and clients are judged by their own rules.
        return isServer
            ? CheckServer(osVersion, buildText, build, editionId, architecture, details)
            : CheckClient(osVersion, buildText, build, editionId, architecture, details);
    }

    /// <summary>
    /// The refusal test returns before any note is gathered, so a refused server edition gets none;
    /// the build checks are independent, e.g. build 14393 gets only the below-minimum note with
    /// 17763.
    /// </summary>
    static DotNetSupportResult CheckServer(string osName, string buildText, int build, string? editionId, Architecture architecture, List<string> details)
    {
        if (editionId is not null && IsRefusedServerEdition(editionId))
        {
            return new DotNetSupportResult(false, Format("Os_ServerEditionUnsupported", osName, editionId), details);
        }

        var notes = new List<string>();

        // Newer than tested is a note, not a refusal.
        if (build > NewestTestedServerBuild)
        {
            notes.Add(Text("Os_NoteNewerThanTested"));
        }

        if (build < MinimumServerBuild)
        {
            notes.Add(Format("Os_NoteBuildUnsupported", buildText, MinimumServerBuild.ToString()));
        }

        // An edition that cannot be read is only noted: refusal belongs to a value actually read.
        if (editionId is null)
        {
            notes.Add(Text("Os_NoteEditionUnknown"));
        }

        // Matching is a case-insensitive substring test, so "ServerStandardEval" counts as tested
        // because it contains "ServerStandard".
        if (editionId is not null && !IsTestedServerEdition(editionId))
        {
            notes.Add(Format("Os_NoteEditionUntested", editionId));
        }

        if (architecture == Architecture.Arm64)
        {
            notes.Add(Text("Os_NoteArm64"));
        }

        return new DotNetSupportResult(true, Summarise(osName, buildText, notes), details);
    }

    /// <summary>
    /// Unlike servers, clients have no upper build bound, and refused editions match by prefix
    /// rather than by substring.
    /// </summary>
    static DotNetSupportResult CheckClient(string osName, string buildText, int build, string? editionId, Architecture architecture, List<string> details)
    {
        // For example, "CoreSingleLanguage" starts with "Core" and is refused, while
        // "Professional" passes.
        if (editionId is not null && IsRefusedClientEdition(editionId))
        {
            return new DotNetSupportResult(false, Format("Os_ClientEditionUnsupported", osName, editionId), details);
        }

        var notes = new List<string>();

        // For example, build 19045 is below 22000 and gets the unsupported-build note naming
        // 22000.
        if (build < MinimumClientBuild)
        {
            notes.Add(Format("Os_NoteBuildUnsupported", buildText, MinimumClientBuild.ToString()));
        }

        // Not being able to read the edition is not the same as reading a consumer edition.
        if (editionId is null)
        {
            notes.Add(Text("Os_NoteEditionUnknown"));
        }

        if (editionId is not null && !IsTestedClientEdition(editionId))
        {
            notes.Add(Format("Os_NoteEditionUntested", editionId));
        }

        if (architecture == Architecture.Arm64)
        {
            notes.Add(Text("Os_NoteArm64"));
        }

        return new DotNetSupportResult(true, Summarise(osName, buildText, notes), details);
    }

    /// <summary>
    /// With no notes the plain supported text is used; otherwise the notes are joined with "; "
    /// into the third placeholder.
    /// </summary>
    static string Summarise(string osName, string buildText, List<string> notes) =>
        notes.Count == 0
            ? Format("Os_Supported", osName, buildText)
            : Format("Os_SupportedWithNotes", osName, buildText, string.Join("; ", notes));

    static string Text(string key) => LocalizationManager.Instance[key];

    /// <summary>
    /// When the localized template's placeholders do not fit the arguments, string.Format throws
    /// FormatException and the raw template is returned instead.
    /// </summary>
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

    static bool IsRefusedServerEdition(string editionId) =>
        RefusedServerEditions.Any(part => Contains(editionId, part));

    static bool IsTestedServerEdition(string editionId) =>
        TestedServerEditions.Any(part => Contains(editionId, part));

    static bool IsRefusedClientEdition(string editionId) =>
        RefusedClientEditionPrefixes.Any(prefix => editionId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

    static bool IsTestedClientEdition(string editionId) =>
        TestedClientEditions.Any(part => Contains(editionId, part));

    static bool Contains(string value, string part) =>
        value.Contains(part, StringComparison.OrdinalIgnoreCase);

    /// Windows 11 keeps the build-10240 era product name, so it is corrected from the build.
    static string MarketingName(string productName, int build) =>
        build >= MinimumClientBuild && productName.Contains("Windows 10", StringComparison.OrdinalIgnoreCase)
            ? productName.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase)
            : productName;

    /// <summary>
    /// A missing or unreadable InstallationType yields null, which counts as a client.
    /// </summary>
    static bool IsWindowsServer()
    {
        var installationType = ReadRegistryString("InstallationType");

        return installationType?.Contains("Server", StringComparison.OrdinalIgnoreCase) == true;
    }

    static IEnumerable<string> DescribeInstalledRuntimes()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "dotnet",
                Arguments = "--list-runtimes",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });

            if (process is null)
            {
                return new[] { "Nainštalované .NET runtime: nezistené (dotnet sa nepodarilo spustiť)" };
            }

            // Reading stdout asynchronously before waiting keeps dotnet from stalling on a full
            // output pipe, which would otherwise leave WaitForExit waiting until its timeout.
            var output = process.StandardOutput.ReadToEndAsync();
            // Each wait is capped at 15 seconds, so this can take up to 30 seconds in all.
            if (!process.WaitForExit(15000) || !output.Wait(15000))
            {
                // Kill(true) also ends any child processes that dotnet started.
                process.Kill(true);
                return new[] { "Nainštalované .NET runtime: nezistené (dotnet neodpovedal)" };
            }
            // Splitting on '\n' with TrimEntries also strips the '\r' of Windows line endings, and
            // blank lines are dropped.
            var runtimes = output.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

            if (runtimes.Count == 0)
            {
                return new[] { "Nainštalované .NET runtime: žiadne" };
            }

            // A header line followed by one detail line per listed runtime.
            return ["Nainštalované .NET runtime:", .. runtimes];
        }
        catch (Exception exception)
        {
            // Failures such as dotnet not being found become a detail line carrying the exception
            // message instead of propagating.
            return new[] { "Nainštalované .NET runtime: nezistené (" + exception.Message + ")" };
        }
    }

    /// <summary>
    /// The key is reopened on each call; a missing key or value, a non-string value or any
    /// exception gives null.
    /// </summary>
    static string? ReadRegistryString(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

            return key?.GetValue(name) as string;
        }
        catch
        {
            return null;
        }
    }

    static int? ReadRegistryInt(string name)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");

            // A DWORD comes back as a boxed int; any other stored type, such as a string or QWORD,
            // gives null.
            return key?.GetValue(name) as int?;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Supported is false only for an x86 OS or a refused edition; Details is the same list that
    /// was filled before the verdict.
    /// </summary>
    public sealed record DotNetSupportResult(bool Supported, string Summary, IReadOnlyList<string> Details);
}
