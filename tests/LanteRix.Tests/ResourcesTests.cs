using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using LanteRix.Resources;
using LanteRix.Services;
using Xunit;

namespace LanteRix.Tests;

/// <summary>Switching the language changes the process-wide texts: nothing else runs beside it.</summary>
[CollectionDefinition(nameof(ResourcesTests), DisableParallelization = true)]
public class LanguageSwitchCollection;

/// <summary>The resources the program ships: texts in both languages, appsettings templates, SQL scripts.</summary>
[Collection(nameof(ResourcesTests))]
public class ResourcesTests
{
    static readonly CultureInfo Slovak = new("sk");
    static readonly CultureInfo English = new("en");

    /// <summary>Texts formatted away from the place that reads them, with the count of their arguments.</summary>
    static readonly Dictionary<string, int> FormattedElsewhere = new()
    {
        ["Support_ContactMessage"] = 4,          // ShowSupportRequired(messageTemplate, ...)
        ["Support_ContactMessageFailed"] = 4,
        ["Error_InstallerVersionNotVerified"] = 1, // var format = Loc[...]; string.Format(format, reason)
        ["Resource_DiskLow"] = 2,                // ResourceCheckService.Compare(..., lowKey)
        ["Resource_MemoryLow"] = 2,
        ["Resource_ProcessorsLow"] = 2,
    };

    [Fact]
    public void EveryKeyTheCodeReadsHasBothLanguagesWithThePlaceholdersItsCallersPass()
    {
        var english = Strings.ResourceManager.GetResourceSet(English, true, tryParents: false)!;
        var (read, formatted) = ScanSources();
        var keys = typeof(Strings).GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
            .Where(property => property.PropertyType == typeof(string)).Select(property => property.Name).Union(read);

        var problems = new List<string>();
        foreach (var key in keys)
        {
            var sk = Strings.ResourceManager.GetString(key, Slovak);
            var en = english.GetString(key);
            if (string.IsNullOrEmpty(sk) || string.IsNullOrEmpty(en))
            {
                problems.Add($"{key}: sk='{sk}', en='{en}'");
                continue;
            }

            if (!read.Contains(key))
                continue;      // listed by the designer only: nothing tells its arguments

            int? expected = formatted.TryGetValue(key, out var counts)
                ? counts.Count == 1 ? counts.Single() : null
                : FormattedElsewhere.TryGetValue(key, out var count) ? count : 0;
            if (expected is null)
                problems.Add($"{key}: callers pass {string.Join(" / ", counts!)} arguments");
            else if (Placeholders(sk) != expected || Placeholders(en) != expected)
                problems.Add($"{key}: callers pass {expected}, sk has {Placeholders(sk)}, en has {Placeholders(en)}");
        }

        Assert.Empty(problems);
    }

    [Fact]
    public void ChosenLanguageSwitchesTheTextsAndTellsTheWindow()
    {
        var loc = LocalizationManager.Instance;
        var changed = new List<string?>();
        loc.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        try
        {
            loc.SetLanguage("en");
            Assert.Equal("Next", loc["Btn_Next"]);
            loc.SetLanguage("sk");
            Assert.Equal(Strings.ResourceManager.GetString("Btn_Next", Slovak), loc["Btn_Next"]);
            Assert.Equal(["Item[]", "Item[]"], changed);
        }
        finally
        {
            loc.SetLanguage("sk");
        }
    }

    [Theory]
    [InlineData("Error_PortInvalid", 65535)]
    [InlineData("Error_PasswordMinLength", ApiUserService.MinimumPasswordLength)]
    [InlineData("Error_ApiDbUserNameTooLong", ApiUserService.MaximumUserNameLength)]
    public void TextStatesTheLimitItsCheckApplies(string key, int limit)
    {
        Assert.Contains(limit.ToString(), Strings.ResourceManager.GetString(key, Slovak));
        Assert.Contains(limit.ToString(), Strings.ResourceManager.GetString(key, English));
    }

    [Theory]
    [InlineData("appsettings-first", "")]
    [InlineData("appsettings-full", "SpinConnections,SystemMaintenance,LorrilioUpdate,SpinApi,Metrics,ServerAgent")]
    public void TemplateIsJsonWithTheSectionsTheConfigurationIsBuiltFrom(string name, string sections)
    {
        var bytes = Assert.IsType<byte[]>(Strings.ResourceManager.GetObject(name));
        var root = Assert.IsType<JsonObject>(JsonNode.Parse(bytes));

        Assert.IsType<JsonObject>(root["Logging"]);
        var sink = Assert.Single(root["Serilog"]!["WriteTo"]!.AsArray(), s => (string?)s!["Name"] == "File");
        Assert.Matches(@"^LorrilioApi.*\.txt$", Path.GetFileName((string)sink!["Args"]!["path"]!));
        foreach (var section in sections.Split(',', StringSplitOptions.RemoveEmptyEntries))
            Assert.IsType<JsonObject>(root[section]);
        Assert.Null(root["Secrets"]);
    }

