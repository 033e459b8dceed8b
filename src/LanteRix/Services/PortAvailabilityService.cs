using LanteRix.Models;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// Preflight check of the TCP port the API is to listen on - whether this installation can take it,
/// and if not, who holds it.
/// </summary>
public static class PortAvailabilityService
{
    public enum Verdict
    {
        /// <summary>Nothing listens on the port.</summary>
        Free,
        /// <summary>A listener we know is our own - a service this installer removes, or our dedicated IIS site.</summary>
        HeldByOwnInstallation,
        /// <summary>A Lorrilio IIS site that shares the host with other sites (an external installation), which we never touch.</summary>
        HeldBySharedIisSite,
        /// <summary>IIS http.sys / the W3SVC service answering the port.</summary>
        HeldByIis,
        /// <summary>Another program answering the port.</summary>
        HeldByOther,
        /// <summary>Listener detection is unavailable - we cannot tell.</summary>
        Unknown
    }

    public sealed record Result(Verdict Verdict, PortListenerService.Listener? Listener, string Message)
    {
        /// <summary>True when the port is free or held by the installation this run replaces.</summary>
        public bool CanInstall => Verdict is Verdict.Free or Verdict.HeldByOwnInstallation;
    }

    public static Result Check(InstallSettings settings)
    {
        var state = PortListenerService.Find(settings.Port);
        if (!state.Known)
            return new Result(Verdict.Unknown, null, Format("Check_PortStateUnknown", settings.Port));

        var listener = state.Listener;
        if (listener is null)
            return new Result(Verdict.Free, null, Text("Check_PortFree"));

        if (!listener.ProcessId.HasValue)
            return DecideFromDetection(settings, listener);       // netstat said nothing - judge from the detected installations

        if (listener.IsHttpSys)                                   // http.sys answers the port
            return CheckIis(settings, listener);

        return HeldByServiceWeRemove(settings, listener)
            ? Own(listener)              // a service this installer removes - its own installation.
            : HeldByOther(settings, listener);
    }

    /// <summary>
    /// netstat named no process - the detected installations decide: our dedicated IIS site or our
    /// Windows service means our own installation, a shared Lorrilio IIS site is reported as such,
    /// anything else is another program.
    /// </summary>
    private static Result DecideFromDetection(InstallSettings settings, PortListenerService.Listener listener)
    {
        if (settings.IisInstallation is { IsLorrilioApi: true, IsDedicatedSite: true } || settings.ServiceInstallationFound)
            return Own(listener);

        return settings.IisInstallation is { IsLorrilioApi: true }
            ? SharedIisSite(settings, listener)
            : HeldByOther(settings, listener);
    }

    /// <summary>
    /// IIS / http.sys holds the port - the verdict turns on whether the detected IIS installation is
    /// ours and whether its site is dedicated or shared.
    /// </summary>
    private static Result CheckIis(InstallSettings settings, PortListenerService.Listener listener)
    {
        if (settings.IisInstallation is { IsLorrilioApi: true, IsDedicatedSite: true })
            return Own(listener);

        if (settings.IisInstallation is { IsLorrilioApi: true })
            return SharedIisSite(settings, listener);

        return new Result(Verdict.HeldByIis, listener,
            Format("Check_PortHeldByIis", settings.Port, listener.Describe()));
    }

    /// <summary>The listener's process is a Windows service this installer removes - ours.</summary>
    private static bool HeldByServiceWeRemove(InstallSettings settings, PortListenerService.Listener listener)
    {
        foreach (var serviceName in settings.ServiceNamesToRemove)
        {
            // Compare the service's process id with the listener's.
            if (WindowsServiceDetectionService.ServiceProcessId(serviceName) == listener.ProcessId)
                return true;
        }
        return false;
    }

    private static Result Own(PortListenerService.Listener listener) =>
        new(Verdict.HeldByOwnInstallation, listener,
            Format("Check_PortHeldByOwnInstallation", listener.Describe()));

    private static Result SharedIisSite(InstallSettings settings, PortListenerService.Listener listener) =>
        new(Verdict.HeldBySharedIisSite, listener,
            Format("Check_PortHeldBySharedIisSite", settings.Port, settings.IisInstallation?.AppPath, settings.IisInstallation?.SiteName));

    private static Result HeldByOther(InstallSettings settings, PortListenerService.Listener listener) =>
        new(Verdict.HeldByOther, listener,
            Format("Check_PortHeldByOther", settings.Port, listener.Describe()));

    private static string Text(string key) => LocalizationManager.Instance[key];

    private static string Format(string key, params object?[] arguments)
    {
        var format = Text(key);
        try { return string.Format(format, arguments); }
        catch (FormatException) { return format; }
    }
}
