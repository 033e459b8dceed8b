using System.Net;
using System.Net.Sockets;
using LanteRix.Models;
using LanteRix.Resources;
using LanteRix.Services;

namespace LanteRix.Tests;

/// <summary>The target's validation: service name, install folder (beyond InstallDirectoryLayoutTests), port.</summary>
public class TargetTests
{
    private static string Text(string key) => LocalizationManager.Instance[key];

    [Theory]
    [InlineData(" SyvafenLorrilioAPI_8889 ", null)]
    [InlineData("   ", "Error_ServiceNameRequired")]
    [InlineData("8889Lorrilio", "Error_ServiceNameInvalid")]
    [InlineData("Lorrilio API", "Error_ServiceNameInvalid")]
    [InlineData("{80}", null)]
    [InlineData("{81}", "Error_ServiceNameInvalid")]
    public void ServiceNameIsOneScmAccepts(string name, string? expectedKey)
    {
        // "{n}" stands for a name of n characters starting with a letter, e.g. "{80}" gives "L"
        // plus 79 x's; 80 passes and 81 is rejected.
        if (name is ['{', ..])
            name = "L" + new string('x', int.Parse(name[1..^1]) - 1);

        Assert.Equal(expectedKey is null ? null : Text(expectedKey),
            WindowsServiceDetectionService.ValidateServiceName(name));
    }

    [Theory]
    [InlineData("{temp}/Lorrilio:stream", "Error_InstallDirInvalid")]
    [InlineData("{data}", "Error_InstallDirDangerous")]
    [InlineData("{data}/Lorrilio", null)]
    public void InstallDirIsNeitherAStreamNorTheCommonDataFolderItself(string dir, string? expectedKey)
    {
        // Trimming the temp path's trailing separator keeps the joined path free of a doubled
        // separator; the colon then makes the last part a stream name.
        dir = dir.Replace("{temp}", Path.GetTempPath().TrimEnd('/', '\\'))
            .Replace("{data}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

        Assert.Equal(expectedKey is null ? null : string.Format(Text(expectedKey), dir),
            InstallDirectoryLayout.WhyNotAnInstallDir(dir));
    }

    /// <summary>
    /// The order matters: the three IIS cases come last, since the settings below test found &gt;=
    /// DedicatedIisSite.
    /// </summary>
    public enum Found { Free, Nothing, Service, DedicatedIisSite, SharedIisSite, OtherIisSite }

    [Theory]
    [InlineData(Found.Free, PortAvailabilityService.Verdict.Free)]
    [InlineData(Found.Nothing, PortAvailabilityService.Verdict.HeldByOther)]
    [InlineData(Found.Service, PortAvailabilityService.Verdict.HeldByOwnInstallation)]
    [InlineData(Found.DedicatedIisSite, PortAvailabilityService.Verdict.HeldByOwnInstallation)]
    [InlineData(Found.SharedIisSite, PortAvailabilityService.Verdict.HeldBySharedIisSite)]
    [InlineData(Found.OtherIisSite, PortAvailabilityService.Verdict.HeldByOther)]
    public void PortHeldByAnUnnamedProcessIsJudgedByTheInstallationFound(Found found, PortAvailabilityService.Verdict verdict)
    {
        // Port 0 lets the system pick a free port; the listener keeps it busy, held by this test
        // process, unless the case is Free.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        if (found == Found.Free)
            listener.Stop();
        var settings = new InstallSettings
        {
            Port = port,
            ServiceInstallationFound = found == Found.Service,
            IisInstallation = found >= Found.DedicatedIisSite
                ? new IisDetectionService.IisInstallation(port, "Web", "Web/api", null, found == Found.DedicatedIisSite, null, null, found != Found.OtherIisSite)
                : null
        };

        var result = PortAvailabilityService.Check(settings);

        Assert.Equal(verdict, result.Verdict);
        // Only a free port or one held by the own installation allows installing.
        Assert.Equal(verdict is PortAvailabilityService.Verdict.Free or PortAvailabilityService.Verdict.HeldByOwnInstallation, result.CanInstall);
        Assert.Equal(verdict switch
        {
            PortAvailabilityService.Verdict.Free => Text("Check_PortFree"),
            PortAvailabilityService.Verdict.HeldByOther => string.Format(Text("Check_PortHeldByOther"), port, "neznámy proces"),
            PortAvailabilityService.Verdict.HeldBySharedIisSite => string.Format(Text("Check_PortHeldBySharedIisSite"), port, "Web/api", "Web"),
            _ => string.Format(Text("Check_PortHeldByOwnInstallation"), "neznámy proces"),
        }, result.Message);
    }
}