    [Fact]
    public void ScriptsAreEmbeddedAndSplitIntoTheirPackageSpecificationAndBody()
    {
        foreach (var name in DatabaseScriptService.ScriptNames)
        {
            using var stream = typeof(DatabaseScriptService).Assembly.GetManifestResourceStream("LanteRix.sql." + name);
            Assert.NotNull(stream);
            var package = Path.GetFileNameWithoutExtension(name);

            var statements = SqlScript.Split(new StreamReader(stream).ReadToEnd());

            Assert.Equal(2, statements.Count);
            Assert.All(statements, s =>
            {
                Assert.True(s.IsPlSql);
                Assert.Equal(package.ToUpperInvariant(), s.PackageName);
                Assert.EndsWith($"end {package};", s.Text, StringComparison.OrdinalIgnoreCase);
            });
            Assert.DoesNotMatch(@"(?i)package\s+body", statements[0].Text);
            Assert.Matches(@"(?i)create\s+or\s+replace\s+package\s+body", statements[1].Text);
        }
    }

    [Fact]
    public void MetricsChoiceIsWrittenIntoTheAppsettingsAndAMissingFileIsLeftAlone()
    {
        var dir = Directory.CreateTempSubdirectory("lanterix-metrics-").FullName;
        try
        {
            var path = Path.Combine(dir, "appsettings.json");
            File.WriteAllBytes(path, (byte[])Strings.ResourceManager.GetObject("appsettings-full")!);

            // The opposite of the template's defaults.
            MetricsService.ConfigureMetrics(path, "C-1", enableMetrics: false, "key", "https://agent", enableServerAgent: true);

            var root = JsonNode.Parse(File.ReadAllText(path))!;
            Assert.False((bool)root["Metrics"]!["EnabledMetrics"]!);
            Assert.True((bool)root["ServerAgent"]!["Enabled"]!);
            Assert.Equal(("key", "https://agent"), MetricsService.DetectExistingServerAgent(path));
            Assert.NotNull(root["LorrilioUpdate"]);

            var missing = Path.Combine(dir, "missing.json");
            MetricsService.ConfigureMetrics(missing, "C-1", true, null, null, true);
            Assert.False(File.Exists(missing));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    static int Placeholders(string text)
    {
        var indices = Regex.Matches(text.Replace("{{", ""), @"\{(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();
        return indices.Count == 0 ? 0 : indices.Count == indices.Max() + 1 ? indices.Count : -1;
    }

    /// <summary>Keys the sources read, and for those in the format of a Format call, the arguments passed.</summary>
    static (HashSet<string> Read, Dictionary<string, HashSet<int>> Formatted) ScanSources()
    {
        var read = new HashSet<string>();
        var formatted = new Dictionary<string, HashSet<int>>();
        var skip = new[] { "/obj/", "/bin/", "Strings.Designer.cs" };
        foreach (var file in Directory.EnumerateFiles(SourceRoot(), "*.*", SearchOption.AllDirectories))
        {
            if (skip.Any(part => file.Replace('\\', '/').Contains(part))) continue;
            var text = File.ReadAllText(file);
            if (file.EndsWith(".xaml"))
                read.UnionWith(Regex.Matches(text, @"Loc\[(\w+)\]").Select(m => m.Groups[1].Value));
            if (!file.EndsWith(".cs")) continue;

            read.UnionWith(Keys(text));
            foreach (Match call in Regex.Matches(text, @"\bFormat\("))
            {
                var commas = new List<int>();
                var open = call.Index + call.Length - 1;
                var close = Walk(text, open + 1, commas);
                var first = text[(open + 1)..(commas.Count > 0 ? commas[0] : close)];
                foreach (var key in Keys(first))
                    (formatted.TryGetValue(key, out var set) ? set : formatted[key] = []).Add(commas.Count);
            }
        }
        return (read, formatted);
    }

    static IEnumerable<string> Keys(string code) =>
        Regex.Matches(code, "\"([A-Z][A-Za-z0-9]*_[A-Za-z0-9_]+)\"").Select(m => m.Groups[1].Value).Where(k => k.Any(char.IsLower));

    /// <summary>Index of the bracket closing the one before <paramref name="i"/>, noting its top-level commas.</summary>
    static int Walk(string s, int i, List<int>? commas)
    {
        for (var depth = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (c == '"') i = SkipString(s, i);
            else if (c == '\'') i = Found(s.IndexOf('\'', i + (s[i + 1] == '\\' ? 3 : 2)), s);
            else if (c == '/' && s[i + 1] == '/') i = Found(s.IndexOf('\n', i), s);
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) return i;
            else if (c == ',' && depth == 0) commas?.Add(i);
        }
        return i;
    }

    static int Found(int index, string s) => index < 0 ? s.Length : index;

    static int SkipString(string s, int i)
    {
        var prefix = s[Math.Max(0, i - 2)..i];
        var verbatim = prefix.Contains('@');
        var interpolated = prefix.Contains('$');
        for (i++; i < s.Length; i++)
        {
            if (s[i] == '\\' && !verbatim) i++;
            else if (s[i] == '"' && verbatim && i + 1 < s.Length && s[i + 1] == '"') i++;
            else if (s[i] == '"') return i;
            else if (s[i] == '{' && interpolated) i = s[i + 1] == '{' ? i + 1 : Walk(s, i + 1, null);
        }
        return i;
    }

    static string SourceRoot([CallerFilePath] string here = "")
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "src", "LanteRix.csproj")))
                return Path.Combine(dir.FullName, "src");
        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", "src"));
    }
}
