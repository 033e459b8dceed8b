using System.Diagnostics;
using System.IO;
using LanteRix.Models;

namespace LanteRix.Services;

/// <summary>
/// Test of the API's self-update on this machine: the steps its updater takes on an update (<c>LorrilioUpdate</c>
/// in appsettings names the service it restarts) – stop the service, replace its files from the package, start
/// it – done with the package just installed, and whether the service comes back on its port.
/// </summary>
public static class SelfUpdateTestService
{
    /// <summary>Windows' own limit for a service start ran out (ERROR_SERVICE_REQUEST_TIMEOUT).</summary>
    internal const int StartTimeoutExitCode = 1053;

    /// <summary>The installation's configuration: neither replaced by the package nor copied aside.</summary>
    private const string Configuration = "appsettings.json";

    private static readonly TimeSpan StopTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan ComeBackTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The outcome: whether the service came back, whether its start hit Windows' 30 s limit, why it failed,
    /// and the lines for the detailed log.
    /// </summary>
    public sealed record Result(bool Success, bool StartTimedOut, string? Error, IReadOnlyList<string> Details);

    /// <summary>
    /// Runs the self-update of the installed service from <paramref name="extractDir"/>; the files it replaces
    /// are kept in <paramref name="resultDir"/>, so a failed test leaves them for examination with the other
    /// temporary files.
    /// </summary>
    public static async Task<Result> RunAsync(InstallSettings settings, string extractDir, string resultDir,
        CancellationToken ct)
    {
        var details = new List<string>();
        var service = settings.ServiceName;
        // The package carries the Windows build of the API under Api\Windows.
        var source = Path.Combine(extractDir, "Api", "Windows");
        var apiDir = Path.Combine(settings.InstallDir, "Api");

        // This check runs before the stop, so a package without the API leaves the service running
        // and untouched.
        if (!Directory.Exists(source))
        {
            throw new DirectoryNotFoundException($"V rozbalenom balíku chýba adresár '{source}'.");
        }

        details.Add($"Self-update: zastavujem službu '{service}'...");
        var (stopExit, stopOutput) = await ScAsync(ct, "stop", service);
        details.Add($"sc stop: kód {stopExit}{Output(stopOutput)}");

        var stopped = Stopwatch.StartNew();
        // sc stop returns before the service has stopped. The files are replaced only once its
        // process is gone.
        while (WindowsServiceDetectionService.ServiceProcessId(service) is not null)
        {
            if (stopped.Elapsed > StopTimeout)
            {
                // On this timeout nothing has been copied, and no start is attempted.
                return new Result(false, false,
                    $"Služba '{service}' sa nezastavila ani za {StopTimeout.TotalMinutes:F0} min.", details);
            }

            await Task.Delay(1000, ct);
        }

        string? error = null;
        try
        {
            var backup = Path.Combine(resultDir, "Api");
            details.Add($"Self-update: pôvodné súbory API zálohujem do '{backup}'.");
            // The backup runs first. If it throws, the copy into the installation never runs, but
            // the service is still started below. The configuration is skipped here as well.
            Copy(apiDir, backup);

            var replaced = Copy(source, apiDir);
            details.Add($"Self-update: nahradených {replaced} súborov v '{apiDir}' ({Configuration} zostal).");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            error = $"Súbory API sa nepodarilo nahradiť: {exception.Message}";
            details.Add("Self-update: " + error);
        }

        // Started in any case – the API has to run again even when the files were not replaced.
        details.Add($"Self-update: spúšťam službu '{service}'...");
        var started = Stopwatch.StartNew();
        var (startExit, startOutput) = await ScAsync(ct, "start", service);
        // A start timeout is only recorded. The loop below still decides whether the service came
        // back.
        var timedOut = startExit == StartTimeoutExitCode;
        details.Add($"sc start: kód {startExit}{Output(startOutput)}" +
            (timedOut ? " – Windows ukončil čakanie na štart po 30 s." : string.Empty));

        // Back when the port is served by the service's own process; a service without a process is not coming.
        while (true)
        {
            var processId = WindowsServiceDetectionService.ServiceProcessId(service);
            var listener = PortListenerService.Find(settings.Port).Listener;

            // The port counts only when the service's own process serves it. Another process
            // listening on the port is not taken as the service.
            if (processId is not null && listener?.ProcessId == processId)
            {
                details.Add($"Self-update: služba '{service}' po {started.Elapsed.TotalSeconds:F0} s opäť " +
                    $"obsluhuje port {settings.Port} (PID {processId}).");
                // A service that is back still fails the test when the files were not replaced.
                return new Result(error is null, timedOut, error, details);
            }

            // A missing process ends the wait at once instead of running out the five minutes.
            if (processId is null || started.Elapsed > ComeBackTimeout)
            {
                var why = processId is null
                    ? "nebeží"
                    : $"ani za {ComeBackTimeout.TotalMinutes:F0} min neobsluhuje port {settings.Port}";
                details.Add($"Self-update: služba '{service}' po aktualizácii {why}.");
                return new Result(false, timedOut,
                    error ?? $"Služba '{service}' sa po aktualizácii nevrátila – {why}.", details);
            }

            await Task.Delay(2000, ct);
        }
    }

    /// <summary>Copies the folder's files over the target, all but the configuration; returns their count.</summary>
    private static int Copy(string sourceDir, string targetDir)
    {
        var count = 0;
        foreach (var file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            // Only appsettings.json at the top of the folder is skipped. A file of that name in a
            // subfolder, or appsettings.*.json, is copied.
            if (string.Equals(relative, Configuration, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var target = Path.Combine(targetDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
            count++;
        }

        return count;
    }

    private static async Task<(int ExitCode, string Output)> ScAsync(CancellationToken ct, params string[] arguments)
    {
        var info = new ProcessStartInfo("sc")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            // ArgumentList passes each argument separately, so a service name with spaces reaches
            // sc as one argument.
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info)
            ?? throw new InvalidOperationException("Program 'sc' sa nepodarilo spustiť.");
        // Both pipes are read while sc runs, so a full output buffer cannot block its exit.
        var output = process.StandardOutput.ReadToEndAsync(ct);
        var error = process.StandardError.ReadToEndAsync(ct);
        await process.WaitForExitAsync(ct);

        // Standard output comes before standard error in the text.
        return (process.ExitCode, (await output + await error).Trim());
    }

    /// <summary>The first line of sc's answer, for the log.</summary>
    private static string Output(string output)
        => output.Length == 0 ? string.Empty : " – " + output.Split('\n')[0].Trim();
}
