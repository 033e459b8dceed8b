using System.IO;
using System.Text.Json.Nodes;

namespace LanteRix.Services;

/// <summary>
/// Rozpozná LORRILIO API podľa obsahu priečinka, nie podľa názvu služby či IIS stránky:
/// .NET aplikácia (jej <c>*.runtimeconfig.json</c>), ktorej vstupná zostava má v názve „lorrilio“
/// (ako ju hľadá <see cref="DotnetRuntimeService.FindEntryExecutable"/>), alebo ktorej
/// <c>appsettings.json</c> má sekciu <c>SpinConnections</c> – tú číta len LORRILIO API.
/// Prvá konfigurácia, ktorú inštalátor zapíše pred spustením služby, sekciu ešte nemá.
/// </summary>
public static class LorrilioApiMarker
{
    public static bool IsLorrilioApiDirectory(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir))
        {
            return false;
        }

        try
        {
            var entries = Directory.GetFiles(dir, "*.runtimeconfig.json");
            if (entries.Any(entry => Path.GetFileName(entry).Contains("lorrilio", StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            var appsettings = Path.Combine(dir, "appsettings.json");
            return entries.Length > 0
                   && File.Exists(appsettings)
                   && JsonProperties.Parse(File.ReadAllText(appsettings))?["SpinConnections"] is JsonObject;
        }
        catch
        {
            return false;
        }
    }
}
