using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// Zisťuje, aké .NET runtime API (čo je ASP.NET kód) potrebuje a či je nainštalované.
/// Bez nainštalovaného hostiteľského runtime sa služba nespustí – zlyhá až pri pokuse
/// o spustenie a Windows chybu hlási nezrozumiteľnou hláškou.
///
/// Zdrojom je runtimeconfig.json vedľa spustiteľného súboru; tento súbor .NET sám
/// číta pri každom spustení. Schéma je pritom zdokumentovaná – nejde o niečo, čo by
/// sme vymýšľali.
/// </summary>
public static class DotnetRuntimeService
{
    /// <param name="SelfContained">True, ak API nesie .NET runtime so sebou.</param>
    /// <param name="Error">Chyba pre používateľa alebo null, ak je prostredie v poriadku.</param>
    /// <param name="Details">Zistenia pre log.</param>
    public sealed record RuntimeCheck(bool SelfContained, string? Error, IReadOnlyList<string> Details);

    /// <param name="RollForward">Politika roll-forward z runtimeconfig.json.</param>
    public sealed record RequiredFramework(string Name, Version Version, string RollForward);

    public sealed record InstalledRuntime(string Name, Version Version);

    public static RuntimeCheck Check(string apiDirectory)
    {
        var details = new List<string>();

        var configPath = FindRuntimeConfig(apiDirectory);
        // Every path that cannot determine the requirement returns a null Error, so only a
        // confirmed mismatch produces a message for the user.
        if (configPath == null)
        {
            details.Add("Požiadavku na .NET runtime sa nepodarilo zistiť (runtimeconfig.json sa nenašiel).");
            return new RuntimeCheck(false, null, details);
        }

        JsonObject? options;
        try
        {
            // A missing or non-object runtimeOptions yields null, which is handled below.
            // Exceptions other than JSON and IO errors propagate.
            options = JsonNode.Parse(File.ReadAllText(configPath))?["runtimeOptions"] as JsonObject;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            details.Add($"Súbor {Path.GetFileName(configPath)} sa nepodarilo prečítať: {ex.Message}");
            return new RuntimeCheck(false, null, details);
        }

        if (options == null)
        {
            details.Add($"Súbor {Path.GetFileName(configPath)} neobsahuje očakávanú štruktúru.");
            return new RuntimeCheck(false, null, details);
        }

        // Self-contained publikácia uvádza includedFrameworks – runtime nesie so sebou,
        // nie je čo kontrolovať.
        if (options["includedFrameworks"] is JsonArray)
        {
            details.Add("API je publikovaná ako self-contained – .NET runtime nie je potrebné inštalovať.");
            return new RuntimeCheck(true, null, details);
        }

        var required = ReadRequiredFrameworks(options);
        if (required.Count == 0)
        {
            details.Add($"Súbor {Path.GetFileName(configPath)} neuvádza žiadny framework.");
            return new RuntimeCheck(false, null, details);
        }

        foreach (var framework in required)
        {
            details.Add($"API vyžaduje: {framework.Name} {framework.Version}");
        }

        var installed = ListInstalled();
        if (installed == null)
        {
            details.Add("Nainštalované .NET runtime sa nepodarilo zistiť (dotnet nie je dostupný).");
            return new RuntimeCheck(false, null, details);
        }

        // Each required framework needs at least one installed runtime with the same name that
        // satisfies it.
        var unsatisfied = required
            .Where(framework => !installed.Any(runtime => Satisfies(runtime, framework)))
            .ToList();

        if (unsatisfied.Count == 0)
        {
            details.Add("Potrebné .NET runtime sú na tomto zariadení nainštalované.");
            return new RuntimeCheck(false, null, details);
        }

        // The download link uses the first unsatisfied framework's major. For example, 8.0.2 gives
        // the link ending in dotnet/8.0.
        var major = unsatisfied[0].Version.Major;
        var requiredList = string.Join(", ", unsatisfied.Select(framework => $"{framework.Name} {framework.Version}"));
        // An empty list means dotnet ran but listed nothing. This is distinct from null, which
        // means dotnet could not be run at all.
        var installedList = installed.Count == 0
            ? Text("Error_MissingDotnetRuntimeNone")
            : string.Join(", ", installed.Select(runtime => $"{runtime.Name} {runtime.Version}").Distinct());
        var error = Format("Error_MissingDotnetRuntime", requiredList, installedList, major, $"https://dotnet.microsoft.com/download/dotnet/{major}.0");

        return new RuntimeCheck(false, error, details);
    }

