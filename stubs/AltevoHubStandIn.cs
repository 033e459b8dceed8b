// Stand-in for AltevoHUB, the vendor's update hub, which can't be had here – not the real hub. It serves the
// versions, dependencies and archives of a folder (catalog.json beside the archives), states its clock at /version,
// and checks every request's installation code and time-bound signature as the installer sends them, refusing
// in the real hub's words: a signature with 401 {"message":"Unauthorized..."}, an unknown installation with a
// 401 problem answer (title, status, traceId).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LanteRix.Stubs;

/// <summary>
/// The AltevoHUB stand-in. <c>catalog.json</c> in its folder:
/// <code>
/// { "installations": ["CODE"],
///   "versions": [ { "id": 1, "system": "SPIN", "module": "QASIDAAPI", "versionNumber": "26.6.3",
///                   "releaseDate": "2026-05-04", "description": "…", "published": true, "file": "api.zip" } ],
///   "dependencies": [ { "id": 1, "versionId": 1, "dependencyVersionId": 2 } ] }
/// </code>
/// </summary>
public sealed class AltevoHubStandIn : IDisposable
{
    /// <summary>How far a request's signed time may be from the hub's clock.</summary>
    public static readonly TimeSpan SignatureValidity = TimeSpan.FromMinutes(5);

    /// <summary>The module whose versions follow the release of the database's scripts.</summary>
    private const string ApiModule = "QASIDAAPI";

    /// <summary>The module under which the installer states the database's script release.</summary>
    private const string DatabaseModule = "DB";

    private readonly string _folder;
    private readonly TimeSpan _clockOffset;
    private StandInListener? _listener;

    /// <param name="folder">Where <c>catalog.json</c> and the archives are.</param>
    /// <param name="clockOffset">How far the hub's clock is from this machine's.</param>
    public AltevoHubStandIn(string folder, TimeSpan clockOffset = default)
    {
        _folder = Path.GetFullPath(folder);
        _clockOffset = clockOffset;
    }

    private DateTimeOffset Now => DateTimeOffset.UtcNow + _clockOffset;

    /// <summary>Starts answering; returns the base address.</summary>
    public string Start(int port = 0)
    {
        _listener = new StandInListener(port, HandleAsync);
        return _listener.Url;
    }

    public void Stop() => _listener?.Dispose();

    public void Dispose() => Stop();

    private sealed record Catalog(List<string> Installations, List<CatalogVersion> Versions, List<Dependency> Dependencies);

    private sealed record CatalogVersion(int Id, string? System, string? Module, string? VersionNumber,
        DateTime ReleaseDate, string? Description, bool Published, string? File);

    private sealed record Dependency(int Id, int VersionId, int DependencyVersionId);

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath.TrimEnd('/');

        if (path == "/version")
        {
            var time = Encoding.UTF8.GetBytes(Now.ToString("o", CultureInfo.InvariantCulture));
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = time.Length;
            await response.OutputStream.WriteAsync(time);
            return;
        }

        var catalog = JsonSerializer.Deserialize<Catalog>(
            await File.ReadAllTextAsync(Path.Combine(_folder, "catalog.json")), StandInListener.Json)!;

        if (Refusal(request, catalog) is { } refusal)
        {
            await StandInListener.AnswerAsync(response, 401, refusal.Body, refusal.ContentType);
            return;
        }

        var id = int.TryParse(request.QueryString["id"] ?? request.QueryString["versionId"] ?? path.Split('/')[^1],
            out var number) ? number : 0;

