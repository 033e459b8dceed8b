using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// A failed HTTP or TCP call in words, and whether it failed on the way (transport) or the server answered.
/// </summary>
public static class HttpFailure
{
    private static LocalizationManager Loc => LocalizationManager.Instance;

    /// <summary>
    /// The failure for the operator: timed out after the limit, name not resolved, connection refused,
    /// TLS failure, otherwise the innermost message; with the time the call took when it is known.
    /// </summary>
    public static string Describe(Exception exception, TimeSpan? timeout, TimeSpan? elapsed)
    {
        var chain = Chain(exception).ToList();
        var socketError = chain.OfType<SocketException>().FirstOrDefault()?.SocketErrorCode;
        var httpError = chain.OfType<HttpRequestException>().FirstOrDefault()?.HttpRequestError;
        var took = elapsed is { } spent ? " (" + Seconds(spent) + " s)" : string.Empty;

        // The system's own connect timeout comes before the client's limit: the time spent is what counts then.
        var limit = socketError == SocketError.TimedOut
            ? elapsed ?? timeout
            : chain.Any(e => e is OperationCanceledException or TimeoutException) ? timeout ?? elapsed : null;
        if (limit is { } after)
            return string.Format(Loc["Http_TimedOut"], Seconds(after));

        if (httpError == HttpRequestError.NameResolutionError
            || socketError is SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain)
            return Loc["Http_NameNotResolved"] + took;

        if (socketError == SocketError.ConnectionRefused)
            return Loc["Http_ConnectionRefused"] + took;

        if (httpError == HttpRequestError.SecureConnectionError || chain.Any(e => e is AuthenticationException))
            return string.Format(Loc["Http_TlsFailed"], chain[^1].Message) + took;

        return chain[^1].Message + took;
    }

    /// <summary>
    /// True when the call failed on the way - no connection, timeout, TLS - rather than with an answer of the
    /// server (an HTTP status, or a refusal whose message is the server's answer).
    /// </summary>
    public static bool IsTransport(Exception exception) => Chain(exception).Any(e =>
        e is HttpRequestException { StatusCode: null } or SocketException or OperationCanceledException
            or TimeoutException or AuthenticationException);

    /// <summary>Elapsed time in seconds with one decimal, as the log lines and check rows show it.</summary>
    public static string Seconds(TimeSpan elapsed)
        => elapsed.TotalSeconds.ToString("0.0", Loc.CurrentCulture);

    private static IEnumerable<Exception> Chain(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
            yield return current;
    }
}
