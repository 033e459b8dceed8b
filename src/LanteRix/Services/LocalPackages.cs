using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;
using LanteRix.Models;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// Archívy z priečinka na tomto zariadení namiesto AltevoHUB. Archív LORRILIO API sa pozná podľa
/// priečinka <c>Api/Windows</c> v ňom, archív Oracle Instant Client podľa priečinka <c>Windows</c> –
/// tak, ako ich inštalátor rozbaľuje.
/// </summary>
public static class LocalPackages
{
    private const string ApiFolder = "Api/Windows/";
    private const string InstantClientFolder = "Windows/";

    /// <param name="Api">Archív LORRILIO API (prázdny, ak je <paramref name="Problem"/>).</param>
    /// <param name="InstantClient">Archív Oracle Instant Client (prázdny, ak je <paramref name="Problem"/>).</param>
    /// <param name="Problem">Čo v priečinku chýba alebo prekáža, pre používateľa; null, ak je všetko na mieste.</param>
    public sealed record Packages(string Api, string InstantClient, string? Problem);

    /// <summary>Obsluha vybrala priečinok s archívmi – z AltevoHUB sa potom nesťahuje nič.</summary>
    public static bool Chosen(InstallSettings settings)
        => !string.IsNullOrWhiteSpace(settings.PackageDirectory);

    public static Packages Find(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return Failed(Format("Package_DirNotFound", directory));
        }

        var api = new List<string>();
        var instantClient = new List<string>();
        try
        {
            var zips = Directory.EnumerateFiles(directory, "*.zip",
                    new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive })
                .Order(StringComparer.OrdinalIgnoreCase);

            foreach (var zip in zips)
            {
                var entries = EntryNames(zip);
                if (entries is null)
                {
                    // Nečitateľný archív môže byť práve ten hľadaný – napr. neúplne skopírovaný.
                    return Failed(ArchiveIntegrity.Verify(zip).Problem ?? LocalizationManager.Instance["Archive_Unreadable"]);
                }

                if (entries.Any(e => e.StartsWith(ApiFolder, StringComparison.OrdinalIgnoreCase)))
                {
                    api.Add(zip);
                }

                if (entries.Any(e => e.StartsWith(InstantClientFolder, StringComparison.OrdinalIgnoreCase)))
                {
                    instantClient.Add(zip);
                }
            }
        }
        catch (Exception ex)
        {
            return Failed(Format("Package_DirUnreadable", directory, ex.Message));
        }

        return Pick(directory, api, "LORRILIO API", ApiFolder)
               ?? Pick(directory, instantClient, "Oracle Instant Client", InstantClientFolder)
               ?? new Packages(api[0], instantClient[0], null);
    }

    /// <summary>
    /// Verzia API z archívu samotného: vstupná zostava sa hľadá ako v <see cref="DotnetRuntimeService"/>
    /// (<c>*.runtimeconfig.json</c> so spustiteľným súborom rovnakého mena) a verzia sa berie z položky
    /// projektu v jej <c>*.deps.json</c>. Null, ak sa verzia nedá prečítať.
    /// </summary>
    public static Version? ReadApiVersion(string zip)
    {
        var entries = EntryNames(zip);
        if (entries is null)
        {
            return null;
        }

        var names = entries
            .Where(e => e.StartsWith(ApiFolder, StringComparison.OrdinalIgnoreCase)
                        && e.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase)
                        && !e[ApiFolder.Length..].Contains('/'))
            .Select(e => e[ApiFolder.Length..^".runtimeconfig.json".Length])
            .Where(name => ArchiveIntegrity.Contains(zip, ApiFolder + name + ".exe"))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Prednosť má súbor s "lorrilio" v názve, inak prvý v abecednom poradí.
        var entry = names.FirstOrDefault(name => name.Contains("lorrilio", StringComparison.OrdinalIgnoreCase))
                    ?? names.FirstOrDefault();
        if (entry is null)
        {
            return null;
        }

        var deps = Path.GetTempFileName();
        try
        {
            if (!ArchiveIntegrity.Extract(zip, ApiFolder + entry + ".deps.json", deps))
            {
                return null;
            }

            // "libraries": { "LorrilioApi/26.9.1": { "type": "project", ... } }
            if (JsonNode.Parse(File.ReadAllText(deps))?["libraries"] is not JsonObject libraries)
            {
                return null;
            }

            foreach (var (key, library) in libraries)
            {
                var slash = key.IndexOf('/');
                if (slash > 0
                    && string.Equals(key[..slash], entry, StringComparison.OrdinalIgnoreCase)
                    && library?["type"]?.GetValue<string>() == "project")
                {
                    // "26.9.1-beta+abc" – za číslom verzie môže nasledovať prerelease a build časť.
                    var text = key[(slash + 1)..].Split('-', '+')[0];
                    return Version.TryParse(text, out var version) ? version : null;
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
        finally
        {
            File.Delete(deps);
        }
    }

    private static Packages? Pick(string directory, List<string> found, string product, string folder)
    {
        return found.Count switch
        {
            0 => Failed(Format("Package_NoArchive", directory, product, folder.TrimEnd('/'))),
            1 => null,
            _ => Failed(Format("Package_SeveralArchives", directory, product,
                string.Join(", ", found.Select(Path.GetFileName))))
        };
    }

    private static Packages Failed(string problem) => new(string.Empty, string.Empty, problem);

    /// <summary>Mená položiek archívu s lomkami, alebo null, ak sa archív nedá otvoriť.</summary>
    private static List<string>? EntryNames(string zip)
    {
        try
        {
            using var archive = ZipFile.OpenRead(zip);
            return archive.Entries.Select(e => e.FullName.Replace('\\', '/').TrimStart('/')).ToList();
        }
        catch
        {
            return null;
        }
    }

    private static string Format(string key, params object[] arguments)
        => string.Format(LocalizationManager.Instance[key], arguments);
}
