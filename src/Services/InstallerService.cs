/*
 * Runs a full installation of the API as a Windows service and checks the endpoints it depends on.
 * InstallAsync is the single entry point that orders every step. It validates the port, folder and
 * database version, prepares the database user and scripts, and obtains archives from the hub or a
 * local directory, verifying and extracting them. Past the point where cancelling is disabled, it
 * replaces the old service or IIS site, copies files, creates and secures the new service, pushes
 * secrets through the service's own endpoint, writes the final configuration and confirms with
 * health checks and a self-update test. Helpers report through WriteStep, WriteDetail and
 * WriteProblem; recoverable problems go into _errors, while fatal ones throw into InstallAsync's
 * catch block. Hub-backed methods need the hub client set up first by the initializing method, and
 * the per-run fields are reset at the start of each InstallAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LanteRix.Models;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// Every helper reads and writes shared instance state: the error list, the carry-over
/// dictionaries, the chosen service account and the cancel flag. Overlapping InstallAsync calls on
/// one instance would therefore overwrite each other's state.
/// </summary>
public class InstallerService
{
    /// <summary>
    /// A call towards AltevoHUB gives up after this long.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(150);

    /// <summary>
    /// Outgoing calls – AltevoHUB and the checked services – through the configured proxy.
    /// </summary>
    internal static readonly HttpClient Client = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        Proxy = InstallerProxy.Current,
        UseProxy = true
    })
    {
        // The same 150 s value is passed to HttpFailure.Describe when an endpoint check fails, so
        // a timeout is reported against the limit that caused it.
        Timeout = RequestTimeout
    };

    /// <summary>
    /// Calls to the freshly installed service on the loopback address, never through the proxy. The service may
    /// run on a certificate issued for another host name, so its certificate is not checked here.
    /// </summary>
    private static readonly SocketsHttpHandler LoopbackHandler = new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        UseProxy = false,
        SslOptions = new System.Net.Security.SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, _, _, _) => true
        }
    };

    /// <summary>
    /// How long to wait for a started service to take over its port.
    /// </summary>
    private static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Caps how often WaitUntilServiceOwnsPortAsync reissues sc start when it finds the service
    /// stopped and the port free. On the next stop after this many restarts, the wait ends with an
    /// exception that carries the reason read from the service's log.
    /// </summary>
    private const int MaxServiceStartRestarts = 8;

    /// <summary>
    /// How long to wait for a Windows service to finish stopping. Some services take minutes in
    /// <c>STOP_PENDING</c> when they are blocked; past this time the wait is abandoned and the installation
    /// continues.
    /// </summary>
    private static readonly TimeSpan ServiceStopTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Stays null until the initializing method runs. Each hub-backed method checks it and either
    /// returns an error value or throws the localized "not initialized" message.
    /// </summary>
    private AltevoHubService? _altevoHubService;
    /// <summary>
    /// Set once per InstallAsync from ServiceAccountChoice.Decide and kept for the rest of the run.
    /// While it is null, ServiceAccount falls back to the virtual account for the service name.
    /// </summary>
    private ServiceAccountChoice.Choice? _serviceAccount;

    /// <summary>
    /// Every caller passes the service name, so the fallback virtual account is always the one
    /// belonging to the service being installed.
    /// </summary>
    private ServiceAccountChoice.Choice? ServiceAccount(string serviceName)
        => _serviceAccount ?? ServiceAccountChoice.Virtual(serviceName);
    /// <summary>
    /// Recoverable problems of the current run. InstallAsync clears the list at its start. A
    /// non-empty list at the end is printed as a summary and keeps completed false, so the
    /// temporary folder is left behind.
    /// </summary>
    private readonly List<string> _errors = new();
    /// <summary>
    /// Filled by ReadCarryOverSections before the old installation is touched and merged into the
    /// final configuration by ApplyCarryOverSections. Each run replaces both dictionaries, so
    /// values cannot carry from one installation into the next.
    /// </summary>
    private Dictionary<string, JsonNode> _carryOverSections = new(StringComparer.Ordinal);
    /// <summary>
    /// Secret values extracted from the carried-over sections, keyed by their configuration path.
    /// WriteSecrets sends them together with the connection string and the DL password.
    /// </summary>
    private Dictionary<string, string> _carryOverSecrets = new(StringComparer.Ordinal);

    /// <summary>
    /// Resource keys the UI can use to explain why CanCancel is false: the first covers the apply
    /// phase, the second covers the time while database scripts run.
    /// </summary>
    private const string CannotCancelReplacingKey = "Info_InstallCannotBeCancelled";
    private const string CannotCancelScriptsKey = "Info_InstallCannotBeCancelledScripts";
    /// <summary>
    /// Used only to name the installation when the hub refuses a request as Installation; a
    /// question mark is shown when no code has been set.
    /// </summary>
    private string? _installationCode;

    /// <summary>How long temporary folders of earlier installations are kept before they are swept.</summary>
    public static readonly TimeSpan TemporaryFilesKept = TimeSpan.FromDays(7);

    /// <summary>
    /// Executables that can sit next to the API binary. FindApiExecutable's last-resort search
    /// skips them so they are never registered as the service binary.
    /// </summary>
    private static readonly HashSet<string> RuntimeExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "createdump.exe"
    };

    /// <summary>
    /// Module codes requested from the hub. ApiModule also labels the version record built for a
    /// local archive, and both codes appear in the archive-integrity log lines.
    /// </summary>
    public const string ApiModule = "QASIDAAPI";
    public const string InstantClientModule = "ORACLIENT";

    public IReadOnlyList<string> Errors => _errors;

    /// <summary>
    /// Receives every step, detail and problem line. WriteDetail reaches only this logger, while
    /// steps and problems are also raised through Log.
    /// </summary>
    public InstallLogger Logger { get; } = new();

    /// <summary>False while the installation is in a state that cannot be left without finishing it.</summary>
    public bool CanCancel { get; private set; } = true;

    /// <summary>
    /// Tells which message explains a false CanCancel. RunDatabaseScriptsAsync switches it to the
    /// scripts key for the duration of the scripts and then restores the previous pair.
    /// </summary>
    public string CannotCancelKey { get; private set; } = CannotCancelReplacingKey;

    /// <summary>The <c>appsettings.json</c> written by the last installation, if it got that far.</summary>
    public string? InstalledAppsettingsPath { get; private set; }

    /// <summary>
    /// Raised for steps and problems only, never for detail lines, so a listener sees a shorter
    /// account than the log file.
    /// </summary>
    public event Action<string>? Log;
    /// <summary>
    /// Raised with percentages from 5 to 100 during InstallAsync. 20 is raised twice on the
    /// download path, and some steps are skipped depending on the settings, so a listener should
    /// not expect one call per value.
    /// </summary>
    public event Action<int>? ProgressChanged;

    private LocalizationManager Loc => LocalizationManager.Instance;

    /// <summary>
    /// Goes to both the log file and the Log event; use it for lines the operator should see during
    /// the run.
    /// </summary>
    private void WriteStep(string message)
    {
        Logger.Step(message);
        Log?.Invoke(message);
    }

    /// <summary>
    /// File-only output, used for command output, SQL and diagnostics that would clutter the
    /// visible progress.
    /// </summary>
    private void WriteDetail(string message) => Logger.Detail(message);

    /// <summary>
    /// Written at error level and raised through Log, but not counted; only AddError affects
    /// whether the run counts as successful.
    /// </summary>
    private void WriteProblem(string message)
    {
        Logger.Error(message);
        Log?.Invoke(message);
    }

    private void SetProgress(int percent) => ProgressChanged?.Invoke(percent);

    /// <summary>
    /// Records a problem that does not stop the installation. It still makes the final summary list
    /// the error, and it keeps the temporary files because completed stays false.
    /// </summary>
    private void AddError(string message)
    {
        _errors.Add(message);
        WriteProblem($"CHYBA: {message}");
    }

    /// <summary>
    /// A value as a single command-line argument; a quote inside it would end the argument early.
    /// </summary>
    private static string QuoteArgument(string value) => "\"" + value.Replace("\"", string.Empty) + "\"";

    /// <summary>
    /// Has to run before CheckInstallerVersionAsync, CheckApiVersionForDatabaseAsync,
    /// DescribeApiDependenciesAsync or a hub download. Calling it again replaces the client and the
    /// remembered installation code.
    /// </summary>
    public void InitAltevoHubService(string installCode, string hubUrl = AltevoEndpoints.AltevoHub)
    {
        _altevoHubService = new AltevoHubService(hubUrl, installCode);
        _installationCode = installCode;
    }

    /// <summary>
    /// Any HTTP response counts as available whatever its status code, and the status is recorded
    /// alongside. Only an exception, including the 150 s timeout or a cancellation, produces an
    /// unavailable entry. The FTP endpoint is checked last with a plain TCP connect.
    /// </summary>
    public async Task<List<UrlCheckResult>> CheckUrlAvailabilityAsync(CancellationToken ct)
    {
        // Here we check one URL from AltevoHUB and verify several ALTEVO services for availability.
        var urlsToCheck = new[]
        {
            ("ALTEVO HUB", AltevoEndpoints.AltevoHubVersion),
            ("Licenčný server ALTEVO", AltevoEndpoints.Alis),
            ("Mailový server ALTEVO", AltevoEndpoints.EmailSender)
        };

        var results = new List<UrlCheckResult>();

        // Verify each URL in the list.
        foreach (var (name, url) in urlsToCheck)
        {
            // Verify the availability of the URL.
            var sw = Stopwatch.StartNew();
            try
            {
                // The send and receive times bracket the request and go to HubClock.Read with the
                // server's answer, so the clock reading can take the round trip into account.
                var sent = DateTime.UtcNow;
                using var response = await Client.GetAsync(url, ct);
                var received = DateTime.UtcNow;

                HubClock.Reading? clock = null;
                if (url == AltevoEndpoints.AltevoHubVersion)
                {
                    // The body is read as the server time only for a successful answer; for any
                    // other status, null is passed on.
                    var serverTime = response.IsSuccessStatusCode
                        ? (await response.Content.ReadAsStringAsync(ct)).Trim()
                        : null;
                    clock = HubClock.Read(response, sent, received, serverTime);
                }

                // The fifth argument is Determined; an HTTP check always ends in a definite
                // answer, so it is true in both branches.
                results.Add(new UrlCheckResult(name, url, true, null, true,
                    sw.Elapsed, (int)response.StatusCode, clock));
            }
            catch (Exception exception)
            {
                // The elapsed time goes to HttpFailure.Describe together with the 150 s limit,
                // which lets a timeout be worded differently from a refused connection.
                results.Add(new UrlCheckResult(name, url, false,
                    HttpFailure.Describe(exception, RequestTimeout, sw.Elapsed), true,
                    sw.Elapsed, null, null));
            }
        }

        // Verify the FTP address.
        var ftpAvailability = await CheckFtpAvailabilityAsync("ALTEVO FTP", AltevoEndpoints.Ftp, ct);
        results.Add(ftpAvailability);

        return results;
    }

    /// <summary>
    /// Checks FTP availability using a TCP connection to the FTP server.
    /// FTP is not HTTP-based, so we cannot use HttpClient for this check.
    /// </summary>
    private static async Task<UrlCheckResult> CheckFtpAvailabilityAsync(string name, string url, CancellationToken ct)
    {
        // Declared outside the try so the exception filter can tell a URL that could not be parsed
        // (uri still null) from a connection that failed.
        Uri? uri = null;
        var sw = Stopwatch.StartNew();
        try
        {
            uri = new Uri(url);
            // A non-positive port, meaning none given and no scheme default known, falls back to
            // 21.
            var port = uri.Port > 0 ? uri.Port : 21; // Default FTP port is 21

            using var tcpClient = new System.Net.Sockets.TcpClient();
            await tcpClient.ConnectAsync(uri.Host, port, ct);
            // Only the TCP handshake is tested; no FTP greeting or login is exchanged, so a server
            // that accepts connections but refuses sessions still counts as available.
            return new UrlCheckResult(name, url, true, null, true, sw.Elapsed, null, null);
        }
        catch (Exception exception) when (uri is null || InstallerProxy.Current.IsBypassed(uri))
        {
            // Reached when the URL did not parse or the proxy bypasses this host. Then the failure
            // comes from a direct connection and is reported with its cause.
            return new UrlCheckResult(name, url, false, HttpFailure.Describe(exception, null, sw.Elapsed),
                true, sw.Elapsed, null, null);
        }
        catch (Exception)
        {
            // This address is reached only through a proxy server, which does not carry an FTP session, so a
            // failure cannot be told apart from a server that is simply down.
            return new UrlCheckResult(name, url, false, null, false, sw.Elapsed, null, null);
        }
    }

    /// <summary>
    /// The steps run in a fixed order. Checks, database work, download and extraction run while
    /// cancelling is still allowed. After CanCancel becomes false, old services are stopped,
    /// folders replaced, the new service created, secured, fed its secrets, configured and started.
    /// Health checks, IIS removal, the self-update test and the base URL come last. A thrown
    /// exception ends the run through the catch block and is rethrown; AddError problems let it
    /// continue. The finally block deletes the temporary folder only when the run completed with no
    /// errors.
    /// </summary>
    public async Task InstallAsync(InstallSettings settings, CancellationToken ct)
    {
        // Resetting here lets the same instance be used for a second attempt without inheriting
        // the previous run's errors or cancel state.
        _errors.Clear();
        CanCancel = true;
        CannotCancelKey = CannotCancelReplacingKey;

        // Decided once, here, so every later step agrees on the account the service runs under.
        var accountDecision = ServiceAccountChoice.Decide(settings.ServiceName, settings.InstallDir,
            settings.ServiceNamesToRemove);
        _serviceAccount = accountDecision.Account;
        // The account the replaced service ran under. It is compared with the new account after
        // the old services are deleted, to warn that keys encrypted under the old account stay
        // unreadable.
        var previousAccount = accountDecision.PreviousAccount;

        // Client was built with InstallerProxy.Current as its proxy, so this configures the same
        // object the shared client uses. It runs before any network call of this run.
        InstallerProxy.Current.Use(settings);

        // An unusable proxy address does not stop the run; the error only records that it was not
        // written to the configuration.
        if (settings.UseProxy && !InstallerProxy.TryParseAddress(settings.ProxyUrl, out _))
        {
            AddError($"Adresu proxy '{settings.ProxyUrl}' sa nepodarilo spracovať, do konfigurácie sa nezapísala.");
        }

        // Set before anything can fail, so a caller can still show the expected configuration path
        // after an early exception; the same path is assigned again just before the file is
        // written.
        InstalledAppsettingsPath = Path.Combine(settings.InstallDir, "Api", "appsettings.json");
        // A new GUID folder per run, for example <temp>\LanteRix\<32 hex digits>, keeps runs
        // apart. Its parent is the folder SweepOldTemporaryFiles scans.
        var tempRoot = Path.Combine(Path.GetTempPath(), "LanteRix", Guid.NewGuid().ToString("N"));
        // Holds services that are stopped but not yet deleted. If a later step throws, the catch
        // block tells the operator how to start each one again, and the list is cleared once they
        // are deleted.
        var stoppedServices = new List<string>();
        // Becomes true only at the very end with an empty error list; the finally block uses it to
        // decide between deleting and keeping the temporary files.
        var completed = false;

        try
        {
            // Runs first because PrepareInstallDirectoryAsync later deletes whole subfolders, and
            // an unsuitable folder must be rejected before any other step.
            ValidateInstallDirectory(settings.InstallDir);

            // A port that cannot be used ends the run here, before the database or any files are
            // touched.
            await EnsurePortCanBeInstalledOnAsync(settings, ct);

            Logger.Section(settings.IsReinstall ? "Preinštalácia" : "Inštalácia");
            if (AdvancedMode.IsOn)
            {
                WriteStep($"Rozšírený režim (spustené s '{AdvancedMode.EnabledBy}') – nastavenia, ktoré inštalátor " +
                    "inak určuje sám, boli upravovateľné.");
            }

            WriteStep(settings.IsReinstall
                ? $"Preinštalácia API '{settings.ServiceName}' na porte {settings.Port} → {settings.InstallDir}"
                : $"Inštalácia API '{settings.ServiceName}' na porte {settings.Port} → {settings.InstallDir}");
            if (Logger.FilePath is not null)
            {
                WriteStep($"Podrobný log: {Logger.FilePath}");
            }

            // Only logged: the chosen account is kept even when it is expected to fail creating
            // keys, and the note explains what follows.
            if (accountDecision.WillFailToCreateKeys)
            {
                WriteDetail(ServiceAccountChoice.KeyCreationNote(_serviceAccount!.Name));
            }

            // Read before anything touches the existing installation.
            ReadCarryOverSections(settings);

            await EnsureApiUserAsync(settings, ct);

            WriteStep("Zapisujem číselníky do databázy...");
            // A failed write is fatal and throws into the catch block before any file or service
            // has been changed.
            var domainResult = await Helper.WriteApiDomains(settings, ct);
            if (!domainResult.Success)
            {
                throw new Exception($"Chyba pri dopĺňaní číselníka API domén: {domainResult.Error}");
            }

            // Script failures are recorded with AddError inside, so the run continues to the
            // download even when the scripts did not finish.
            await RunDatabaseScriptsAsync(settings, ct);

            var apiDir = Path.Combine(settings.InstallDir, "Api");
            var instantClientDir = Path.Combine(settings.InstallDir, "InstantClient");
            // Both working folders live under tempRoot, so a failed run leaves the downloaded
            // archives and the extracted tree together for examination.
            var downloadDir = Path.Combine(tempRoot, "_download");
            var extractDir = Path.Combine(tempRoot, "_extract");

            Directory.CreateDirectory(downloadDir);
            Directory.CreateDirectory(extractDir);

            SetProgress(5);

            // The version the database accepts is decided once, before anything is downloaded.
            var lorrilioApiVersion = await EnsureApiVersionFitsDatabaseAsync(settings, ct);

            // Null means download from the hub. A non-null result can still carry a Problem, which
            // ends the run here, before anything is stopped.
            LocalPackages.Packages? localPackages = LocalPackages.Chosen(settings)
                ? LocalPackages.Find(settings.PackageDirectory)
                : null;

            if (localPackages?.Problem is { } problem)
            {
                throw new InvalidOperationException(problem);
            }

            string zipPath;
            string instantClientPath;

            if (localPackages is not null)
            {
                // Offline, or a manual installation: the archives are not AltevoHUB ones and carry no version
                // identification, so nothing is written to dl.dl_version.
                (zipPath, instantClientPath) = (localPackages.Api, localPackages.InstantClient);

                WriteStep($"Inštaluje sa z archívov v adresári '{settings.PackageDirectory}' – z AltevoHUB sa nesťahuje nič.");
                WriteDetail($"LORRILIO API: {zipPath}");
                WriteDetail($"Oracle Instant Client: {instantClientPath}");

                // Local archives get the same full read-through as downloaded ones; the hub path
                // runs it inside DownloadFileAsync.
                EnsureArchiveIsWhole(zipPath, ApiModule);
                EnsureArchiveIsWhole(instantClientPath, InstantClientModule);
            }
            else
            {
                WriteStep("Sťahujem LORRILIO API z AltevoHUB...");
                zipPath = Path.Combine(downloadDir, "LorrilioApi.zip");
                // Passing the already checked version makes DownloadFileAsync fetch exactly that
                // one. The client package call passes none and so gets the latest version for its
                // module.
                lorrilioApiVersion = await DownloadFileAsync(settings, ApiModule, zipPath, ct, lorrilioApiVersion);

                SetProgress(20);

                WriteStep("Sťahujem Oracle Instant Client z AltevoHUB...");
                instantClientPath = Path.Combine(downloadDir, "InstantClient.zip");
                await DownloadFileAsync(settings, InstantClientModule, instantClientPath, ct);
            }

            SetProgress(20);

            // Three database records are written in sequence, each failure being fatal: the
            // version info, its download time, and the install status 'R'. The status 'O' is
            // written later, after the service has been started.
            if (FromHub(lorrilioApiVersion))
            {
                var recordResult = await Helper.WriteVersionInfo(settings, lorrilioApiVersion, ct);
                if (!recordResult.Success)
                {
                    throw new Exception($"Chyba pri zápise informácií o verzii: {recordResult.Error}");
                }

                recordResult = await Helper.WriteVersionDownloadTimestamp(settings, lorrilioApiVersion, ct);
                if (!recordResult.Success)
                {
                    throw new Exception($"Chyba pri zápise časového údaja stiahnutia verzie: {recordResult.Error}");
                }

                recordResult = await Helper.WriteVersionInstallStatus(settings, lorrilioApiVersion, 'R', ct);
                if (!recordResult.Success)
                {
                    throw new Exception($"Chyba pri zápise stavu inštalácie verzie: {recordResult.Error}");
                }
            }
            else
            {
                WriteStep($"Verzia {lorrilioApiVersion.VersionNumber} sa do dl.dl_version / dl.dl_version_install " +
                    "nezapisuje – archív neprišiel z AltevoHUB, takže nemá jeho identifikátor verzie a zápis je naň viazaný. " +
                    "Zápis je potrebné dorobiť ručne, ak sa má táto inštalácia dať použiť ako závislosť inej inštalácie.");
            }

            SetProgress(30);

            WriteStep("Rozbaľujem archívy...");
            WriteDetail("Rozbaľujem LorrilioApi.zip...");
            // Both archives go into the same folder with overwrite on. The API is expected under
            // Api\Windows and the client under Windows, which the checks below confirm.
            await ZipFile.ExtractToDirectoryAsync(zipPath, extractDir, true, cancellationToken: ct);
            WriteDetail("Rozbaľujem Instant Client...");
            await ZipFile.ExtractToDirectoryAsync(instantClientPath, extractDir, true, cancellationToken: ct);

            var apiSourceDir = Path.Combine(extractDir, "Api", "Windows");
            var instantClientSourceDir = Path.Combine(extractDir, "Windows");    

            if (!Directory.Exists(apiSourceDir))
            {
                throw new InvalidOperationException(string.Format(Loc["Error_UnexpectedArchiveLayout"], apiSourceDir));
            }

            if (!Directory.Exists(instantClientSourceDir))
            {
                throw new InvalidOperationException(
                    string.Format(Loc["Error_UnexpectedArchiveLayout"], instantClientSourceDir));
            }

            /* Checked before anything is stopped or deleted – the installation would otherwise leave a working API
             * behind in exchange for a service which cannot start at all. */
            var runtime = DotnetRuntimeService.Check(apiSourceDir);
            // The runtime check's details are logged before its verdict, so a failure still leaves
            // the findings in the log.
            foreach (var detail in runtime.Details)
            {
                WriteDetail(detail);
            }

            if (runtime.Error is not null)
            {
                throw new InvalidOperationException(runtime.Error);
            }

            /* From here on the apply phase is one non-transactional sequence: cancelling would leave a
             * half-installed service behind. */
            CanCancel = false;
            CannotCancelKey = CannotCancelReplacingKey;
            // One last check before the first destructive step. After this, the token can still
            // end an awaited call, and the catch block rethrows it as a cancellation.
            ct.ThrowIfCancellationRequested();

            foreach (var name in settings.ServiceNamesToRemove)
            {
                // A name that no longer exists is skipped entirely and is not added to
                // stoppedServices, so nothing later tries to delete it.
                if (!await WindowsServiceExistsAsync(name, ct))
                {
                    WriteDetail($"Služba '{name}' neexistuje, preskakujem stop/delete.");
                    continue;
                }

                // The process is opened before sc stop so its handle survives the service
                // reporting STOPPED, and WaitForServiceStopAsync can also wait for the process to
                // exit. It is null when the PID is unknown or the process is already gone.
                using var serviceProcess = OpenProcess((await QueryServiceStatusAsync(name, ct)).ProcessId);
                WriteStep($"Zastavujem existujúcu službu '{name}'...");
                // Errors are ignored because stopping a service that is already stopped returns a
                // non-zero exit code; the wait that follows is what confirms the outcome.
                await RunProcessAsync("sc", $"stop {QuoteArgument(name)}", ct, ignoreErrors: true);
                await WaitForServiceStopAsync(name, serviceProcess, ct);
                // Added only after the wait, so the catch block lists just the services that were
                // actually asked to stop.
                stoppedServices.Add(name);
            }

            /* On IIS the running binaries belong to the application pool, so the site has to be stopped before
             * anything below touches the folders. */
            if (settings.IisInstallationFound && settings.IisInstallation is not null)
            {
                SetProgress(35);

                /* Kept outside the installation folder before anything is removed there. */
                if (string.IsNullOrEmpty(settings.IisAppsettingsBackupPath)
                    && !string.IsNullOrEmpty(settings.IisAppsettingsPath))
                {
                    // The backup path is stored on settings so RemoveIisConfigurationFile later
                    // deletes the original only when this backup exists. A path that was already
                    // set, for example by an earlier attempt, is reused.
                    settings.IisAppsettingsBackupPath = IisDetectionService
                        .BackupAppsettings(settings.IisAppsettingsPath, settings.Port, settings.DLPassword, WriteDetail)
                        ?.Path;
                }

                if (!string.IsNullOrEmpty(settings.IisAppsettingsBackupPath))
                {
                    WriteStep("Záloha pôvodnej konfigurácie: " + settings.IisAppsettingsBackupPath);
                }
                else
                {
                    // A missing backup is not fatal, but it keeps RemoveIisConfigurationFile from
                    // deleting the original configuration later.
                    AddError("Zálohu pôvodného appsettings.json z IIS sa nepodarilo vytvoriť.");
                }

                WriteStep("Zastavujem existujúcu IIS inštaláciu...");
                await IisDetectionService.StopIisSiteAsync(settings.IisInstallation, WriteDetail);
            }

            SetProgress(40);

            WriteStep("Pripravujem inštalačný adresár...");
            // Deletes and recreates the folders the installer owns inside InstallDir; entries
            // other than those owned folders stay.
            await PrepareInstallDirectoryAsync(settings, apiDir, instantClientDir, ct);
            ReportLeftoverServiceConfiguration(settings);

            WriteStep("Kopírujem súbory...");
            // The copy overwrites files, so any leftovers in the freshly recreated folders would
            // be replaced rather than kept.
            CopyDirectory(apiSourceDir, apiDir);
            CopyDirectory(instantClientSourceDir, instantClientDir);

            // Without SqlPlus the database script updates cannot run; reported, but the installation goes on.
            var sqlPlus = InstantClientService.FindSqlPlus(settings.InstallDir);
            if (sqlPlus is null)
            {
                AddError($"V rozbalenom Instant Clients sa nenašiel sqlplus.exe " +
                    $"(očakávaný v {InstantClientService.ExpectedSqlPlusPath(settings.InstallDir)}). " +
                    "Aktualizácie databázových skriptov sa bez neho nespustia.");
            }
            else
            {
                WriteDetail($"SqlPlus pre aktualizácie databázy: {sqlPlus}");
            }

            SetProgress(45);

            WriteDetail("Vytváram appsettings.json pre prvé spustenie...");
            var appsettingsPath = Path.Combine(apiDir, "appsettings.json");
            InstalledAppsettingsPath = appsettingsPath;
            // The first-run template is written while the service does not exist yet. The final
            // configuration replaces it only after the secrets have been written through the
            // running service.
            CreateInitialAppsettings(appsettingsPath, settings);

            /* Only once everything above has succeeded – until then the original service is only stopped and a
             * failure leaves it in place. */
            foreach (var name in stoppedServices)
            {
                WriteStep($"Odstraňujem pôvodnú službu '{name}'...");
                await RunProcessAsync("sc", $"delete {QuoteArgument(name)}", ct, ignoreErrors: true);

                // Waiting here makes it less likely that InstallWindowsService meets a same-named
                // service still marked for deletion; if one lingers anyway, it retries on exit
                // code 1072.
                await WaitForServiceDeletionAsync(name, ct);
            }

            // Cleared so the catch block no longer suggests starting services that have been
            // deleted.
            stoppedServices.Clear();

            // Compared case-insensitively because Windows account names are; a change of account
            // only produces a notice, not an error.
            if (previousAccount is not null
                && !string.Equals(previousAccount, _serviceAccount!.Name, StringComparison.OrdinalIgnoreCase))
            {
                WriteStep($"Pôvodná služba bežala pod účtom '{previousAccount}', nová pobeží pod " +
                    $"'{_serviceAccount.Name}'. Pôvodné šifrovacie kľúče zostanú pre ňu nečitateľné " +
                    "– API si vytvorí nové a secrets sa zapíšu znova.");
            }

            SetProgress(50);

            WriteStep("Vytváram Windows službu...");
            await InstallWindowsService(settings, ct);

            SetProgress(55);

            WriteStep("Nastavujem oprávnenia služby...");
            // Folder rights come before the certificate grants and the SCM permission, since the
            // service has to read its own files when WriteSecrets starts it.
            await GrantServiceAccessToInstallDirAsync(settings, ct);
            await EnsureMachineKeysAccessAsync(settings, ct);

            if (settings.Https && settings.UsePfxCertificate)
            {
                SetProgress(56);
                WriteDetail("Udeľujem prístup k PFX certifikátu virtuálnemu účtu služby...");
                // A failure here throws, unlike the folder grants, because an HTTPS service that
                // cannot read its certificate cannot serve the secrets endpoint.
                await GrantPfxCertificateAccessAsync(settings, ct);
            }

            if (settings.Https && settings.UseCertificateStore)
            {
                SetProgress(57);
                WriteDetail("Udeľujem prístup k privátnemu kľúču certifikátu virtuálnemu účtu služby...");
                await GrantStoreCertificateAccessAsync(settings, ct);
            }

            SetProgress(58);
            WriteDetail("Nastavujem oprávnenia start/stop služby...");
            // Lets the service account start and stop its own service, which the self-update test
            // relies on.
            await GrantServiceControlAsync(settings.ServiceName, ct);

            SetProgress(62);
            WriteStep("Zapisujem secrets do API...");
            // Starts the service, waits for it to own the port, sends the secrets, and stops it
            // again in its finally block, so the service is stopped when the next line writes the
            // final configuration.
            await WriteSecrets(settings, ct);

            SetProgress(72);
            WriteStep("Vytváram finálnu konfiguráciu...");
            // Replaces the first-run file while the service is stopped, so the next start reads
            // the final configuration.
            CreateFinalAppsettings(appsettingsPath, settings);
            MetricsService.ConfigureMetrics(appsettingsPath, settings.CustomerId, settings.EnableMetrics,
                settings.ServerAgentApiKey, settings.ServerAgentUrls, settings.EnableServerAgent);

            SetProgress(78);
            WriteStep("Pridávam pravidlo firewallu...");
            await AddFirewallRule(settings, ct);

            SetProgress(83);
            WriteStep("Spúšťam službu...");
            // Started before sc start so WaitUntilServiceOwnsPortAsync measures its five-minute
            // budget from the start request.
            var finalStart = Stopwatch.StartNew();
            // The exit code is passed on so a 30 s start timeout can be explained; errors are
            // ignored because the port check decides success.
            var finalStartExitCode = await RunProcessAsync("sc", $"start {QuoteArgument(settings.ServiceName)}", ct,
                ignoreErrors: true);

            SetProgress(85);
            WriteStep("Kontrolujem funkčnosť (health check)...");
            // serviceIsServing means the service owned the port; apiAnswered means the health
            // endpoint also replied. The later steps depend on the first, and the final message
            // depends on the second.
            var serviceIsServing = false;
            var apiAnswered = false;
            try
            {
                await WaitUntilServiceOwnsPortAsync(settings, finalStart, ct, finalStartExitCode);
                serviceIsServing = true;

                apiAnswered = await HealthCheckAsync(settings, ct);
                if (!apiAnswered)
                {
                    AddError("Health check zlyhal! Skontrolujte log služby – služba sa možno nenaštartovala alebo " +
                        "nie je správne nakonfigurovaná.");
                }
                else
                {
                    WriteStep("Health check OK.");
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A failure to own the port is not fatal here. It is recorded, and the steps that
                // need a running service are skipped through serviceIsServing.
                AddError(exception.Message);
            }

            // A failure here is reported but not fatal: the installation itself went through.
            if (FromHub(lorrilioApiVersion))
            {
                var recordResult = await Helper.WriteVersionInstallStatus(settings, lorrilioApiVersion, 'O', ct);
                if (!recordResult.Success)
                {
                    AddError($"Stav inštalácie verzie {lorrilioApiVersion.VersionNumber} sa nepodarilo zapísať " +
                        $"(dl.dl_version_install): {recordResult.Error}. Inštalácia prebehla, ale v databáze nie je " +
                        "označená ako dokončená – dá sa to dorobiť zopakovaním inštalácie.");
                }
            }

            // The old IIS site, stopped earlier, is removed at this point even when the health
            // check failed.
            if (settings.IisInstallationFound && settings.IisInstallation is not null)
            {
                SetProgress(95);
                WriteStep("Odstraňujem IIS inštaláciu...");
                await IisDetectionService.RemoveIisSiteAsync(settings.IisInstallation, WriteDetail);

                await VerifyIisRemovedAsync(settings);

                // Only the old configuration file is removed, and only when the IIS folder lies
                // outside the new installation folder; the folder itself stays.
                if (!string.IsNullOrEmpty(settings.IisPhysicalPath)
                    && Directory.Exists(settings.IisPhysicalPath)
                    && !IsWithin(settings.IisPhysicalPath, settings.InstallDir))
                {
                    RemoveIisConfigurationFile(settings);
                    WriteStep($"Pôvodný IIS adresár '{settings.IisPhysicalPath}' som nechal na mieste. Po overení " +
                        "novej inštalácie ho môžete odstrániť.");
                }
            }

            // Deliberately late: this test stops and restarts the service several times over.
            if (serviceIsServing)
            {
                SetProgress(97);
                // Runs against the extracted tree so the tool has update content to apply; its
                // results go to a separate folder under tempRoot.
                await RunSelfUpdateTestAsync(settings, extractDir, Path.Combine(tempRoot, "_selfupdate"), ct);

                /* The self-update test replaces the installed binaries, so the access is granted once more. */
                SetProgress(98);
                WriteDetail("Obnovujem oprávnenia služby po teste self-update...");
                await GrantServiceAccessToInstallDirAsync(settings, ct);
            }

            // The base URL is written to the database only when the API still answers at the very end.
            var stillServing = serviceIsServing;
            if (stillServing)
            {
                // Checked again because the self-update test stopped and restarted the service
                // several times.
                stillServing = await HealthCheckAsync(settings, ct);
            }

            if (stillServing)
            {
                await WriteApiSetupValuesAsync(settings, ct);
            }
            else
            {
                WriteStep("LORRILIO_API_BASE_URL v databáze nemením – API neodpovedalo. Adresa, na ktorú sa obracajú " +
                    "klienti tejto databázy, zostáva nezmenená.");
                // The API answered the first health check but not this one, so something after
                // that point left it unreachable; reported as an error.
                if (apiAnswered)
                {
                    AddError("API na konci inštalácie neodpovedalo na health check, hoci predtým odpovedalo. " +
                        "Skontrolujte log služby.");
                }
            }

            SetProgress(100);

            if (serviceIsServing)
            {
                WriteStep($"Služba '{settings.ServiceName}' beží na porte {settings.Port}.");
                var protocol = settings.Https ? "https" : "http";
                WriteStep("Test: " + Helper.BuildBaseUrl(settings) + "/health");
                WriteDetail($"Overené lokálne cez {protocol}://127.0.0.1:{settings.Port}/health");
            }
            else
            {
                WriteProblem($"Služba '{settings.ServiceName}' na porte {settings.Port} nebeží.");
            }

            // The summary counts every AddError of the run, including errors from steps that were
            // later compensated.
            if (_errors.Count == 0)
            {
                WriteStep("Inštalácia dokončená úspešne.");
            }
            else
            {
                WriteProblem($"Inštalácia dokončená s {_errors.Count} chybou/chybami:");
                foreach (var error in _errors)
                {
                    WriteProblem($"  - {error}");
                }
                WriteProblem(string.Format(Loc["Support_ContactLogLine"], SupportInfo.CustomerPortalUrl));
            }

            WriteStep("Konfigurácia: " + InstalledAppsettingsPath);
            if (Logger.FilePath is not null)
            {
                WriteStep("Podrobný log: " + Logger.FilePath);
            }

            // Any recorded error keeps the temporary files even when the installation itself went
            // through.
            completed = _errors.Count == 0;
        }
        catch (Exception exception)
        {
            // The full exception goes to the detailed log, for support.
            Logger.Error(exception.ToString());
            WriteProblem($"CHYBA: {exception.Message}");

            // Only services stopped and not yet deleted are listed; after the deletion step the
            // list is empty.
            foreach (var name in stoppedServices)
            {
                WriteProblem($"Pôvodná služba '{name}' je nainštalovaná a len zastavená – " +
                    $"ak treba API sprevádzkovať hneď, spustite ju: sc start {name}");
            }

            if (Logger.FilePath is not null)
            {
                WriteProblem("Podrobnosti v logu: " + Logger.FilePath);
            }

            ct.ThrowIfCancellationRequested();  // a step failed by the cancel (e.g. ORA-01013) ends as cancelled
            // Rethrows the original exception with its stack, after the logging above.
            throw;
        }
        finally
        {
            // Also runs on exceptions and cancellation, when completed is always false, so the
            // files of a failed run stay behind.
            CleanUpTemporaryFiles(tempRoot, completed);
        }
    }

    /// <summary>
    /// Removes the temporary folder of this installation, and the ones of older installations which outlived it.
    /// </summary>
    /// <remarks>
    /// Tied to whether the installation finished without errors: a failed one leaves its archives and extracted
    /// files behind for examination.
    /// </remarks>
    private void CleanUpTemporaryFiles(string tempRoot, bool completed)
    {
        // On success the current folder is deleted and older leftovers are swept. A failed
        // deletion is only logged and the sweep still runs.
        if (completed)
        {
            try
            {
                if (Directory.Exists(tempRoot))
                {
                    Directory.Delete(tempRoot, recursive: true);
                }
            }
            catch (Exception exception)
            {
                WriteDetail($"Dočasný priečinok '{tempRoot}' sa nepodarilo zmazať: {exception.Message}");
            }

            // Sweeping only after a successful run means folders kept by failed runs are removed
            // by a later successful one, once they pass the age limit.
            SweepOldTemporaryFiles(tempRoot);
            return;
        }

        // Only a message; the folder stays whatever its size or age.
        if (Directory.Exists(tempRoot))
        {
            WriteStep($"Stiahnuté archívy a rozbalené súbory zostávajú v '{tempRoot}' – inštalácia neskončila " +
                "bez chýb, tak je z čoho vychádzať. Priečinok sa dá zmazať ručne; inštalátor ho sám zmaže až pri " +
                $"niektorej neskoršej úspešnej inštalácii, keď bude starší ako {TemporaryFilesKept.TotalDays:0} dní.");
        }
    }

    private void SweepOldTemporaryFiles(string tempRoot)
    {
        try
        {
            // Scans the parent of tempRoot, the folder shared by all runs, not tempRoot itself.
            var parent = Path.GetDirectoryName(tempRoot);
            if (parent is null || !Directory.Exists(parent))
            {
                return;
            }

            // For example, a folder last written eight days ago is older than now minus seven days
            // and goes, while one written six days ago stays. The local time is used for both
            // sides of the comparison.
            var cutoff = DateTime.Now - TemporaryFilesKept;

            foreach (var folder in Directory.GetDirectories(parent))
            {
                // The first deletion that throws ends the whole sweep, and the exception is only
                // logged, so later folders wait for another run.
                if (Directory.GetLastWriteTime(folder) < cutoff)
                {
                    Directory.Delete(folder, recursive: true);
                    WriteDetail($"Zmazaný starý dočasný priečinok '{folder}'.");
                }
            }

            // Loose files in the shared folder are swept with the same cutoff but are not logged
            // one by one.
            foreach (var archive in Directory.GetFiles(parent))
            {
                if (File.GetLastWriteTime(archive) < cutoff)
                {
                    File.Delete(archive);
                }
            }
        }
        catch (Exception exception)
        {
            WriteDetail($"Staré dočasné súbory sa nepodarilo prejsť: {exception.Message}");
        }
    }

    private async Task EnsurePortCanBeInstalledOnAsync(InstallSettings settings, CancellationToken ct)
    {
        // The check runs on a thread-pool thread. Its message is logged whatever the verdict and
        // becomes the exception text when installing is not allowed.
        var availability = await Task.Run(() => PortAvailabilityService.Check(settings), ct);

        WriteDetail($"Port {settings.Port}: {availability.Message}");

        if (!availability.CanInstall)
        {
            throw new InvalidOperationException(availability.Message);
        }
    }

    private async Task RunSelfUpdateTestAsync(InstallSettings settings, string extractDir, string resultDir,
        CancellationToken ct)
    {
        WriteStep("Testujem self-update...");

        // Null means the tool could not run at all; RunSelfUpdateToolAsync has already recorded
        // that error.
        var result = await RunSelfUpdateToolAsync(settings, extractDir, resultDir, ct);
        if (result is null)
        {
            return;
        }

        /* The first start after copying can exceed Windows' own 30 s limit, after which SCM ends it with error
         * 1053 although nothing is wrong with the API. A timed-out first attempt is therefore repeated once. */
        if (!result.Success && result.StartTimedOut)
        {
            WriteStep("Windows ukončil štart služby po 30 s – to je jeho vlastný limit, nie chyba API. Prvý štart " +
                "po skopírovaní súborov býva pomalý, lebo ich antivírus skenuje. Opakujem test self-update.");

            // Exactly one retry. A second 30 s timeout falls through to the error below with the
            // antivirus hint.
            result = await RunSelfUpdateToolAsync(settings, extractDir, resultDir, ct);

            if (result is null)
            {
                return;
            }
        }

        if (result.Success)
        {
            WriteStep($"Self-update funguje.");
        }
        else
        {
            // The antivirus hint is added only when the final failure was again a start timeout.
            var antivirus = result.StartTimedOut
                ? $"Štart služby neprešiel ani na druhý pokus v 30 s, ktoré mu Windows dáva. Pridajte výnimku " +
                  $"antivírusu pre '{settings.InstallDir}' a inštaláciu zopakujte. "
                : string.Empty;

            // Recorded as an error without stopping the run: the API is already installed and
            // serving.
            AddError($"Test self-update neprešiel: {result.Error} {antivirus}" +
                "API je nainštalované a beží, ale aktualizovať sa samo na tomto zariadení nedokáže. Podrobnosti sú v podrobnom logu.");
        }
    }

    private async Task<SelfUpdateTestService.Result?> RunSelfUpdateToolAsync(InstallSettings settings,
        string extractDir, string resultDir, CancellationToken ct)
    {
        try
        {
            var result = await SelfUpdateTestService.RunAsync(settings, extractDir, resultDir, ct);

            foreach (var detail in result.Details)
            {
                WriteDetail(detail);
            }

            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation passes through. Any other exception becomes a recorded error and null,
            // which tells the caller to stop the test without judging the result.
            AddError($"Test self-update sa nepodarilo vykonať: {exception.Message}");
            return null;
        }
    }

    /* ═══════════════════════════════════════════════════════════════════════════════════════════════════════════
     * Database users and scripts
     * ═══════════════════════════════════════════════════════════════════════════════════════════════════════════ */

    /// <summary>
    /// Makes sure the API database user exists and has all the roles the API and its installation need.
    /// </summary>
    private async Task EnsureApiUserAsync(InstallSettings settings, CancellationToken ct)
    {
        // Two paths: create the user with its roles, or grant the roles to an existing user.
        // Either failure is fatal because later database steps run under that user.
        if (settings.CreateApiUser)
        {
            WriteStep($"Vytváram databázového užívateľa '{settings.ApiUsername}' a prideľujem role...");

            var created = await ApiUserService.CreateWithRolesAsync(settings, settings.ApiPassword, ct);
            // The SQL is logged before the result is checked, so a failure still leaves the exact
            // statements for a manual run.
            WriteDetail($"Použité SQL:{Environment.NewLine}{created.ExecutedSql}");

            if (!created.Success)
            {
                throw new InvalidOperationException($"Databázového užívateľa '{settings.ApiUsername}' sa nepodarilo " +
                    $"vytvoriť: {created.Error}. SQL na manuálne spustenie je v podrobnom logu.");
            }

            WriteDetail($"Užívateľ '{settings.ApiUsername}' bol vytvorený a boli mu pridelené role: " +
                string.Join(", ", ApiUserService.Roles));

            // Keeps the flag off so a retried step sees a user which now exists.
            settings.CreateApiUser = false;
            return;
        }

        WriteStep($"Prideľujem role databázovému užívateľovi '{settings.ApiUsername}'...");

        // Granting runs even for a user that already has the roles; the grant is expected to cope
        // with that.
        var granted = await ApiUserService.GrantRolesAsync(settings, ct);
        WriteDetail($"Použité SQL:{Environment.NewLine}{granted.ExecutedSql}");

        if (!granted.Success)
        {
            throw new InvalidOperationException($"Databázovému užívateľovi '{settings.ApiUsername}' sa nepodarilo " +
                $"prideliť role: {granted.Error}. SQL na manuálne spustenie je v podrobnom logu.");
        }

        WriteDetail($"Užívateľovi '{settings.ApiUsername}' boli pridelené role: " +
            string.Join(", ", ApiUserService.Roles));
    }

    private async Task RunDatabaseScriptsAsync(InstallSettings settings, CancellationToken ct)
    {
        var scripts = string.Join(", ", DatabaseScriptService.ScriptNames);

        // The release and generated markers from the database decide whether the scripts run;
        // Decide also supplies the reason that is logged either way.
        var state = await Helper.GetDbScriptStateAsync(settings, ct);
        var decision = DatabaseScriptService.Decide(state.Release, state.Generated);

        if (!decision.Run)
        {
            WriteDetail($"Databázové skripty ({scripts}) sa nespúšťajú: {decision.Reason}.");
            return;
        }

        WriteStep($"Spúšťam databázové skripty ({scripts}) – {decision.Reason}...");

        /* Cancelling is impossible while the scripts run; the previous state is restored in the finally block
         * whatever happens. */
        var canCancelBefore = CanCancel;
        // Both values are saved because the call can come from a state where cancelling was still
        // allowed, and it must return there afterwards.
        var cannotCancelKeyBefore = CannotCancelKey;
        CanCancel = false;
        CannotCancelKey = CannotCancelScriptsKey;

        DatabaseScriptService.RunResult result;
        try
        {
            result = await DatabaseScriptService.RunAsync(settings, WriteDetail, ct);
        }
        finally
        {
            CanCancel = canCancelBefore;
            CannotCancelKey = cannotCancelKeyBefore;
        }

        // An incomplete script run is recorded but not fatal. The count tells how far it got
        // before the error.
        if (!result.Success)
        {
            AddError($"Databázové skripty ({scripts}) sa nepodarilo spustiť do konca " +
                $"(vykonaných príkazov: {result.StatementCount}): {result.Error}");
            return;
        }

        WriteDetail($"Databázové skripty ({scripts}) prebehli, vykonaných príkazov: {result.StatementCount}.");
    }

    private void ReadCarryOverSections(InstallSettings settings)
    {
        // Fresh dictionaries every time, so an earlier run's sections or secrets cannot reach this
        // installation.
        _carryOverSections = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        _carryOverSecrets = new Dictionary<string, string>(StringComparer.Ordinal);

        // The first non-empty path wins: an imported file, then the existing service's file, then
        // the IIS file. For example, with no import and both a service and an IIS path, the
        // service's file is used.
        var path = !string.IsNullOrEmpty(settings.ImportedAppsettingsPath) ? settings.ImportedAppsettingsPath
            : !string.IsNullOrEmpty(settings.ServiceAppsettingsPath) ? settings.ServiceAppsettingsPath
            : settings.IisAppsettingsPath;

        if (string.IsNullOrEmpty(path))
        {
            WriteDetail("Pôvodná konfigurácia nie je k dispozícii – nepreberám žiadne nastavenia.");
            return;
        }

        // Read before anything is stopped or deleted, since the files it reads lie in the folders
        // that are replaced later.
        _carryOverSections = AppsettingsCarryOver.Read(path, WriteDetail);

        WriteDetail(_carryOverSections.Count == 0
            ? $"Pôvodná konfigurácia '{path}' neobsahuje žiadne prenositeľné nastavenia."
            : $"Pôvodná konfigurácia '{path}' obsahuje prenositeľné nastavenia: {string.Join(", ", _carryOverSections.Keys)}");

        // Secrets are extracted from the sections already read, so they come from the same file.
        _carryOverSecrets = AppsettingsCarryOver.ExtractSecrets(_carryOverSections, WriteDetail);
    }

    /// <summary>
    /// Confirms that no LORRILIO API site is left in IIS on the port – it would compete with the service for it.
    /// </summary>
    private async Task VerifyIisRemovedAsync(InstallSettings settings)
    {
        // The IIS lookup runs on a thread-pool thread; only a remaining site marked as this API
        // counts as a failure.
        var remaining = await Task.Run(() => IisDetectionService.FindInstallationByPort(settings.Port));

        if (remaining is not null && remaining.IsLorrilioApi)
        {
            AddError($"IIS inštalácia LORRILIO API na porte {settings.Port} sa neodstránila " +
                $"(stránka '{remaining.SiteName}', aplikácia '{remaining.AppPath}'). " +
                "Odstráňte ju ručne v IIS Manageri – inak si bude po reštarte IIS konkurovať so službou " +
                "o rovnaký port.");
            return;
        }

        // A site of some other application on the port is left alone and only noted.
        if (remaining is not null)
        {
            WriteDetail($"Na porte {settings.Port} zostáva v IIS stránka '{remaining.SiteName}', " +
                "ktorá nie je LORRILIO API – ponechaná zámerne.");
        }
        else
        {
            WriteDetail($"Overené: port {settings.Port} už v IIS nie je obsluhovaný.");
        }
    }

    /* ═══════════════════════════════════════════════════════════════════════════════════════════════════════════
     * Installation directory
     * ═══════════════════════════════════════════════════════════════════════════════════════════════════════════ */

    /// <summary>
    /// Stops an installation into a folder which is not suitable for one.
    /// </summary>
    /// <remarks>
    /// <see cref="PrepareInstallDirectoryAsync"/> removes the directories the installer expects to own, and a
    /// folder which belongs to someone else would go with them.
    /// </remarks>
    private static void ValidateInstallDirectory(string installDir)
    {
        // The layout helper returns the reason the folder is unsuitable, or null; the reason
        // becomes the exception text.
        if (InstallDirectoryLayout.WhyNotAnInstallDir(installDir) is { } trouble)
        {
            throw new InvalidOperationException(trouble);
        }
    }

    /// <summary>
    /// Both paths are made absolute and trailing separators are dropped before a case-insensitive
    /// compare, so "C:\Foo\Api\" equals "c:\foo\api".
    /// </summary>
    private static bool PathsEqual(string a, string b)
        => string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    private static bool IsWithin(string path, string root)
    {
        try
        {
            var normalized = Path.GetFullPath(path).TrimEnd('\\', '/');
            var rootNormalized = Path.GetFullPath(root).TrimEnd('\\', '/');

            // The root itself or anything under root plus a separator counts. The separator keeps
            // "C:\App2" from matching the root "C:\App".
            return string.Equals(normalized, rootNormalized, StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith(rootNormalized + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Uncertain – treat the folder as kept, where deleting it has the worse consequences.
            return true;
        }
    }

    private async Task GrantServiceAccessToInstallDirAsync(InstallSettings settings, CancellationToken ct)
    {
        // The principal text is taken from the chosen account, so the grants target whichever
        // account the service runs under.
        var principal = ServiceAccount(settings.ServiceName)!.IcaclsPrincipal;

        // Without inheritance – the folder alone.
        WriteDetail($"Udeľujem prístup účtu služby '{ServiceAccount(settings.ServiceName)!.Name}' k adresáru (bez podadresárov): {settings.InstallDir}");
        // Modify right on the folder alone, with no inheritance flags; /C keeps icacls going past
        // errors and /Q suppresses success messages.
        await GrantAsync(settings.InstallDir, $"\"{settings.InstallDir}\" /grant \"{principal}:(M)\" /C /Q", ct);

        // Explicit inheritance on the directories the service itself owns.
        foreach (var name in InstallDirectoryLayout.OwnNames)
        {
            var dir = Path.Combine(settings.InstallDir, name);
            if (!Directory.Exists(dir))
            {
                continue;
            }

            WriteDetail($"Udeľujem prístup účtu služby k: {dir}");
            // Object and container inheritance plus /T apply the right to new and existing content
            // of each owned folder that exists.
            await GrantAsync(dir, $"\"{dir}\" /grant \"{principal}:(OI)(CI)M\" /T /C /Q", ct);
        }
    }

    /* ═══════════════════════════════════════════════════════════════════════════════════════════════════════════
     * Machine key storage
     * ═══════════════════════════════════════════════════════════════════════════════════════════════════════════ */

    /// <summary>
    /// Checks that the service account can create keys in the machine key storage and adds missing rights.
    /// </summary>
    private async Task EnsureMachineKeysAccessAsync(InstallSettings settings, CancellationToken ct)
    {
        // The machine key folder is checked for the account's SID; an unreadable ACL leaves
        // everything unchanged.
        var path = MachineKeysAccess.Location;

        var account = ServiceAccount(settings.ServiceName)!;
        // The account's own SID when the decision provided one, otherwise the SID resolved from
        // its name.
        var sid = account.Sid ?? MachineKeysAccess.SidOf(account.Name);

        WriteDetail($"Kontrolujem práva na úložisku kľúčov: {path}");

        var verdict = MachineKeysAccess.Inspect(path, sid);

        if (!verdict.Established)
        {
            WriteDetail($"Práva na '{path}' sa nepodarilo prečítať: {verdict.Unreadable} – nemením nič.");
            return;
        }

        // Another program's decision and not ours to overrule – reported with the commands that restore it.
        if (verdict.ExposesKeys)
        {
            // The accounts that new key files would be readable by, shown by name, both in the log
            // and in the operator's message.
            var namesOfAccounts = string.Join(", ", verdict.NewFilesReadableBy.Select(MachineKeysAccess.NameOf));

            WriteDetail($"Adresár odovzdáva súborom kľúčov právo čítania aj účtom: {namesOfAccounts}; vytváranie " +
                $"súborov {Answer(verdict.CanCreateFiles)} – nemením nič.");

            // The message and the restore commands differ depending on whether the service account
            // could still create files.
            WriteStep(string.Format(Loc[verdict.CanCreateFiles
                    ? "MachineKeys_Exposed"
                    : "MachineKeys_ExposedNoKey"],
                path, namesOfAccounts,
                NumberedCommands(MachineKeysAccess.RestoreCommands(path, verdict),
                    Loc["MachineKeys_RunInOrder"])));

            // An inherited deny is covered by the restore commands above; a direct one needs its
            // own report.
            if (verdict.CreateDenyIsInherited)
            {
                WriteDetail("Vytváranie súborov zakazuje zdedený Deny pre: " +
                    MachineKeysAccess.NameOf(verdict.CreateDeniedBy!) +
                    " – príkazy na obnovu ho odstránia spolu s dedením.");
            }
            else
            {
                ReportCreateDenied(verdict, path);
            }

            return;
        }

        // A deny without exposure is reported and nothing is granted; an explicit deny would
        // outweigh any grant added here.
        if (verdict.CreateDeniedBy is not null)
        {
            ReportCreateDenied(verdict, path);
            return;
        }

        // Only the rights missing for this SID are added; an empty list means creating key files
        // already works.
        var grants = MachineKeysAccess.Missing(verdict, path);
        if (grants.Count == 0)
        {
            WriteDetail("Práva sú v poriadku.");
            return;
        }

        foreach (var grant in grants)
        {
            WriteDetail($"Dopĺňam {grant.What}.");

            var (exitCode, output) = await RunProcessWithOutputAsync("icacls", grant.Arguments, ct);

            // A failed icacls call is only logged; reading the ACL back below decides whether the
            // operator has to act.
            if (exitCode != 0 || IisDetectionService.IcaclsFailed(output))
            {
                WriteDetail($"icacls skončil s kódom {exitCode}: {output.ReplaceLineEndings(" ").Trim()}");
            }
        }

        /* Read back rather than assumed from the exit codes. */
        var after = MachineKeysAccess.Inspect(path, sid);

        // The grants are judged by the state read back, not by the exit codes of the individual
        // icacls calls.
        if (after.Ok)
        {
            WriteDetail("Práva sú po doplnení v poriadku.");
            return;
        }

        WriteDetail(after.Established
            ? "Po doplnení: vytváranie súborov " + Answer(after.CanCreateFiles) + "."
            : "Stav po doplnení sa nepodarilo prečítať: " + after.Unreadable);

        // The commands that were tried are handed to the operator, numbered, to run by hand.
        WriteStep(string.Format(Loc["MachineKeys_NotGranted"], path,
            NumberedCommands(grants.Select(grant => grant.CommandLine))));
    }

    private void ReportCreateDenied(MachineKeysAccess.Verdict verdict, string path)
    {
        // Guard for callers that reach this without a deny; nothing is reported then.
        if (verdict.CreateDeniedBy is null)
        {
            return;
        }

        var name = MachineKeysAccess.NameOf(verdict.CreateDeniedBy);

        WriteDetail($"Vytváranie súborov zakazuje {(verdict.CreateDenyIsInherited ? "zdedený " : "")}Deny pre: {name}" +
            " – nemením nič.");

        // The message key depends on whether the deny is inherited, because removing an inherited
        // deny needs a different action.
        WriteStep(string.Format(Loc[verdict.CreateDenyIsInherited
                ? "MachineKeys_CreateDeniedInherited"
                : "MachineKeys_CreateDenied"],
            path, name));
    }

    /// <summary>
    /// The commands to run numbered, under an optional instruction – one number per command.
    /// </summary>
    private static string NumberedCommands(IEnumerable<string> commands, string? header = null)
    {
        // For example, the commands ["a", "b"] with the header "H" become a new line with "H",
        // then "   1. a" and "   2. b", each on its own line.
        var numbered = commands.Select((command, index) => $"{Environment.NewLine}   {index + 1}. {command}");

        return (header is null ? "" : Environment.NewLine + header) + string.Concat(numbered);
    }

    private static string Answer(bool value) => value ? "áno" : "nie";

    private async Task GrantAsync(string target, string arguments, CancellationToken ct)
    {
        var (exitCode, output) = await RunProcessWithOutputAsync("icacls", arguments, ct);

        // A zero exit code is not enough: icacls can report a failed file in its output while
        // still exiting with 0, so the output is checked too.
        if (exitCode != 0 || IisDetectionService.IcaclsFailed(output))
        {
            AddError($"Oprávnenia pre '{target}' sa nepodarilo nastaviť " +
                $"(icacls, návratový kód {exitCode}): {output.ReplaceLineEndings(" ").Trim()}");
        }
    }

    /// <summary>
    /// Reminds the operator that the original service configuration, with its plaintext passwords, is still on
    /// disk; the file is deliberately left in place.
    /// </summary>
    private void ReportLeftoverServiceConfiguration(InstallSettings settings)
    {
        // Only a reminder; the installer never deletes the old service's configuration file.
        var path = settings.ServiceAppsettingsPath;

        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            return;
        }

        WriteStep($"Pôvodná konfigurácia '{path}' zostala na disku a obsahuje heslá v otvorenom tvare. " +
            "Po overení novej inštalácie ju odstráňte.");
    }

    /// <summary>
    /// Removes the original IIS configuration file, which holds plaintext passwords, once a backup of it exists.
    /// </summary>
    private void RemoveIisConfigurationFile(InstallSettings settings)
    {
        // Falls back to appsettings.json in the IIS physical folder when no configuration path was
        // recorded.
        var path = !string.IsNullOrEmpty(settings.IisAppsettingsPath)
            ? settings.IisAppsettingsPath
            : Path.Combine(settings.IisPhysicalPath, "appsettings.json");

        if (!File.Exists(path))
        {
            return;
        }

        var backup = settings.IisAppsettingsBackupPath;

        // Without a backup on disk the original is kept, since it would be the only copy of that
        // configuration.
        if (string.IsNullOrEmpty(backup) || !File.Exists(backup))
        {
            WriteStep($"'{path}' nechávam – zálohu pôvodnej konfigurácie nemám, takže ju neodstraňujem. " +
                "Obsahuje heslá, naložte s ňou podľa toho.");
            return;
        }

        try
        {
            // A failed delete is recorded as an error because the file still holds plaintext
            // passwords.
            File.Delete(path);
            WriteDetail($"Odstránil som '{path}' (heslá v otvorenom tvare); záloha: {backup}");
        }
        catch (Exception exception)
        {
            AddError($"Pôvodný '{path}' sa nepodarilo odstrániť: {exception.Message}. " +
                "Obsahuje heslá v otvorenom tvare – odstráňte ho ručne.");
        }
    }

    private async Task PrepareInstallDirectoryAsync(InstallSettings settings, string apiDirectory,
        string instantClientDirectory, CancellationToken ct)
    {
        // The folders the installer replaces, as absolute paths under InstallDir.
        var owned = InstallDirectoryLayout.ReplacedDirectories
            .Select(name => Path.Combine(settings.InstallDir, name))
            .ToArray();

        // Guards against a layout list that no longer contains the API or client folder, which
        // would leave old files in place during the copy.
        foreach (var required in new[] { apiDirectory, instantClientDirectory })
        {
            if (!owned.Any(directory => PathsEqual(directory, required)))
            {
                throw new InvalidOperationException($"Adresár '{required}' nie je v zozname vlastných adresárov.");
            }
        }

        // Emptied rather than left for the copy to overwrite only in part – a folder from an earlier release
        // could otherwise keep DLLs the new product no longer loads. Everything else in the chosen folder stays
        // untouched.
        foreach (var dir in owned)
        {
            // Each deletion is refused when the folder lies outside InstallDir, and it waits out
            // short-lived locks.
            await DeleteDirectoryWithRetryAsync(dir, settings.InstallDir, ct);
        }

        // Logs what stayed in InstallDir after pruning, so the operator can see that foreign
        // content was left untouched.
        ReportKeptInstallDirEntries(settings.InstallDir, owned);

        // Recreated empty so the copy step starts from clean folders.
        Directory.CreateDirectory(apiDirectory);
        Directory.CreateDirectory(instantClientDirectory);

        // Created if missing and never emptied, so certificates placed there survive reinstalls.
        var certificatesDir = Path.Combine(settings.InstallDir, "Certificates");
        Directory.CreateDirectory(certificatesDir);
        WriteDetail($"Adresár pre certifikáty: {certificatesDir}");
    }

    /// <summary>
    /// Logs what remains in the installation folder once pruning is done. One line, or silence when nothing
    /// remains; a failure here is only noted.
    /// </summary>
    private void ReportKeptInstallDirEntries(string installDir, IEnumerable<string> owned)
    {
        // Only the last path segment is compared, so a name such as "Api" is skipped whatever path
        // led to it.
        var ownedNames = owned
            .Select(d => Path.GetFileName(d.TrimEnd('\\', '/')) ?? string.Empty)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        try
        {
            if (!Directory.Exists(installDir))
            {
                return;
            }

            // Entries other than the owned folders are listed in case-insensitive alphabetical
            // order in one log line.
            var kept = Directory.GetFileSystemEntries(installDir)
                .Select(entry => Path.GetFileName(entry) ?? string.Empty)
                .Where(name => name.Length > 0 && !ownedNames.Contains(name))
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (kept.Count > 0)
            {
                WriteDetail($"V '{installDir}' ponechávam bez zmeny: {string.Join(", ", kept)}");
            }
        }
        catch (Exception exception)
        {
            WriteDetail($"Obsah '{installDir}' sa nepodarilo vypísať: {exception.Message}");
        }
    }

    /// <summary>
    /// A just-stopped service or an antivirus scan can hold files in these directories for a moment, so the
    /// deletion is retried before giving up.
    /// </summary>
    private async Task DeleteDirectoryWithRetryAsync(string dir, string mustBeInside, CancellationToken ct)
    {
        // Refuses any folder outside the installation folder, even though the callers build the
        // paths from InstallDir.
        if (!InstallDirectoryLayout.IsInside(dir, mustBeInside))
        {
            throw new InvalidOperationException($"Odmietnuté vymazať '{dir}' – leží mimo inštalačného adresára '{mustBeInside}'.");
        }

        var attempt = 0;
        // Up to 15 attempts 2 s apart, about 28 s in total. On the 15th attempt the filters no
        // longer match, so the general catch throws with advice.
        while (Directory.Exists(dir))
        {
            attempt++;

            try
            {
                Directory.Delete(dir, recursive: true);
                return;
            }
            catch (UnauthorizedAccessException exception) when (attempt < 15)
            {
                WriteDetail($"'{dir}' je zamknutý (pokus {attempt}/15), skúšam neskôr znova: {exception.Message}");
            }
            catch (IOException exception) when (attempt < 15)
            {
                WriteDetail($"'{dir}' je zamknutý (pokus {attempt}/15), skúšam neskôr znova: {exception.Message}");
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    $"Adresár '{dir}' sa nepodarilo vyčistiť: {exception.Message}. " +
                    "Súbor drží predchádzajúca inštalácia alebo antivírus ešte počas skenovania. " +
                    "Zastavte pôvodné služby a inštaláciu po chvíli zopakujte.", exception);
            }

            // Cancellation interrupts the wait, so a cancel during this phase surfaces here.
            await Task.Delay(2000, ct);
        }
    }

    /* ═══════════════════════════════════════════════════════════════════════════════════════════════════════════
     * Services
     * ═══════════════════════════════════════════════════════════════════════════════════════════════════════════ */

    private static Process? OpenProcess(int? processId)
    {
        // Null, zero and negative IDs all mean no process; QueryServiceStatusAsync already maps a
        // PID of 0 to null.
        if (processId is not > 0)
        {
            return null;
        }

        try
        {
            // Failing to open the process, for example because it has already exited, is not an
            // error; the caller then skips the process wait.
            return Process.GetProcessById(processId.Value);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Windows stops a service in the background after replying to its stop request, so what follows – deleting
    /// the service and its files – has to wait until that has happened.
    /// </summary>
    /// <remarks>
    /// On a timeout the wait is abandoned with a note; its effects – a still-locked directory or a still-occupied
    /// port – have their own diagnostics later on.
    /// </remarks>
    private async Task WaitForServiceStopAsync(string serviceName, Process? serviceProcess, CancellationToken ct)
    {
        // The stopwatch is shared with the process wait below, so both waits together stay within
        // ServiceStopTimeout.
        var waited = Stopwatch.StartNew();
        var answered = false;

        while (waited.Elapsed < ServiceStopTimeout)
        {
            // Polled every 500 ms until the service reports stopped, disappears, or the timeout
            // ends the loop.
            var status = await QueryServiceStatusAsync(serviceName, ct);

            if (status.IsStopped)
            {
                answered = true;
                break;
            }

            // A null state means sc queryex gave no readable state, which can happen for a service
            // that has been deleted.
            if (status.StateCode is null)
            {
                // A service which no longer exists has nothing left to stop.
                if (!await WindowsServiceExistsAsync(serviceName, ct))
                {
                    answered = true;
                    break;
                }

                // No state, but its process is known: that process is watched right below.
                if (serviceProcess is not null)
                {
                    // The loop ends, but answered stays false; the process exit decides below.
                    break;
                }

                WriteDetail($"Stav služby '{serviceName}' sa nedá prečítať. Pokračujem – jej súbory môžu byť ešte zamknuté.");
                return;
            }

            await Task.Delay(500, ct);
        }

        // Only a wait that ran out its time is logged here; other early exits have already been
        // handled.
        if (!answered && waited.Elapsed >= ServiceStopTimeout)
        {
            WriteDetail($"Služba '{serviceName}' sa do {ServiceStopTimeout.TotalSeconds:0} s nezastavila. " +
                "Pokračujem – jej súbory môžu byť ešte zamknuté.");
        }

        if (serviceProcess is not null)
        {
            // A stopped service can still have a process that is exiting and holding its files.
            await WaitForServiceProcessExitAsync(serviceProcess, ServiceStopTimeout - waited.Elapsed, ct);
        }
    }

    private async Task WaitForServiceProcessExitAsync(Process process, TimeSpan timeout,
        CancellationToken ct)
    {
        // A budget that is already spent skips the wait without a message.
        if (timeout <= TimeSpan.Zero)
        {
            return;
        }

        int processId;
        try
        {
            // Reading the ID throws when the process handle is no longer associated with a
            // process.
            processId = process.Id;
        }
        catch (InvalidOperationException)
        {
            return;
        }

        try
        {
            if (process.HasExited)
            {
                return;
            }

            WriteDetail($"Čakám na ukončenie procesu služby (PID {processId})...");

            // Linked with the caller's token so a cancel still ends the wait, while the timeout
            // cancels only this local source.
            using var waiting = CancellationTokenSource.CreateLinkedTokenSource(ct);
            waiting.CancelAfter(timeout);

            await process.WaitForExitAsync(waiting.Token);

            WriteDetail($"Proces služby (PID {processId}) skončil.");
        }
        /* The process is gone already. */
        catch (InvalidOperationException)
        {
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the local timeout reaches this branch; a cancel requested by the caller
            // propagates as usual.
            WriteDetail($"Proces služby (PID {processId}) stále beží. Pokračujem – jeho súbory môžu byť ešte zamknuté.");
        }
    }

    private async Task WaitForServiceDeletionAsync(string serviceName, CancellationToken ct)
    {
        // sc delete only marks the service – Windows deletes it once no handles are left and it is stopped.
        for (var i = 0; i < 10; i++)
        {
            // Up to ten checks a second apart; a service still listed afterwards is only noted,
            // and creating the new service retries on its own.
            if (!await WindowsServiceExistsAsync(serviceName, ct))
            {
                return;
            }

            await Task.Delay(1000, ct);
        }

        WriteDetail($"Služba '{serviceName}' je stále evidovaná (možno 'marked for deletion'). Pokračujem.");
    }
    private async Task GrantPfxCertificateAccessAsync(InstallSettings settings, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.CertificatePfxPath))
        {
            // The PFX checks throw rather than record errors, since the service could not load its
            // certificate without this access.
            throw new InvalidOperationException(Loc["Error_PfxCertificatePathEmpty"]);
        }

        if (!File.Exists(settings.CertificatePfxPath))
        {
            throw new FileNotFoundException(Loc["Error_HttpsPfxFileNotFound"], settings.CertificatePfxPath);
        }

        var serviceAccount = ServiceAccount(settings.ServiceName)!.Name;

        // Read right only on the single PFX file; the same exit code and output check as
        // GrantAsync decides failure.
        var (exitCode, output) = await RunProcessWithOutputAsync(
            "icacls",
            $"\"{settings.CertificatePfxPath}\" /grant \"{ServiceAccount(settings.ServiceName)!.IcaclsPrincipal}:R\" /C /Q",
            ct);

        if (exitCode != 0 || IisDetectionService.IcaclsFailed(output))
        {
            throw new InvalidOperationException(
                string.Format(Loc["Error_PfxCertificateAccessFailed"], serviceAccount, exitCode));
        }

        WriteDetail(string.Format(Loc["Log_PfxCertificateAccessGranted"], serviceAccount));
    }

    private async Task GrantStoreCertificateAccessAsync(InstallSettings settings, CancellationToken ct)
    {
        // The store settings are checked one by one so the error names the setting that is missing
        // or wrong.
        if (string.IsNullOrWhiteSpace(settings.CertificateSubject))
        {
            throw new InvalidOperationException(Loc["Error_CertificateSubjectEmpty"]);
        }

        if (string.IsNullOrWhiteSpace(settings.CertificateStoreName))
        {
            throw new InvalidOperationException(
                string.Format(Loc["Error_InvalidCertificateStoreName"], settings.CertificateStoreName));
        }

        // Parsed case-insensitively, so "localmachine" is accepted; any other location is rejected
        // just below.
        if (!Enum.TryParse(settings.CertificateStoreLocation, true, out StoreLocation storeLocation))
        {
            throw new InvalidOperationException(
                string.Format(Loc["Error_InvalidCertificateStoreLocation"], settings.CertificateStoreLocation));
        }

        // A service account can only reach keys held for the machine, which is why the current
        // user's store is rejected.
        if (storeLocation != StoreLocation.LocalMachine)
        {
            throw new InvalidOperationException(Loc["Error_CertificateMustBeLocalMachine"]);
        }

        // Disposed in the finally block whatever the outcome, including the exceptions thrown
        // inside.
        var store = new X509Store(settings.CertificateStoreName, storeLocation);

        try
        {
            try
            {
                store.Open(OpenFlags.ReadOnly);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException(
                    string.Format(Loc["Error_InvalidCertificateStoreName"], settings.CertificateStoreName),
                    exception);
            }

            // Subject-name search with validOnly false, so expired or untrusted certificates are
            // found too; the first one that has a private key wins.
            var certificate = store.Certificates
                .Find(X509FindType.FindBySubjectName, settings.CertificateSubject!, false)
                .FirstOrDefault(x => x.HasPrivateKey);

            if (certificate is null)
            {
                throw new InvalidOperationException(string.Format(
                    Loc["Error_CertificateWithPrivateKeyNotFound"],
                    settings.CertificateSubject,
                    storeLocation,
                    settings.CertificateStoreName));
            }

            // Resolves the key's file on disk, because icacls grants rights on the file that holds
            // the key, not on the certificate.
            var privateKeyPath = GetCertificatePrivateKeyFilePath(certificate);

            // Null comes back for key types the lookup does not handle, and the check treats it
            // like a missing file.
            if (string.IsNullOrWhiteSpace(privateKeyPath) || !File.Exists(privateKeyPath))
            {
                throw new FileNotFoundException(
                    string.Format(Loc["Error_CertificatePrivateKeyFileNotFound"], privateKeyPath),
                    privateKeyPath);
            }

            var serviceAccount = ServiceAccount(settings.ServiceName)!.Name;

            var (exitCode, output) = await RunProcessWithOutputAsync(
                "icacls",
                $"\"{privateKeyPath}\" /grant \"{ServiceAccount(settings.ServiceName)!.IcaclsPrincipal}:R\" /C /Q",
                ct);

            if (exitCode != 0 || IisDetectionService.IcaclsFailed(output))
            {
                throw new InvalidOperationException(
                    string.Format(Loc["Error_CertificatePrivateKeyAccessFailed"], serviceAccount, exitCode));
            }

            WriteDetail(string.Format(Loc["Log_CertificatePrivateKeyAccessGranted"], serviceAccount));
        }
        finally
        {
            // Disposes the store opened above once the grant has finished or failed.
            store.Dispose();
        }
    }

    /// <summary>
    /// RSA keys held by CNG map to the Crypto\Keys folder, RSA keys held by CryptoAPI map to
    /// RSA\MachineKeys, and ECDSA keys held by CNG map to Crypto\Keys. Anything else gives null.
    /// </summary>
    private static string? GetCertificatePrivateKeyFilePath(X509Certificate2 certificate)
    {
        using var rsa = certificate.GetRSAPrivateKey();
        switch (rsa)
        {
            case RSACng rsaCng:
                return GetCngPrivateKeyFilePath(rsaCng.Key);

            case RSACryptoServiceProvider rsaCryptoServiceProvider:
                return GetCapiPrivateKeyFilePath(rsaCryptoServiceProvider.CspKeyContainerInfo.UniqueKeyContainerName);
            default:
                break;
        }

        // Reached only when the certificate has no RSA key that fits the two cases above.
        using var ecdsa = certificate.GetECDsaPrivateKey();

        return ecdsa switch
        {
            ECDsaCng ecdsaCng => GetCngPrivateKeyFilePath(ecdsaCng.Key),
            _ => null
        };
    }

    /// <summary>
    /// Builds ProgramData\Microsoft\Crypto\Keys\&lt;unique key name&gt;, where CNG keeps machine
    /// keys.
    /// </summary>
    private static string GetCngPrivateKeyFilePath(CngKey key)
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Crypto", "Keys", key.UniqueName!);

    /// <summary>
    /// Builds ProgramData\Microsoft\Crypto\RSA\MachineKeys\&lt;unique container name&gt;, where
    /// CryptoAPI keeps machine RSA keys.
    /// </summary>
    private static string GetCapiPrivateKeyFilePath(string uniqueKeyContainerName)
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Microsoft", "Crypto", "RSA", "MachineKeys", uniqueKeyContainerName);

    /* ═══════════════════════════════════════════════════════════════════════════════════════════════════════════
     * AltevoHUB
     * ═══════════════════════════════════════════════════════════════════════════════════════════════════════════ */

    /// <summary>
    /// Asks AltevoHUB whether a newer installer than <paramref name="currentVersion"/> is available.
    /// </summary>
    public async Task<(bool IsLatest, string? NewerVersion, string? Description, string? Error)> CheckInstallerVersionAsync(
        string currentVersion, InstallSettings settings, CancellationToken ct)
    {
        // Reported as not latest with an error text, so the caller does not take an uninitialized
        // client for an up-to-date installer.
        if (_altevoHubService is null)
        {
            return (false, null, null, Loc["Error_AltevoHubServiceNotInitialized"]);
        }

        var call = Stopwatch.StartNew();

        try
        {
            var newer = await _altevoHubService.GetLatestAvailableVersionAsync(settings, "QASIDAAPI_INSTALLER",
                currentVersion, ct);

            // A null answer means the hub knows nothing newer than currentVersion.
            if (newer is null)
            {
                return (true, null, null, null);
            }

            return (false, newer.VersionNumber, newer.Description, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets through only a cancellation the caller asked for; an
            // OperationCanceledException with the caller's token untouched, such as a timeout, is
            // reported as a failure.
            var format = Loc["Error_InstallerVersionNotVerified"];
            var reason = await DescribeAltevoHubFailureAsync(exception, call.Elapsed, ct);
            return (false, null, null, string.Format(format, reason));
        }
    }

    /// <summary>
    /// A failed AltevoHUB call in words: a transport failure as such, otherwise what AltevoHUB answered.
    /// </summary>
    private async Task<string> DescribeAltevoHubFailureAsync(Exception exception, TimeSpan? elapsed = null,
        CancellationToken ct = default)
    {
        // Transport failures, such as timeouts or refused connections, never carry a hub answer,
        // so they are worded from the exception alone.
        if (HttpFailure.IsTransport(exception))
        {
            return HttpFailure.Describe(exception, AltevoHubService.RequestTimeout, elapsed);
        }

        // Anything else is treated as an answer body carried in the exception message and
        // classified by ReadHubAnswer.
        var (message, refusal) = ReadHubAnswer(exception.Message);

        if (refusal == HubRefusal.Signature)
        {
            // A rejected signature is frequently a clock that runs off.
            var clock = await HubClock.MeasureAsync(Client, ct);
            // The clock report goes to the log, and its short description is appended to the error
            // text shown to the operator.
            WriteDetail(Loc["Check_HubClock"] + ": " + HubClock.Report(clock));
            return string.Format(Loc["Error_AltevoHubUnauthorized"], message) + " " + HubClock.Describe(clock);
        }

        // A refusal of the installation names the installation code, or a question mark when none
        // is known; unrecognized answers are shown as read.
        return refusal == HubRefusal.Installation
            ? string.Format(Loc["Error_AltevoHubInstallationRefused"], _installationCode ?? "?", message)
            : message;
    }

    /// <summary>
    /// Accepts two JSON shapes: one with a "message" property, and a problem-details object with
    /// title, status and traceId. Anything else, including text that is not JSON, comes back
    /// unchanged as Unrecognised.
    /// </summary>
    private static (string Message, HubRefusal Refusal) ReadHubAnswer(string body)
    {
        try
        {
            if (JsonNode.Parse(body) is JsonObject answer)
            {
                if (answer["message"] is JsonValue messageValue
                    && messageValue.TryGetValue<string>(out var message)
                    && !string.IsNullOrWhiteSpace(message))
                {
                    // For example, a message of "Unauthorized request" is classified as a
                    // signature refusal.
                    return (message, message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase)
                        ? HubRefusal.Signature
                        : HubRefusal.Unrecognised);
                }

                if (answer["title"] is JsonValue titleValue
                    && titleValue.TryGetValue<string>(out var title)
                    && !string.IsNullOrWhiteSpace(title))
                {
                    var status = answer["status"]?.ToString();
                    var traceId = answer["traceId"]?.ToString();

                    // For example, title "Unauthorized", status 401 and traceId "x" give
                    // "Unauthorized 401, traceId x", classified as an installation refusal. A
                    // numeric status is turned into text, so it still compares equal to "401".
                    return (title
                        + (string.IsNullOrWhiteSpace(status) ? string.Empty : " " + status)
                        + (string.IsNullOrWhiteSpace(traceId) ? string.Empty : ", traceId " + traceId),
                        status == "401" ? HubRefusal.Installation : HubRefusal.Unrecognised);
                }
            }
        }
        catch
        {
            // Not JSON – the body is reported as it is.
        }

        return (body, HubRefusal.Unrecognised);
    }

    /* ═══════════════════════════════════════════════════════════════════════════════════════════════════════════
     * Configuration
     * ═══════════════════════════════════════════════════════════════════════════════════════════════════════════ */

    internal void CreateInitialAppsettings(string path, InstallSettings settings)
    {
        // The template comes from embedded resources as bytes; invalid JSON throws, while valid
        // JSON that is not an object is replaced by an empty object.
        var template = (byte[])Strings.ResourceManager.GetObject("appsettings-first")!;
        var root = JsonNode.Parse(Encoding.UTF8.GetString(template)) as JsonObject ?? new JsonObject();

        // The common settings come first; the Serilog paths are set next, and HTTPS then
        // overwrites the Urls value written by the common settings.
        CreateCommonSettings(root, settings);
        ApplySerilogSettings(root, settings);

        if (settings.Https)
        {
            ApplyHttpsSettings(root, settings);
        }

        // Indented output, overwriting any file already at the path.
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private void CreateFinalAppsettings(string path, InstallSettings settings)
    {
        // The full template is filled in the same way as the first-run one, with the database,
        // update and carry-over settings added on top.
        var template = (byte[])Strings.ResourceManager.GetObject("appsettings-full")!;
        var root = JsonNode.Parse(Encoding.UTF8.GetString(template)) as JsonObject ?? new JsonObject();

        CreateCommonSettings(root, settings);

        if (settings.Https)
        {
            ApplyHttpsSettings(root, settings);
        }

        // Each section is reused when the template has it and created otherwise, then assigned
        // back in case it was created.
        var spinConnections = root["SpinConnections"] as JsonObject ?? new JsonObject();
        spinConnections["userId"] = settings.UserId;
        spinConnections["defaultMandantId"] = settings.MandantId;
        root["SpinConnections"] = spinConnections;

        var systemMaintenance = root["SystemMaintenance"] as JsonObject ?? new JsonObject();
        systemMaintenance["Database"] = settings.DataSource;

        var databaseUpdate = systemMaintenance["SpinDatabaseUpdate"] as JsonObject ?? new JsonObject();
        // The expected path is written even when sqlplus.exe was not found, so the setting points
        // to where it belongs once it is added.
        databaseUpdate["SqlPlus"] = InstantClientService.FindSqlPlus(settings.InstallDir)
            ?? InstantClientService.ExpectedSqlPlusPath(settings.InstallDir);
        databaseUpdate["SummaryMailRecipients"] = MailRecipients.ToJson(settings.SummaryMailRecipient);
        systemMaintenance["SpinDatabaseUpdate"] = databaseUpdate;
        root["SystemMaintenance"] = systemMaintenance;

        var lorrilioUpdate = root["LorrilioUpdate"] as JsonObject ?? new JsonObject();
        lorrilioUpdate["ClientInstallFilesPath"] = Path.Combine(settings.InstallDir, "ClientInstallFiles");
        lorrilioUpdate["DownloadInstallFilesPath"] = Path.Combine(settings.InstallDir, "DownloadInstallFiles");
        lorrilioUpdate["ApiServiceName"] = settings.ServiceName;
        root["LorrilioUpdate"] = lorrilioUpdate;

        // Carried-over sections go in before the Serilog paths are set, so the log paths and
        // application name always come from this installation. Required modules are added after
        // both.
        ApplyCarryOverSections(root);
        ApplySerilogSettings(root, settings);
        ReportUnavailableSerilogSinks(root, settings);

        // Only missing modules are added; the rest of the section is left as the template or the
        // carried-over file had it.
        var addedModules = AppsettingsCarryOver.EnsureRequiredModules(root, WriteDetail);
        if (addedModules.Count > 0)
        {
            WriteStep("Do SpinApi:EnabledModules dopĺňam povinné moduly: " + string.Join(", ", addedModules) +
                " (ostatné nastavenia sekcie zostávajú nezmenené).");
        }

        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private async Task WriteApiSetupValuesAsync(InstallSettings settings, CancellationToken ct)
    {
        WriteDetail("Dopĺňam číselník nastavení (dl.dl_z_setup)...");

        // The previous value is read before the write, only to report whether the base URL
        // changed.
        var previous = await Helper.GetSetupValueAsync(settings, "LORRILIO_API_BASE_URL", null, ct);
        var (ok, error) = await Helper.WriteSetupsAsync(settings, ct);

        // A failed write is recorded with the value to set by hand; nothing else depends on it.
        if (!ok)
        {
            AddError($"Nastavenie LORRILIO_API_BASE_URL sa nepodarilo zapísať: {error}. " +
                $"Nastavte ho ručne na {Helper.BuildBaseUrl(settings)}.");
            return;
        }

        ReportBaseUrl(settings, previous);
    }

    private void ReportBaseUrl(InstallSettings settings, string? previous)
    {
        var baseUrl = Helper.BuildBaseUrl(settings);

        if (string.Equals(previous?.TrimEnd('/'), baseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            WriteDetail("LORRILIO_API_BASE_URL = " + baseUrl + " (bez zmeny).");
            return;
        }

        // A first-time value is only a detail; a changed one is shown as a step because it
        // redirects the database's clients.
        if (string.IsNullOrWhiteSpace(previous))
        {
            WriteDetail("LORRILIO_API_BASE_URL = " + baseUrl);
            return;
        }

        WriteStep($"LORRILIO_API_BASE_URL: {previous} → {baseUrl}");

        // For an additional instance, the change sends clients of this database to this instance
        // from now on, which is why it is spelled out.
        if (settings.IsAdditionalInstance)
        {
            WriteStep($"   Klienti tejto databázy budú odteraz volať inštanciu '{settings.ServiceName}' " +
                $"na porte {settings.Port}.");
        }
    }

    private void ApplyCarryOverSections(JsonObject root)
    {
        // Nothing to merge when no previous configuration was found or it had no transferable
        // sections.
        if (_carryOverSections.Count == 0)
        {
            return;
        }

        // Apply sorts each section into copied, replaced, merged, kept or skipped, and each group
        // is logged separately.
        var outcome = AppsettingsCarryOver.Apply(root, _carryOverSections);

        if (outcome.Copied.Count > 0)
        {
            WriteStep("Preberám nastavenia z pôvodnej konfigurácie: " + string.Join(", ", outcome.Copied));
        }

        if (outcome.Replaced.Count > 0)
        {
            WriteStep("Pôvodné nastavenia majú prednosť pred predvolenými: " + string.Join(", ", outcome.Replaced));
        }

        if (outcome.Merged.Count > 0)
        {
            WriteDetail("Z pôvodnej konfigurácie dopĺňam do sekcií, ktoré inštalátor zapisuje: " +
                string.Join(", ", outcome.Merged));
        }

        if (outcome.Kept.Count > 0)
        {
            WriteDetail("Nastavenia, ktoré nová konfigurácia už popisuje celé (nepreberajú sa): " +
                string.Join(", ", outcome.Kept));
        }

        if (outcome.Skipped.Count > 0)
        {
            WriteDetail("Nastavenia, ktoré si inštalátor zapisuje sám (z pôvodnej konfigurácie sa nepreberajú): " +
                string.Join(", ", outcome.Skipped));
        }
    }

    private void CreateCommonSettings(JsonObject root, InstallSettings settings)
    {
        // Plain HTTP on every interface; ApplyHttpsSettings runs after this for HTTPS and
        // overwrites the value.
        root["Urls"] = $"http://*:{settings.Port}";

        var allowedHosts = AllowedHostsBuilder.Build(WriteDetail);
        root["AllowedHosts"] = allowedHosts;
        WriteDetail("AllowedHosts: " + allowedHosts);

        // The proxy is enabled in the file only when it is switched on and its address normalizes.
        // For example, an address that fails to normalize yields Enabled false with an empty Url.
        var proxyUsable = InstallerProxy.TryNormalize(settings.ProxyUrl, out var proxyUrl, out _, out _, out _);
        var useProxy = settings.UseProxy && proxyUsable;

        // The password is not placed in this section; WriteSecrets sends it to the API as a
        // secret.
        root["Proxy"] = new JsonObject
        {
            ["Enabled"] = useProxy,
            ["Url"] = useProxy ? proxyUrl : string.Empty,
            ["Username"] = useProxy ? settings.ProxyUsername : string.Empty
        };
        WriteDetail("Proxy: " + (useProxy ? proxyUrl : "nepoužíva sa"));

        var appManagement = root["AppManagement"] as JsonObject ?? new JsonObject();
        // The data protection keys are kept under InstallDir, so they survive a reinstall into the
        // same folder.
        appManagement["DataProtectionPath"] = Path.Combine(settings.InstallDir, "DataProtectionKeys");
        appManagement["ApplicationCode"] = settings.ApplicationName;
        WriteDetail("AppManagement:ApplicationCode: " + settings.ApplicationName);
        root["AppManagement"] = appManagement;
    }

    /// <summary>
    /// Warns about Serilog sinks named in a carried-over configuration which this API version does not ship.
    /// </summary>
    private void ReportUnavailableSerilogSinks(JsonObject root, InstallSettings settings)
    {
        // Only a Serilog section with a "Using" array is checked; otherwise the method ends
        // quietly.
        if (JsonProperties.Get(JsonProperties.Get(root, "Serilog") as JsonObject, "Using") is not JsonArray usings)
        {
            return;
        }

        var apiDir = Path.Combine(settings.InstallDir, "Api");
        HashSet<string> present;

        try
        {
            // Assembly names are taken from the DLL file names in the API folder and compared
            // case-insensitively.
            present = Directory.GetFiles(apiDir, "*.dll")
                .Select(file => Path.GetFileNameWithoutExtension(file))
                .Where(name => !string.IsNullOrEmpty(name))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception)
        {
            WriteDetail($"Knižnice v '{apiDir}' sa nepodarilo vypísať ({exception.Message}) – sinky Serilogu neoverujem.");
            return;
        }

        // Without Serilog.dll the folder layout is unknown, so missing sinks cannot be judged and
        // nothing is reported.
        if (!present.Contains("Serilog"))
        {
            WriteDetail($"V '{apiDir}' nie je Serilog.dll – rozloženie súborov neviem posúdiť, sinky Serilogu neoverujem.");
            return;
        }

        // For example, Using ["Serilog.Sinks.File", "Serilog.Sinks.X"] with only
        // Serilog.Sinks.File.dll present reports Serilog.Sinks.X.
        var missing = usings
            .Select(node => JsonProperties.AsString(node))
            .Where(name => !string.IsNullOrWhiteSpace(name) && !present.Contains(name!))
            .ToList();

        if (missing.Count == 0)
        {
            return;
        }

        WriteStep("Prevzaté nastavenie logovania používa " + string.Join(", ", missing) +
            ", čo sa v tejto verzii API nenachádza. Ak sa služba nenaštartuje, je to prvé, čo treba zo sekcie " +
            "Serilog v appsettings.json odstrániť.");
    }

    private void ApplySerilogSettings(JsonObject root, InstallSettings settings)
    {
        // A configuration without a Serilog object is left as it is.
        if (JsonProperties.Get(root, "Serilog") is not JsonObject serilog)
        {
            return;
        }

        var logDir = Path.Combine(settings.InstallDir, "Logs");

        // Only sinks named "File" that have an Args object are changed; any other sink keeps its
        // settings.
        foreach (var sink in Sinks(JsonProperties.Get(serilog, "WriteTo")))
        {
            if (JsonProperties.AsString(JsonProperties.Get(sink, "Name")) != "File")
            {
                continue;
            }

            if (JsonProperties.Get(sink, "Args") is not JsonObject args)
            {
                continue;
            }

            // Only the file name survives. For example, a path of C:\old\logs\api-.txt becomes
            // <InstallDir>\Logs\api-.txt, and a missing or empty name falls back to the default
            // file name.
            var logPath = Path.Combine(logDir, FileNameOf(JsonProperties.Get(args, "path")) ?? "LorrilioApi.txt");
            JsonProperties.Set(args, "path", logPath);
            WriteDetail("Serilog File sink path: " + logPath);
        }

        var existing = JsonProperties.Get(serilog, "Properties");
        // A Properties value that is not an object is replaced, and its old content is logged
        // first so nothing disappears silently.
        if (existing is not null && existing is not JsonObject)
        {
            WriteDetail("Serilog:Properties nie je objekt – nahrádzam ho. Pôvodný obsah: " + existing.ToJsonString());
        }

        // An existing Properties object keeps its other entries; only Application is set.
        var properties = JsonProperties.Get(serilog, "Properties") as JsonObject ?? new JsonObject();
        JsonProperties.Set(properties, "Application", settings.ApplicationName);
        JsonProperties.Set(serilog, "Properties", properties);
        WriteDetail("Serilog:Properties:Application: " + settings.ApplicationName);
    }

    /// <summary>
    /// The sinks of <c>WriteTo</c>, written either as an array or as an object keyed by name.
    /// </summary>
    private static IEnumerable<JsonObject> Sinks(JsonNode? writeTo) => writeTo switch
    {
        JsonArray array => array.OfType<JsonObject>(),
        JsonObject named => named.Select(entry => entry.Value).OfType<JsonObject>(),
        _ => Array.Empty<JsonObject>()
    };

    private static string? FileNameOf(JsonNode? path)
    {
        var value = JsonProperties.AsString(path);
        if (value is null)
        {
            return null;
        }

        // Trimmed first, then reduced to its last segment; a value ending in a separator has no
        // file name and gives null.
        var name = Path.GetFileName(value.Trim());
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    private static void ApplyHttpsSettings(JsonObject root, InstallSettings settings)
    {
        // Replaces the HTTP Urls value written by the common settings.
        root["Urls"] = $"https://*:{settings.Port}";

        var certificate = new JsonObject();

        // A PFX file is referenced by path and password; the store variant names subject, store
        // and location, and rejects invalid certificates.
        if (settings.UsePfxCertificate)
        {
            certificate["Path"] = settings.CertificatePfxPath;
            certificate["Password"] = settings.CertificatePfxPassword;
        }
        else
        {
            certificate["Subject"] = settings.CertificateSubject;
            certificate["Store"] = settings.CertificateStoreName;
            certificate["Location"] = settings.CertificateStoreLocation;
            certificate["AllowInvalid"] = false;
        }

        // The whole Kestrel section is replaced, so Kestrel settings from the template or
        // carried-over files do not survive here.
        root["Kestrel"] = new JsonObject
        {
            ["Endpoints"] = new JsonObject
            {
                ["Https"] = new JsonObject
                {
                    ["Url"] = $"https://*:{settings.Port}",
                    ["Certificate"] = certificate
                }
            }
        };
    }

    private async Task<bool> HealthCheckAsync(InstallSettings settings, CancellationToken ct)
    {
        var protocol = settings.Https ? "https" : "http";
        // Always the loopback address, whatever host name the public base URL uses.
        var url = $"{protocol}://127.0.0.1:{settings.Port}/health";

        // The shared loopback handler is kept alive by passing disposeHandler false; only this
        // client is disposed.
        using var localClient = new HttpClient(LoopbackHandler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(150),
        };

        var answer = "neodpovedalo";

        // Up to five attempts 3 s apart, each with its own 150 s timeout; the last answer or
        // failure is logged when all five fail.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                using var response = await localClient.GetAsync(url, ct);

                if (response.IsSuccessStatusCode)
                {
                    return true;
                }

                /* The status and any error text the endpoint offers, so a 401 is distinguishable from the route
                 * not existing or the service not answering at all. */
                answer = $"HTTP {(int)response.StatusCode} ({response.ReasonPhrase})" +
                    await DescribeBodyAsync(response, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The caller's cancellation ends the check at once instead of being counted as a
                // failed attempt.
                throw;
            }
            catch (Exception exception)
            {
                // Other exceptions, including the per-request timeout, are turned into a short
                // reason and retried.
                answer = DescribeHealthFailure(exception);
            }

            if (attempt < 5)
            {
                await Task.Delay(3000, ct);
            }
        }

        // Reaches only the log; the caller decides how the failed check is reported.
        WriteDetail($"Health check ({url}) neprešiel ani na 5. pokus: {answer}.");
        return false;
    }

    private static async Task<string> DescribeBodyAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            // The body adds the endpoint's own explanation to the status line; an empty body adds
            // nothing.
            var body = (await response.Content.ReadAsStringAsync(ct)).Trim();

            if (body.Length == 0)
            {
                return string.Empty;
            }

            // For example, a 500-character body is cut to its first 200 characters plus an
            // ellipsis, and line breaks are turned into spaces.
            if (body.Length > 200)
            {
                body = body[..200] + "…";
            }

            return ": " + body.ReplaceLineEndings(" ");
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Renders a failed health check by what happened rather than by the raw socket error.
    /// </summary>
    private static string DescribeHealthFailure(Exception exception)
    {
        // The caller rethrows its own cancellation first, so a TaskCanceledException here is the
        // client's request timeout.
        if (exception is TaskCanceledException)
        {
            return "požiadavka vypršala";
        }

        // A refused connection is the usual sign that nothing listens on the port yet, so it gets
        // its own wording.
        if (exception is HttpRequestException { InnerException: System.Net.Sockets.SocketException socketException })
        {
            return socketException.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused
                ? "spojenie odmietnuté – na porte nič nenačúva"
                : "spojenie zlyhalo: " + socketException.Message;
        }

        return (exception.InnerException ?? exception).Message;
    }

    /// <summary>
    /// Copies files and subfolders recursively, overwriting files with the same name.
    /// </summary>
    private void CopyDirectory(string sourceDir, string destDir)
    {
        Directory.CreateDirectory(destDir);

        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }

        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
            CopyDirectory(subDir, destSubDir);
        }
    }

    /* ═══════════════════════════════════════════════════════════════════════════════════════════════════════════
     * Versions
     * ═══════════════════════════════════════════════════════════════════════════════════════════════════════════ */

    /// <remarks>
    /// Only a version obtained from AltevoHUB carries AltevoHUB's identifier, which <c>dl.dl_version</c> and
    /// <c>dl.dl_version_install</c> are tied to; a local archive is described with identifier 0.
    /// </remarks>
    private static bool FromHub(AltevoHubVersion version) => version.Id > 0;

    /// <summary>
    /// The API modules a version requires, by name and version.
    /// </summary>
    public async Task<ApiDependencies> DescribeApiDependenciesAsync(AltevoHubVersion version, CancellationToken ct)
    {
        // A local archive carries no hub identifier, so it gets an empty list without an error,
        // just like an uninitialized client.
        if (_altevoHubService is null || !FromHub(version))
        {
            return new ApiDependencies(Array.Empty<string>(), null);
        }

        var call = Stopwatch.StartNew();

        IReadOnlyList<AltevoHubVersionDependency> dependencies;

        try
        {
            // A failure returns no names but carries the reason, so the caller can show why
            // dependencies are unknown.
            dependencies = await _altevoHubService.GetVersionDependenciesAsync(version.Id, ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new ApiDependencies(Array.Empty<string>(),
                await DescribeAltevoHubFailureAsync(exception, call.Elapsed, ct));
        }

        var names = new List<string>();

        // Each dependency is named by its own call, one after another; a failing call falls back
        // to its numeric ID.
        foreach (var dependency in dependencies)
        {
            names.Add(await NameOfVersionAsync(dependency.DependencyVersionId, ct));
        }

        return new ApiDependencies(names, null);
    }

    /// <summary>
    /// A version's module, version number and, when it has one, its description.
    /// </summary>
    private async Task<string> NameOfVersionAsync(int altevoHubVersionId, CancellationToken ct)
    {
        AltevoHubVersion? version;

        try
        {
            // A failure is only logged; the ID stands in for the name below.
            version = await _altevoHubService!.GetVersionByIdAsync(altevoHubVersionId, ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            WriteDetail(string.Format("Verziu {0} sa z AltevoHUB nepodarilo pomenovať: {1}", altevoHubVersionId,
                await DescribeAltevoHubFailureAsync(exception, null, ct)));

            version = null;
        }

        if (version is null)
        {
            return $"ID {altevoHubVersionId}";
        }

        // For example, module M with version 5.2.1 and an empty description gives "M 5.2.1"; a
        // missing module is shown as its ID.
        var name = $"{version.Module ?? $"ID {altevoHubVersionId}"} {version.VersionNumber}";

        return string.IsNullOrWhiteSpace(version.Description) ? name : $"{name} ({version.Description})";
    }

    /// <summary>
    /// Determines which API version may be installed against the database, without downloading anything yet.
    /// </summary>
    /// <remarks>
    /// An offline installation compares the local archive's own version.
    /// </remarks>
    public async Task<ApiVersionForDatabase> CheckApiVersionForDatabaseAsync(InstallSettings settings, CancellationToken ct)
    {
        // Whether local archives are used is decided first, but the database version is read in
        // both cases.
        var local = LocalPackages.Chosen(settings);

        var dbVersion = await Helper.GetDbVersionAsync(settings, ct);

        // Without a database version there is nothing to compare against, so no version is
        // offered.
        if (dbVersion is null)
        {
            return new ApiVersionForDatabase(null, null, Loc["License_DbVersion_NA"]);
        }

        if (local)
        {
            // The local archive is opened and read on a thread-pool thread.
            return await Task.Run(() => FromLocalPackage(settings, dbVersion), ct);
        }

        if (_altevoHubService is null)
        {
            return new ApiVersionForDatabase(null, dbVersion, Loc["Error_AltevoHubServiceNotInitialized"]);
        }

        var call = Stopwatch.StartNew();

        try
        {
            // Asks for the latest API version the hub offers for these settings, with no current
            // version to compare against.
            var version = await _altevoHubService.GetLatestAvailableVersionAsync(settings, ApiModule, null, ct);

            if (version is null)
            {
                return new ApiVersionForDatabase(null, dbVersion, Loc["License_ApiVersion_Missing"]);
            }

            // A version number that does not parse is reported with its text instead of failing
            // with an exception.
            if (!Version.TryParse(version.VersionNumber, out var apiVersion))
            {
                return new ApiVersionForDatabase(null, dbVersion,
                    string.Format(Loc["License_ApiVersion_Unreadable"], version.VersionNumber));
            }

            // For example, API 5.3.0 against database 5.2.9 is rejected because 5.3 is above 5.2,
            // while API 5.2.9 against database 5.2.0 fits.
            if (!ApiFitsDatabase(apiVersion, dbVersion))
            {
                return new ApiVersionForDatabase(null, dbVersion,
                    string.Format(Loc["License_ApiVersion_TooNew"], version.VersionNumber, dbVersion));
            }

            return new ApiVersionForDatabase(version, dbVersion, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new ApiVersionForDatabase(null, dbVersion,
                string.Format(Loc["License_ApiVersion_NotVerified"],
                    await DescribeAltevoHubFailureAsync(exception, call.Elapsed, ct)));
        }
    }

    private ApiVersionForDatabase FromLocalPackage(InstallSettings settings, Version dbVersion)
    {
        // Looked up again here so this check also works on its own, outside InstallAsync.
        var package = LocalPackages.Find(settings.PackageDirectory);

        if (package.Problem is not null)
        {
            return new ApiVersionForDatabase(null, dbVersion, package.Problem);
        }

        // Null when the archive does not reveal its version; reported with the archive's file
        // name.
        var apiVersion = LocalPackages.ReadApiVersion(package.Api);

        if (apiVersion is null)
        {
            return new ApiVersionForDatabase(null, dbVersion,
                string.Format(Loc["License_ApiVersion_PackageUnreadable"], Path.GetFileName(package.Api)));
        }

        if (!ApiFitsDatabase(apiVersion, dbVersion))
        {
            return new ApiVersionForDatabase(null, dbVersion,
                string.Format(Loc["License_ApiVersion_TooNew"], apiVersion, dbVersion));
        }

        // Identifier 0 marks the version as not from the hub, which skips the database version
        // records; the archive's time and file name fill the date and description.
        return new ApiVersionForDatabase(
            new AltevoHubVersion
            {
                Id = 0,
                System = "SPIN",
                Module = ApiModule,
                VersionNumber = apiVersion.ToString(),
                ReleaseDate = File.GetLastWriteTime(package.Api),
                Description = Path.GetFileName(package.Api),
            },
            dbVersion,
            null);
    }

    private static Version Release(Version version) => new(version.Major, version.Minor);

    /// <summary>
    /// A release newer than the database's scripts may not be installed. Compared as <c>major.minor</c> alone.
    /// </summary>
    private static bool ApiFitsDatabase(Version api, Version database) => Release(api) <= Release(database);

    /// <summary>
    /// Returns the version the API installation will use, having first confirmed that the database accepts it.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Raised with the reason when no version fits the database.
    /// </exception>
    private async Task<AltevoHubVersion> EnsureApiVersionFitsDatabaseAsync(InstallSettings settings, CancellationToken ct)
    {
        // The same check the UI runs, repeated here so the installation never proceeds on an
        // outdated answer.
        var check = await CheckApiVersionForDatabaseAsync(settings, ct);

        if (check.Version is null)
        {
            throw new InvalidOperationException(check.Error ?? Loc["Error_NoAvailableVersionFound"]);
        }

        // The log line pairs the database version with the chosen API version.
        WriteDetail($"Skripty v databáze: {check.DbVersion} → inštaluje sa LORRILIO API {check.Version.VersionNumber}");

        return check.Version;
    }

    private async Task<AltevoHubVersion> DownloadFileAsync(InstallSettings settings, string module, string destinationPath,
        CancellationToken ct, AltevoHubVersion? version = null)
    {
        if (_altevoHubService is null)
        {
            throw new InvalidOperationException(Loc["Error_AltevoHubServiceNotInitialized"]);
        }

        // A caller-supplied version is downloaded as it is; otherwise the latest one for the
        // module is requested.
        var latestAvailableVersion = version
            ?? await _altevoHubService.GetLatestAvailableVersionAsync(settings, module, null, ct);

        if (latestAvailableVersion is null)
        {
            throw new InvalidOperationException(Loc["Error_NoAvailableVersionFound"]);
        }

        // Downloaded by the version's hub identifier into the given path; the outcome report is
        // logged whether it succeeded or not.
        var outcome = await _altevoHubService.DownloadVersionContentAsync(latestAvailableVersion.Id, destinationPath, ct);

        WriteDetail($"{module} {latestAvailableVersion.VersionNumber} → {destinationPath}: {outcome.Report}");

        if (!outcome.Ok)
        {
            // For a 401 refusal, a fresh clock measurement is added to the message, since a skewed
            // clock can cause it.
            var problem = outcome.Status == 401
                ? outcome.Problem + " " + HubClock.Describe(await HubClock.MeasureAsync(Client, ct))
                : outcome.Problem;

            throw new InvalidOperationException(string.Format(Loc["Error_DownloadFailed"], module, problem));
        }

        // Confirms the file is a complete archive before the caller relies on it.
        EnsureArchiveIsWhole(destinationPath, module);

        return latestAvailableVersion;
    }

    /// <summary>
    /// Reads the whole archive through before anything is deleted to make room for its content – a download the
    /// server cut short is indistinguishable from a finished one unless the data is read.
    /// </summary>
    private void EnsureArchiveIsWhole(string path, string module)
    {
        // The verdict report is logged in every case; only a failed verdict throws.
        var verdict = ArchiveIntegrity.Verify(path);

        WriteDetail($"Archív {module}: {verdict.Report}");

        if (!verdict.Ok)
        {
            throw new InvalidOperationException(string.Format(Loc["Error_ArchiveNotWhole"], module, verdict.Problem));
        }
    }

    /// <summary>
    /// Discards the output and returns only the exit code; the flags behave as in
    /// RunProcessWithOutputAsync.
    /// </summary>
    private async Task<int> RunProcessAsync(string fileName, string arguments, CancellationToken ct,
        bool ignoreErrors = false, bool quiet = false)
    {
        var (exitCode, _) = await RunProcessWithOutputAsync(fileName, arguments, ct, ignoreErrors, quiet);
        return exitCode;
    }

    private async Task<(int exitCode, string output)> RunProcessWithOutputAsync(string fileName, string arguments,
        CancellationToken ct, bool ignoreErrors = false, bool quiet = false)
    {
        // Output is redirected and no window is shown; the tool's standard error is read but never
        // returned.
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // When the process cannot be started, ignoreErrors decides between throwing and returning
        // -1 with empty output.
        using var proc = Process.Start(psi);

        if (proc is null)
        {
            if (!ignoreErrors)
            {
                throw new InvalidOperationException(string.Format(Loc["Error_FailedToStartProcess"], fileName));
            }

            return (-1, string.Empty);
        }

        // Both streams are read at the same time before waiting for exit, so a child filling one
        // pipe cannot stall while the other is being read.
        var outputTask = proc.StandardOutput.ReadToEndAsync(ct);
        var errorTask = proc.StandardError.ReadToEndAsync(ct);

        await Task.WhenAll(outputTask, errorTask);

        var output = await outputTask;
        var error = await errorTask;

        await proc.WaitForExitAsync(ct);

        // quiet suppresses logging of standard output; ignoreErrors suppresses logging of standard
        // error.
        if (!string.IsNullOrWhiteSpace(output) && !quiet)
        {
            WriteDetail(output.Trim());
        }

        if (!string.IsNullOrWhiteSpace(error) && !ignoreErrors)
        {
            WriteDetail($"STDERR: {error.Trim()}");
        }

        // The exit code is returned together with standard output, which callers such as
        // GrantAsync inspect for icacls failure text.
        return (proc.ExitCode, output);
    }

    /* ═══════════════════════════════════════════════════════════════════════════════════════════════════════════
     * Access control lists
     * ═══════════════════════════════════════════════════════════════════════════════════════════════════════════ */

    /// <summary>
    /// Returns the SDDL with the given ACE added to its DACL, or <c>null</c> when the text does not look like a
    /// security descriptor.
    /// </summary>
    internal static string? AddAceToSddl(string currentSddl, string ace)
    {
        // Nothing is built for empty input; the caller turns null into a recorded error.
        if (string.IsNullOrWhiteSpace(currentSddl))
        {
            return null;
        }

        // Accepts only the owner, group, DACL and SACL sections in that order, and at least one of
        // them must be present.
        if (!Regex.IsMatch(currentSddl, @"^(O:[^:]+)?(G:[^:]+)?(D:[^:]*)?(S:.*)?$")
            || !Regex.IsMatch(currentSddl, @"[ODGS]:"))
        {
            return null;
        }

        // Placed before the SACL section, where Windows expects the DACL – appending after the whole string would
        // put the ACE beyond S: and corrupt the descriptor instead.
        if (!currentSddl.Contains("D:", StringComparison.Ordinal))
        {
            // For example, "O:BA" with ACE "(Z)" becomes "O:BAD:(Z)", and "O:BAS:(Y)" becomes
            // "O:BAD:(Z)S:(Y)".
            var saclIndex = currentSddl.IndexOf("S:", StringComparison.Ordinal);
            return saclIndex >= 0
                ? currentSddl.Insert(saclIndex, "D:" + ace)
                : currentSddl + "D:" + ace;
        }

        // The last ACE of the DACL closes right before "S:", so the grant goes after it.
        var dacl = Regex.Match(currentSddl, @"\)S:");
        // For example, "D:(X)S:(Y)" with "(Z)" becomes "D:(X)(Z)S:(Y)"; without ")S:" the ACE is
        // appended at the end.
        return dacl.Success
            ? currentSddl.Insert(dacl.Index + 1, ace)
            : currentSddl + ace;
    }

    /// <summary>
    /// The first line of the process output, preferring one of the given texts.
    /// </summary>
    private static string FirstLine(params string?[] candidates)
        => candidates
            .Select(candidate => candidate?.Trim())
            .FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate))?
            .Split('\n')[0].Trim()
            ?? "bez výstupu";

    /// <summary>
    /// Entitles the service user to start and stop the service using <c>sc sdset</c>, read via <c>sc sdshow</c>.
    /// </summary>
    private async Task GrantServiceControlAsync(string serviceName, CancellationToken ct)
    {
        // Every failure here is recorded with AddError, and none of them stops the installation.
        try
        {
            WriteDetail(string.Format(Loc["Info_SettingServiceControlPermissions"],
                ServiceAccount(serviceName)!.Name));

            // The SID goes into the new entry and is also used to detect whether an entry for it
            // already exists.
            string sid;

            try
            {
                // The chosen account's own SID when it is known, otherwise that of the virtual service account.
                sid = ServiceAccount(serviceName)!.Sid
                    ?? new NTAccount("NT SERVICE", serviceName).Translate(typeof(SecurityIdentifier)).Value;
            }
            catch (Exception exception)
            {
                AddError(string.Format(Loc["Warning_FailedToTranslateVirtualAccountSid"], exception.Message));
                return;
            }

            // Started directly rather than through RunProcessWithOutputAsync, because the error
            // stream is needed for the failure message.
            var sdshowInfo = new ProcessStartInfo
            {
                FileName = "sc",
                Arguments = "sdshow " + QuoteArgument(serviceName),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            string currentSddl;

            using (var proc = Process.Start(sdshowInfo)!)
            {
                var raw = await proc.StandardOutput.ReadToEndAsync(ct);
                var error = await proc.StandardError.ReadToEndAsync(ct);
                await proc.WaitForExitAsync(ct);

                // All whitespace, including line breaks, is removed, so the descriptor becomes one
                // token for matching and for the sdset argument.
                currentSddl = Regex.Replace(raw, @"\s", string.Empty);

                if (proc.ExitCode != 0)
                {
                    AddError($"Bezpečnostný popisovač služby '{serviceName}' sa nepodarilo prečítať " +
                        $"(sc sdshow, návratový kód {proc.ExitCode}): {FirstLine(error, raw)}. " +
                        "Oprávnenia start/stop pre účet služby nenastavujem.");
                    return;
                }
            }

            WriteDetail(string.Format(Loc["Info_CurrentSddl"], currentSddl));

            // An allow entry for the service account's SID; it is added to the DACL only when the
            // SID is not there yet.
            var ace = $"(A;;CCLCSWRPWPLOCRRC;;;{sid})";

            // Any occurrence of the SID counts as already granted, which makes repeated runs leave
            // the descriptor unchanged.
            if (currentSddl.Contains(sid, StringComparison.OrdinalIgnoreCase))
            {
                WriteDetail(Loc["Info_ServiceControlPermissionsAlreadySet"]);
                return;
            }

            // Null means the text did not look like a descriptor, and writing it back could damage
            // the service's security settings.
            var newSddl = AddAceToSddl(currentSddl, ace);

            if (newSddl is null)
            {
                AddError($"Bezpečnostný popisovač služby '{serviceName}' nevyzerá ako popisovač " +
                    $"('{currentSddl}'), nebudem ho prepisovať. Oprávnenia start/stop pre účet " +
                    "služby nenastavujem.");
                return;
            }

            WriteDetail(string.Format(Loc["Info_NewSddl"], newSddl));

            // The whole descriptor is passed as one argument, which is why whitespace was removed
            // above.
            var exitCode = await RunProcessAsync("sc", "sdset " + QuoteArgument(serviceName) + " " + newSddl, ct,
                ignoreErrors: false, quiet: false);
            if (exitCode != 0)
            {
                AddError($"Oprávnenia start/stop pre '{serviceName}' sa nepodarilo nastaviť " +
                    $"(sc sdset, návratový kód {exitCode}).");
            }
            else
            {
                WriteDetail(Loc["Info_ServiceControlPermissionsSet"]);
            }
        }
        catch (Exception ex)
        {
            // Catches unexpected failures, such as sc not starting, so the missing permission
            // stays a recorded error.
            AddError("Nepodarilo sa nastaviť service control oprávnenia: " + ex.Message);
        }
    }

    /// <summary>
    /// Determined false means the outcome could not be established, such as FTP behind a proxy;
    /// Status and Clock are set only for HTTP answers.
    /// </summary>
    public record UrlCheckResult(
        string Name,
        string Url,
        bool IsAvailable,
        string? Error = null,
        bool Determined = true,
        TimeSpan Elapsed = default,
        int? Status = null,
        HubClock.Reading? Clock = null);

    /// <summary>
    /// The lowercase property names become the JSON keys "code" and "value" in the SaveSecrets
    /// payload.
    /// </summary>
    private sealed record Secret(string code, string value);

    /// <summary>
    /// Built from sc queryex output; both values are null when the output could not be read or
    /// parsed.
    /// </summary>
    private sealed record ServiceStatus(int? StateCode, int? ProcessId)
    {
        /// <summary>
        /// Windows service state codes; 3 (stopping) is only named in Describe.
        /// </summary>
        private const int Stopped = 1;
        private const int StartPending = 2;
        private const int Running = 4;

        public bool IsStopped => StateCode == Stopped;

        public bool IsStarting => StateCode == StartPending;

        /// <summary>
        /// For example, state 4 with PID 1234 gives the running label followed by ", PID 1234".
        /// </summary>
        public string Describe()
        {
            var state = StateCode switch
            {
                null => "neznámy",
                Stopped => "zastavená",
                StartPending => "spúšťa sa",
                3 => "zastavuje sa",
                Running => "beží",
                _ => $"kód {StateCode}"
            };

            return ProcessId is null ? state : $"{state}, PID {ProcessId}";
        }
    }

    /// <summary>
    /// Version is set only when an installable version was found; otherwise Error explains why.
    /// </summary>
    public sealed record ApiVersionForDatabase(AltevoHubVersion? Version, Version? DbVersion, string? Error);

    /// <summary>
    /// Error is set when the hub could not be asked; Names may then be empty.
    /// </summary>
    public sealed record ApiDependencies(IReadOnlyList<string> Names, string? Error);

    /// <summary>
    /// Signature marks a message containing "Unauthorized"; Installation marks a problem-details
    /// answer with status 401.
    /// </summary>
    private enum HubRefusal
    {
        Unrecognised = 0,
        Signature = 1,
        Installation = 2,
    }

    /// <summary>
    /// The most telling error line of the service's log, with the exception line that follows it.
    /// </summary>
    internal static string? FindServiceFailureReason(IReadOnlyList<string> lines)
    {
        // Serilog's level tags are preferred; only when neither appears are the plain words FATAL
        // or ERROR searched. In both cases the last matching line wins.
        var detected = LastIndexOf(lines, line =>
            line.Contains("[FTL]", StringComparison.OrdinalIgnoreCase)
            || line.Contains("[ERR]", StringComparison.OrdinalIgnoreCase));

        if (detected < 0)
        {
            detected = LastIndexOf(lines, line =>
                line.Contains("FATAL", StringComparison.OrdinalIgnoreCase)
                || line.Contains("ERROR", StringComparison.OrdinalIgnoreCase));
        }

        if (detected < 0)
        {
            return null;
        }

        var reason = lines[detected].Trim();

        // The next non-blank line is appended when it starts with an exception type name, so the
        // cause sits next to the message.
        var followUp = lines.Skip(detected + 1).FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?.Trim();
        if (followUp is not null && LooksLikeException(followUp))
        {
            reason += " " + followUp;
        }

        // Capped at 400 characters plus an ellipsis so the reason fits into an exception message.
        return reason.Length <= 400 ? reason : reason[..400] + "…";
    }

    /// <summary>
    /// Searches backwards and returns -1 when nothing matches.
    /// </summary>
    private static int LastIndexOf(IReadOnlyList<string> lines, Func<string, bool> matches)
    {
        for (var i = lines.Count - 1; i >= 0; i--)
        {
            if (matches(lines[i]))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Matches lines such as "System.IO.IOException: ..." but not stack lines like "   at X", which
    /// start with spaces.
    /// </summary>
    private static bool LooksLikeException(string line)
        => Regex.IsMatch(line, @"^[\w.]*Exception\b");

    /// <summary>
    /// The verdict on a service which never owned the port, read from its log.
    /// </summary>
    private string DescribeServiceStartFailure(InstallSettings settings)
    {
        // Reads the newest matching log in InstallDir\Logs, the folder ApplySerilogSettings points
        // the file sinks to.
        var logDir = Path.Combine(settings.InstallDir, "Logs");

        try
        {
            // Picks the most recently written log file; a missing folder is treated like a missing
            // file.
            var log = Directory.Exists(logDir)
                ? new DirectoryInfo(logDir).GetFiles("LorrilioApi*.txt")
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .FirstOrDefault()
                : null;

            if (log is null)
            {
                WriteDetail($"Služba nevytvorila žiadny log v {logDir} – proces skončil ešte pred inicializáciou.");
                return "Služba nevytvorila ani vlastný log, takže skončila hneď po spustení. Najčastejšou príčinou je " +
                    "chýbajúci .NET runtime alebo chýbajúca systémová knižnica. Príčinu uvádza Prehliadač udalostí (Application).";
            }

            // The last 80 lines are logged in full, and the failure reason is searched in them.
            var tail = ReadLastLines(log.FullName, 80);

            WriteDetail($"Posledné riadky logu služby ({log.Name}):");
            foreach (var line in tail)
            {
                WriteDetail("  " + line);
            }

            var reason = FindServiceFailureReason(tail);

            return reason is not null
                ? "Log služby uvádza: " + reason
                : "Skontrolujte log služby: " + log.FullName;
        }
        catch (Exception exception)
        {
            WriteDetail($"Log služby sa nepodarilo prečítať: {exception.Message}");
            return $"Skontrolujte log služby v adresári {logDir}.";
        }
    }

    private static List<string> ReadLastLines(string path, int count)
    {
        // Opened with shared read, write and delete, so a service that is still writing or
        // rotating the file does not block the read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var reader = new StreamReader(stream);

        // A sliding window: the oldest line is dropped once 'count' lines are held, so only the
        // last 'count' lines remain.
        var tail = new Queue<string>(count);
        string? line;

        while ((line = reader.ReadLine()) is not null)
        {
            if (tail.Count == count)
            {
                tail.Dequeue();
            }

            tail.Enqueue(line);
        }

        return tail.ToList();
    }

    private async Task<ServiceStatus> QueryServiceStatusAsync(string serviceName, CancellationToken ct)
    {
        // sc queryex reports both the state and the PID, which is why it is used instead of sc
        // query.
        var psi = new ProcessStartInfo
        {
            FileName = "sc",
            Arguments = "queryex " + QuoteArgument(serviceName),
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                return new ServiceStatus(null, null);
            }

            var output = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);

            // The number after "STATE" is the state code; the name that sc prints after it is
            // ignored.
            var stateMatch = Regex.Match(output, @"STATE\s*:\s*(\d+)");

            int? state = stateMatch.Success && int.TryParse(stateMatch.Groups[1].Value, out var code)
                ? code
                : null;

            var pidMatch = Regex.Match(output, @"PID\s*:\s*(\d+)");

            // A PID of 0, as reported for a stopped service, becomes null.
            int? processId = pidMatch.Success && int.TryParse(pidMatch.Groups[1].Value, out var pid) && pid != 0
                ? pid
                : null;

            return new ServiceStatus(state, processId);
        }
        catch
        {
            // Any failure yields an unknown status, and the callers then fall back to checking
            // whether the service exists.
            return new ServiceStatus(null, null);
        }
    }

    private async Task InstallWindowsService(InstallSettings settings, CancellationToken ct)
    {
        // The executable is looked up in the copied API folder; without one the service cannot be
        // created, so this throws.
        var apiExePath = FindApiExecutable(Path.Combine(settings.InstallDir, "Api"));

        if (apiExePath is null)
        {
            throw new FileNotFoundException(Loc["Error_ApiExecutableNotFound"]);
        }

        var binPath = $"\"{apiExePath}\"";

        // sc expects a space after each "name=" and the value as the next argument; the name,
        // display name and account are quoted.
        var createArgs =
            $"create {QuoteArgument(settings.ServiceName)} binPath= {binPath} start= auto" +
            $" DisplayName= {QuoteArgument(settings.ServiceDisplayName)}" +
            $" obj= {QuoteArgument(ServiceAccount(settings.ServiceName)!.Name)}";

        var result = -1;

        // Up to five attempts 2 s apart, retried only for exit code 1072, the case the log line
        // calls marked for deletion. The first four attempts hide output and errors; the fifth
        // shows them.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            result = await RunProcessAsync("sc", createArgs, ct,
                ignoreErrors: attempt < 5,
                quiet: attempt < 5);

            if (result == 0 || result != 1072 || attempt >= 5)
            {
                break;
            }

            WriteDetail($"Služba je označená na odstránenie (pokus {attempt}/5), čakám...");
            await Task.Delay(2000, ct);
        }

        // Any non-zero code left after the loop ends the run, since everything that follows needs
        // the service.
        if (result != 0)
        {
            throw new InvalidOperationException(string.Format(Loc["Error_ServiceCreateFailedWithExitCode"], result));
        }

        // The description includes the port, so several instances can be told apart in the
        // services list.
        await RunProcessAsync("sc",
            $"description {QuoteArgument(settings.ServiceName)} \"Syvafen LORRILIO API - REST API služba pre systém LORRILIO (port {settings.Port})\"",
            ct, ignoreErrors: false, quiet: false);

        /* Started after the rest of the system, so the database has a chance to be reachable. */
        var delayedStart = await RunProcessAsync("sc", $"config {QuoteArgument(settings.ServiceName)} start= delayed-auto",
            ct, ignoreErrors: true, quiet: false);

        // A failure keeps the plain automatic start set at creation and is only recorded.
        if (delayedStart == 0)
        {
            WriteDetail($"Služba '{settings.ServiceName}' má oneskorený automatický štart (delayed-auto).");
        }
        else
        {
            AddError($"Službe '{settings.ServiceName}' sa nepodarilo nastaviť oneskorený štart " +
                $"(sc config start= delayed-auto skončilo s kódom {delayedStart}). Po reštarte zariadenia " +
                "sa môže spustiť skôr, než je dostupná databáza.");
        }

        /* Three restarts a minute apart after a failure; the failure counter resets after a day. */
        var failureRecovery = await RunProcessAsync("sc",
            $"failure {QuoteArgument(settings.ServiceName)} reset= 86400 actions= restart/60000/restart/60000/restart/60000", ct,
            ignoreErrors: true, quiet: false);

        // A failure leaves the service without restarts, which matters when the database is not
        // yet reachable at boot; it is only recorded.
        if (failureRecovery == 0)
        {
            WriteDetail($"Služba '{settings.ServiceName}' sa po páde skúsi spustiť ešte trikrát, vždy po minúte.");
        }
        else
        {
            AddError($"Službe '{settings.ServiceName}' sa nepodarilo nastaviť automatické reštarty " +
                $"(sc failure skončilo s kódom {failureRecovery}). Ak pri štarte zariadenia nie je databáza " +
                "ešte dostupná, služba to už neskúsi znova a server nabehne bez API.");
        }

        var account = ServiceAccount(settings.ServiceName)!;

        // A virtual account is only a detail; any other account is shown as a step together with
        // the reason it was chosen.
        if (account.IsVirtual)
        {
            WriteDetail($"Služba '{settings.ServiceName}' bola vytvorená pod virtuálnym účtom '{account.Name}'.");
        }
        else
        {
            WriteStep($"Služba '{settings.ServiceName}' beží pod účtom '{account.Name}' – {account.Reason}.");
        }
    }

    private string? FindApiExecutable(string dir)
    {
        /* Read from the deps.json first, instead of recognising the host by name. */
        var byDeps = DotnetRuntimeService.FindEntryExecutable(dir);
        if (byDeps is not null)
        {
            return byDeps;
        }

        // Known names are tried in order when deps.json does not reveal the entry executable.
        var explicitNames = new[] { "LorrilioApi.exe", "Lorrilio.Api.exe", "Api.exe" };

        foreach (var exeName in explicitNames)
        {
            var path = Path.Combine(dir, exeName);
            if (File.Exists(path))
            {
                return path;
            }
        }

        // Last resort: the alphabetically first top-level .exe whose name contains "lorrilio" or
        // "api", ignoring runtime helper executables.
        var fallback = Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .OfType<string>()
            .Where(name => !RuntimeExecutables.Contains(name))
            .Where(name => name.Contains("lorrilio", StringComparison.OrdinalIgnoreCase)
                          || name.Contains("api", StringComparison.OrdinalIgnoreCase))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        return fallback is null ? null : Path.Combine(dir, fallback);
    }

    private async Task<bool> WindowsServiceExistsAsync(string serviceName, CancellationToken ct)
    {
        // An exit code of 0 from sc query means the service is registered; any other code counts
        // as absent.
        var exit = await RunProcessAsync("sc", $"query {QuoteArgument(serviceName)}", ct, ignoreErrors: true, quiet: true);
        return exit == 0;
    }

    private async Task AddFirewallRule(InstallSettings settings, CancellationToken ct)
    {
        // The name combines service and port, so a reinstall on the same port finds and replaces
        // its own rule.
        var ruleName = $"{settings.ServiceName}-{settings.Port}";

        /* Removes a rule left by an earlier installation; its absence is not an error. */
        await RunProcessAsync("netsh", "advfirewall firewall delete rule name=" + QuoteArgument(ruleName),
            ct, ignoreErrors: true, quiet: false);

        // An inbound allow rule for TCP on the service's port; failure is recorded because the API
        // may still work locally.
        var result = await RunProcessAsync("netsh",
            $"advfirewall firewall add rule name={QuoteArgument(ruleName)} dir=in action=allow protocol=TCP localport={settings.Port}",
            ct, ignoreErrors: false, quiet: false);

        if (result != 0)
        {
            AddError($"Pravidlo firewallu sa nepodarilo pridať (exit code: {result}). Port {settings.Port} možno nebude dostupný zvonku.");
        }
        else
        {
            WriteDetail("Pravidlo firewallu bolo úspešne pridané.");
        }
    }

    private async Task WriteSecrets(InstallSettings settings, CancellationToken ct)
    {
        var protocol = settings.Https ? "https" : "http";
        // Sent over loopback through LoopbackHandler, which accepts the service's certificate
        // whatever host it was issued for.
        var url = $"{protocol}://127.0.0.1:{settings.Port}/api/v1/Management/SaveSecrets";

        /* The endpoint is served by the service itself, so it is started for the write and stopped afterwards. */
        using var localClient = new HttpClient(LoopbackHandler, disposeHandler: false)
        {
            Timeout = TimeSpan.FromSeconds(150)
        };

        try
        {
            WriteDetail($"Spúšťam službu '{settings.ServiceName}' pre zápis secrets...");

            // The return value is deliberately not decisive: the service may still be running and start ends with
            // error 1056 while the endpoint is already accessible.
            var startedAt = Stopwatch.StartNew();
            var startExitCode = await RunProcessAsync("sc", $"start {QuoteArgument(settings.ServiceName)}", ct,
                ignoreErrors: true);

            // The secrets are sent only once the service owns the port; otherwise this throws and
            // the finally block stops the service.
            await WaitUntilServiceOwnsPortAsync(settings, startedAt, ct, startExitCode);

            // Logged up front, and used in the message when the API cannot create its encryption
            // key.
            var accountProfile = ReportServiceAccountProfile(settings.ServiceName);

            // The connection string and the DL password are always sent; carried-over secrets and
            // the proxy password follow when present.
            var secrets = new List<Secret>
            {
                new("SpinConnections:ConnectionString", Helper.BuildConnectionString(
                    settings.ApiUsername, settings.ApiPassword, settings.DataSource)),
                new("SystemMaintenance:DlPassword", settings.DLPassword)
            };

            foreach (var (code, value) in _carryOverSecrets)
            {
                secrets.Add(new Secret(code, value));
            }

            if (settings.UseProxy && !string.IsNullOrEmpty(settings.ProxyPassword))
            {
                secrets.Add(new Secret("Proxy:Password", settings.ProxyPassword));
            }

            if (_carryOverSecrets.Count > 0)
            {
                WriteDetail("Prenášané secrets: " + string.Join(", ", _carryOverSecrets.Keys));
            }

            // Serialized as an array of {"code", "value"} objects.
            var json = JsonSerializer.Serialize(secrets);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            WriteDetail($"Odosielam secrets na endpoint: {url}");
            // A PUT with the secrets as JSON; any non-success status ends up in one of the
            // exceptions below.
            using var response = await localClient.PutAsync(url, content, ct);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(ct);
                WriteDetail($"Odpoveď endpointu SaveSecrets: {error}");

                // An HTML page comes from the hosting layer or another web server, not from the API's own handling.
                if (error.Contains("<html", StringComparison.OrdinalIgnoreCase))
                {
                    // The listener's owner is compared with the service's PID to tell whether the
                    // HTML came from the API itself.
                    var listener = PortListenerService.Find(settings.Port).Listener;
                    var serviceProcessId = (await QueryServiceStatusAsync(settings.ServiceName, ct)).ProcessId;

                    // An HTML rejection from the service's own process points to host filtering,
                    // hence the advice about AllowedHosts.
                    if (listener is not null && serviceProcessId is not null && listener.ProcessId == serviceProcessId)
                    {
                        throw new InvalidOperationException(
                            $"LORRILIO API odmietla požiadavku (HTTP {(int)response.StatusCode}) ešte pred " +
                            "jej spracovaním. Ak ide o 'Invalid Hostname', v appsettings.json chýba v " +
                            "'AllowedHosts' položka 127.0.0.1 – hodnoty musia byť oddelené bodkočiarkou. " +
                            "Celá odpoveď je v podrobnom logu.");
                    }

                    // With no listener at all, the request most likely went to a system proxy,
                    // even though the client does not use one.
                    var who = listener is null
                        ? $"na porte {settings.Port} nič nenačúva – požiadavka pravdepodobne skončila " +
                          "na systémovom proxy serveri"
                        : $"na porte {settings.Port} odpovedal {listener.Describe()}";

                    throw new InvalidOperationException(
                        $"Odpoveď neprišla od LORRILIO API, ale od iného web servera (HTTP {(int)response.StatusCode}): " +
                        $"{who}. Celá odpoveď je v podrobnom logu.");
                }

                // This combination in the response points to the key-protection failure under the
                // service account, explained with the profile finding.
                if (error.Contains("CryptographicException", StringComparison.OrdinalIgnoreCase)
                    && error.Contains("Dpapi", StringComparison.OrdinalIgnoreCase))
                {
                    var profileNote = accountProfile.Exists
                        ? $"Profil toho účtu existuje ({accountProfile.Path}), takže príčina bude inde."
                        : $"Ten účet nemá profil používateľa – {accountProfile.Reason}.";

                    throw new InvalidOperationException(
                        $"API nedokázalo vytvoriť šifrovací kľúč pre secrets pod účtom služby " +
                        $"'{ServiceAccount(settings.ServiceName)!.Name}'. {profileNote} " +
                        "Kľúče sa chránia cez DPAPI v kontexte používateľa, čo vyžaduje profil toho účtu. " +
                        "Rieši to ochrana kľúčov na úrovni stroja v API (ProtectKeysWithDpapi(true)) – " +
                        "virtuálny účet služby profil nedostane, takže hľadať spôsob, ako mu ho vytvoriť, " +
                        "nemá zmysel. Celá odpoveď je v podrobnom logu.");
                }

                // Any other failure carries the status, the reason phrase and the body.
                throw new InvalidOperationException(string.Format(Loc["Error_SaveSecretsFailed"], (int)response.StatusCode, response.ReasonPhrase, error));
            }

            WriteDetail("Secrets boli úspešne odoslané do API.");
        }
        finally
        {
            // Stopped in every case, so the final configuration is written while the service is
            // down, and the final start reads it.
            WriteDetail($"Zastavujem službu '{settings.ServiceName}' po zápise secrets...");
            await RunProcessAsync("sc", $"stop {QuoteArgument(settings.ServiceName)}", ct, ignoreErrors: true);
        }
    }

    /// <summary>
    /// Waits until the port is served by this very service, restarting it when it stops.
    /// </summary>
    /// <remarks>
    /// The first start can end with error 1053: Windows allows 30 s for it, and a slow first start after copying
    /// the files sits next to that limit.
    /// </remarks>
    private async Task WaitUntilServiceOwnsPortAsync(InstallSettings settings, Stopwatch startedAt,
        CancellationToken ct, int initialStartExitCode = 0)
    {
        // restarts counts the sc start calls issued by this loop; the caller's initial start is
        // not counted.
        var restarts = 0;
        var slowStartExplained = false;
        // Explains a 30 s start timeout at most once per wait, whether from the caller's start or
        // from a restart.
        ExplainSlowStart(initialStartExitCode);

        PortListenerService.Listener? unmatchedListener = null;

        // Checks every 2 s until the port's owner matches the service's PID or five minutes from
        // the caller's stopwatch have passed.
        while (startedAt.Elapsed < ServiceStartTimeout)
        {
            await Task.Delay(2000, ct);

            var serving = PortListenerService.Find(settings.Port).Listener;
            var status = await QueryServiceStatusAsync(settings.ServiceName, ct);

            // A free port resets any earlier unmatched listener, so only a listener seen on the
            // last check is reported at the timeout.
            if (serving is null)
            {
                unmatchedListener = null;

                WriteDetail($"Port {settings.Port} ešte nikto neobsluhuje " +
                    $"({startedAt.Elapsed.TotalSeconds:F0} s z {ServiceStartTimeout.TotalSeconds:F0} s, " +
                    $"stav služby: {status.Describe()}).");

                // Only a service that is stopped and not starting is restarted; a pending start is
                // left to finish.
                if (!status.IsStarting && status.IsStopped)
                {
                    // Reaching the limit is fatal, and the exception includes the reason read from
                    // the service's log.
                    if (restarts >= MaxServiceStartRestarts)
                    {
                        WriteDetail("Služba sa neudržala ani po " + restarts +
                            " pokusoch o spustenie – ďalšie čakanie na tom nič nezmení.");

                        throw new InvalidOperationException(
                            $"Služba '{settings.ServiceName}' sa ani po {restarts} pokusoch o spustenie " +
                            $"neudržala bežať a na porte {settings.Port} nič nenačúva. " +
                            DescribeServiceStartFailure(settings));
                    }

                    restarts++;
                    WriteDetail($"Služba je zastavená – spúšťam ju znova (pokus {restarts}/{MaxServiceStartRestarts}).");

                    var restartExitCode = await RunProcessAsync("sc", $"start {QuoteArgument(settings.ServiceName)}", ct,
                        ignoreErrors: true);

                    ExplainSlowStart(restartExitCode);
                }

                continue;
            }

            // Success requires the listener's PID to equal the service's PID, which rules out
            // another program holding the port.
            if (serving.ProcessId is not null && serving.ProcessId == status.ProcessId)
            {
                WriteDetail($"Port {settings.Port} obsluhuje služba '{settings.ServiceName}' (PID {status.ProcessId}).");
                return;
            }

            // Both PIDs known and different means another process holds the port, and waiting
            // longer would not change that.
            if (serving.ProcessId is not null && status.ProcessId is not null)
            {
                throw new InvalidOperationException(
                    $"Port {settings.Port} obsluhuje {serving.Describe()}, nie služba '{settings.ServiceName}'. " +
                    "Služba sa na tento port nedokáže naviazať. Zastavte alebo preneste inštaláciu, " +
                    "ktorá port drží (napr. IIS stránku s bindingom na tento port), alebo zvoľte pre API " +
                    "iný port.");
            }

            /* A listener whose owner cannot be matched yet is usually the just-started process itself; waiting
             * continues until the service proves ownership or the timeout runs out. */
            unmatchedListener = serving;

            WriteDetail($"Port {settings.Port} obsluhuje {serving.Describe()}, vlastníka sa zatiaľ " +
                $"nepodarilo priradiť k službe ({startedAt.Elapsed.TotalSeconds:F0} s z " +
                $"{ServiceStartTimeout.TotalSeconds:F0} s, stav služby: {status.Describe()}).");
        }

        // A listener that was never matched to the service may belong to another installation, so
        // the message says so.
        if (unmatchedListener is not null)
        {
            throw new InvalidOperationException(
                $"Port {settings.Port} obsluhuje {unmatchedListener.Describe()} a ani za " +
                $"{DescribeElapsed(startedAt.Elapsed)} sa nepodarilo potvrdiť, že je to služba " +
                $"'{settings.ServiceName}'. Overte, či port nedrží iná inštalácia. " +
                DescribeServiceStartFailure(settings));
        }

        // No listener was seen at the end; the message carries the reason read from the service's
        // log.
        throw new InvalidOperationException(
            $"Služba '{settings.ServiceName}' sa ani za {DescribeElapsed(startedAt.Elapsed)} " +
            $"nezačala načúvať na porte {settings.Port}. " +
            DescribeServiceStartFailure(settings));

        // Local function sharing slowStartExplained with the loop, so the explanation appears once
        // per wait.
        void ExplainSlowStart(int startExitCode)
        {
            // Anything other than the start-timeout exit code is ignored here.
            if (startExitCode != SelfUpdateTestService.StartTimeoutExitCode || slowStartExplained)
            {
                return;
            }

            slowStartExplained = true;
            WriteDetail("Windows ukončil štart po 30 s (chyba 1053) – to je jeho vlastný limit, nie chyba služby. " +
                "Prvý štart po skopírovaní súborov býva pomalý, lebo ich antivírus skenuje pri načítaní. Skúšam ďalej; " +
                "ak sa to opakuje aj pri ďalších inštaláciách, pridajte výnimku antivírusu pre '" +
                settings.InstallDir + "'.");
        }
    }

    /// <summary>
    /// Seconds below two minutes, whole minutes from then on. For example, 95 s reads "95 s" and
    /// 200 s reads "3 min".
    /// </summary>
    private static string DescribeElapsed(TimeSpan elapsed)
        => elapsed < TimeSpan.FromMinutes(2) ? $"{elapsed.TotalSeconds:F0} s" : $"{elapsed.TotalMinutes:F0} min";

    /// <summary>
    /// Logs where the service account's user profile is, or why it has none.
    /// </summary>
    private ServiceAccountProfile.Result ReportServiceAccountProfile(string serviceName)
    {
        // The profile is looked up by SID when the account has one, otherwise by the service name.
        var account = ServiceAccount(serviceName)!;

        var profile = account.Sid is { } sid
            ? ServiceAccountProfile.ForSid(new SecurityIdentifier(sid))
            : ServiceAccountProfile.For(serviceName);

        WriteDetail(profile.Exists
            ? $"Profil účtu služby '{account.Name}': {profile.Path}"
            : $"Účet služby '{account.Name}' nemá profil používateľa – {profile.Reason}.");

        return profile;
    }
}
