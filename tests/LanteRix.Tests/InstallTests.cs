using System.Net;
using System.Net.Sockets;
using LanteRix.Models;
using LanteRix.Resources;
using LanteRix.Services;

namespace LanteRix.Tests;

/// <summary>InstallAsync as the view model runs it, as far as it goes here: it stops at the first database step
/// (no database answers on 127.0.0.1:1). The detailed log goes where the program keeps it; nothing else is written.</summary>
public sealed class InstallTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("lanterix-install-").FullName;
    private readonly InstallerService _installer = new();
    private readonly List<string> _log = [];

    public InstallTests() => _installer.Log += _log.Add;

    public void Dispose() => Directory.Delete(_dir, true);

    private InstallSettings Settings(int? port = null) => new()
    {
        InstallDir = Path.Combine(_dir, "Lorrilio"), Port = port ?? FreePort(), PackageDirectory = _dir,
        DataSource = "127.0.0.1:1/XE", DLPassword = "Dl#Tajne42", ApiPassword = "Api#Tajne42", CreateApiUser = true,
    };

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task RunWithoutADatabaseFailsWithItsErrorsInTheLogAndNoPassword()
    {
        var settings = Settings();
        settings.UseProxy = true;
        settings.ProxyUrl = "socks5://proxy:1080";

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => _installer.InstallAsync(settings, CancellationToken.None));

        Assert.Contains($"'{settings.ApiUsername}' sa nepodarilo vytvoriť", failure.Message);
        Assert.Contains("socks5://proxy:1080", Assert.Single(_installer.Errors));
        Assert.Contains(_log, line => line.Contains(settings.InstallDir));
        Assert.Contains("CHYBA: " + failure.Message, _log);
        // What the support message names: the configuration and the detailed log with the run in it.
        Assert.Equal(Path.Combine(settings.InstallDir, "Api", "appsettings.json"), _installer.InstalledAppsettingsPath);
        var detailed = File.ReadAllText(_installer.Logger.FilePath!);
        Assert.Contains("! CHYBA: " + failure.Message, detailed);
        Assert.Contains($"create user {settings.ApiUsername} identified by \"<heslo>\"", detailed);
        Assert.DoesNotContain(settings.ApiPassword, detailed);
        Assert.DoesNotContain(settings.DLPassword, detailed);
        Assert.False(Directory.Exists(settings.InstallDir));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RunRefusesAFolderOrAPortItMayNotTakeBeforeTheDatabase(bool portHeld)
    {
        using var holder = new TcpListener(IPAddress.Loopback, 0);
        holder.Start();
        var settings = Settings(portHeld ? ((IPEndPoint)holder.LocalEndpoint).Port : null);
        if (!portHeld)
            settings.InstallDir = "Lorrilio";
        var expected = portHeld
            ? string.Format(LocalizationManager.Instance["Check_PortHeldByOther"], settings.Port, "neznámy proces")
            : LocalizationManager.Instance["Error_InstallDirInvalid"];

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => _installer.InstallAsync(settings, CancellationToken.None));

        Assert.Equal(expected, failure.Message);
        Assert.All(_log, line => Assert.DoesNotContain("databázov", line));
        Assert.Empty(_installer.Errors);
    }

    /// <summary>Cancelled before it starts, or while its first database step runs (as the window does, only while
    /// <see cref="InstallerService.CanCancel"/>): the run ends as cancelled, which the view model shows as
    /// Install_Cancelled, not as a failure with the support message.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CancelledRunEndsAsCancelled(bool whileRunning)
    {
        using var cancel = new CancellationTokenSource();
        bool? couldCancel = null;
        if (whileRunning)
            _installer.Log += line =>
            {
                if (line.StartsWith("Vytváram databázového užívateľa", StringComparison.Ordinal))
                {
                    couldCancel = _installer.CanCancel;
                    cancel.Cancel();
                }
            };
        else
            cancel.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _installer.InstallAsync(Settings(), cancel.Token));

        Assert.Equal(whileRunning ? true : null, couldCancel);
    }
}
