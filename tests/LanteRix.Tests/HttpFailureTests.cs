using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using LanteRix.Resources;
using LanteRix.Services;
using Xunit;

namespace LanteRix.Tests;

/// <summary>Failed calls in words, and a failure on the way told from an answer of the server.</summary>
public class HttpFailureTests
{
    /// <summary>
    /// Each kind is nested as HttpClient nests it. The default kind is a plain exception carrying
    /// the hub's JSON answer.
    /// </summary>
    private static Exception Failure(string kind) => kind switch
    {
        "timeout" => new TaskCanceledException("canceled", new TimeoutException("timeout")),
        "connectTimeout" => new SocketException((int)SocketError.TimedOut),
        "dns" => new HttpRequestException(HttpRequestError.NameResolutionError, "No such host is known."),
        "refused" => new HttpRequestException("refused", new SocketException((int)SocketError.ConnectionRefused)),
        "tls" => new HttpRequestException(HttpRequestError.SecureConnectionError, "SSL failed",
            new AuthenticationException("handshake", new Exception("untrusted root"))),
        "other" => new HttpRequestException("error", new IOException("response ended")),
        "status" => new HttpRequestException("Response status code does not indicate success: 500.", null, HttpStatusCode.InternalServerError),
        _ => new Exception("""{"message":"Unauthorized"}""")
    };

    private static string Loc(string key) => LocalizationManager.Instance[key];

    /// <summary>
    /// The expected suffix uses the same Seconds formatting as Describe, so it holds in any
    /// culture.
    /// </summary>
    private static readonly string Took = " (" + HttpFailure.Seconds(TimeSpan.FromMilliseconds(250)) + " s)";

    [Theory]
    [InlineData("timeout", true)]
    [InlineData("connectTimeout", true)]
    [InlineData("dns", true)]
    [InlineData("refused", true)]
    [InlineData("tls", true)]
    [InlineData("status", false)]
    [InlineData("hubAnswer", false)]
    public void TransportIsTheWayNotTheAnswer(string kind, bool transport)
    {
        // A status 500 and the hub's own answer are answers, not failures on the way.
        Assert.Equal(transport, HttpFailure.IsTransport(Failure(kind)));
    }

    [Fact]
    public void TimeoutNamesTheLimitOrElseTheTimeSpent()
    {
        // When the time spent reaches the limit (150.2 s against 150 s) the limit is named. A
        // connect timeout names the 21 s spent, and so does a timeout with no limit given.
        var limit = TimeSpan.FromSeconds(150);
        var spent = TimeSpan.FromSeconds(21);

        Assert.Equal(string.Format(Loc("Http_TimedOut"), HttpFailure.Seconds(limit)),
            HttpFailure.Describe(Failure("timeout"), limit, TimeSpan.FromSeconds(150.2)));
        Assert.Equal(string.Format(Loc("Http_TimedOut"), HttpFailure.Seconds(spent)),
            HttpFailure.Describe(Failure("connectTimeout"), limit, spent));
        Assert.Equal(string.Format(Loc("Http_TimedOut"), HttpFailure.Seconds(spent)),
            HttpFailure.Describe(Failure("timeout"), null, spent));
    }

    [Theory]
    [InlineData("dns", "Http_NameNotResolved")]
    [InlineData("refused", "Http_ConnectionRefused")]
    [InlineData("tls", "Http_TlsFailed")]
    [InlineData("other", null)]
    public void FailureIsNamedWithTheTimeItTook(string kind, string? key)
    {
        var expected = key is null ? "response ended" : string.Format(Loc(key), "untrusted root");

        Assert.Equal(expected + Took, HttpFailure.Describe(Failure(kind), TimeSpan.FromSeconds(150), TimeSpan.FromMilliseconds(250)));
        // Without an elapsed time there is no " (… s)" suffix.
        Assert.Equal(expected, HttpFailure.Describe(Failure(kind), null, null));
    }
}
