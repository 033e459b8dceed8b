using System.IO;
using System.Text.RegularExpressions;

namespace LanteRix.Services;

/// <summary>
/// SqlPlus z Oracle Instant Client, ktorý inštalátor skopíroval do <c>&lt;inštalačný priečinok&gt;\InstantClient</c>.
/// Archív sa môže rozbaliť priamo, alebo do priečinka s verziou (napr. <c>instantclient_23_9</c>).
/// </summary>
public static class InstantClientService
{
    private const string SqlPlusFileName = "sqlplus.exe";

    /// <summary>Kde sqlplus.exe leží, keď sa archív rozbalí priamo do InstantClient.</summary>
    public static string ExpectedSqlPlusPath(string installDir)
        => Path.Combine(installDir, "InstantClient", SqlPlusFileName);

    /// <summary>Nájdený sqlplus.exe, alebo null. Pri viacerých priečinkoch s verziou má prednosť najvyššia.</summary>
    public static string? FindSqlPlus(string installDir)
    {
        var expected = ExpectedSqlPlusPath(installDir);
        if (File.Exists(expected))
        {
            return expected;
        }

        try
        {
            // Digit runs are padded to ten places so folders compare by number, not text:
            // "instantclient_23_10" pads to "…_0000000023_0000000010" and sorts above "…_23_9".
            // Folders without sqlplus.exe are skipped. A missing InstantClient folder throws and
            // ends as null.
            return Directory.EnumerateDirectories(Path.GetDirectoryName(expected)!)
                .OrderByDescending(dir => Regex.Replace(dir, @"\d+", number => number.Value.PadLeft(10, '0')), StringComparer.OrdinalIgnoreCase)
                .Select(dir => Path.Combine(dir, SqlPlusFileName))
                .FirstOrDefault(File.Exists);
        }
        catch
        {
            return null;
        }
    }
}