    private static string? FindRuntimeConfig(string apiDirectory)
    {
        try
        {
            var configs = Directory.GetFiles(apiDirectory, "*.runtimeconfig.json", SearchOption.TopDirectoryOnly);
            if (configs.Length == 0)
            {
                return null;
            }

            // Prednosť má runtimeconfig.json, ku ktorému existuje aj spustiteľný súbor
            foreach (var (config, _) in EntryPairs(apiDirectory))
            {
                return config;
            }

            // When no config has a matching exe, a single config is still used. With several
            // candidates and no exe, none is chosen.
            return configs.Length == 1 ? configs[0] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Spustiteľný súbor vedľa runtimeconfig.json. Za exe pokladáme len dvojicu, v ktorej
    /// existuje aj samotný spustiteľný súbor – inak by sme pripárovali čokoľvek
    /// končiace sa na runtimeconfig.json (extras.runtimeconfig.json).
    /// </summary>
    private static IEnumerable<(string Config, string Exe)> EntryPairs(string directory)
    {
        return Directory.GetFiles(directory, "*.runtimeconfig.json", SearchOption.TopDirectoryOnly)
            .OrderBy(config => Path.GetFileName(config), StringComparer.OrdinalIgnoreCase)
            .Select(config => (
                Config: config,
                Exe: Path.Combine(directory, Path.GetFileName(config)[..^".runtimeconfig.json".Length] + ".exe")))
            .Where(pair => File.Exists(pair.Exe));
    }

    /// <summary>
    /// Spustiteľný súbor aplikácie – ten, ku ktorému patrí runtimeconfig.json
    /// s rovnakým názvom.
    /// </summary>
    public static string? FindEntryExecutable(string applicationDirectory)
    {
        try
        {
            var executables = EntryPairs(applicationDirectory).Select(pair => pair.Exe).ToList();
            if (executables.Count == 0)
            {
                return null;
            }

            // Prednosť má súbor s "lorrilio" v názve, inak prvý v abecednom poradí
            return executables.FirstOrDefault(exe => Path.GetFileName(exe).Contains("lorrilio", StringComparison.OrdinalIgnoreCase))
                ?? executables[0];
        }
        catch
        {
            return null;
        }
    }

    private static List<RequiredFramework> ReadRequiredFrameworks(JsonObject options)
    {
        // When rollForward is absent, the Minor policy applies. The one policy covers every listed
        // framework.
        var rollForward = options["rollForward"]?.GetValue<string>() ?? "Minor";
        var frameworks = new List<RequiredFramework>();

        void add(JsonNode? node)
        {
            var name = node?["name"]?.GetValue<string>();
            var version = node?["version"]?.GetValue<string>();
            if (name == null || version == null)
            {
                return;
            }

            if (TryParseVersion(version, out var parsed))
            {
                frameworks.Add(new RequiredFramework(name, parsed, rollForward));
            }
        }

        // Both the single framework and the frameworks array are read. Entries missing a name or
        // version, or with an unparseable version, are dropped, so the result can be empty.
        add(options["framework"]);
        if (options["frameworks"] is JsonArray additional)
        {
            foreach (var node in additional)
            {
                add(node);
            }
        }

        return frameworks;
    }

    /// <summary>Výpis zo "dotnet --list-runtimes" (napr. "Microsoft.AspNetCore.App 10.0.13 [C:\...]").</summary>
    public static List<InstalledRuntime>? ListInstalled()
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
                CreateNoWindow = true,
            });
            if (process == null)
            {
                return null;
            }

            var output = process.StandardOutput.ReadToEndAsync();
            // Stdout is read asynchronously before waiting so that a full pipe buffer cannot keep
            // dotnet from exiting. Both waits share a 15-second limit, and a timeout is reported
            // as "dotnet not available".
            if (!process.WaitForExit(15_000) || !output.Wait(15_000))
            {
                // Kill(true) also terminates any child processes that dotnet started.
                process.Kill(true);
                return null;
            }

            var runtimes = new List<InstalledRuntime>();
            // A line such as "Microsoft.AspNetCore.App 10.0.13 [C:\...]" yields the name and the
            // version. Multiline lets ^ match at each line start. Lines whose version does not
            // parse are skipped.
            var matches = System.Text.RegularExpressions.Regex.Matches(
                output.Result, @"^(\S+)\s+(\S+)\s+\[", System.Text.RegularExpressions.RegexOptions.Multiline);
            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                if (TryParseVersion(match.Groups[2].Value, out var version))
                {
                    runtimes.Add(new InstalledRuntime(match.Groups[1].Value, version));
                }
            }

            return runtimes;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Či nainštalovaný runtime vyhovuje požiadavke podľa roll-forward politiky:
    /// "Disable" vyžaduje presne rovnakú verziu, "Major" a "LatestMajor" akúkoľvek
    /// rovnakú alebo vyššiu, "LatestPatch" rovnaký major aj minor a rovnakú alebo vyššiu,
    /// ostatné rovnaký major a rovnakú alebo vyššiu verziu.
    /// </summary>
    private static bool Satisfies(InstalledRuntime runtime, RequiredFramework required)
    {
        if (!runtime.Name.Equals(required.Name, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Minor, LatestMinor and any unrecognised policy fall to the last arm. For example, with
        // 8.0.2 required, 8.1.0 satisfies it but 9.0.0 does not. Under LatestPatch, 8.0.5
        // satisfies it but 8.1.0 does not.
        return required.RollForward.ToLowerInvariant() switch
        {
            "disable" => runtime.Version == required.Version,
            "major" or "latestmajor" => runtime.Version >= required.Version,
            "latestpatch" => runtime.Version.Major == required.Version.Major && runtime.Version.Minor == required.Version.Minor
                && runtime.Version >= required.Version,
            _ => runtime.Version.Major == required.Version.Major && runtime.Version >= required.Version,
        };
    }

    private static string Text(string key)
        => LocalizationManager.Instance[key];

    private static string Format(string key, params object[] arguments)
    {
        var template = Text(key);
        try
        {
            return string.Format(template, arguments);
        }
        catch (FormatException)
        {
            // A localized template with mismatched placeholders is returned unformatted instead of
            // throwing.
            return template;
        }
    }

    private static bool TryParseVersion(string text, out Version version)
    {
        // "10.0.9" aj "10.0.9-preview.1" – za číslom verzie môže nasledovať prerelease časť
        var separator = text.IndexOf('-');
        if (separator >= 0)
        {
            // "10.0.9-preview.1" becomes "10.0.9", so a prerelease compares equal to its release.
            text = text[..separator];
        }

        return Version.TryParse(text, out version!);
    }
}
