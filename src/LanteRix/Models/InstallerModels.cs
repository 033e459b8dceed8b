using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using LanteRix.Resources;

namespace LanteRix.Models;

public class ApiMandantItem
{
    public long MandantId { get; set; }
    public string NazovFirmy { get; set; } = string.Empty;
    public string Ico { get; set; } = string.Empty;

    public string DisplayName => $"{MandantId} - {NazovFirmy} ({Ico})";
}

public class ApiUserItem
{
    public long UserId { get; set; }
    public string LoginName { get; set; } = string.Empty;
    public string DisplayName => $"{UserId} - {LoginName}";
}

/// <summary>
/// Verzia inštalácie API v AltevoHub (tabuľka VersionIstallApi).
/// Používame ju na zistenie aktuálne nainštalovaných závislostí pre konkrétny build.
/// </summary>
public class AltevoHubVersion
{
    public int Id { get; set; }
    public string? System { get; set; }
    public string? Module { get; set; }
    public string? VersionNumber { get; set; }
    public DateTime ReleaseDate { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// Zodpovedá štruktúre GetItemsResponse z AltevoHub endpointu GetData.
/// </summary>
public class AltevoHubDataResult<T>
{
    public IList<T>? Result { get; set; }
}

/// <summary>
/// Závislosti konkrétnej verzie inštalácie API v AltevoHub (tabuľka VersionIstallApiDependencies).
/// VersionId odkazuje na záznam v tabuľke Version, DependencyVersionId na záznam v VersioIstallApi (API build).
/// </summary>
public class AltevoHubVersionDependency
{
    public int Id { get; set; }
    public int VersionId { get; set; }
    public int DependencyVersionId { get; set; }
}

/// <summary>
/// Definícia metriky v AltevoHub (GetMetricsDefinition).
/// </summary>
public class MetricDefinition
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// Výsledok merania (metriky) serveru.
/// </summary>
public class MetricResult
{
    public string? CustomerId { get; set; }
    public string? MetricCode { get; set; }
    public object? Value { get; set; }
    public DateTime? Timestamp { get; set; }
}
public class GetAvailableVersionsParameter
{
    public string InstallationCode { get; set; }
    public IList<CurrentVersion>? CurrentVersions { get; set; }
    public bool IncludeNonPublished { get; set; }
}

public class CurrentVersion
{
    public string? System { get; set; }
    public string? Module { get; set; }
    public string? VersionNumber { get; set; }
    public DateTime? Installed { get; set; }

    public override string ToString()
    {
        return $"System: {System}, Module: {Module}, VersionNumber: {VersionNumber}, Installed: {Installed}";
    }
}

/// <summary>
/// Wraps a <see cref="DriveInfo"/> with a friendly label for the drive picker UI.
/// </summary>
public sealed class DriveOption
{
    public required string Root { get; init; }
    public required string Display { get; init; }

    public static DriveOption FromDriveInfo(DriveInfo drive)
    {
        string? label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? null : drive.VolumeLabel;
        string freeSpace = FormatSize(drive.AvailableFreeSpace);

        return new DriveOption
        {
            Root = drive.RootDirectory.FullName,
            Display = label is null
                ? Format("Drive_Display", drive.Name, freeSpace)
                : Format("Drive_DisplayWithLabel", drive.Name, label, freeSpace)
        };
    }

    private static string Format(string key, params object?[] arguments)
    {
        string format = LocalizationManager.Instance[key];
        try
        {
            return string.Format(CultureInfo.CurrentCulture, format, arguments);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    public static DriveOption FromRoot(string root)
        => new() { Root = root, Display = root };

    private static string FormatSize(long bytes)
    {
        const double gb = 1073741824.0;
        const double mb = 1048576.0;

        return bytes >= gb ? $"{bytes / gb:N0} GB" : $"{bytes / mb:N0} MB";
    }
}
/// <summary>
/// Jedna prítomná inštalácia (IIS stránka typu <c>Asolapi*</c> alebo Windows
/// Service <c>Asolapi*</c>), čakajúca na import do re-installera.
/// </summary>
public class ExistingInstallationItem
{
    public required InstallationKind Kind { get; init; }

    /// <summary>
    /// Port extrahovaný z IIS bindings, alebo registrovaný port service.
    /// </summary>
    public required int Port { get; init; }

    public string? ServiceName { get; init; }
    public string? SiteName { get; init; }
    public string? AppPath { get; init; }
    public string? InstallDir { get; init; }

    public string DisplayName => Kind switch
    {
        InstallationKind.Iis => $"IIS – {SiteName}{(IsSubApplication ? " (" + AppPath + ")" : string.Empty)}, port {Port}",
        _ => $"Služba – {ServiceName}, port {Port}"
    };

    public string Location => InstallDir ?? string.Empty;

    private bool IsSubApplication =>
        AppPath is not null
        && SiteName is not null
        && !string.Equals(AppPath.TrimEnd('/'), SiteName, StringComparison.OrdinalIgnoreCase);

    public enum InstallationKind
    {
        Iis,
        WindowsService
    }
}
