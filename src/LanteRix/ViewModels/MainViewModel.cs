/*
 * Drives a four-step WPF installer wizard. Step 0 collects connection, port, folder, proxy and
 * HTTPS input. Step 1 runs environment and license checks. Step 2 loads API users and mandants
 * from the Oracle database. Step 3 runs the installation and shows its log. A port change
 * schedules a debounced detection of IIS sites and Windows services on that port; the detection
 * fills empty or previously auto-filled fields, backs up found appsettings files and lists the
 * installations found. Edits to checked inputs cancel or rerun the step-1 checks, and edits to
 * database inputs reload the step-2 lists.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using Oracle.ManagedDataAccess.Client;
using LanteRix.Models;
using LanteRix.Resources;
using LanteRix.Services;

namespace LanteRix.ViewModels;

/// <summary>
/// Derived flags such as CanGoNext, IsStep1 or ShowInstallButton have no backing field. Every
/// setter that affects one of them therefore raises that flag's name as well; a new dependency
/// needs the same treatment, or the bound buttons keep a stale state.
/// </summary>
public class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Relative folder appended to the chosen drive root to build the preferred install directory.
    /// For example, drive D:\ gives D:\ combined with this path. FindFreeInstallDir adds _port and
    /// _n suffixes to it when that folder is taken.
    /// </summary>
    private const string InstallDirUnderDrive = @"Lorrilio\LorrilioAPI";

    /// <summary>
    /// Runs the installation and most of the checks. Its Log and ProgressChanged events are wired
    /// in the constructor, and its Logger receives every detail line written in this class,
    /// including the detection and check results.
    /// </summary>
    private readonly InstallerService _installer = new();
    /// <summary>
    /// Created for each RunInstall and cancelled by CancelInstall; it is null while no installation
    /// runs.
    /// </summary>
    private CancellationTokenSource? _installCts;
    /// <summary>
    /// Token source of the most recent scheduled detection. Each port change replaces it and
    /// cancels the previous one, so only the newest port's detection can finish.
    /// </summary>
    private CancellationTokenSource? _detectCts;
    /// <summary>
    /// Full path of a non-empty install folder the operator already agreed to reuse. It is reset to
    /// null whenever the folder is changed automatically, so the reuse question is asked again for
    /// the new folder.
    /// </summary>
    private string? _confirmedInstallDir;
    private int _currentStep;
    private string _logText = string.Empty;
    private int _progress;
    private bool _isInstalling;
    private bool _licenseCheckPassed;
    private bool _isLicenseChecking;
    private string _iisStatusText = string.Empty;
    private ExistingInstallationItem? _selectedExistingInstallation;
    /// <summary>
    /// True while code, not the operator, changes the selection. The SelectedExistingInstallation
    /// setter then skips its confirmation dialog.
    /// </summary>
    private bool _applyingExistingInstallation;
    private bool _apiUsersLoaded = false;
    private bool _isApiUsersLoading = false;
    private bool _apiMandantsLoaded = false;
    private bool _isApiMandantsLoading = false;
    /// <summary>
    /// Last values filled in by detection rather than typed by the operator. CanOverwrite compares
    /// the current field with the value stored here to decide whether a newer detection may replace
    /// it.
    /// </summary>
    private AutoFilledValues _autoFilled;
    /// <summary>
    /// Backups keyed by appsettings path, compared case-insensitively. Detecting the same
    /// installation again, for example after switching ports back and forth, reuses the first
    /// backup instead of writing another one.
    /// </summary>
    private readonly Dictionary<string, IisDetectionService.AppsettingsBackup> _appsettingsBackups = new(StringComparer.OrdinalIgnoreCase);
    private bool _installCompleted;
    /// <summary>
    /// Set when an input changes while a check run is active. The run's finally block then clears
    /// the pass flag and restarts the checks if step 1 is still shown.
    /// </summary>
    private bool _checksInvalidatedWhileRunning;
    /// <summary>
    /// User id the operator already accepted in the not-offered prompt. A later reload of the list
    /// adds it back without asking again; InvalidateDatabaseLists clears it when the connection
    /// inputs change.
    /// </summary>
    private long? _approvedApiUserId;
    private bool _apiUserMissing;
    private string _selectedLanguage = "sk";

    public MainViewModel()
    {
        // Log and progress events may arrive from worker threads, so both are marshalled to the UI
        // dispatcher with a blocking Invoke. When Application.Current is null, the message or
        // value is dropped.
        _installer.Log += msg =>
            Application.Current?.Dispatcher.Invoke(() =>
            {
                LogText = LogText + msg + Environment.NewLine;
            });

        _installer.ProgressChanged += pct =>
            Application.Current?.Dispatcher.Invoke(() => Progress = pct);

        // The initial Settings values count as auto-filled, so detection may replace these
        // defaults but not later operator edits. The snapshot is taken before subscribing to
        // PropertyChanged.
        _autoFilled = AutoFilledValues.From(Settings);
        Settings.PropertyChanged += OnSettingsPropertyChanged;
        // Fills the drive list and selects the drive of the initial InstallDir before the first
        // detection suggests a folder on it.
        LoadAvailableDrives();
        // The first detection starts without waiting and without a token. A later port change
        // supersedes it, because DetectInstallationsAsync discards results for a port that no
        // longer matches Settings.Port.
        _ = DetectInstallationsAsync(Settings.Port, CancellationToken.None);
    }

    public LocalizationManager Loc => LocalizationManager.Instance;

    /// <summary>V hlavičke okna je štítok, aby bolo na prvý pohľad vidieť, že sa
    /// obsluha dostala nad rámec sprievodcu.</summary>
    public bool AdvancedModeOn => AdvancedMode.IsOn;

    /// <summary>
    /// Empty when advanced mode is off; otherwise the localized label prefixed by a dash, meant to
    /// be appended to the window title. SelectedLanguage raises it again after a language switch.
    /// </summary>
    public string AdvancedModeSuffix => AdvancedMode.IsOn
        ? " – " + Loc["Advanced_TitleSuffix"]
        : string.Empty;

    public string AdvancedModeLabel => AdvancedMode.IsOn
        ? Loc["Advanced_TitleSuffix"]
        : string.Empty;

    /// <summary>Stručné stavové hlásenie k zdroju archívov – na prvej obrazovke
    /// je vidieť, či inštalátor použije balíky z tohto zariadenia, alebo pôjde
    /// z AltevoHUB.</summary>
    public string PackageSourceStatus
    {
        get
        {
            // Without a chosen local package folder, the hub text is returned. Otherwise Find
            // reports either a problem text, which wins, or the two found archives shown by file
            // name only.
            if (!LocalPackages.Chosen(Settings))
                return Loc["Package_FromHub"];

            var found = LocalPackages.Find(Settings.PackageDirectory);
            return found.Problem
                   ?? string.Format(Loc["Package_Found"], Path.GetFileName(found.Api), Path.GetFileName(found.InstantClient));
        }
    }

    /// <summary>Z toho, kam obsluha kliklo, sa stavia obsah všetkého nižšie.</summary>
    public ExistingInstallationItem? SelectedExistingInstallation
    {
        get => _selectedExistingInstallation;
        set
        {
            // Reference comparison, so an assignment of the same item (for example the binding
            // echoing a programmatic change) neither raises the event nor prompts.
            if (ReferenceEquals(_selectedExistingInstallation, value))
                return;

            _selectedExistingInstallation = value;
            OnPropertyChanged();

            // Selections made by RefreshExistingInstallations or by the rejection path below only
            // update the field. Clearing the selection to null never prompts.
            if (_applyingExistingInstallation || value == null)
                return;

            // IIS sites and Windows services get different questions, each formatted with the
            // item's display name and location. Anything other than Yes rejects the selection.
            if (MessageBox.Show(
                    value.Kind == ExistingInstallationItem.InstallationKind.Iis
                        ? string.Format(Loc["Question_ReplaceIisInstallation"], value.DisplayName, value.Location)
                        : string.Format(Loc["Question_ReinstallService"], value.DisplayName, value.Location),
                    "LORRILIO API", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                // The flag makes the binding's update after clearing the selection return early
                // above, instead of asking again.
                _applyingExistingInstallation = true;
                _selectedExistingInstallation = null;
                OnPropertyChanged(nameof(SelectedExistingInstallation));
                _applyingExistingInstallation = false;
                return;
            }

            ApplyExistingInstallation(value);
        }
    }

    /// <summary>
    /// Snapshot of the values detection last wrote. Each field is updated with a with-expression
    /// whenever detection fills that setting; a null field means nothing was auto-filled there.
    /// </summary>
    private sealed record AutoFilledValues(
        string? ApiUsername = null,
        string? ApiPassword = null,
        string? DLPassword = null,
        string? DataSource = null,
        string? InstallDir = null,
        string? ServiceName = null,
        string? CertificateSubject = null,
        long? MandantId = null,
        long? UserId = null,
        string? SummaryMail = null,
        string? ProxyUrl = null,
        bool? UseProxy = null)
    {
        /// <summary>
        /// Copies the current settings in the order of the record's parameters, so every field
        /// starts as the present value.
        /// </summary>
        public static AutoFilledValues From(InstallSettings settings) => new(
            settings.ApiUsername, settings.ApiPassword, settings.DLPassword,
            settings.DataSource, settings.InstallDir, settings.ServiceName,
            settings.CertificateSubject, settings.MandantId, settings.UserId,
            settings.SummaryMailRecipient, settings.ProxyUrl, settings.UseProxy);
    }

    /// <summary>Prepne port na zvolenú inštaláciu; pri službe prevezme aj jej
    /// inštalačný priečinok.</summary>
    private void ApplyExistingInstallation(ExistingInstallationItem item)
    {
        // The choice is logged before Settings change, so the log shows which installation the
        // following detection belongs to.
        _installer.Logger.Detail($"Operátor zvolil existujúcu inštaláciu na nahradenie: " +
            $"{item.DisplayName} ({item.Location})");

        // Only a Windows service hands over its folder. For IIS only the port changes, and the
        // detection started by that port change fills the rest.
        if (item.Kind == ExistingInstallationItem.InstallationKind.WindowsService &&
            !string.IsNullOrEmpty(item.InstallDir))
        {
            SetAutoFilledInstallDir(item.InstallDir);
            // The taken-over folder has not been confirmed yet, so ConfirmInstallDirUsage asks
            // again before it is reused.
            _confirmedInstallDir = null;
        }

        // Setting the port raises Settings.PropertyChanged, which schedules a debounced detection
        // and invalidates the checks.
        Settings.Port = item.Port;
    }

    public bool IsApiUsersLoading
    {
        get => _isApiUsersLoading;
        set { _isApiUsersLoading = value; OnPropertyChanged(); }
    }

    public bool IsApiMandantsLoading
    {
        get => _isApiMandantsLoading;
        set { _isApiMandantsLoading = value; OnPropertyChanged(); }
    }

    public string InstallerVersion { 
        get 
        {
            // Full four-part assembly version. It is sent to the installer service to ask whether
            // a newer installer exists, and it falls back to 1.0.0 when the assembly has no
            // version.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.0.0";
        }
    }
    
    /// <summary>Číslo verzie do pätky – bez revízie.</summary>
    public string VersionDisplay
    {
        get
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? "1.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    public int CurrentStep
    {
        get => _currentStep;
        set
        {
            // Every flag derived from the step is raised again. Then entering step 1 starts the
            // checks unless they already passed, and entering step 2 loads each database list that
            // is not loaded yet. RunInstall sets step 3 directly, which starts neither.
            _currentStep = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsStep0));
            OnPropertyChanged(nameof(IsStep1));
            OnPropertyChanged(nameof(IsStep2));
            OnPropertyChanged(nameof(IsStep3));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(ShowInstallButton));
            if (value == 1 && !LicenseCheckPassed)
                _ = RunLicenseCheckAsync();
            if (value == 2 && !_apiUsersLoaded)
                _ = LoadApiUsersAsync();
            if (value == 2 && !_apiMandantsLoaded)
                _ = LoadApiMandantsAsync();
        }
    }

    public bool IsStep0 => CurrentStep == 0;

    public bool IsStep1 => CurrentStep == 1;

    public bool IsStep2 => CurrentStep == 2;
    public bool IsStep3 => CurrentStep == 3;

    /// <summary>
    /// Next works from steps 0 and 1 only, and from step 1 only after the checks passed. Step 2
    /// shows the install button instead, and step 3 offers neither.
    /// </summary>
    public bool CanGoNext => !IsInstalling && CurrentStep < 2 && (CurrentStep != 1 || LicenseCheckPassed);

    /// <summary>
    /// Back is not offered from step 3, where the installation log is shown.
    /// </summary>
    public bool CanGoBack => !IsInstalling && CurrentStep > 0 && CurrentStep < 3;

    public bool ShowInstallButton => !IsInstalling && CurrentStep == 2;

    /// <summary>
    /// The single settings object of the wizard. The constructor subscribes to its PropertyChanged
    /// for detection and invalidation, so it is read-only and is never replaced.
    /// </summary>
    public InstallSettings Settings { get; } = new();

    public ObservableCollection<UrlCheckItem> UrlCheckResults { get; } = new();

    /// <summary>Už nainštalované inštancie – IIS aj služby – ktorejkoľvek z nich
    /// sa dá inštalácia nanovo vygenerovať.</summary>
    public ObservableCollection<ExistingInstallationItem> ExistingInstallations { get; } = new();

    public ObservableCollection<ApiUserItem> ApiUsers { get; } = new();

    public ObservableCollection<ApiMandantItem> ApiMandants { get; } = new();

    public string LogText
    {
        get => _logText;
        set { _logText = value; OnPropertyChanged(); }
    }

    public int Progress
    {
        get => _progress;
        set { _progress = value; OnPropertyChanged(); }
    }

    public bool IsInstalling
    {
        get => _isInstalling;
        set
        {
            // Raising the navigation flags here disables Next, Back and Install for the whole run.
            _isInstalling = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(ShowInstallButton));
        }
    }

    /// <summary>Po dokončení inštalácie sa namiesto tlačidla Zavrieť ukáže
    /// tlačidlo Dokončiť.</summary>
    public bool InstallCompleted
    {
        get => _installCompleted;
        // The Finish and Close buttons are mutually exclusive, so both are raised with the
        // completion flag.
        private set { _installCompleted = value; OnPropertyChanged(); OnPropertyChanged(nameof(ShowFinishButton)); OnPropertyChanged(nameof(ShowCloseButton)); }
    }
    public bool ShowFinishButton => InstallCompleted;
    public bool ShowCloseButton => !InstallCompleted;

    public bool IsLicenseChecking
    {
        get => _isLicenseChecking;
        set { _isLicenseChecking = value; OnPropertyChanged(); }
    }

    public bool LicenseCheckPassed
    {
        get => _licenseCheckPassed;
        // Next from step 1 depends on this flag, so CanGoNext is raised together with it.
        set { _licenseCheckPassed = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanGoNext)); }
    }

    public string IisStatusText
    {
        get => _iisStatusText;
        set { _iisStatusText = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// An ObservableCollection does not raise this computed name itself;
    /// RefreshExistingInstallations raises it after rebuilding the list.
    /// </summary>
    public bool HasExistingInstallations => ExistingInstallations.Count > 0;

    private string _serviceStatusText = string.Empty;
    public string ServiceStatusText
    {
        get => _serviceStatusText;
        set { _serviceStatusText = value; OnPropertyChanged(); OnPropertyChanged(nameof(ServiceStatusVisible)); }
    }

    public bool ServiceStatusVisible => !string.IsNullOrEmpty(ServiceStatusText);

    public string SelectedLanguage
    {
        get => _selectedLanguage;
        set
        {
            // Any value other than en selects the Slovak resources. The computed localized texts
            // are raised again so that bound labels switch language at once.
            _selectedLanguage = value;
            Loc.SetLanguage(value == "en" ? "en" : "sk");
            OnPropertyChanged();
            OnPropertyChanged(nameof(Loc));
            OnPropertyChanged(nameof(AdvancedModeSuffix));
            OnPropertyChanged(nameof(AdvancedModeLabel));
            OnPropertyChanged(nameof(PackageSourceStatus));
        }
    }

    /// <summary>Zoznam pevných diskov na výber inštalačného priečinka. Načíta sa
    /// raz pri vytvorení.</summary>
    public ObservableCollection<DriveOption> AvailableDrives { get; } = new();

    private string _selectedDrive = string.Empty;

    public string SelectedDrive
    {
        get => _selectedDrive;
        set
        {
            // Empty values and the same drive written in another letter case are ignored, so a
            // binding echo after a programmatic change does nothing.
            if (string.IsNullOrEmpty(value) || string.Equals(_selectedDrive, value, StringComparison.OrdinalIgnoreCase))
                return;

            _selectedDrive = value;
            OnPropertyChanged();

            // While SyncSelectedDriveWithInstallDir applies a drive, the install folder already
            // matches it, so no new suggestion is made.
            if (_applyingDrive)
                return;

            // A drive picked by the operator produces a fresh folder suggestion on that drive and
            // withdraws any earlier reuse confirmation.
            SetAutoFilledInstallDir(SuggestedInstallDir(Settings.Port));
            _confirmedInstallDir = null;
        }
    }

    /// <summary>
    /// Guards the SelectedDrive setter while code syncs the drive with InstallDir.
    /// </summary>
    private bool _applyingDrive;

    private void LoadAvailableDrives()
    {
        AvailableDrives.Clear();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed drives are offered. Reading IsReady or DriveType can throw for
                // some drives; those drives are skipped by the catch below.
                if (drive.IsReady && drive.DriveType == DriveType.Fixed)
                    AvailableDrives.Add(DriveOption.FromDriveInfo(drive));
            }
            catch
            {
                // Jednotka, čo sa nedá dotknúť, sa jednoducho neponúkne.
            }
        }

        // Selects the drive of the current InstallDir, adding it when the filter above left it
        // out.
        SyncSelectedDriveWithInstallDir();
    }

    /// <summary>Nastavenú jednotku ponúkne ako predvolenú – aj v prípade, že je to
    /// miesto načítané z predošlej inštalácie (napríklad inicializácia, kde sú
    /// údaje dotiahnuté zo služby).</summary>
    private void SyncSelectedDriveWithInstallDir()
    {
        // A blank or unresolvable InstallDir leaves the drive selection unchanged.
        var root = DriveRootOf(Settings.InstallDir);
        if (root is null)
            return;

        // A drive left out by the filter, for example a drive that is not ready or not fixed, is
        // still added when the install folder lies on it, so the selector can display it.
        if (AvailableDrives.All(x => !string.Equals(x.Root, root, StringComparison.OrdinalIgnoreCase)))
            AvailableDrives.Add(DriveOption.FromRoot(root));

        // The field is set directly under the flag. If the binding writes back, the setter then
        // neither recomputes the folder nor clears the confirmation.
        _applyingDrive = true;
        try
        {
            _selectedDrive = root;
            OnPropertyChanged(nameof(SelectedDrive));
        }
        finally
        {
            _applyingDrive = false;
        }
    }

    /// <summary>
    /// Returns the root of the full path; for example, D:\Apps\Api gives D:\. It returns null for
    /// blank input or when the path cannot be resolved.
    /// </summary>
    private static string? DriveRootOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        try
        {
            return Path.GetPathRoot(Path.GetFullPath(path));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Vo zvolenej jednotke, ak sa tam už inštalácia prevádzkuje, inak
    /// jej prvý voľný priečinok.</summary>
    private string SuggestedInstallDir(int port)
    {
        // Example: with drive D:\, the base service name and an empty or missing preferred folder,
        // the preferred folder is returned. With another service name or an occupied preferred
        // folder on port 5001, FindFreeInstallDir starts with the preferred folder followed by
        // _5001.
        var preferred = Path.Combine(CurrentDriveRoot(), InstallDirUnderDrive);

        // Zistená inštalácia na preferovanom mieste tam aj ostáva.
        if (PathsEqual(Settings.ServiceInstallDir, preferred) || PathsEqual(Settings.IisPhysicalPath, preferred))
            return preferred;

        if (!string.Equals(Settings.ServiceName, InstallSettings.BaseServiceName, StringComparison.OrdinalIgnoreCase) ||
            IsNonEmptyDirectory(preferred))
        {
            return FindFreeInstallDir(preferred, port);
        }

        return preferred;
    }

    /// <summary>Proxy operátor zadáva; ak nič nezadal, prevezme sa z konfigurácie existujúcej
    /// inštalácie, a ak tá chýba, zistí sa z nastavení tohto zariadenia.</summary>
    private async Task ApplyProxyAsync(int port, string? serviceAppsettings, string? iisAppsettings,
        CancellationToken ct)
    {
        // Checked again after each await. A cancelled detection, a port change or an operator edit
        // of the proxy fields stops the auto-fill before it writes anything.
        bool StillApplies() => !ct.IsCancellationRequested && port == Settings.Port && ProxyMayBeAutoFilled();

        if (!StillApplies())
            return;

        // The service configuration wins over IIS; the IIS file is read only when the service file
        // yields nothing.
        var configured = await Task.Run(
            () => ProxyDetectionService.ReadFromAppsettings(serviceAppsettings)
                  ?? ProxyDetectionService.ReadFromAppsettings(iisAppsettings), ct);

        if (!StillApplies())
            return;

        // A configuration with an address is taken over as it is, with its on/off state and
        // credentials, and it is recorded as auto-filled.
        if (configured is { HasAddress: true })
        {
            SetProxy(configured.IsOn, configured.Url, configured.Username, configured.Password, detected: true);
            _installer.Logger.Detail("Proxy prevzatá z konfigurácie: " + Settings.ProxyUrl);
            return;
        }

        if (configured is not null)
            return;   // konfigurácia existuje a proxy nepoužíva – to je jej rozhodnutie

        // Only when neither configuration exists is the system proxy for the hub endpoint looked
        // up. A found proxy is enabled without credentials.
        var detected = await Task.Run(() => ProxyDetectionService.DetectFor(AltevoEndpoints.AltevoHub), ct);
        if (detected is null || !StillApplies())
            return;

        SetProxy(true, detected.ToString(), null, null, detected: true);
        _installer.Logger.Detail("Proxy zistená z nastavení tohto zariadenia: " + Settings.ProxyUrl);
    }

    /// <summary>Proxy sa smie doplniť, len kým ju obsluha nezmenila – teda kým sa zhoduje
    /// s naposledy doplnenou hodnotou.</summary>
    private bool ProxyMayBeAutoFilled()
    {
        // Both the URL, compared ordinally, and the on/off switch must equal the last auto-fill.
        // If either differs, the operator has edited the proxy and detection leaves it alone.
        return string.Equals(Settings.ProxyUrl, _autoFilled.ProxyUrl, StringComparison.Ordinal) &&
               Settings.UseProxy == _autoFilled.UseProxy;
    }

    /// <summary>Adresa proxy s prihlásením v sebe → adresa a prihlásenie v ich poliach.
    /// Obsluha musí vidieť, ktoré údaje sú prihlasovacie a kam idú.</summary>
    public void NormalizeTypedProxy()
    {
        // When the typed address cannot be normalized, the fields stay as they are. Otherwise the
        // address is replaced by its normalized form, and credentials found in it replace the
        // separate fields only when present, so existing ones are kept.
        if (!InstallerProxy.TryNormalize(Settings.ProxyUrl, out var url, out _, out var username, out var password))
            return;

        Settings.ProxyUrl = url;
        if (!string.IsNullOrWhiteSpace(username))
            Settings.ProxyUsername = username!;

        if (!string.IsNullOrEmpty(password))
            Settings.ProxyPassword = password!;
    }

    private void SetProxy(bool enabled, string? url, string? username, string? password, bool detected)
    {
        // Credentials embedded in the address fill only the username or password that was passed
        // blank; explicitly passed values win.
        if (InstallerProxy.TryNormalize(url, out var normalized, out _, out var fromAddressUser, out var fromAddressPassword))
        {
            url = normalized;
            username = string.IsNullOrWhiteSpace(username) ? fromAddressUser : username;
            password = string.IsNullOrWhiteSpace(password) ? fromAddressPassword : password;
        }

        Settings.UseProxy = enabled;
        Settings.ProxyUrl = url;
        // Null credentials are stored as empty strings.
        Settings.ProxyUsername = username ?? string.Empty;
        Settings.ProxyPassword = password ?? string.Empty;

        // Only detected values are recorded as auto-filled. Imported or typed values then differ
        // from the record, so ProxyMayBeAutoFilled keeps later detections from replacing them.
        if (detected)
            _autoFilled = _autoFilled with { ProxyUrl = Settings.ProxyUrl, UseProxy = Settings.UseProxy };
    }

    /// <summary>
    /// Compares full paths case-insensitively after trimming trailing separators; for example,
    /// C:\Api\ and c:\api are equal. Blank paths, or paths that cannot be resolved, equal nothing.
    /// </summary>
    private static bool PathsEqual(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;

        try
        {
            return string.Equals(
                Path.GetFullPath(a).TrimEnd('\\', '/'),
                Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Order of preference: the drive selected in the view, then the root of InstallDir, then C:\.
    /// </summary>
    private string CurrentDriveRoot()
    {
        if (!string.IsNullOrEmpty(_selectedDrive))
            return _selectedDrive;

        return DriveRootOf(Settings.InstallDir) ?? "C:\\";
    }

    private void ApplyIisDetection(int port, IisDetectionService.IisInstallation? iis)
    {
        // IIS state and backup path are reset first, so a port without a site keeps nothing from a
        // previously detected port.
        Settings.IisInstallation = iis;
        Settings.IisAppsettingsBackupPath = null;

        if (iis is null)
        {
            IisStatusText = string.Format(Loc["IIS_NotDetectedOnPort"], port);
            return;
        }

        // A site on this port that is not the API only gets a status line; nothing is read from it
        // or backed up.
        if (!iis.IsLorrilioApi)
        {
            IisStatusText = string.Format(Loc["IIS_PortUsedByOtherSite"], port, iis.SiteName);
            return;
        }

        IisStatusText = string.Format(Loc["IIS_DetectedOnPort"], port, iis.SiteName);

        // Zmenené zálohujeme vždy, keď sa údaje dajú načítať – aj keby pole
        // už boli z iného zdroja vyplnené, aby bol kompletný dôkaz toho,
        // čo sa tu riešilo.
        var appsettingsPath = iis.AppsettingsPath;
        // Without an appsettings path there is nothing to read or back up, so only the stop notice
        // is added.
        if (string.IsNullOrEmpty(appsettingsPath))
        {
            IisStatusText += "\n" + Loc["IIS_WillBeStopped"];
            return;
        }

        var (apiUsername, apiPassword, dlPassword, dataSource) =
            IisDetectionService.ReadPasswordsFromAppsettings(appsettingsPath, m => _installer.Logger.Detail(m));

        // The backup uses the DL password from the file, or the operator's value when the file has
        // none.
        var backupDlPassword = !string.IsNullOrEmpty(dlPassword) ? dlPassword : Settings.DLPassword;
        // The backup is created at most once per path for the lifetime of this view model. A
        // failed backup is not cached, so the next detection tries again.
        if (!_appsettingsBackups.TryGetValue(appsettingsPath, out var backup))
        {
            backup = IisDetectionService.BackupAppsettings(appsettingsPath, port, backupDlPassword);
            if (backup != null)
                _appsettingsBackups[appsettingsPath] = backup;
        }

        // Null when the backup failed; the status line then reports the failure instead of a path.
        Settings.IisAppsettingsBackupPath = backup?.Path;
        IisStatusText += "\n" + (backup == null
            ? Loc["IIS_BackupFailed"]
            : string.Format(backup.IsEncrypted ? Loc["IIS_BackupCreated"] : Loc["IIS_BackupCreatedPlain"], backup.Path));

        // Each value from the file fills its field only when CanOverwrite allows it, and it is
        // then recorded as auto-filled. The next detection may therefore update it again, while an
        // operator edit stays.
        if (!string.IsNullOrEmpty(apiUsername) && CanOverwrite(Settings.ApiUsername, _autoFilled.ApiUsername))
        {
            Settings.ApiUsername = apiUsername;
            _autoFilled = _autoFilled with { ApiUsername = Settings.ApiUsername };
        }

        if (!string.IsNullOrEmpty(apiPassword) && CanOverwrite(Settings.ApiPassword, _autoFilled.ApiPassword))
        {
            Settings.ApiPassword = apiPassword;
            _autoFilled = _autoFilled with { ApiPassword = apiPassword };
            IisStatusText += "\n" + Loc["IIS_PasswordLoaded"];
        }

        if (!string.IsNullOrEmpty(dlPassword) && CanOverwrite(Settings.DLPassword, _autoFilled.DLPassword))
        {
            Settings.DLPassword = dlPassword;
            _autoFilled = _autoFilled with { DLPassword = dlPassword };
            IisStatusText += "\n" + Loc["IIS_DLPasswordLoaded"];
        }

        if (!string.IsNullOrEmpty(dataSource) && CanOverwrite(Settings.DataSource, _autoFilled.DataSource))
        {
            Settings.DataSource = dataSource;
            _autoFilled = _autoFilled with { DataSource = dataSource };
        }

        // Mandant, user and mail recipient come from the service reader applied to the same file.
        // Its data source is discarded because the IIS reader above already supplied one.
        var (_, mandantId, userId, summaryMail) =
            WindowsServiceDetectionService.ReadSettingsFromAppsettings(appsettingsPath);

        if (mandantId.HasValue && CanOverwrite(Settings.MandantId, _autoFilled.MandantId))
        {
            Settings.MandantId = mandantId.Value;
            _autoFilled = _autoFilled with { MandantId = mandantId.Value };
        }

        if (userId.HasValue && CanOverwrite(Settings.UserId, _autoFilled.UserId))
        {
            Settings.UserId = userId.Value;
            _autoFilled = _autoFilled with { UserId = userId.Value };
        }

        if (!string.IsNullOrEmpty(summaryMail) && CanOverwrite(Settings.SummaryMailRecipient, _autoFilled.SummaryMail))
        {
            Settings.SummaryMailRecipient = summaryMail;
            _autoFilled = _autoFilled with { SummaryMail = summaryMail };
        }

        // The certificate line is added before the stop notice, so the status reads detection,
        // backup, loaded values, certificate, then the stop.
        ApplyIisCertificate(iis.Certificate);

        IisStatusText += "\n" + Loc["IIS_WillBeStopped"];

        // A server agent key in the file marks the agent as detected and enables it with the found
        // URLs. Without a key, the agent settings are not touched.
        var (serverAgentApiKey, serverAgentUrls) = MetricsService.DetectExistingServerAgent(appsettingsPath);
        if (!string.IsNullOrEmpty(serverAgentApiKey))
        {
            Settings.ServerAgentDetected = true;
            Settings.ServerAgentApiKey = serverAgentApiKey;
            Settings.ServerAgentUrls = serverAgentUrls ?? string.Empty;
            Settings.EnableServerAgent = true;
        }
    }

    private void ApplyIisCertificate(IisDetectionService.IisCertificate? certificate)
    {
        // SSL nemusí byť nastavený – bez certifikátu tu nie je čo hlásiť.
        if (certificate is null)
            return;

        // A binding whose certificate could not be resolved to a subject is reported with its
        // thumbprint and store instead of the subject.
        if (string.IsNullOrEmpty(certificate.Subject))
        {
            IisStatusText += "\n" + string.Format(Loc["IIS_CertificateNotResolved"], certificate.Thumbprint, certificate.StoreName);
            return;
        }

        IisStatusText += "\n" + string.Format(Loc["IIS_CertificateFound"], certificate.Subject, certificate.StoreName);
    }

    private void ApplyServiceDetection(int port, WindowsServiceDetectionService.Installation? service, string serviceName)
    {
        // The service name resolved for the port is applied whether or not a service exists on it,
        // unless the operator typed a different name.
        if (CanOverwrite(Settings.ServiceName, _autoFilled.ServiceName))
            SetAutoFilledServiceName(serviceName);

        // Detected service data is replaced on every detection, with nulls when no service was
        // found. SuggestedInstallDir relies on ServiceInstallDir being current.
        Settings.ServiceInstallationFound = service is not null;
        Settings.ServiceInstallDir = service?.InstallDir;
        Settings.ServiceAppsettingsPath = service?.AppsettingsPath;
        Settings.ExistingServiceName = service?.ServiceName;

        // With no service on the port, the status depends on whether this would be an additional
        // instance, and a folder is suggested.
        if (service is null)
        {
            ServiceStatusText = string.Format(
                Settings.IsAdditionalInstance ? Loc["Service_AdditionalInstance"] : Loc["Service_FirstInstance"],
                serviceName);
            SuggestInstallDir(port, serviceName);
            return;
        }

        ServiceStatusText = string.Format(Loc["Service_DetectedOnPort"], port, service.ServiceName)
            + (string.IsNullOrEmpty(service.InstallDir) ? string.Empty : $": {service.InstallDir}");

        // The service's own folder replaces an auto-filled one, so the reinstall goes to the place
        // where the service already lives.
        if (!string.IsNullOrEmpty(service.InstallDir) && CanOverwrite(Settings.InstallDir, _autoFilled.InstallDir))
            SetAutoFilledInstallDir(service.InstallDir!);

        // These values follow the same CanOverwrite rule as the IIS values. When both exist, the
        // IIS values were applied first and recorded as auto-filled, so the service values replace
        // them.
        if (!string.IsNullOrEmpty(service.AppsettingsPath))
        {
            var (dataSource, mandantId, userId, summaryMail) =
                WindowsServiceDetectionService.ReadSettingsFromAppsettings(service.AppsettingsPath);

            if (!string.IsNullOrEmpty(dataSource) && CanOverwrite(Settings.DataSource, _autoFilled.DataSource))
            {
                Settings.DataSource = dataSource;
                _autoFilled = _autoFilled with { DataSource = dataSource };
            }

            if (mandantId.HasValue && CanOverwrite(Settings.MandantId, _autoFilled.MandantId))
            {
                Settings.MandantId = mandantId.Value;
                _autoFilled = _autoFilled with { MandantId = mandantId.Value };
            }

            if (userId.HasValue && CanOverwrite(Settings.UserId, _autoFilled.UserId))
            {
                Settings.UserId = userId.Value;
                _autoFilled = _autoFilled with { UserId = userId.Value };
            }

            if (!string.IsNullOrEmpty(summaryMail) && CanOverwrite(Settings.SummaryMailRecipient, _autoFilled.SummaryMail))
            {
                Settings.SummaryMailRecipient = summaryMail;
                _autoFilled = _autoFilled with { SummaryMail = summaryMail };
            }

            ServiceStatusText += "\n" + Loc["Service_SettingsLoaded"];
        }

        ServiceStatusText += "\n" + Loc["Service_WillBeReinstalled"];
    }

    /// <summary>
    /// A folder the operator typed stays. Otherwise the suggestion for the port is applied and
    /// recorded as auto-filled.
    /// </summary>
    private void SuggestInstallDir(int port, string serviceName)
    {
        if (!CanOverwrite(Settings.InstallDir, _autoFilled.InstallDir))
            return;

        SetAutoFilledInstallDir(SuggestedInstallDir(port));
    }

    /// <summary>
    /// Example for a base folder X and port 5001: X_5001 is tried first, then X_5001_2, X_5001_3
    /// and so on. After X_5001_20 the loop stops and returns that candidate without testing it
    /// again.
    /// </summary>
    private static string FindFreeInstallDir(string baseDir, int port)
    {
        var candidate = $"{baseDir}_{port}";
        for (var i = 2; IsNonEmptyDirectory(candidate) && i <= 20; i++)
            candidate = $"{baseDir}_{port}_{i}";

        return candidate;
    }

    /// <summary>
    /// A missing or empty folder counts as free. A folder that cannot be listed counts as occupied,
    /// so it is neither proposed nor reused without the confirmation question.
    /// </summary>
    private static bool IsNonEmptyDirectory(string path)
    {
        try
        {
            return Directory.Exists(path) && Directory.EnumerateFileSystemEntries(path).Any();
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Records the value as auto-filled and moves the drive selection to match. Setting InstallDir
    /// also invalidates the checks through Settings.PropertyChanged.
    /// </summary>
    private void SetAutoFilledInstallDir(string dir)
    {
        Settings.InstallDir = dir;
        _autoFilled = _autoFilled with { InstallDir = dir };
        SyncSelectedDriveWithInstallDir();
    }

    /// <summary>
    /// Reads the value back from Settings, so the record holds whatever the setter stored.
    /// </summary>
    private void SetAutoFilledServiceName(string serviceName)
    {
        Settings.ServiceName = serviceName;
        _autoFilled = _autoFilled with { ServiceName = Settings.ServiceName };
    }

    // Zistená hodnota smie prepísať pole len vtedy, keď ho obsluha nevyplnila –
    // teda keď je prázdne alebo sa zhoduje s naposledy doplnenou hodnotou.
    // Inak by sa obsluhou zadaná hodnota stratila pri ďalšej detekcii.
    private static bool CanOverwrite(string current, string? autoFilled) =>
        string.IsNullOrEmpty(current) || string.Equals(current, autoFilled, StringComparison.Ordinal);

    /// <summary>
    /// For ids, zero counts as empty. For example, current 0, or current 17 with 17 auto-filled,
    /// may be overwritten; current 17 with 12 auto-filled may not.
    /// </summary>
    private static bool CanOverwrite(long current, long? autoFilled) =>
        current == 0 || current == autoFilled;

    private async Task RunLicenseCheckAsync()
    {
        // A second request while a run is active only marks the result stale; the finally block
        // below restarts the run.
        if (IsLicenseChecking)
        {
            _checksInvalidatedWhileRunning = true;
            return;
        }

        // Results of the previous run are discarded, and the pass flag drops first, so Next stays
        // disabled for the whole run.
        UrlCheckResults.Clear();

        LicenseCheckPassed = false;
        IsLicenseChecking = true;
        _checksInvalidatedWhileRunning = false;

        try
        {
            _installer.Logger.Section("Kontrola prostredia");

            // Detection must finish first, so that the checks see the folder, service name and
            // credentials it fills.
            await EnsureDetectionCompletedAsync();

            // Detekcia sama vypĺňa polia a tým kontroly zneplatní – to sa tu nepočíta.
            _checksInvalidatedWhileRunning = false;

            var osCheck = await Task.Run(SystemCheckService.CheckOperatingSystem);
            foreach (var line in osCheck.Details)
                _installer.Logger.Detail(line);

            _installer.Logger.Detail(osCheck.Summary);
            UrlCheckResults.Add(new UrlCheckItem
            {
                Name = Loc["Check_OperatingSystem"],
                Url = string.Empty,
                IsAvailable = osCheck.Supported,
                StatusText = osCheck.Summary
            });

            // An unsupported system stops all further checks; the pass flag stays false.
            if (!osCheck.Supported)
            {
                _installer.Logger.Error($"Nepodporovaný systém: {osCheck.Summary}");
                MessageBox.Show(osCheck.Summary, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Rows below the minimum are shown as warnings but never stop the run.
            foreach (var r in ResourceCheckService.Check(Settings.InstallDir))
            {
                _installer.Logger.Detail($"{r.Name}: {r.StatusWithConsequence}");
                UrlCheckResults.Add(new UrlCheckItem
                {
                    Name = r.Name,
                    Url = string.Empty,
                    IsAvailable = r.MeetsMinimum,
                    IsWarning = r.MeetsMinimum == false,
                    StatusText = r.StatusWithConsequence
                });
            }

            // The key ring, installation, proxy and port rows come before any network check. Of
            // these, only the port check can stop the run.
            await ReportSecretsKeyRingAsync();

            ReportExistingInstallations();

            await ReportOutboundPathAsync();

            if (!await CheckPortAvailableAsync())
                return;

            // Every URL gets a row. Unreachable URLs are marked unavailable, but none of them
            // stops the run, which continues to the database checks.
            foreach (var urlCheck in await _installer.CheckUrlAvailabilityAsync(CancellationToken.None))
            {
                // FTP je len informatívne – jeho nedostupnosť inštaláciu nezablokuje.
                var informational = urlCheck.Name.Contains("FTP", StringComparison.OrdinalIgnoreCase);

                // A result that could not be determined is shown as unavailable, and as a mere
                // warning for FTP.
                if (!urlCheck.Determined)
                {
                    // Cez proxy sa dostupnosť nedá spoľahlivo overiť.
                    _installer.Logger.Detail($"{urlCheck.Name} ({urlCheck.Url}): " +
                        $"{LocalizationManager.Instance["Url_NotVerifiableThroughProxy"]} " +
                        $"[{HttpFailure.Seconds(urlCheck.Elapsed)} s]");
                    UrlCheckResults.Add(new UrlCheckItem
                    {
                        Name = urlCheck.Name,
                        Url = urlCheck.Url,
                        IsAvailable = false,
                        IsWarning = informational,
                        StatusText = informational
                            ? $"{LocalizationManager.Instance["Url_NotVerifiableThroughProxy"]} – {LocalizationManager.Instance["Url_NotBlocking"]}"
                            : LocalizationManager.Instance["Url_NotVerifiableThroughProxy"]
                    });
                    continue;
                }

                // Čas odpovede ide do logu, aby sa dalo rozlíšiť pomalé spojenie od nedostupného.
                var status = urlCheck.IsAvailable
                    ? LocalizationManager.Instance["Url_Available"] + " (" + HttpFailure.Seconds(urlCheck.Elapsed) + " s)"
                    : informational
                        ? $"{LocalizationManager.Instance["Url_Unavailable"]}: {urlCheck.Error} – {LocalizationManager.Instance["Url_NotBlocking"]}"
                        : LocalizationManager.Instance["Url_Unavailable"] + ": " + urlCheck.Error;

                // The log line gets the HTTP status in brackets when one was returned, for example
                // [HTTP 503].
                _installer.Logger.Detail(
                    $"{urlCheck.Name} ({urlCheck.Url}): {status}" +
                    (urlCheck.Status is { } httpStatus ? $" [HTTP {httpStatus}]" : string.Empty));

                UrlCheckResults.Add(new UrlCheckItem
                {
                    Name = urlCheck.Name,
                    Url = urlCheck.Url,
                    IsAvailable = urlCheck.IsAvailable,
                    IsWarning = !urlCheck.IsAvailable && informational,
                    StatusText = status
                });

                // A URL result may carry a clock reading from the hub, which is reported as its
                // own row right after it.
                ReportHubClock(urlCheck.Clock);
            }

            // The row is added before the query runs, so the operator sees the pending state; it
            // is updated in place afterwards.
            var installCodeItem = new UrlCheckItem
            {
                Name = LocalizationManager.Instance["Check_InstallCode"],
                Url = string.Empty,
                IsAvailable = false,
                StatusText = LocalizationManager.Instance["Check_InstallCodeLoading"]
            };
            UrlCheckResults.Add(installCodeItem);

            var (installCode, dbError) = await LicenseService.GetInstallCodeFromDbAsync(
                Settings.DataSource, Settings.DLPassword);

            // With an install code, the hub service is initialized with it before any of the
            // hub-based checks below.
            if (!string.IsNullOrEmpty(installCode))
            {
                installCodeItem.IsAvailable = true;
                installCodeItem.StatusText = installCode;
                OnPropertyChanged(nameof(UrlCheckResults));

                _installer.InitAltevoHubService(installCode);
                var dbVersionItem = new UrlCheckItem
                {
                    Name = LocalizationManager.Instance["License_DbVersion"],
                    Url = string.Empty,
                    IsAvailable = false,
                    StatusText = LocalizationManager.Instance["License_DbVersionChecking"]
                };
                
                UrlCheckResults.Add(dbVersionItem);
                
                // The database version decides which API version is looked for below; both the
                // missing case and the outdated case stop the run.
                var dbVersion = await Helper.GetDbVersionAsync(Settings, CancellationToken.None);

                if (dbVersion is null)
                {
                    // Bez zistenej verzie databázy sa nesmie inštalovať.
                    dbVersionItem.StatusText = LocalizationManager.Instance["License_DbVersion_NA"];
                    OnPropertyChanged(nameof(UrlCheckResults));
                    return;
                }

                if (dbVersion < Helper.MinimumDatabaseScriptVersion)
                {
                    // Príliš stará databáza – inštalácia nepokračuje.
                    dbVersionItem.StatusText = string.Format(
                        LocalizationManager.Instance["License_DbVersion_Outdated"],
                        dbVersion, Helper.MinimumDatabaseScriptVersion);
                    OnPropertyChanged(nameof(UrlCheckResults));
                    return;
                }

                dbVersionItem.IsAvailable = true;
                dbVersionItem.StatusText = string.Format(
                    LocalizationManager.Instance["License_DbVersion_OK"],
                    dbVersion);
                OnPropertyChanged(nameof(UrlCheckResults));
                var apiVersionItem = new UrlCheckItem
                {
                    Name = LocalizationManager.Instance["License_ApiVersion"],
                    Url = string.Empty,
                    IsAvailable = false,
                    StatusText = LocalizationManager.Instance["License_ApiVersionChecking"]
                };
                UrlCheckResults.Add(apiVersionItem);

                // Hľadá sa verzia API zodpovedajúca databáze, nie najvyššia
                // ponúkaná v katalógu.
                var apiCheck = await _installer.CheckApiVersionForDatabaseAsync(Settings, CancellationToken.None);

                // No matching API version stops the run; the row shows the installer's error or a
                // generic message.
                if (apiCheck.Version is null)
                {
                    apiVersionItem.StatusText = apiCheck.Error ?? LocalizationManager.Instance["Error_NoAvailableVersionFound"];
                    OnPropertyChanged(nameof(UrlCheckResults));
                    return;
                }

                apiVersionItem.IsAvailable = true;
                // Local archives show the version number, database version and description; hub
                // packages show only number and database version.
                apiVersionItem.StatusText = LocalPackages.Chosen(Settings)
                    ? string.Format(
                        LocalizationManager.Instance["License_ApiVersion_OKLocal"],
                        apiCheck.Version.VersionNumber, dbVersion, apiCheck.Version.Description)
                    : string.Format(
                        LocalizationManager.Instance["License_ApiVersion_OK"],
                        apiCheck.Version.VersionNumber, dbVersion);

                OnPropertyChanged(nameof(UrlCheckResults));

                // Závislosti vybranej verzie treba oznámiť ešte pred inštaláciou, nie až po nej.
                // Pri archívoch z tohto zariadenia sa z hubu nezisťujú.
                if (!LocalPackages.Chosen(Settings))
                    await ReportApiDependenciesAsync(apiCheck.Version);

                // The installer's own version is checked after the API version, so an outdated
                // installer is reported only once the rest of the environment is known.
                var versionItem = new UrlCheckItem
                {
                    Name = LocalizationManager.Instance["License_InstallerVersion"],
                    Url = string.Empty,
                    IsAvailable = false,
                    StatusText = LocalizationManager.Instance["License_VersionChecking"]
                };
                UrlCheckResults.Add(versionItem);

                var version = await _installer.CheckInstallerVersionAsync(InstallerVersion, Settings, CancellationToken.None);
                if (version.Error is not null)
                {
                    // Pri balíkoch z hubu chyba overenia verzie inštaláciu zastaví.
                    if (!LocalPackages.Chosen(Settings))
                    {
                        versionItem.IsAvailable = false;
                        versionItem.StatusText = version.Error;
                        OnPropertyChanged(nameof(UrlCheckResults));
                        return;
                    }

                    // Pri archívoch z tohto zariadenia je to len upozornenie.
                    versionItem.IsAvailable = false;
                    versionItem.IsWarning = true;
                    versionItem.StatusText = string.Format(
                        LocalizationManager.Instance["License_Version_NotVerifiedLocal"], version.Error);
                    OnPropertyChanged(nameof(UrlCheckResults));
                }
                else if (!version.IsLatest)
                {
                    // An outdated installer stops the run, shows the newer version on the row and
                    // tells the operator in a dialog.
                    versionItem.IsAvailable = false;
                    versionItem.StatusText = string.Format(
                        LocalizationManager.Instance["Error_VersionOutdatedAvailable"],
                        InstallerVersion, version.NewerVersion);
                    OnPropertyChanged(nameof(UrlCheckResults));
                    MessageBox.Show(
                        LocalizationManager.Instance["Error_VersionOutdated"],
                        "LORRILIO API",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                else
                {
                    versionItem.IsAvailable = true;
                    versionItem.StatusText = LocalizationManager.Instance["License_VersionUpToDate"];
                    OnPropertyChanged(nameof(UrlCheckResults));
                }

                // A user check that cannot be determined, or an existing user that cannot connect,
                // stops the run before the license is checked.
                if (!await CheckApiUserAsync())
                    return;

                var licItem = new UrlCheckItem
                {
                    Name = LocalizationManager.Instance["License_Title"],
                    Url = string.Empty,
                    IsAvailable = false,
                    StatusText = LocalizationManager.Instance["License_Checking"]
                };
                UrlCheckResults.Add(licItem);

                // The license is checked last, with the install code read from the database.
                var licenseResult = await LicenseService.CheckLicenseAsync(installCode);
                if (licenseResult.IsValid)
                {
                    licItem.IsAvailable = true;
                    licItem.StatusText = $"{LocalizationManager.Instance["License_OK"]}{Environment.NewLine}{licenseResult.BranchRegNumber}{Environment.NewLine}{licenseResult.BranchName}";
                    // CustomerId takes the install code from the license response only when one is
                    // present. The branch registration number, later used to order the mandants,
                    // is copied in every valid case.
                    if (!string.IsNullOrEmpty(licenseResult.InstallCode))
                    {
                        Settings.CustomerId = licenseResult.InstallCode;
                    }
                    Settings.BranchRegNumber = licenseResult.BranchRegNumber;
                    // The only place where the checks pass, and therefore the only path that
                    // enables Next from step 1.
                    LicenseCheckPassed = true;
                }
                else
                {
                    licItem.StatusText = licenseResult.ErrorMessage ?? LocalizationManager.Instance["License_Failed"];
                    if (!string.IsNullOrEmpty(licenseResult.ExpiryReason))
                    {
                        UrlCheckResults.Add(new UrlCheckItem
                        {
                            Name = LocalizationManager.Instance["License_ExpiryReason"],
                            Url = string.Empty,
                            IsAvailable = false,
                            StatusText = licenseResult.ExpiryReason
                        });
                    }
                }

                OnPropertyChanged(nameof(UrlCheckResults));
            }
            else
            {
                // Without an install code, no later check runs; the database error is shown on the
                // install code row.
                installCodeItem.IsAvailable = false;
                installCodeItem.StatusText = $"Chyba: {dbError}";
                UrlCheckResults.Add(new UrlCheckItem
                {
                    Name = LocalizationManager.Instance["License_Title"],
                    Url = string.Empty,
                    IsAvailable = false,
                    StatusText = LocalizationManager.Instance["License_Failed"] + ": " + LocalizationManager.Instance["License_InstallCodeNotFound"]
                });
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the run with a failed license row, and the pass flag stays false.
            UrlCheckResults.Add(new UrlCheckItem
            {
                Name = LocalizationManager.Instance["License_Title"],
                Url = string.Empty,
                IsAvailable = false,
                StatusText = LocalizationManager.Instance["License_Failed"] + ": " + ex.Message
            });
        }
        finally
        {
            IsLicenseChecking = false;

            // Runs even after an early return. A change made during the run voids any pass it
            // reached and, if step 1 is still shown, starts a fresh run.
            if (_checksInvalidatedWhileRunning)
            {
                _checksInvalidatedWhileRunning = false;
                LicenseCheckPassed = false;
                if (CurrentStep == 1)
                    _ = RunLicenseCheckAsync();
            }
        }
    }

    private async Task<bool> CheckPortAvailableAsync()
    {
        // The row is added with a pending text and updated in place when the check returns.
        var portItem = new UrlCheckItem
        {
            Name = string.Format(LocalizationManager.Instance["Check_Port"], Settings.Port),
            Url = string.Empty,
            IsAvailable = false,
            StatusText = LocalizationManager.Instance["Check_PortChecking"]
        };
        UrlCheckResults.Add(portItem);

        // The check runs on the thread pool and receives the whole Settings object.
        var result = await Task.Run(() => PortAvailabilityService.Check(Settings));

        _installer.Logger.Detail($"Port {Settings.Port}: {result.Message}");

        portItem.IsAvailable = result.CanInstall;
        portItem.StatusText = result.Message;
        OnPropertyChanged(nameof(UrlCheckResults));

        // Returns false after a warning dialog when the port cannot be used for this installation;
        // RunLicenseCheckAsync then stops.
        if (result.CanInstall)
            return true;

        _installer.Logger.Error($"Port {Settings.Port} nie je k dispozícii: {result.Message}");
        MessageBox.Show(result.Message, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>Ohlási, ktorou cestou pôjdu odchádzajúce spojenia: cez zadanú proxy,
    /// cez proxy zistenú v systéme, alebo priamo.</summary>
    private async Task ReportOutboundPathAsync()
    {
        // The shared installer proxy is set from the current settings first, so the description
        // logged below matches what the operator entered.
        InstallerProxy.Current.Use(Settings);

        var usable = true;
        string status;
        // A configured proxy with an unparseable address is reported as unusable. Without a
        // configured proxy, the system proxy for the hub is looked up for information only.
        if (Settings.UseProxy)
        {
            if (InstallerProxy.TryParseAddress(Settings.ProxyUrl, out var uri))
                status = uri.ToString();
            else
            {
                status = LocalizationManager.Instance["Error_ProxyUrlInvalid"];
                usable = false;
            }
        }
        else
        {
            var detected = await Task.Run(() => ProxyDetectionService.DetectFor(AltevoEndpoints.AltevoHub));
            status = detected is null
                         ? LocalizationManager.Instance["Proxy_NotUsed"]
                         : string.Format(LocalizationManager.Instance["Proxy_SystemDetected"], detected);
        }

        _installer.Logger.Detail("Odchádzajúce spojenia: " + await Task.Run(InstallerProxy.Current.Describe));
        UrlCheckResults.Add(new UrlCheckItem
        {
            Name = LocalizationManager.Instance["Check_Proxy"],
            Url = string.Empty,
            IsAvailable = usable,
            StatusText = status
        });
    }

    /// <summary>Ohlási rozdiel hodín tohto zariadenia voči hubu – pri veľkom rozdiele
    /// neprejde overenie podpisu.</summary>
    private void ReportHubClock(HubClock.Reading? reading)
    {
        if (reading is null)
            return;

        _installer.Logger.Detail(LocalizationManager.Instance["Check_HubClock"] + ": " + HubClock.Report(reading));

        // Without a measured difference, only the log line is written.
        if (reading.Behind is not { } behind)
            return;

        // Three cases: a difference large enough to block signature checks, a noticeable one, or
        // an in-sync one shown with its size. Only the blocking case is unavailable; the
        // noticeable one is a warning.
        var row = reading.BlocksSignature
            ? string.Format(LocalizationManager.Instance["Clock_RowBlocking"],
                HubClock.Direction(behind), HubClock.FormatDifference(HubClock.HashValidity))
            : reading.Noticeable
                ? string.Format(LocalizationManager.Instance["Clock_RowOff"], HubClock.Direction(behind))
                : string.Format(LocalizationManager.Instance["Clock_RowInSync"], HubClock.FormatDifference(behind));

        UrlCheckResults.Add(new UrlCheckItem
        {
            Name = LocalizationManager.Instance["Check_HubClock"],
            Url = string.Empty,
            IsAvailable = !reading.BlocksSignature,
            IsWarning = !reading.BlocksSignature && reading.Noticeable,
            StatusText = row
        });
    }

    private async Task ReportApiDependenciesAsync(AltevoHubVersion version)
    {
        var deps = await _installer.DescribeApiDependenciesAsync(version, CancellationToken.None);
        // Errors and empty lists go only to the log. A non-empty list becomes a warning row and
        // does not stop the run.
        if (deps.Error is not null)
        {
            _installer.Logger.Detail(LocalizationManager.Instance["Check_ApiDependencies"] + ": " + deps.Error);
            return;
        }

        if (deps.Names.Count == 0)
        {
            _installer.Logger.Detail(LocalizationManager.Instance["Check_ApiDependencies"] +
                $": AltevoHUB pre verziu {version.VersionNumber} žiadnu závislosť neuviedol (alebo jeho odpoveď nebola čitateľná).");
            return;
        }

        var row = string.Format(LocalizationManager.Instance["ApiDependencies_NotVerified"], string.Join(", ", deps.Names));
        _installer.Logger.Detail(LocalizationManager.Instance["Check_ApiDependencies"] + ": " + row);

        // Nie je tu žiadny spoľahlivý zdroj, čo tie závislosti zistiť – preto sa ich nedá
        // overiť a (dosiaľ) sa ani nenainštalujú: obsluhu treba včas upozorniť.
        UrlCheckResults.Add(new UrlCheckItem
        {
            Name = LocalizationManager.Instance["Check_ApiDependencies"],
            Url = string.Empty,
            IsAvailable = false,
            IsWarning = true,
            StatusText = row
        });
    }

    private async Task ReportSecretsKeyRingAsync()
    {
        // The values are copied before Task.Run, and the name list is materialized with ToList, so
        // the background decision works on a snapshot.
        var serviceName    = Settings.ServiceName;
        var installDir     = Settings.InstallDir;
        var serviceNames   = Settings.ServiceNamesToRemove.ToList();

        var decision = await Task.Run(() => ServiceAccountChoice.Decide(
            serviceName,
            installDir,
            serviceNames));

        // Only a key ring known to hold keys counts as existing. False and unknown both report
        // that keys will be created for the chosen account.
        var row = decision.KeyRingHasKeys == Ternary.True
            ? LocalizationManager.Instance["Secrets_KeyRingExists"]
            : string.Format(LocalizationManager.Instance["Secrets_KeysWillBeCreated"], decision.Account.Name);

        _installer.Logger.Detail(LocalizationManager.Instance["Check_SecretsKeyRing"] + ": " + row);

        if (decision.WillFailToCreateKeys)
            _installer.Logger.Detail(ServiceAccountChoice.KeyCreationNote(decision.Account.Name));

        // Táto položka je informatívna, nie blokujúca.
        UrlCheckResults.Add(new UrlCheckItem
        {
            Name        = LocalizationManager.Instance["Check_SecretsKeyRing"],
            Url         = string.Empty,
            IsAvailable = true,
            IsWarning   = false,
            StatusText  = row
        });
    }

    private void ReportExistingInstallations()
    {
        // Splits the current list by kind, so each row counts and names only its own kind, for
        // example two IIS sites as SiteName :port.
        var iis     = ExistingInstallations.Where(x => x.Kind == ExistingInstallationItem.InstallationKind.Iis).ToList();
        var service = ExistingInstallations.Where(x => x.Kind == ExistingInstallationItem.InstallationKind.WindowsService).ToList();

        UrlCheckResults.Add(new UrlCheckItem
        {
            Name        = LocalizationManager.Instance["Check_IisInstallations"],
            Url         = string.Empty,
            IsAvailable = true,
            StatusText  = iis.Count == 0
                ? LocalizationManager.Instance["Check_NoIisInstallations"]
                : string.Format(LocalizationManager.Instance["Check_IisInstallationsFound"], iis.Count,
                                string.Join(", ", iis.Select(x => $"{x.SiteName} :{x.Port}")))
        });

        UrlCheckResults.Add(new UrlCheckItem
        {
            Name        = LocalizationManager.Instance["Check_ServiceInstallations"],
            Url         = string.Empty,
            IsAvailable = true,
            StatusText  = service.Count == 0
                ? LocalizationManager.Instance["Check_NoServiceInstallations"]
                : string.Format(LocalizationManager.Instance["Check_ServiceInstallationsFound"], service.Count,
                                string.Join(", ", service.Select(x => $"{x.ServiceName} :{x.Port}")))
        });

        // The target row appears only when something could be replaced. It names either the
        // selected item to replace or a new instance with the current service name and port.
        if (ExistingInstallations.Count > 0)
        {
            UrlCheckResults.Add(new UrlCheckItem
            {
                Name        = LocalizationManager.Instance["Check_SelectedTarget"],
                Url         = string.Empty,
                IsAvailable = true,
                StatusText  = SelectedExistingInstallation is null
                    ? string.Format(LocalizationManager.Instance["Check_TargetNewInstance"],
                                    Settings.ServiceName, Settings.Port)
                    : string.Format(LocalizationManager.Instance["Check_TargetReplace"],
                                    SelectedExistingInstallation.DisplayName, Settings.ServiceName)
            });
        }

        // Len informatívne – o obsadenom priečinku sa rozhoduje až pri jeho potvrdení.
        UrlCheckResults.Add(new UrlCheckItem
        {
            Name        = LocalizationManager.Instance["Check_InstallDir"],
            Url         = string.Empty,
            IsAvailable = true,
            StatusText  = Settings.InstallDir
        });
    }

    private async Task RunInstall()
    {
        // Order of validation: API password and data source, then folder, port and service name,
        // then user name rules when the user is to be created, then completed detection, folder
        // confirmation, HTTPS and mail recipients. The first failure shows a message and stops.
        if (string.IsNullOrWhiteSpace(Settings.ApiPassword))
        {
            MessageBox.Show(LocalizationManager.Instance["Error_PasswordRequired"], "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(Settings.DataSource))
        {
            MessageBox.Show(LocalizationManager.Instance["Error_DataSourceRequired"], "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var portError = ValidateInstallDirAndPort();
        if (portError != null)
        {
            MessageBox.Show(portError, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // CreateApiUser is set by the step-1 user check when the user does not exist yet.
        if (Settings.CreateApiUser)
        {
            // Užívateľ sa bude vytvárať – meno a heslo musia prejsť pravidlami databázy.
            var invalidUser = ApiUserService.ValidateUserName(Settings.ApiUsername);
            if (invalidUser != null)
            {
                MessageBox.Show(invalidUser, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var invalidPassword = ApiUserService.ValidatePassword(Settings.ApiPassword);
            if (invalidPassword != null)
            {
                MessageBox.Show(invalidPassword, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Detekcia môže ešte meniť inštalačný priečinok – pred jeho potvrdením
        // sa musí dokončiť.
        await EnsureDetectionCompletedAsync();

        if (!ConfirmInstallDirUsage())
        {
            return;
        }

        var httpsError = ValidateHttpsSettings();
        if (httpsError != null)
        {
            MessageBox.Show(httpsError, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Recipients are split, each validated, and written back joined in normalized form; an
        // empty list is refused.
        var recipients = MailRecipients.Split(Settings.SummaryMailRecipient);

        if (recipients.Count == 0)
        {
            MessageBox.Show(
                LocalizationManager.Instance["Error_SummaryMailRequired"],
                "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var invalid = recipients.Where(address => !IsValidEmail(address)).ToList();

        if (invalid.Count > 0)
        {
            MessageBox.Show(
                string.Format(LocalizationManager.Instance["Error_SummaryMailInvalid"], MailRecipients.Join(invalid)),
                "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Settings.SummaryMailRecipient = MailRecipients.Join(recipients);

        // Step 3 is entered by setting CurrentStep directly, since Next stops at step 2.
        IsInstalling = true;
        InstallCompleted = false;
        CurrentStep = 3;
        LogText = string.Empty;
        Progress = 0;

        try
        {
            // A fresh source for each run; CancelInstall cancels it, and the inner finally
            // disposes it.
            _installCts = new CancellationTokenSource();
            try
            {
                await _installer.InstallAsync(Settings, _installCts.Token);
                // Completion is set even when the installer collected errors; those then lead to
                // the support message.
                InstallCompleted = true;

                if (_installer.Errors.Count > 0)
                    ShowSupportRequired(LocalizationManager.Instance["Support_ContactMessage"],
                        string.Join("\n", _installer.Errors));
            }
            catch (OperationCanceledException)
            {
                LogText += "\n*** " + LocalizationManager.Instance["Install_Cancelled"] + " ***\n";
            }
            catch (Exception ex)
            {
                // A failure writes a marker into the log and shows the support dialog with the
                // exception message.
                LogText += $"\n*** {LocalizationManager.Instance["Install_Failed"]}: {ex.Message} ***\n";
                ShowSupportRequired(LocalizationManager.Instance["Support_ContactMessageFailed"], ex.Message);
            }
            finally
            {
                IsInstalling = false;
                _installCts?.Dispose();
                _installCts = null;
            }
        }
        catch (Exception ex)
        {
            LogText += $"\n*** {LocalizationManager.Instance["Install_Failed"]}: {ex.Message} ***\n";
        }
        finally
        {
            IsInstalling = false;
        }
    }

    /// <summary>Hlási obsluhe, čo má urobiť – prečo je to podstatné, aj kde sú údaje, ktoré support
    /// bude pýtať.</summary>
    private void ShowSupportRequired(string messageTemplate, string problems)
    {
        // The template receives the problems, the appsettings path, the log file path and the
        // portal URL as placeholders 0 to 3. The path falls back to
        // InstallDir\Api\appsettings.json when the installer reports none.
        var appsettingsPath = _installer.InstalledAppsettingsPath
                              ?? Path.Combine(Settings.InstallDir, "Api", "appsettings.json");

        var logFile = _installer.Logger.FilePath ?? LocalizationManager.Instance["Support_LogNotAvailable"];

        var message = string.Format(
            messageTemplate,
            problems,
            appsettingsPath,
            logFile,
            SupportInfo.CustomerPortalUrl);

        // The same text goes into the log view, so it stays visible after the dialog is closed.
        LogText += Environment.NewLine + message + Environment.NewLine;
        MessageBox.Show(message, LocalizationManager.Instance["Support_Title"], MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public bool IsBusy => IsInstalling;

    /// <summary>
    /// Cancellation is offered only while installing, and only while the installer reports that it
    /// can stop at this point.
    /// </summary>
    public bool CanCancelInstall => IsInstalling && _installer.CanCancel;

    public string CannotCancelMessage => LocalizationManager.Instance[_installer.CannotCancelKey];

    /// <summary>
    /// Returns false without cancelling when cancellation is not possible, so the caller can show
    /// CannotCancelMessage instead.
    /// </summary>
    public bool CancelInstall()
    {
        if (!CanCancelInstall)
            return false;

        _installCts?.Cancel();
        return true;
    }

    private void SelectPackageDirectory()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = LocalizationManager.Instance["Package_DialogTitle"],
            Multiselect = false
        };

        // The dialog opens in the current package folder when it exists.
        if (!string.IsNullOrWhiteSpace(Settings.PackageDirectory) && Directory.Exists(Settings.PackageDirectory))
            dialog.InitialDirectory = Settings.PackageDirectory;

        if (dialog.ShowDialog() != true)
            return;

        // Setting the folder raises PackageSourceStatus through OnSettingsPropertyChanged and
        // invalidates the checks.
        Settings.PackageDirectory = dialog.FolderName;
        _installer.Logger.Detail("Archívy pre inštaláciu: " + dialog.FolderName + " – " + PackageSourceStatus);
    }

    private void ImportAppsettings()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationManager.Instance["Import_DialogTitle"],
            Filter = LocalizationManager.Instance["Import_FileFilter"]
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A failed load leaves all fields untouched and only logs and shows the error.
        var result = AppsettingsImportService.Load(dialog.FileName);
        if (!result.Success || result.Settings is null)
        {
            _installer.Logger.Detail($"Import appsettings zlyhal ({dialog.FileName}): {result.Error}");
            MessageBox.Show(
                result.Error ?? LocalizationManager.Instance["Import_Failed"],
                "LORRILIO API",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The source path is remembered before the values are applied.
        Settings.ImportedAppsettingsPath = dialog.FileName;
        var (applied, skipped) = ApplyImportedSettings(result.Settings);

        _installer.Logger.Detail($"Import appsettings z '{dialog.FileName}': " +
                                 (applied.Count == 0 ? "nič použiteľné" : string.Join(", ", applied)));

        var report = string.Join(Environment.NewLine, applied);
        if (skipped.Count > 0)
            report += Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, skipped);

        // Nothing applied gives a warning; otherwise the dialog lists the applied fields and,
        // after a blank line, the skipped notes.
        MessageBox.Show(
            applied.Count == 0
                ? LocalizationManager.Instance["Import_NothingApplied"]
                : string.Format(LocalizationManager.Instance["Import_Applied"], dialog.FileName, report),
            "LORRILIO API",
            MessageBoxButton.OK,
            applied.Count == 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>Hlásenie o importe z appsettings: kam načítané hodnoty boli použité
    /// a ktoré sa do polí zadať nedali.</summary>
    private (List<string> Applied, List<string> Skipped) ApplyImportedSettings(
        AppsettingsImportService.ImportedSettings imported)
    {
        // Unlike detection, import overwrites operator values. Each value present in the file
        // replaces its field, except HTTPS, and it is not recorded as auto-filled.
        var applied = new List<string>();

        // Popisky polí končia dvojbodkou – v hlásení by sa zdvojila, preto
        // všetky riadky idú cez jeden formát.
        void Took(string labelKey) => applied.Add(ListEntry(Loc[labelKey]));
        var skipped = new List<string>();

        if (!string.IsNullOrEmpty(imported.ApiUsername))
        {
            Settings.ApiUsername = imported.ApiUsername!;
            Took("Label_ApiUsername");
        }

        if (!string.IsNullOrEmpty(imported.ApiPassword))
        {
            Settings.ApiPassword = imported.ApiPassword!;
            Took("Label_ApiPassword");
        }

        if (!string.IsNullOrEmpty(imported.DlPassword))
        {
            Settings.DLPassword = imported.DlPassword!;
            Took("Label_UpdateDbPassword");
        }

        if (!string.IsNullOrEmpty(imported.DataSource))
        {
            Settings.DataSource = imported.DataSource!;
            Took("Label_DataSource");
        }

        // Ports outside 1 to 65535 are ignored.
        if (imported.Port is > 0 and <= 65535)
        {
            Settings.Port = imported.Port!.Value;
            Took("Label_Port");
        }

        // Nastavenie HTTPS sa z importu nepreberá – obsluha ho musí zadať sama.
        if (imported.Https == true || !string.IsNullOrEmpty(imported.CertificatePfxPath)
            || !string.IsNullOrEmpty(imported.CertificateSubject))
        {
            skipped.Add(Loc["Import_SkippedHttps"]);
        }

        if (imported.MandantId.HasValue)
        {
            Settings.MandantId = imported.MandantId.Value;
            Took("Label_ApiMandant");
        }

        if (imported.UserId.HasValue)
        {
            Settings.UserId = imported.UserId.Value;
            Took("Label_ApiUser");
        }

        if (!string.IsNullOrEmpty(imported.SummaryMail))
        {
            Settings.SummaryMailRecipient = imported.SummaryMail!;
            Took("Label_SummaryMail");
        }

        // Proxy zo súboru sa zapne, pokiaľ v ňom nie je výslovne vypnutá.
        if (!string.IsNullOrEmpty(imported.ProxyUrl))
        {
            // Imported proxy values are not recorded as auto-filled, so a later detection keeps
            // them.
            SetProxy(imported.ProxyEnabled != false, imported.ProxyUrl, imported.ProxyUsername,
                     imported.ProxyPassword, detected: false);
            Took("Label_Proxy");
        }

        // The note about missing credentials is added only when all three secrets are absent from
        // the file.
        if (string.IsNullOrEmpty(imported.ApiUsername) && string.IsNullOrEmpty(imported.ApiPassword)
            && string.IsNullOrEmpty(imported.DlPassword))
            skipped.Add(Loc["Import_NoCredentialsInFile"]);

        return (applied, skipped);
    }

    /// <summary>
    /// Example: "API user: " becomes "•  API user". Trailing spaces, then a trailing colon, then
    /// spaces before it are removed.
    /// </summary>
    private static string ListEntry(string label) => "•  " + label.TrimEnd().TrimEnd(':').TrimEnd();

    private void OpenProxySettings()
    {
        // Modal. The window gets this view model, so its edits go straight to Settings and through
        // the usual invalidation.
        var window = new ProxyWindow(this) { Owner = System.Windows.Application.Current?.MainWindow };
        window.ShowDialog();
    }

    private void BrowseCertificatePfx()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationManager.Instance["Cert_SelectTitle"],
            Filter = LocalizationManager.Instance["Cert_PfxFilter"]
        };

        if (dialog.ShowDialog() == true)
        {
            // Only the path is stored; the PFX password and its existence are checked later by
            // ValidateHttpsSettings.
            Settings.CertificatePfxPath = dialog.FileName;
        }
    }

    private void SelectCertificateFromStore()
    {
        try
        {
            var allCerts = new X509Certificate2Collection();
            var certLocations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Both machine stores are merged. A thumbprint already seen in My is not added again
            // from WebHosting, and the dictionary records the store each certificate came from.
            foreach (var storeName in new[] { "My", "WebHosting" })
            {
                try
                {
                    // A store that cannot be opened is skipped, and the other store is still
                    // offered.
                    using var store = new X509Store(storeName, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    foreach (var cert in store.Certificates)
                    {
                        if (certLocations.TryAdd(cert.Thumbprint, storeName))
                            allCerts.Add(cert);
                    }
                }
                catch
                {
                    // Store nemusí byť dostupný pre aktuálnu identitu.
                }
            }

            var selected = X509Certificate2UI.SelectFromCollection(
                allCerts,
                "Select certificate",
                "Select certificate for Lorrilio API HTTPS endpoint.",
                X509SelectionFlag.SingleSelection);

            if (selected.Count > 0)
            {
                var cert = selected[0];
                // The recorded store is saved with the subject, and My is the fallback.
                Settings.CertificateStoreName = certLocations.TryGetValue(cert.Thumbprint, out var s) ? s : "My";
                Settings.CertificateStoreLocation = "LocalMachine";
                Settings.CertificateSubject = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
                // The chosen subject no longer counts as auto-filled.
                _autoFilled = _autoFilled with { CertificateSubject = null };
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Certificate selection failed: " + ex.Message,
                "LORRILIO API",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void CreateSelfSignedCertificate()
    {
        try
        {
            var subject = Settings.CertificateSubject?.Trim();
            // Example: CN=web01, O=Ops gives web01, a plain web01 stays as it is, and a blank
            // subject gives the machine name.
            var simpleName = string.IsNullOrWhiteSpace(subject)
                ? Environment.MachineName
                : subject.Contains("CN=", StringComparison.OrdinalIgnoreCase)
                    ? ExtractCommonName(subject)
                    : subject;
            // The certificate covers the chosen name, the machine name and localhost; the first
            // two may be the same name.
            var dnsNames = new[] { simpleName, Environment.MachineName, "localhost" };

            // The certificate is disposed at the end of the method; only store name, location and
            // subject are kept in Settings.
            using var cert = CertificateService.CreateAndInstallSelfSigned(simpleName, dnsNames, 5);

            Settings.CertificateStoreName = "My";
            Settings.CertificateStoreLocation = "LocalMachine";
            Settings.CertificateSubject = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);

            MessageBox.Show(
                string.Format(LocalizationManager.Instance["Cert_SelfSignedCreated"], cert.Subject, cert.Thumbprint),
                "LORRILIO API",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                string.Format(LocalizationManager.Instance["Cert_SelfSignedFailed"], ex.Message),
                "LORRILIO API",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private static string ExtractCommonName(string subject)
    {
        // Returns the first CN part, for example CN=web01 in CN=web01, O=Ops gives web01. Without
        // a CN part, the whole trimmed subject is returned.
        foreach (var part in subject.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim();
        }

        return subject.Trim();
    }

    /// <summary>Rozhodnutie pri zozname API užívateľov.</summary>
    private enum ApiUserDecision
    {
        /// <summary>Ostáva hodnota zo súboru – stav sa nepodarilo zistiť.</summary>
        LeaveAlone,

        /// <summary>Nastaví sa prvá hodnota zoznamu: neexistuje.</summary>
        Replace,

        /// <summary>Vráti sa do zoznamu a ostáva vybrané.</summary>
        PutBackOnList,

        /// <summary>Ponúkne obsluhe potvrdenie – nie je technický alebo je zablokovaný.</summary>
        Ask
    }

    /// <summary>Stav používateľa tam, kam ukazuje hodnota <c>user_id</c> v zisťovanom
    /// súbore. Exists aj použiteľnosť sa čítajú z tej istej databázy, z ktorej zoznam
    /// ponúkaných používateľov.</summary>
    private sealed record ApiUserState(bool Exists, string LoginName, bool IsTechnical, bool IsEnabled);

    /// <summary>Ak používateľ, ktorý sa hodnotou chce pustiť ako API používateľ, nie je
    /// medzi ponúkanými, obsluhu sa treba spýtať. Používateľ, ktorý v databáze vôbec
    /// neexistuje, sa bez pýtania nahradí prvým zo zoznamu.</summary>
    private async Task ResolveUserNotOfferedAsync(OracleConnection conn, long userId)
    {
        var user = await ReadUserAsync(conn, userId);

        // The switch handles the cases decided without a prompt; Ask falls through to the
        // confirmation dialog after it.
        switch (DecideApiUser(user, alreadyApproved: _approvedApiUserId == userId))
        {
            case ApiUserDecision.LeaveAlone:
                // Databázu sa nepodarilo prečítať – nesmieme zničiť existujúce nastavenie inštalácie.
                _installer.Logger.Detail($"Používateľa API {userId} sa nepodarilo overiť v databáze – hodnotu nemením.");
                return;

            case ApiUserDecision.Replace:
                // ApiUsers is sorted by descending id, so the first item is the highest offered
                // id. The caller only comes here with a non-empty list.
                _installer.Logger.Detail($"Používateľ API {userId} v databáze neexistuje – nastavujem {ApiUsers[0].LoginName}.");
                Settings.UserId = ApiUsers[0].UserId;
                return;

            case ApiUserDecision.PutBackOnList:
                // Accepted before, so the user is listed again and the selection can show it.
                ApiUsers.Add(new ApiUserItem { UserId = userId, LoginName = user!.LoginName });
                return;
        }

        // The reasons name why the user is missing from the list, joined with the localized word
        // for "and".
        var reasons = ApiUserReasons(user!);
        var prompt = string.Format(Loc["ApiUser_ConfirmUse"], user!.LoginName, userId,
                                   string.Join(Loc["ApiUser_Reason_And"], reasons));

        if (MessageBox.Show(prompt, "LORRILIO API",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            // Remembered so that reloading the list puts the user back without asking again.
            _approvedApiUserId = userId;
            ApiUsers.Add(new ApiUserItem { UserId = userId, LoginName = user.LoginName });
            _installer.Logger.Detail($"Obsluha potvrdila použitie používateľa API {user.LoginName} ({userId}): " + string.Join(", ", reasons));
            return;
        }

        // Declining selects the first offered user in place of the configured one.
        _installer.Logger.Detail($"Obsluha odmietla používateľa API {user.LoginName} ({userId}) – nastavujem {ApiUsers[0].LoginName}.");
        Settings.UserId = ApiUsers[0].UserId;
    }

    private static ApiUserDecision DecideApiUser(ApiUserState? user, bool alreadyApproved)
    {
        // Database not readable gives LeaveAlone, a missing user gives Replace, an existing user
        // accepted before gives PutBackOnList, and any other existing user gives Ask.
        return user is null
            ? ApiUserDecision.LeaveAlone
            : !user.Exists
                ? ApiUserDecision.Replace
                : alreadyApproved ? ApiUserDecision.PutBackOnList : ApiUserDecision.Ask;
    }

    /// <summary>
    /// A technical but disabled user gives only the disabled reason. When neither flag applies, the
    /// generic not-offered reason is used, so the list is never empty.
    /// </summary>
    private List<string> ApiUserReasons(ApiUserState user)
    {
        var reasons = new List<string>();

        if (!user.IsTechnical)
            reasons.Add(Loc["ApiUser_Reason_NotTechnical"]);

        if (!user.IsEnabled)
            reasons.Add(Loc["ApiUser_Reason_Disabled"]);

        if (reasons.Count == 0)
            reasons.Add(Loc["ApiUser_Reason_NotOffered"]);

        return reasons;
    }

    private async Task<ApiUserState?> ReadUserAsync(OracleConnection conn, long userId)
    {
        try
        {
            await using var cmd = conn.CreateCommand();
            // The parameter is bound by its name :UserId rather than by position.
            cmd.BindByName = true;
            cmd.CommandText =
                "select u.login_name\r\n      ,u.is_technical\r\n      ,dl.pkdlUser.IsEnabled(u.user_id) is_enabled\r\n" +
                "from dl.dl_user u\r\nwhere u.user_id = :UserId";
            cmd.Parameters.Add(new OracleParameter("UserId", OracleDbType.Int64) { Value = userId });

            await using var reader = await cmd.ExecuteReaderAsync();
            // No row means the user does not exist, which leads to Replace.
            if (!await reader.ReadAsync())
                return new ApiUserState(false, string.Empty, false, false);

            // Both flags count as true only when the column reads A, in any letter case.
            return new ApiUserState(
                true,
                Convert.ToString(reader["login_name"]) ?? string.Empty,
                string.Equals(Convert.ToString(reader["is_technical"]), "A", StringComparison.OrdinalIgnoreCase),
                string.Equals(Convert.ToString(reader["is_enabled"]), "A", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            // Any error returns null, which the caller treats as unknown and leaves the configured
            // value.
            _installer.Logger.Detail($"Používateľa API {userId} sa nepodarilo načítať: {ex.Message}");
            return null;
        }
    }

    private async Task LoadApiUsersAsync()
    {
        // A load already running is not started twice; a second call returns at once.
        if (IsApiUsersLoading)
            return;

        IsApiUsersLoading = true;
        try
        {
            // The list is cleared first, so a failed load leaves it empty. An empty list also
            // skips the not-offered resolution below, since there would be no replacement to
            // offer.
            ApiUsers.Clear();

            var connStr = Helper.BuildConnectionString("DL", Settings.DLPassword, Settings.DataSource);
            await using var conn = new OracleConnection(connStr);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            // Offers enabled users that are technical or have the single id named in the query,
            // highest id first.
            cmd.CommandText =
                "select u.user_id, u.login_name\r\n" +
                "from dl.dl_user u\r\n" +
                "where (u.is_technical = 'A' or u.user_id = 3)\r\n" +
                "  and dl.pkdlUser.IsEnabled(u.user_id) = 'A'\r\n" +
                "order by u.user_id desc";

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                ApiUsers.Add(new ApiUserItem
                {
                    UserId = Convert.ToInt64(reader["user_id"]),
                    LoginName = Convert.ToString(reader["login_name"]) ?? string.Empty
                });
            }

            // Zoznam ponúka len technických a povolených používateľov. Ak nastavený
            // používateľ medzi nimi nie je, rozhodne sa zvlášť, či sa ponechá, nahradí,
            // alebo sa obsluha spýta.
            if (ApiUsers.Count > 0 && ApiUsers.All(x => x.UserId != Settings.UserId))
                await ResolveUserNotOfferedAsync(conn, Settings.UserId);

            // Set only after a successful load and resolution. A failure leaves it false, so the
            // next entry to step 2 retries.
            _apiUsersLoaded = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                string.Format(Loc["Error_LoadApiUsersFailed"], ex.Message),
                "LORRILIO API",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsApiUsersLoading = false;
        }
    }

    private async Task LoadApiMandantsAsync()
    {
        // A load already running is not started twice.
        if (IsApiMandantsLoading)
            return;

        IsApiMandantsLoading = true;

        try
        {
            ApiMandants.Clear();

            var connStr = Helper.BuildConnectionString("DL", Settings.DLPassword, Settings.DataSource);
            await using var conn = new OracleConnection(connStr);
            await conn.OpenAsync();

            await using var cmd = conn.CreateCommand();
            // Only mandants valid today are listed, with a missing valid_from or valid_to treated
            // as open. The mandant whose ico equals the branch registration number sorts first,
            // the rest by id ascending.
            cmd.CommandText =
                "select s.mandant_id, f.nazov_firmy, f.ico\r\n" +
                "from dl.dl_setup s\r\n" +
                "join dl.dl_firma f on f.firma_id = s.mandant_id\r\n" +
                "where sysdate between Nvl(s.valid_from, sysdate - 1) and Nvl(s.valid_to, sysdate + 1)\r\n" +
                "order by case f.ico when :BranchRegNumber then 0 else s.mandant_id end asc";
            // Without a branch number the parameter is an empty string, which Oracle treats as
            // null, so no row is moved to the front.
            cmd.Parameters.Add(new OracleParameter("BranchRegNumber", Settings.BranchRegNumber ?? string.Empty));

            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                ApiMandants.Add(new ApiMandantItem
                {
                    MandantId = Convert.ToInt64(reader["mandant_id"]),
                    NazovFirmy = Convert.ToString(reader["nazov_firmy"]) ?? string.Empty,
                    Ico = Convert.ToString(reader["ico"]) ?? string.Empty
                });
            }
            // A mandant id missing from the list is replaced by the first entry, which is the
            // branch's own mandant when one matched.
            if (ApiMandants.All(x => x.MandantId != Settings.MandantId) && ApiMandants.Count > 0)
            {
                Settings.MandantId = ApiMandants[0].MandantId;
            }
            // Set only on success, so a failure is retried on the next entry to step 2.
            _apiMandantsLoaded = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                string.Format(Loc["Error_LoadApiMandantsFailed"], ex.Message),
                "LORRILIO API",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsApiMandantsLoading = false;
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name when no name is passed.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// A new command object is created each time the property is read. Only step 0 is validated
    /// here, in this order: DL password, API username, data source, folder/port/service name,
    /// proxy, folder confirmation, HTTPS.
    /// </summary>
    public ICommand NextCommand => new RelayCommand(() =>
    {
        if (!CanGoNext)
            return;

        if (CurrentStep == 0)
        {
            if (string.IsNullOrWhiteSpace(Settings.DLPassword))
            {
                MessageBox.Show(Loc["Error_DLPasswordRequired"], "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(Settings.ApiUsername))
            {
                MessageBox.Show(Loc["Error_ApiUsernameRequired"], "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(Settings.DataSource))
            {
                MessageBox.Show(Loc["Error_DataSourceRequired"], "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var portError = ValidateInstallDirAndPort();
            if (portError != null)
            {
                MessageBox.Show(portError, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Credentials typed into the proxy address are moved to their fields first. An enabled
            // proxy with an unparseable address opens the proxy dialog once, and Next stops if the
            // address is still invalid.
            NormalizeTypedProxy();
            if (Settings.UseProxy && !InstallerProxy.TryParseAddress(Settings.ProxyUrl, out _))
            {
                OpenProxySettings();
                if (!InstallerProxy.TryParseAddress(Settings.ProxyUrl, out _))
                {
                    MessageBox.Show(Loc["Error_ProxyUrlInvalid"], "LORRILIO API",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            if (!ConfirmInstallDirUsage())
            {
                return;
            }
            
            var httpsError = ValidateHttpsSettings();
            if (httpsError != null)
            {
                MessageBox.Show(httpsError, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Moving to step 1 starts the checks and moving to step 2 loads the lists, both through
        // the CurrentStep setter.
        CurrentStep++;
    }, null);

    public ICommand BackCommand => new RelayCommand(() =>
    {
        if (CanGoBack)
            CurrentStep--;
    }, null);

    public ICommand InstallCommand => new RelayCommand(async () =>
    {
        // The command awaits RunInstall; errors in the install itself are caught inside
        // RunInstall.
        await RunInstall();
    }, null);

    public ICommand ImportAppsettingsCommand => new RelayCommand(ImportAppsettings, null);

    public ICommand SelectPackageDirectoryCommand => new RelayCommand(SelectPackageDirectory, null);

    public ICommand OpenProxySettingsCommand => new RelayCommand(OpenProxySettings, null);

    public ICommand BrowseCertificatePfxCommand => new RelayCommand(BrowseCertificatePfx, null);

    public ICommand SelectCertificateFromStoreCommand => new RelayCommand(SelectCertificateFromStore, null);

    public ICommand CreateSelfSignedCertificateCommand => new RelayCommand(CreateSelfSignedCertificate, null);

    /// <summary>
    /// Settings whose change makes a passed check outdated; names are compared exactly.
    /// </summary>
    private static readonly HashSet<string> CheckedInputs = new(StringComparer.Ordinal)
    {
        nameof(InstallSettings.Port),
        nameof(InstallSettings.DataSource),
        nameof(InstallSettings.DLPassword),
        nameof(InstallSettings.ApiUsername),
        nameof(InstallSettings.ApiPassword),
        nameof(InstallSettings.InstallDir),
        nameof(InstallSettings.PackageDirectory),
        nameof(InstallSettings.ServiceName),
        nameof(InstallSettings.UseProxy),
        nameof(InstallSettings.ProxyUrl),
        nameof(InstallSettings.ProxyUsername),
        nameof(InstallSettings.ProxyPassword),
    };

    /// <summary>
    /// Settings that make up the database connection used by the user and mandant lists.
    /// </summary>
    private static readonly HashSet<string> DatabaseInputs = new(StringComparer.Ordinal)
    {
        nameof(InstallSettings.DataSource),
        nameof(InstallSettings.DLPassword),
    };

    private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // One change may fall into several groups; for example, DataSource both invalidates the
        // checks and reloads the database lists, and Port both schedules detection and invalidates
        // the checks.
        if (e.PropertyName == nameof(InstallSettings.Port))
            ScheduleDetection();

        if (e.PropertyName == nameof(InstallSettings.PackageDirectory))
            OnPropertyChanged(nameof(PackageSourceStatus));

        if (e.PropertyName is not null && CheckedInputs.Contains(e.PropertyName))
            InvalidateChecks();

        if (e.PropertyName is not null && DatabaseInputs.Contains(e.PropertyName))
            InvalidateDatabaseLists();
    }

    private void InvalidateDatabaseLists()
    {
        // The approved user is forgotten as well, since it belonged to the previous database.
        _apiUsersLoaded = false;
        _apiMandantsLoaded = false;
        _approvedApiUserId = null;

        // The lists reload at once only while step 2 is shown and nothing is installing. Otherwise
        // the cleared flags make the next entry to step 2 reload them.
        if (CurrentStep != 2 || IsInstalling)
            return;

        _ = LoadApiUsersAsync();
        _ = LoadApiMandantsAsync();
    }

    /// <summary>Zmena v ktoromkoľvek z týchto polí vníma API ako inú inštaláciu –
    /// výsledok kontroly, bežiaci aj čerstvý, je s tým neplatný.</summary>
    private void InvalidateChecks()
    {
        // Next is disabled at once, even before any new run starts.
        LicenseCheckPassed = false;

        // A running check is not interrupted; it is marked stale and restarts itself from its
        // finally block.
        if (IsLicenseChecking)
        {
            _checksInvalidatedWhileRunning = true;
            return;
        }

        // Outside step 1 the new run waits until the operator enters step 1 again.
        if (CurrentStep == 1)
            _ = RunLicenseCheckAsync();
    }

    private void ScheduleDetection()
    {
        // The new source is stored before the old one is cancelled, so _detectCts always refers to
        // the newest detection. The old source is disposed right after cancelling.
        var previous = _detectCts;
        var current = new CancellationTokenSource();
        _detectCts = current;
        previous?.Cancel();
        previous?.Dispose();
        _ = DebouncedDetectAsync(current.Token);
    }

    private async Task DebouncedDetectAsync(CancellationToken ct)
    {
        try
        {
            // Waits 600 ms, so a port typed digit by digit is detected once; typing 5001 detects
            // 5001 rather than 5, 50 and 500.
            await Task.Delay(600, ct);
            await DetectInstallationsAsync(Settings.Port, ct);
        }
        catch (OperationCanceledException)
        {
            // Novšia zmena portu túto detekciu nahradila.
        }
    }

    /// <summary>
    /// Cancels a pending debounced detection and runs one now for the current port without a token,
    /// so callers continue only after the fields are filled.
    /// </summary>
    private async Task EnsureDetectionCompletedAsync()
    {
        var pending = _detectCts;
        _detectCts = null;
        pending?.Cancel();
        pending?.Dispose();
        await DetectInstallationsAsync(Settings.Port, CancellationToken.None);
    }

    private async Task DetectInstallationsAsync(int port, CancellationToken ct)
    {
        // Ports outside 1 to 65535 are not detected at all, and the previous detection's values
        // stay.
        if (port is < 1 or > 65535)
            return;

        // The five lookups run one after another on the thread pool. The token only prevents
        // starting the next one once cancelled, which throws OperationCanceledException.
        var iis = await Task.Run(() => IisDetectionService.FindInstallationByPort(port), ct);
        var service = await Task.Run(() => WindowsServiceDetectionService.FindByPort(port), ct);
        var serviceName = await Task.Run(() => WindowsServiceDetectionService.ResolveServiceName(port), ct);
        var allIis = await Task.Run(IisDetectionService.FindAllLorrilioApiInstallations, ct);
        var allServices = await Task.Run(WindowsServiceDetectionService.FindAllInstallations, ct);

        // Results of a cancelled run, or for a port that has changed meanwhile, are discarded
        // without touching Settings.
        if (ct.IsCancellationRequested || port != Settings.Port)
            return;

        // Order matters: IIS values are applied before service values, then the list is rebuilt,
        // then the proxy, which reads both appsettings paths.
        ApplyIisDetection(port, iis);
        ApplyServiceDetection(port, service, serviceName);
        RefreshExistingInstallations(allIis, allServices, port);
        await ApplyProxyAsync(port, service?.AppsettingsPath, iis?.AppsettingsPath, ct);
    }

    private void RefreshExistingInstallations(
        IReadOnlyList<IisDetectionService.IisInstallation> iisInstallations,
        IReadOnlyList<WindowsServiceDetectionService.Installation> serviceInstallations,
        int port)
    {
        // The flag suppresses the confirmation dialog for selection changes while the list is
        // rebuilt, including the binding's write-back.
        _applyingExistingInstallation = true;
        try
        {
            ExistingInstallations.Clear();

            foreach (var iis in iisInstallations)
            {
                ExistingInstallations.Add(new ExistingInstallationItem
                {
                    Kind = ExistingInstallationItem.InstallationKind.Iis,
                    Port = iis.Port,
                    SiteName = iis.SiteName,
                    AppPath = iis.AppPath,
                    InstallDir = iis.PhysicalPath
                });
            }

            // Services without a known port are not listed, though the log line below counts them.
            foreach (var service in serviceInstallations.Where(x => x.Port.HasValue))
            {
                ExistingInstallations.Add(new ExistingInstallationItem
                {
                    Kind = ExistingInstallationItem.InstallationKind.WindowsService,
                    Port = service.Port!.Value,
                    ServiceName = service.ServiceName,
                    InstallDir = service.InstallDir
                });
            }

            // The item on the current port, if any, is preselected without asking; the field is
            // set directly, and the rebuilt items are new objects.
            _selectedExistingInstallation = ExistingInstallations.FirstOrDefault(x => x.Port == port);
            OnPropertyChanged(nameof(SelectedExistingInstallation));
            OnPropertyChanged(nameof(HasExistingInstallations));

            _installer.Logger.Detail($"Nájdené existujúce inštalácie: IIS {iisInstallations.Count}, služby {serviceInstallations.Count}");
            foreach (var item in ExistingInstallations)
                _installer.Logger.Detail("  " + item.DisplayName + " – " + item.Location);
        }
        finally
        {
            _applyingExistingInstallation = false;
        }
    }

    public bool ApiUserMissing
    {
        get => _apiUserMissing;
        private set { _apiUserMissing = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Adds a pending row, asks the user service, and updates the row. A return of false stops
    /// RunLicenseCheckAsync before the license check.
    /// </summary>
    private async Task<bool> CheckApiUserAsync()
    {
        var item = new UrlCheckItem
        {
            Name = Loc["Check_ApiUser"],
            Url = string.Empty,
            IsAvailable = false,
            StatusText = Loc["Check_ApiUserChecking"]
        };
        UrlCheckResults.Add(item);

        var state = await ApiUserService.CheckAsync(Settings, CancellationToken.None);

        _installer.Logger.Detail(
            $"API užívateľ '{Settings.ApiUsername}': zistené={state.Determined}, existuje={state.Exists}, " +
            $"pripojenie={state.CanConnect}" + (state.Error is null ? string.Empty : ", chyba: " + state.Error));

        // An undetermined state stops the run; the row, the log and a dialog show the reason.
        if (!state.Determined)
        {
            item.StatusText = string.Format(Loc["Check_ApiUserNotVerified"], Settings.ApiUsername, state.Error ?? string.Empty);
            OnPropertyChanged(nameof(UrlCheckResults));
            _installer.Logger.Error($"API užívateľ '{Settings.ApiUsername}': {item.StatusText}");
            MessageBox.Show(item.StatusText, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // A missing user does not stop the run. CreateApiUser is set so that the installation
        // creates the user, and the row becomes a warning.
        ApiUserMissing = !state.Exists;
        Settings.CreateApiUser = !state.Exists;

        var canInstall = true;
        if (!state.Exists)
        {
            item.IsWarning = true;
            item.StatusText = string.Format(Loc["Check_ApiUserMissing"], Settings.ApiUsername);
        }
        else if (!state.CanConnect)
        {
            // An empty error selects the message without a connection error; otherwise the error
            // is shown. In both cases installation is blocked.
            item.StatusText = string.IsNullOrEmpty(state.Error)
                ? string.Format(Loc["Check_ApiUserNoPassword"], Settings.ApiUsername)
                : string.Format(Loc["Check_ApiUserCannotConnect"], Settings.ApiUsername, state.Error);
            canInstall = false;
        }
        else
        {
            item.IsAvailable = true;
            item.StatusText = string.Format(Loc["Check_ApiUserOk"], Settings.ApiUsername);
        }

        OnPropertyChanged(nameof(UrlCheckResults));

        if (!canInstall)
        {
            _installer.Logger.Error($"API užívateľ '{Settings.ApiUsername}': {item.StatusText}");
            MessageBox.Show(item.StatusText, "LORRILIO API", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The roles are checked only when installation can go on; that check never returns a
        // block.
        await CheckApiRolesAsync();
        return true;
    }

    /// <summary>Oznámi obsluhe, keď API užívateľovi nemožno prideliť potrebné role alebo keď
    /// užívateľa nemožno vytvoriť. Ostáva to len oznámenie, nie zákaz: obsluha môže
    /// používateľovi práva udeliť.</summary>
    private async Task CheckApiRolesAsync()
    {
        var item = new UrlCheckItem
        {
            Name = Loc["Check_ApiRoles"],
            Url = string.Empty,
            IsAvailable = false,
            StatusText = Loc["Check_ApiRolesChecking"]
        };
        UrlCheckResults.Add(item);

        // The row is added first and updated in place, like the other check rows.
        var state = await ApiUserService.CheckRolesGrantableAsync(Settings, CancellationToken.None);

        _installer.Logger.Detail(
            $"Role pre '{Settings.ApiUsername}': zistené={state.Determined}, " +
            $"nepridelitelné={(state.NotGrantable.Count == 0 ? "žiadne" : string.Join(", ", state.NotGrantable))}, " +
            $"môže vytvoriť užívateľa={state.CanCreateUser}" + (state.Error is null ? string.Empty : ", chyba: " + state.Error));

        // Roles that could not be determined become a warning row and do not stop the run.
        if (!state.Determined)
        {
            item.IsWarning = true;
            item.StatusText = string.Format(Loc["Check_ApiRolesNotVerified"], state.Error ?? string.Empty);
            OnPropertyChanged(nameof(UrlCheckResults));
            return;
        }

        var parts = new List<string>();

        if (!state.AllGrantable)
            parts.Add(string.Format(Loc["Check_ApiRolesMissing"],
                string.Join(", ", state.NotGrantable), Settings.ApiUsername));

        // The right to create a user matters only when the user is to be created.
        if (Settings.CreateApiUser && !state.CanCreateUser)
            parts.Add(string.Format(Loc["Check_ApiRolesNoCreateUser"], Settings.ApiUsername));

        if (parts.Count == 0)
        {
            item.IsAvailable = true;
            item.StatusText = Loc["Check_ApiRolesOk"];
        }
        else
        {
            item.IsWarning = true;
            item.StatusText = string.Join(" ", parts);
            _installer.Logger.Detail($"Role pre '{Settings.ApiUsername}': {item.StatusText}");
        }

        OnPropertyChanged(nameof(UrlCheckResults));
    }

    /// <summary>
    /// Plain HTTP needs nothing. HTTPS needs either a PFX with an existing file and a password, or
    /// a store certificate with a subject, checked in that order. HTTPS with neither source chosen
    /// is an error.
    /// </summary>
    private string? ValidateHttpsSettings()
    {
        if (!Settings.Https)
        {
            return null;
        }

        if (Settings.UsePfxCertificate)
        {
            if (string.IsNullOrWhiteSpace(Settings.CertificatePfxPath))
            {
                return Loc["Error_HttpsPfxRequired"];
            }

            if (!File.Exists(Settings.CertificatePfxPath))
            {
                return Loc["Error_HttpsPfxFileNotFound"];
            }

            if (string.IsNullOrWhiteSpace(Settings.CertificatePfxPassword))
            {
                return Loc["Error_HttpsPfxPasswordRequired"];
            }

            return null;
        }

        if (Settings.UseCertificateStore)
        {
            if (string.IsNullOrWhiteSpace(Settings.CertificateSubject))
            {
                return Loc["Error_HttpsStoreCertificateRequired"];
            }

            return null;
        }

        return Loc["Error_HttpsCertificateRequired"];
    }

    /// <summary>Hodnota musí byť platná e-mailová adresa.</summary>
    private static bool IsValidEmail(string value)
    {
        // Blank values are invalid. Otherwise MailAddress parses the trimmed value, and any
        // exception from it means invalid.
        if (string.IsNullOrWhiteSpace(value))
            return false;

        try
        {
            _ = new System.Net.Mail.MailAddress(value.Trim());
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Ak inštalačný priečinok nie je prázdny, obsluha musí potvrdiť
    /// preinštalovanie – inak sa navrhne voľný priečinok.</summary>
    private bool ConfirmInstallDirUsage()
    {
        // Returns true when installation may use the folder. Nothing is asked for a blank or
        // unresolvable path; a warning is shown and false is returned.
        if (string.IsNullOrWhiteSpace(Settings.InstallDir))
        {
            MessageBox.Show(Loc["Error_InstallDirRequired"], "LORRILIO API",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        string full;
        try
        {
            full = Path.GetFullPath(Settings.InstallDir);
        }
        catch (Exception)
        {
            MessageBox.Show(Loc["Error_InstallDirInvalid"], "LORRILIO API",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // A folder that cannot be listed counts as non-empty and therefore leads to the question
        // below.
        if (!IsNonEmptyDirectory(full))
        {
            // Prázdny alebo neexistujúci priečinok – čerstvá inštalácia.
            Settings.IsReinstall = false;
            _confirmedInstallDir = null;
            return true;
        }

        // A folder confirmed before skips the question, so Next and then Install ask only once for
        // the same path.
        if (_confirmedInstallDir != null &&
            string.Equals(_confirmedInstallDir, full, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Cudzie súbory v priečinku sa obsluhe vymenujú.
        var foreign = InstallDirectoryLayout.Foreign(full);
        // Foreign entries change the wording and the icon; the choices stay Yes, No and Cancel.
        var question = MessageBox.Show(
            foreign is { Count: > 0 }
                ? string.Format(Loc["Question_InstallDirForeign"], full, string.Join(", ", foreign))
                : string.Format(Loc["Question_InstallDirNotEmpty"], full),
            "LORRILIO API",
            MessageBoxButton.YesNoCancel,
            foreign is { Count: > 0 } ? MessageBoxImage.Warning : MessageBoxImage.Question);

        switch (question)
        {
            // Yes marks the run as a reinstall and remembers the folder as confirmed.
            case MessageBoxResult.Yes:
                Settings.IsReinstall = true;
                _confirmedInstallDir = full;
                return true;

            // The suggestion uses the current drive and port, and returning false makes the
            // current Next or Install stop so the operator sees the new path first.
            case MessageBoxResult.No:
                // Navrhne sa voľný priečinok; obsluha ho potvrdí ďalším pokusom.
                Settings.IsReinstall = false;
                _confirmedInstallDir = null;
                
                var newDir = FindFreeInstallDir(Path.Combine(CurrentDriveRoot(), InstallDirUnderDrive), Settings.Port);
                SetAutoFilledInstallDir(newDir);

                MessageBox.Show(
                    string.Format(Loc["Info_AnotherApiChooseDir"], newDir),
                    "LORRILIO API",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return false;

            // Cancel, or closing the dialog, changes nothing and stops.
            default:
                return false;
        }
    }
    
    private string? ValidateInstallDirAndPort()
    {
        // Returns the first problem found: folder layout, port range, service name against the
        // names to be removed, then the package folder, but only when local packages are chosen.
        // Null means valid.
        var dirError = InstallDirectoryLayout.WhyNotAnInstallDir(Settings.InstallDir);
        if (dirError is not null)
            return dirError;

        if (Settings.Port is < 1 or > 65535)
        {
            return Loc["Error_PortInvalid"];
        }

        var serviceNameError = WindowsServiceDetectionService.ValidateServiceName(
            Settings.ServiceName, Settings.ServiceNamesToRemove);
        if (serviceNameError is not null)
            return serviceNameError;

        if (!LocalPackages.Chosen(Settings))
            return null;

        return LocalPackages.Find(Settings.PackageDirectory).Problem;

    }
}
