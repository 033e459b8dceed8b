using System.IO;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// Priečinky, ktoré inštalátor v inštalačnom priečinku vlastní, a pravidlá, kam sa inštalovať nesmie.
/// Všetko ostatné v inštalačnom priečinku patrí niekomu inému a inštalátor ho nechá tak.
/// </summary>
public static class InstallDirectoryLayout
{
    /// <summary>Priečinky, ktoré sa pri každej inštalácii vymažú a naplnia znova.</summary>
    public static readonly IReadOnlyList<string> ReplacedDirectories = ["Api", "InstantClient"];

    /// <summary>Všetky priečinky inštalácie – vymieňané aj tie, ktoré služba plní sama (logy, kľúče, certifikáty, súbory aktualizácií).</summary>
    public static readonly IReadOnlyList<string> OwnNames =
        [.. ReplacedDirectories, "Logs", "Certificates", "DataProtectionKeys", "ClientInstallFiles", "DownloadInstallFiles"];

    // Na Windows neplatné v ceste; GetInvalidPathChars ich na každej platforme neuvádza.
    private static readonly char[] InvalidChars = [.. Path.GetInvalidPathChars(), '*', '?', '"', '<', '>', '|'];

    /// <summary>Čo v priečinku nepatrí inštalácii (zoradené), alebo null, ak sa obsah nedá prečítať.</summary>
    public static IReadOnlyList<string>? Foreign(string installDir)
    {
        try
        {
            return Directory.EnumerateFileSystemEntries(installDir)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(name => !OwnNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Či <paramref name="dir"/> leží pod <paramref name="root"/> (samotný koreň nie).
    /// Ak sa to nedá zistiť, odpoveď je nie – mazať sa potom nebude.</summary>
    public static bool IsInside(string dir, string root)
    {
        try
        {
            var full = Path.GetFullPath(dir).TrimEnd('\\', '/');
            var fullRoot = Path.GetFullPath(root).TrimEnd('\\', '/');

            return full.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Prečo priečinok nemôže byť inštalačným priečinkom, alebo null, ak môže.</summary>
    public static string? WhyNotAnInstallDir(string? installDir)
    {
        if (string.IsNullOrWhiteSpace(installDir))
        {
            return LocalizationManager.Instance["Error_InstallDirRequired"];
        }

        string full;
        try
        {
            // Relatívna cesta by sa viazala na aktuálny priečinok procesu.
            if (!Path.IsPathFullyQualified(installDir) || installDir.IndexOfAny(InvalidChars) >= 0)
            {
                return LocalizationManager.Instance["Error_InstallDirInvalid"];
            }

            full = Path.GetFullPath(installDir);
        }
        catch
        {
            return LocalizationManager.Instance["Error_InstallDirInvalid"];
        }

        var trimmed = full.TrimEnd('\\', '/');
        var root = (Path.GetPathRoot(full) ?? string.Empty).TrimEnd('\\', '/');
        if (trimmed.Length > root.Length && trimmed[root.Length..].Contains(':'))
        {
            return LocalizationManager.Instance["Error_InstallDirInvalid"];
        }

        // Koreň disku (aj \\server\share) alebo systémový priečinok.
        return trimmed.Length <= root.Length || IsSystemFolder(trimmed)
            ? string.Format(LocalizationManager.Instance["Error_InstallDirDangerous"], full)
            : null;
    }

    /// <summary>Priečinok Windows so všetkým pod ním, a samotné priečinky programov, dát a profilov
    /// (inštalácia do podpriečinka Program Files je v poriadku).</summary>
    private static bool IsSystemFolder(string full)
    {
        static string Folder(Environment.SpecialFolder folder)
            => Environment.GetFolderPath(folder).TrimEnd('\\', '/');

        var windows = Folder(Environment.SpecialFolder.Windows);
        if (windows.Length > 0 && (full.Equals(windows, StringComparison.OrdinalIgnoreCase) || IsInside(full, windows)))
        {
            return true;
        }

        var profile = Folder(Environment.SpecialFolder.UserProfile);
        string?[] exact =
        [
            Folder(Environment.SpecialFolder.ProgramFiles),
            Folder(Environment.SpecialFolder.ProgramFilesX86),
            Folder(Environment.SpecialFolder.CommonApplicationData),
            profile,
            Path.GetDirectoryName(profile),
        ];

        return exact.Any(folder => !string.IsNullOrEmpty(folder)
                                   && string.Equals(folder.TrimEnd('\\', '/'), full, StringComparison.OrdinalIgnoreCase));
    }
}
