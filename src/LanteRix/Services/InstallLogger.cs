using System.IO;
using System.Runtime.InteropServices;

namespace LanteRix.Services;

/// <summary>
/// The detailed log of one run of the installer: timestamped lines in a file under
/// <c>%ProgramData%\Syvafen\LanteRix\Logs</c>, beside the backups of the configuration.
/// When the file cannot be written, <see cref="FilePath"/> is null and the run goes on without it.
/// </summary>
public sealed class InstallLogger
{
    private readonly object _sync = new();

    public InstallLogger()
    {
        try
        {
            var directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Syvafen", "LanteRix", "Logs");
            Directory.CreateDirectory(directory);

            var path = Path.Combine(directory, $"LanteRix-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            File.AppendAllText(path, Line(" ", $"LanteRix {typeof(InstallLogger).Assembly.GetName().Version} – " +
                $"{Environment.MachineName}, {RuntimeInformation.OSDescription}, používateľ {Environment.UserName}"));
            FilePath = path;
        }
        catch (Exception)
        {
            FilePath = null;
        }
    }

    /// <summary>The log file; null when it could not be written.</summary>
    public string? FilePath { get; }

    /// <summary>A heading that starts a part of the run (checks, installation).</summary>
    public void Section(string title) => Write(Environment.NewLine + Line(" ", $"===== {title} ====="));

    /// <summary>A step the operator also sees.</summary>
    public void Step(string message) => Write(Line(" ", message));

    /// <summary>A detail for support only.</summary>
    public void Detail(string message) => Write(Line(" ", "  " + message));

    /// <summary>A problem.</summary>
    public void Error(string message) => Write(Line("!", message));

    private static string Line(string marker, string message)
        => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {marker} {message}{Environment.NewLine}";

    private void Write(string text)
    {
        if (FilePath is null)
        {
            return;
        }

        lock (_sync)
        {
            try
            {
                File.AppendAllText(FilePath, text);
            }
            catch (Exception)
            {
                // One line lost (the file locked for a moment) must not stop the installation.
            }
        }
    }
}