        switch (request.HttpMethod, path)
        {
            case ("POST", "/api/GetAvailableVersions"):
                var parameter = await JsonNode.ParseAsync(request.InputStream);
                await StandInListener.AnswerAsync(response, 200, new { result = Available(catalog, parameter).Select(Shown) });
                break;

            case ("GET", "/api/GetData/VersionIstallApi"):
                await StandInListener.AnswerAsync(response, 200,
                    new { result = catalog.Versions.Where(version => version.Id == id).Select(Shown) });
                break;

            case ("GET", "/api/GetData/VersionIstallApiDependencies"):
                await StandInListener.AnswerAsync(response, 200,
                    new { result = catalog.Dependencies.Where(dependency => dependency.VersionId == id) });
                break;

            case ("GET", _) when path.StartsWith("/api/DownloadVersion/", StringComparison.Ordinal)
                                 && catalog.Versions.FirstOrDefault(version => version.Id == id) is { File: { } file }
                                 && File.Exists(Path.Combine(_folder, file)):
                await using (var archive = File.OpenRead(Path.Combine(_folder, file)))
                {
                    response.ContentType = "application/zip";
                    response.ContentLength64 = archive.Length;
                    await archive.CopyToAsync(response.OutputStream);
                }
                break;

            default:
                await StandInListener.AnswerAsync(response, 404, Problem("Not Found", 404), "application/problem+json");
                break;
        }
    }

    /// <summary>
    /// Why the request is refused – unsigned, signed at a time too far from the hub's clock, a signature that
    /// does not match, or an installation the catalogue does not list – or null when it is not.
    /// </summary>
    private (object Body, string ContentType)? Refusal(HttpListenerRequest request, Catalog catalog)
    {
        var code = request.Headers["X-Installation-Code"];
        var timestamp = request.Headers["X-Timestamp"];
        var signature = request.Headers["X-Signature"];

        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(signature))
            return Unauthorized("the request is not signed");

        if (!DateTimeOffset.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var signedAt))
            return Unauthorized($"unreadable request time '{timestamp}'");

        var now = Now;
        if ((now - signedAt).Duration() > SignatureValidity)
            return Unauthorized($"the request was signed at {signedAt:u}, AltevoHUB's time is {now:u}; " +
                $"at most {SignatureValidity.TotalMinutes:0} min apart are accepted");

        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(code + timestamp));
        if (!CryptographicOperations.FixedTimeEquals(expected, FromHex(signature)))
            return Unauthorized("the signature does not match");

        if (!catalog.Installations.Contains(code, StringComparer.Ordinal))
            return (Problem("Unauthorized", 401), "application/problem+json");

        return null;
    }

    private static (object, string) Unauthorized(string reason) =>
        (new { message = "Unauthorized: " + reason }, "application/json");

    private static object Problem(string title, int status) => new
    {
        type = "https://tools.ietf.org/html/rfc9110",
        title,
        status,
        traceId = $"00-{Guid.NewGuid():N}-{Guid.NewGuid().ToString("N")[..16]}-00"
    };

    private static byte[] FromHex(string text)
    {
        try
        {
            return Convert.FromHexString(text);
        }
        catch (FormatException)
        {
            return [];
        }
    }

    /// <summary>
    /// The versions offered for the installation's current ones: published (unless asked for all), newer than
    /// the installation has of the same module, and for the API none of a release past the database's.
    /// </summary>
    private static IEnumerable<CatalogVersion> Available(Catalog catalog, JsonNode? parameter)
    {
        var current = (parameter?["currentVersions"]?.AsArray() ?? [])
            .Where(item => item?["module"] is not null)
            .ToDictionary(item => item!["module"]!.GetValue<string>(),
                item => Parse(item!["versionNumber"]?.GetValue<string>()), StringComparer.OrdinalIgnoreCase);
        var includeNonPublished = parameter?["includeNonPublished"]?.GetValue<bool>() == true;
        var database = current.GetValueOrDefault(DatabaseModule);

        return catalog.Versions.Where(version =>
        {
            var number = Parse(version.VersionNumber);
            return (version.Published || includeNonPublished)
                && !(current.GetValueOrDefault(version.Module ?? string.Empty) is { } installed && !(number > installed))
                && !(string.Equals(version.Module, ApiModule, StringComparison.OrdinalIgnoreCase) && database is not null
                     && number is not null && new Version(number.Major, number.Minor) > new Version(database.Major, database.Minor));
        });
    }

    private static Version? Parse(string? number) => Version.TryParse(number, out var version) ? version : null;

    private static object Shown(CatalogVersion version) => new
    {
        version.Id,
        version.System,
        version.Module,
        version.VersionNumber,
        version.ReleaseDate,
        version.Description
    };
}
