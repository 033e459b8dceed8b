using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanteRix.Models;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// The conversation with AltevoHUB: available versions, their dependencies and their archives.
/// <para>
/// Every request names the installation by its code and is signed: an HMAC-SHA256, keyed with the installation
/// code, over the code and the UTC time of the request, the time sent along. AltevoHUB refuses a signature whose
/// time is further from its own than <see cref="HubClock.HashValidity"/>.
/// </para>
/// <para>
/// A refused request raises an exception whose message is AltevoHUB's answer body, so that its own words
/// (<c>{"message": "Unauthorized…"}</c>, or a problem answer with title, status and traceId) reach the operator.
/// </para>
/// </summary>
public class AltevoHubService
{
    /// <summary>A call towards AltevoHUB gives up after this long (a download: waiting for the answer to begin).</summary>
    public static TimeSpan RequestTimeout => Client.Timeout;

    /// <summary>The system the installer's modules belong to in AltevoHUB.</summary>
    private const string HubSystem = "SPIN";

    /// <summary>Under this module the hub is told the release of the database's scripts.</summary>
    private const string DatabaseModule = "DB";

    /// <summary>The installer's client for outgoing calls, through the configured proxy.</summary>
    private static HttpClient Client => InstallerService.Client;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _baseUrl;
    private readonly string _installCode;

    private static LocalizationManager Loc => LocalizationManager.Instance;

    public AltevoHubService(string baseUrl, string installCode)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _installCode = installCode;
    }

    /// <summary>What became of a download.</summary>
    public sealed record Download(bool Ok, int? Status, long Bytes, TimeSpan Elapsed, string? Problem)
    {
        /// <summary>The outcome for the log.</summary>
        public string Report => Ok
            ? $"stiahnuté {Bytes:N0} B za {HttpFailure.Seconds(Elapsed)} s"
            : $"nestiahnuté{(Status is { } status ? $" (HTTP {status})" : string.Empty)} po {Bytes:N0} B " +
              $"a {HttpFailure.Seconds(Elapsed)} s: {Problem}";
    }

    /// <summary>
    /// The newest version of <paramref name="module"/> newer than <paramref name="currentVersion"/> that AltevoHUB
    /// offers this installation (published ones only); null when there is none. For the API the hub is told the
    /// database's script release among the current versions and offers the versions for it.
    /// </summary>
    public async Task<AltevoHubVersion?> GetLatestAvailableVersionAsync(InstallSettings settings, string module,
        string? currentVersion, CancellationToken ct)
    {
        var current = new List<CurrentVersion>();

        if (!string.IsNullOrWhiteSpace(currentVersion))
        {
            current.Add(new CurrentVersion { System = HubSystem, Module = module, VersionNumber = currentVersion });
        }

        if (module == InstallerService.ApiModule && await Helper.GetDbVersionAsync(settings, ct) is { } database)
        {
            current.Add(new CurrentVersion { System = HubSystem, Module = DatabaseModule, VersionNumber = database.ToString() });
        }

        var parameter = new GetAvailableVersionsParameter
        {
            InstallationCode = _installCode,
            CurrentVersions = current,
            IncludeNonPublished = false
        };

        var answer = await SendAsync<AltevoHubDataResult<AltevoHubVersion>>(HttpMethod.Post, "api/GetAvailableVersions",
            JsonContent.Create(parameter, options: Json), ct);

        var known = Version.TryParse(currentVersion, out var parsedCurrent) ? parsedCurrent : null;

        return (answer?.Result ?? [])
            .Where(version => string.Equals(version.Module, module, StringComparison.OrdinalIgnoreCase))
            .Select(version => (version, number: Version.TryParse(version.VersionNumber, out var parsed) ? parsed : null))
            .Where(candidate => known is null || candidate.number > known)
            .OrderByDescending(candidate => candidate.number)
            .ThenByDescending(candidate => candidate.version.ReleaseDate)
            .Select(candidate => candidate.version)
            .FirstOrDefault();
    }

    /// <summary>The versions the given version depends on.</summary>
    public async Task<IReadOnlyList<AltevoHubVersionDependency>> GetVersionDependenciesAsync(int versionId, CancellationToken ct)
    {
        var answer = await SendAsync<AltevoHubDataResult<AltevoHubVersionDependency>>(HttpMethod.Get,
            $"api/GetData/VersionIstallApiDependencies?versionId={versionId}", null, ct);

        return answer?.Result?.ToList() ?? [];
    }

    /// <summary>One version by its identifier; null when AltevoHUB does not know it.</summary>
    public async Task<AltevoHubVersion?> GetVersionByIdAsync(int versionId, CancellationToken ct)
    {
        var answer = await SendAsync<AltevoHubDataResult<AltevoHubVersion>>(HttpMethod.Get,
            $"api/GetData/VersionIstallApi?id={versionId}", null, ct);

        return answer?.Result?.FirstOrDefault(version => version.Id == versionId);
    }

    /// <summary>
    /// Writes the version's archive to <paramref name="destinationPath"/>. A refused or cut download is not
    /// <see cref="Download.Ok"/>, says its HTTP status and the problem, and leaves no file behind.
    /// </summary>
    public async Task<Download> DownloadVersionContentAsync(int versionId, string destinationPath, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        int? status = null;
        long written = 0;

        try
        {
            using var request = Signed(HttpMethod.Get, $"api/DownloadVersion/{versionId}", null);
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            status = (int)response.StatusCode;

            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                return new Download(false, status, 0, watch.Elapsed,
                    string.Format(Loc["Download_Refused"], status, Answer(response, body)));
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);

            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            await using (var target = File.Create(destinationPath))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    written += read;
                }
            }

            return new Download(true, status, written, watch.Elapsed, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            return new Download(false, status, written, watch.Elapsed,
                HttpFailure.Describe(exception, RequestTimeout, watch.Elapsed));
        }
    }

    /// <summary>Sends a signed request; an answer other than success raises an exception with the answer's body.</summary>
    private async Task<T?> SendAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        using var request = Signed(method, path, content);
        using var response = await Client.SendAsync(request, ct);
        var body = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // An answer of the hub, not a transport failure: the status is kept with it.
            throw new HttpRequestException(Answer(response, body), null, response.StatusCode);
        }

        return JsonSerializer.Deserialize<T>(body, Json);
    }

    private HttpRequestMessage Signed(HttpMethod method, string path, HttpContent? content)
    {
        var timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        var key = Encoding.UTF8.GetBytes(_installCode);
        var signature = Convert.ToHexStringLower(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(_installCode + timestamp)));

        var request = new HttpRequestMessage(method, _baseUrl + "/" + path) { Content = content };
        request.Headers.Add("X-Installation-Code", _installCode);
        request.Headers.Add("X-Timestamp", timestamp);
        request.Headers.Add("X-Signature", signature);
        return request;
    }

    /// <summary>The hub's answer body, or the status line when it sent none.</summary>
    private static string Answer(HttpResponseMessage response, string body) =>
        string.IsNullOrWhiteSpace(body) ? $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}" : body.Trim();
}
