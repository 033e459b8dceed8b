using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;

namespace LanteRix.Services;

/// <summary>
/// Detection of whoever listens on a TCP port - through the standard API (IP Helper) for the
/// "is it free" question and through <c>netstat -ano</c> for the owning PID (.NET does not expose
/// a public PID-to-port mapping).
/// </summary>
public static class PortListenerService
{
    private const int SystemProcessId = 4;   // http.sys holds its URL reservations under the `System` process

    /// <summary>True when something listens on <paramref name="port"/>, null when detection is unavailable.</summary>
    public static bool? IsListening(int port)
    {
        try
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endpoint => endpoint.Port == port);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Listener state of the port: unknown when detection is unavailable, no listener when the port is free,
    /// otherwise the listener with its owning process as far as <c>netstat</c> can name it.
    /// </summary>
    public static PortState Find(int port)
    {
        var listening = IsListening(port);
        // Detection failed, so the state is not known.
        if (listening is null)
            return new PortState(false, null);

        if (listening == false)
            return new PortState(true, null);

        // The PID may stay null even though the port is listening; the listener is still reported.
        var processId = FindOwningProcessId(port);
        return new PortState(true, new Listener(port, processId, ProcessName(processId)));
    }

    /// <summary>Maps the LISTENING socket on the port to its owning process - null when nothing is found.</summary>
    private static int? FindOwningProcessId(int port)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "netstat",
                Arguments = "-ano",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null)
                return null;

            // Output is read to the end before waiting, so a full stdout pipe cannot block netstat
            // while this side waits for it to exit.
            var output = process.StandardOutput.ReadToEnd();
            // After 15 seconds without exit the PID is reported as unknown.
            if (!process.WaitForExit(15_000))
                return null;

            foreach (var line in output.Split('\n'))
            {
                var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (columns.Length < 4 || !columns[0].Equals("TCP", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (LocalPort(columns[1]) != port || !columns[2].EndsWith(":0", StringComparison.Ordinal))
                    continue;                               // foreign address is not set - this is a LISTENING entry on the port

                // Lines keep a trailing '\r' from the '\n' split; int.TryParse accepts trailing
                // whitespace, so "1234\r" still parses.
                if (int.TryParse(columns[^1], out var processId))
                    return processId;
            }
        }
        catch
        {
            // netstat unavailable or a denied process query - the caller falls back to the standard API alone
        }

        return null;
    }

    private static int? LocalPort(string address)
    {
        // The last colon is used because IPv6 addresses contain colons, e.g. "[::]:8080" yields
        // 8080.
        var colon = address.LastIndexOf(':');
        if (colon < 0)
            return null;

        return int.TryParse(address.AsSpan(colon + 1), out var port) ? port : null;
    }

    private static string? ProcessName(int? processId)
    {
        if (processId is null)
            return null;

        try
        {
            using var process = Process.GetProcessById(processId.Value);
            return process.ProcessName;
        }
        catch
        {
            return null;                                     // gone in the meantime, or its name is not visible
        }
    }

    public sealed record Listener(int Port, int? ProcessId, string? ProcessName)
    {
        /// <summary>
        /// http.sys holds the port - it sits under the kernel <c>System</c> process.
        /// Matched by PID, because process names are localized.
        /// </summary>
        public bool IsHttpSys => ProcessId == SystemProcessId;

        public string Describe()
        {
            if (IsHttpSys)
                return "IIS / http.sys (proces System)";

            return ProcessName is not null && ProcessId is not null
                ? $"{ProcessName} (PID {ProcessId})"
                : ProcessId is not null ? $"PID {ProcessId}" : "neznámy proces";
        }
    }

    public sealed record PortState(bool Known, Listener? Listener);
}
