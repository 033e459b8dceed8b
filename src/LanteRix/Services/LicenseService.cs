using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using LanteRix.Resources;
using Oracle.ManagedDataAccess.Client;

namespace LanteRix.Services;

/// <summary>
/// The installation code kept in the DL database and the licence check of ALIS. The licence is valid only when
/// ALIS says so: an unreachable ALIS, or an answer that cannot be read, is a refusal.
/// </summary>
public static class LicenseService
{
    /// <summary>The installation's <c>data.xml</c> as the DL schema keeps it.</summary>
    private const string DataXmlQuery = "select x.obsah from dl.dl_xml x where upper(x.nazov) = 'DATA.XML'";

    /// <summary>The installer's client for outgoing calls, through the configured proxy.</summary>
    private static HttpClient Client => InstallerService.Client;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private static LocalizationManager Loc => LocalizationManager.Instance;

    /// <summary>What ALIS said of the installation's licence.</summary>
    public sealed record LicenseResult(bool IsValid, string? InstallCode, string? BranchRegNumber, string? BranchName,
        string? ErrorMessage, string? ExpiryReason);

    /// <summary>ALIS's answer as it is sent.</summary>
    private sealed record AlisAnswer(bool IsValid, string? InstallCode, string? BranchRegNumber, string? BranchName,
        string? Message, string? ExpiryReason);

    /// <summary>
    /// The <c>InstallationCode</c> of the installation's <c>data.xml</c> kept in the DL schema; otherwise the reason.
    /// </summary>
    public static async Task<(string? installCode, string? error)> GetInstallCodeFromDbAsync(string dataSource, string dlPassword)
    {
        if (string.IsNullOrWhiteSpace(dataSource))
        {
            return (null, Loc["Error_DataSourceRequired"]);
        }

        if (string.IsNullOrEmpty(dlPassword))
        {
            return (null, Loc["Error_DLPasswordRequired"]);
        }

        string? dataXml;
        try
        {
            await using var connection = new OracleConnection(Helper.BuildConnectionString("DL", dlPassword, dataSource));
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = DataXmlQuery;
            dataXml = await command.ExecuteScalarAsync() is { } value and not DBNull ? value.ToString() : null;
        }
        catch (Exception exception)
        {
            return (null, exception.Message);
        }

        try
        {
            var code = string.IsNullOrWhiteSpace(dataXml)
                ? null
                : XDocument.Parse(dataXml).Descendants()
                    .FirstOrDefault(element => element.Name.LocalName == "InstallationCode")?.Value.Trim();

            return string.IsNullOrEmpty(code) ? (null, Loc["License_InstallCodeNotFound"]) : (code, null);
        }
        catch (System.Xml.XmlException exception)
        {
            return (null, Loc["License_InstallCodeNotFound"] + " " + exception.Message);
        }
    }

    /// <summary>Asks ALIS whether the installation holds a valid licence.</summary>
    public static async Task<LicenseResult> CheckLicenseAsync(string installCode, string alisUrl = AltevoEndpoints.Alis)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            using var response = await Client.PostAsJsonAsync(alisUrl.TrimEnd('/') + "/api/license/check",
                new { installationCode = installCode }, Json);
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return Refused(installCode, $"HTTP {(int)response.StatusCode}" +
                    (string.IsNullOrWhiteSpace(body) ? string.Empty : " " + body.Trim()));
            }

            var answer = JsonSerializer.Deserialize<AlisAnswer>(body, Json);

            if (answer is null)
            {
                return Refused(installCode, body);
            }

            return answer.IsValid
                ? new LicenseResult(true, answer.InstallCode ?? installCode, answer.BranchRegNumber, answer.BranchName, null, null)
                : new LicenseResult(false, answer.InstallCode ?? installCode, answer.BranchRegNumber, answer.BranchName,
                    string.IsNullOrWhiteSpace(answer.Message) ? Loc["License_Failed"] : answer.Message, answer.ExpiryReason);
        }
        catch (Exception exception)
        {
            return Refused(installCode, exception is JsonException
                ? exception.Message
                : HttpFailure.Describe(exception, Client.Timeout, watch.Elapsed));
        }
    }

    private static LicenseResult Refused(string installCode, string reason) =>
        new(false, installCode, null, null, Loc["License_Failed"] + " " + reason, null);
}
