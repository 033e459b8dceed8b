using System.IO;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// Zdroje zariadenia proti minimu LORRILIO API: voľné miesto na disku inštalačného priečinka,
/// operačná pamäť a procesory. Nedostatok inštaláciu nezastaví – obsluha sa dozvie, čo znamená.
/// </summary>
public static class ResourceCheckService
{
    // Jednoduché minimá: API s Instant Clientom zaberá asi 0,5 GB, k tomu rozbalenie pri aktualizácii a logy;
    // ASP.NET služba s pripojeniami do Oracle pohodlne beží v 4 GB pamäte na 2 jadrách.
    private const long MinimumFreeDiskBytes = 2L * GiB;
    private const long MinimumMemoryBytes = 4L * GiB;
    private const int MinimumProcessors = 2;

    private const long GiB = 1024L * 1024 * 1024;

    /// <param name="MeetsMinimum">False aj vtedy, keď sa hodnota nedala zistiť.</param>
    public sealed record Resource(string Name, string StatusWithConsequence, bool MeetsMinimum);

    public static IReadOnlyList<Resource> Check(string installDir)
    {
        string drive;
        long? freeBytes;
        try
        {
            drive = Path.GetPathRoot(Path.GetFullPath(installDir)) ?? installDir;
            freeBytes = new DriveInfo(drive).AvailableFreeSpace;
        }
        catch
        {
            // Neplatná cesta alebo nedostupný disk – miesto sa nedá zistiť.
            drive = installDir;
            freeBytes = null;
        }

        return
        [
            Compare(Format("Check_DiskSpace", drive), freeBytes, MinimumFreeDiskBytes, Gigabytes, "Resource_DiskLow"),
            Compare(Text("Check_Memory"), GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, MinimumMemoryBytes, Gigabytes,
                "Resource_MemoryLow"),
            Compare(Text("Check_Processors"), Environment.ProcessorCount, MinimumProcessors, count => count.ToString(),
                "Resource_ProcessorsLow"),
        ];
    }

    private static Resource Compare(string name, long? value, long minimum, Func<long, string> show, string lowKey)
    {
        if (value is not > 0)
        {
            return new Resource(name, Text("Resource_Unknown"), false);
        }

        return value >= minimum
            ? new Resource(name, Format("Resource_Ok", show(value.Value), show(minimum)), true)
            : new Resource(name, Format(lowKey, show(value.Value), show(minimum)), false);
    }

    private static string Gigabytes(long bytes) => $"{bytes / (double)GiB:0.#} GB";

    private static string Text(string key) => LocalizationManager.Instance[key];

    private static string Format(string key, params object[] arguments) => string.Format(Text(key), arguments);
}
