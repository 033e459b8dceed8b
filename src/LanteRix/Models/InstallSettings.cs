/*
 * A bindable settings model for an installer that collects API and download credentials, the data
 * source, proxy, install location, service name and port, the HTTPS certificate choice, what
 * detection found, and licence and agent options. Each backed property assigns its value through
 * Set, which raises PropertyChanged only when the stored value changes. Setters of inputs also
 * announce the read-only properties derived from them, so bound views refresh those properties
 * too. Auto-properties such as IsReinstall and the detection results raise no notification, so a
 * view will not see a later change to them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using LanteRix;
using LanteRix.Services;
namespace LanteRix.Models;

public class InstallSettings : INotifyPropertyChanged
{
    public const string BaseApplicationName = "LorrilioApi";

    private string _apiUsername = "LorrilioAPI";
    public string ApiUsername
    {
        get => _apiUsername;
        set
        {
            // A null value is stored as an empty string, and surrounding whitespace is removed.
            var normalized = (value ?? string.Empty).Trim();

            // If the stored name is "admin" and the user types "admin ", Set sees no change and
            // raises nothing. The extra notification makes a bound text box read back the trimmed
            // value. When Set returns true it has already raised the event.
            if (!Set(ref _apiUsername, normalized) &&
                !string.Equals(normalized, value, System.StringComparison.Ordinal))
                OnPropertyChanged(nameof(ApiUsername));
        }
    }

    private string _apiPassword = string.Empty;
    public string ApiPassword
    {
        get => _apiPassword;
        set => Set(ref _apiPassword, value);
    }

    private string _dlPassword = string.Empty;
    public string DLPassword
    {
        get => _dlPassword;
        set => Set(ref _dlPassword, value);
    }

    private string _dataSource = string.Empty;
    public string DataSource
    {
        get => _dataSource;
        set => Set(ref _dataSource, value);
    }

    private bool _useProxy;

    public bool UseProxy
    {
        get => _useProxy;
        set
        {
            // ProxyFieldsEnabled only mirrors UseProxy, so it is announced only on a real change.
            if (Set(ref _useProxy, value))
                OnPropertyChanged(nameof(ProxyFieldsEnabled));
        }
    }

    private string _proxyUrl = string.Empty;

    public string ProxyUrl
    {
        get => _proxyUrl;
        // Proxy URL and user name are trimmed, and null becomes an empty string. The password is
        // stored exactly as given.
        set => Set(ref _proxyUrl, value?.Trim() ?? string.Empty);
    }

    private string _proxyUsername = string.Empty;

    public string ProxyUsername
    {
        get => _proxyUsername;
        set => Set(ref _proxyUsername, value?.Trim() ?? string.Empty);
    }

    private string _proxyPassword = string.Empty;

    public string ProxyPassword
    {
        get => _proxyPassword;
        set => Set(ref _proxyPassword, value);
    }

    public bool ProxyFieldsEnabled => UseProxy;

    private string _installDir = @"C:\Lorrilio\LorrilioAPI";
    public string InstallDir
    {
        get => _installDir;
        set => Set(ref _installDir, value);
    }

    /// <summary>
    /// This reads the constant declared on the next line. That is valid because a const is fixed at
    /// compile time.
    /// </summary>
    private string _serviceName = BaseServiceName;
    public const string BaseServiceName = "SyvafenLorrilioAPI";

    public string ServiceName
    {
        get => _serviceName;
        set
        {
            // IsAdditionalInstance and both derived names depend on ServiceName, so all three are
            // announced after a real change.
            if (Set(ref _serviceName, value?.Trim() ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsAdditionalInstance));
                OnPropertyChanged(nameof(ServiceDisplayName));
                OnPropertyChanged(nameof(ApplicationName));
            }
        }
    }

    private string _packageDirectory = string.Empty;

    public string PackageDirectory
    {
        get => _packageDirectory;
        // Whitespace is trimmed before the quotes are stripped. A pasted `"C:\pkg" ` becomes
        // `C:\pkg`, but `" C:\pkg "` keeps its inner spaces.
        set => Set(ref _packageDirectory, value?.Trim().Trim('"') ?? string.Empty);
    }

    private int _port = 8888;

    public int Port
    {
        get => _port;
        set
        {
            // Port feeds only the two names. IsAdditionalInstance does not depend on Port, so it
            // is not announced here.
            if (Set(ref _port, value))
            {
                OnPropertyChanged(nameof(ServiceDisplayName));
                OnPropertyChanged(nameof(ApplicationName));
            }
        }
    }

    /// <summary>
    /// The comparison ignores case. Any other name, including an empty one, counts as an additional
    /// instance.
    /// </summary>
    public bool IsAdditionalInstance =>
        !string.Equals(ServiceName, BaseServiceName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// For example, a non-base ServiceName with Port 9000 adds "(9000)" to the display name, and
    /// ApplicationName becomes BaseApplicationName followed by "_9000".
    /// </summary>
    public string ServiceDisplayName => IsAdditionalInstance
        ? $"Syvafen LORRILIO API Service ({Port})"
        : "Syvafen LORRILIO API Service";

    public string ApplicationName => IsAdditionalInstance
        ? $"{BaseApplicationName}_{Port}"
        : BaseApplicationName;

    public bool IsReinstall { get; set; }

    public bool CreateApiUser { get; set; }

    // ---------------------------------------------------------------------------
    // HTTPS / certificate.
    // ---------------------------------------------------------------------------

    private bool _https;
    public bool Https
    {
        get => _https;

        set
        {
            // IsHttp and IsHttps are both views of this single flag, so all four derived
            // properties are announced together.
            if (Set(ref _https, value))
            {
                OnPropertyChanged(nameof(IsHttp));
                OnPropertyChanged(nameof(IsHttps));
                OnPropertyChanged(nameof(IsHttpsWithPfx));
                OnPropertyChanged(nameof(IsHttpsWithStore));
            }
        } 
    }

    /// <summary>
    /// This works like a radio-button pair. Setting true switches Https, and setting false is
    /// ignored, so unchecking one option never changes the state on its own.
    /// </summary>
    public bool IsHttp
    {
        get => !Https;

        set
        { 
            if (value)
                Https = false;
        }
    }

    public bool IsHttps
    {
        get => Https;

        set
        {
            if (value)
                Https = true;
        }
    }

    private bool _usePfxCertificate = true;
    public bool UsePfxCertificate
    {
        get => _usePfxCertificate;

        set
        {
            // UseCertificateStore is the inverse view of this flag, and both combined HTTPS flags
            // depend on it.
            if (Set(ref _usePfxCertificate, value))
            {
                OnPropertyChanged(nameof(UseCertificateStore));
                OnPropertyChanged(nameof(IsHttpsWithPfx));
                OnPropertyChanged(nameof(IsHttpsWithStore));
            }
        }
    }

    /// <summary>
    /// This has the same radio-button behaviour as IsHttp: only a true value acts.
    /// </summary>
    public bool UseCertificateStore
    {
        get => !UsePfxCertificate;

        set
        {
            if (value)
                UsePfxCertificate = false;
        }
    }

    /// <summary>
    /// Both combined flags are false under plain HTTP, whatever the certificate choice is.
    /// </summary>
    public bool IsHttpsWithPfx => Https && UsePfxCertificate;
    public bool IsHttpsWithStore => Https && UseCertificateStore;

    private string _certificatePfxPath = string.Empty;
    public string CertificatePfxPath
    {
        get => _certificatePfxPath;
        set => Set(ref _certificatePfxPath, value);
    }

    private string _certificatePfxPassword = string.Empty;
    public string CertificatePfxPassword
    {
        get => _certificatePfxPassword;
        set => Set(ref _certificatePfxPassword, value);
    }

    /// <summary>
    /// The store name and location are kept as plain text and are not checked here.
    /// </summary>
    private string _certificateStoreName = "My";
    public string CertificateStoreName
    {
        get => _certificateStoreName;
        set => Set(ref _certificateStoreName, value);
    }

    private string _certificateStoreLocation = "LocalMachine";
    public string CertificateStoreLocation
    {
        get => _certificateStoreLocation;
        set => Set(ref _certificateStoreLocation, value);
    }

    private string _certificateSubject = string.Empty;
    public string CertificateSubject
    {
        get => _certificateSubject;
        set => Set(ref _certificateSubject, value);
    }

    // ---------------------------------------------------------------------------
    // IIS detection.
    // ---------------------------------------------------------------------------

    public LanteRix.Services.IisDetectionService.IisInstallation? IisInstallation { get; set; }

    /// <summary>
    /// This is false when no installation has been assigned. The two path properties are null in
    /// that case.
    /// </summary>
    public bool IisInstallationFound => IisInstallation?.IsLorrilioApi == true;
    public string? IisAppsettingsPath => IisInstallation?.AppsettingsPath;
    public string? IisPhysicalPath => IisInstallation?.PhysicalPath;
    public string? IisAppsettingsBackupPath { get; set; }
    public string? ImportedAppsettingsPath { get; set; }

    // ---------------------------------------------------------------------------
    // Existing service detection.
    // ---------------------------------------------------------------------------

    public bool ServiceInstallationFound { get; set; }
    public string? ServiceInstallDir { get; set; }
    public string? ServiceAppsettingsPath { get; set; }
    public string? ExistingServiceName { get; set; }

    /// <summary>
    /// The getter is lazy, so each enumeration reads the current values. ServiceName is always
    /// yielded first, even when empty. ExistingServiceName follows only if it is non-blank and
    /// differs ignoring case. For example, "Svc" with an existing "svc" yields just "Svc".
    /// </summary>
    public IEnumerable<string> ServiceNamesToRemove
    {
        get
        {
            yield return ServiceName;

            if (!string.IsNullOrWhiteSpace(ExistingServiceName) &&
                !string.Equals(ExistingServiceName, ServiceName, StringComparison.OrdinalIgnoreCase))
            {
                yield return ExistingServiceName;
            }
        }
    }

    /// <summary>
    /// These licence values are plain auto-properties and raise no change notification.
    /// </summary>
    public bool LicenseChecked { get; set; }
    public bool LicenseValid { get; set; }
    public string? BranchRegNumber { get; set; }

    private string _customerId = string.Empty;
    public string CustomerId
    {
        get => _customerId;
        set => Set(ref _customerId, value);
    }
    /// <summary>
    /// Metrics are on by default.
    /// </summary>
    private bool _enableMetrics = true;
    public bool EnableMetrics
    {
        get => _enableMetrics;
        set => Set(ref _enableMetrics, value);
    }

    // Predvolene vypnutý.
    private bool _enableServerAgent;
    public bool EnableServerAgent
    {
        get => _enableServerAgent;
        set => Set(ref _enableServerAgent, value);
    }

    private string _serverAgentApiKey = string.Empty;
    public string ServerAgentApiKey
    {
        get => _serverAgentApiKey;
        set => Set(ref _serverAgentApiKey, value);
    }

    private string _serverAgentUrls = string.Empty;
    public string ServerAgentUrls
    {
        get => _serverAgentUrls;
        set => Set(ref _serverAgentUrls, value);
    }

    private bool _serverAgentDetected;
    public bool ServerAgentDetected
    {
        get => _serverAgentDetected;
        set => Set(ref _serverAgentDetected, value);
    }

    private long _mandantId;
    public long MandantId
    {
        get => _mandantId;
        set => Set(ref _mandantId, value);
    }

    private long _userId;
    public long UserId
    {
        get => _userId;
        set => Set(ref _userId, value);
    }

    private string _summaryMailRecipient = string.Empty;

    public string SummaryMailRecipient
    {
        get => _summaryMailRecipient;
        set => Set(ref _summaryMailRecipient, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The static Equals handles null on either side. For value types it boxes both arguments and
    /// compares them by value. The field is assigned before the event is raised, so handlers read
    /// the new value. CallerMemberName supplies the calling property's name. The return value tells
    /// callers whether to announce dependent properties.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value))
            return false;

        field = value;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        return true;
    }

    /// <summary>
    /// Derived properties have no setter, so setters pass their names explicitly with nameof.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
