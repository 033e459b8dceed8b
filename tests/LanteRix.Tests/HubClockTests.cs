/*
 * Checks how HubClock turns one request's send and receive times and the hub's stated time into a
 * reading, then what the reading and its texts say. Read compares the stated time with the
 * midpoint of Sent and Received. A parseable time in the answer body is preferred over the
 * response's Date header. The fixed times give a two-second round trip, so every expected
 * difference is measured from Sent plus one second.
 */
using System.Globalization;
using System.Net;
using LanteRix.Resources;
using LanteRix.Services;
using Xunit;

namespace LanteRix.Tests;

/// <summary>
/// The hub's clock against this machine's: the difference from the time the hub states (its /version answer,
/// else its Date header) against the middle of the request, and the verdicts drawn from it.
/// </summary>
public class HubClockTests
{
    /// <summary>
    /// A fixed UTC instant keeps every expected difference independent of this machine's clock and
    /// time zone.
    /// </summary>
    private static readonly DateTime Sent = new(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly DateTime Received = Sent.AddSeconds(2);
    /// <summary>
    /// Two seconds out and back put the middle one second after Sent, and Read is expected to
    /// measure against this instant rather than against Sent or Received.
    /// </summary>
    private static readonly DateTimeOffset Middle = new(Sent.AddSeconds(1));

    /// <summary>
    /// A positive behindSeconds means the stated time lies after Middle. The blocking limit sits
    /// between 300 s and 301 s. Going the other way, -420 s blocks and -120 s does not. The
    /// noticeable limit lies somewhere between 3 s and 120 s.
    /// </summary>
    [Theory]
    // The answer's own time wins over the Date header; beyond HashValidity the signature is blocked.
    [InlineData(301, true, true, true)]
    [InlineData(300, true, false, true)]
    [InlineData(3, true, false, false)]
    // An answer that is not a time leaves the Date header; the machine runs ahead.
    [InlineData(-420, false, true, true)]
    [InlineData(-120, false, false, true)]
    public void DifferenceIsTakenAgainstTheMiddleOfTheRequest(int behindSeconds, bool inBody, bool blocks, bool noticeable)
    {
        using var response = new HttpResponseMessage(HttpStatusCode.OK);
        // With a body time, the header is set 30 s off, so a matching Behind proves the body won.
        // Without one, the header carries the difference and the body text "2.4.1" is not a time.
        response.Headers.Date = Middle.AddSeconds(inBody ? -30 : behindSeconds);
        // The round-trip "o" form with invariant culture keeps the offset and does not depend on
        // the test machine's culture.
        var stated = inBody ? Middle.AddSeconds(behindSeconds).ToString("o", CultureInfo.InvariantCulture) : "2.4.1";

        var reading = HubClock.Read(response, Sent, Received, stated);

        Assert.Equal(TimeSpan.FromSeconds(behindSeconds), reading.Behind);
        Assert.Equal(blocks, reading.BlocksSignature);
        Assert.Equal(noticeable, reading.Noticeable);
    }

    [Fact]
    public void WithoutAStatedTimeThereIsNoDifferenceAndNoVerdict()
    {
        using var response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);

        // With no stated time and a 503 response, no difference and no verdict come out. The
        // report still carries the status code, and Describe falls back to the Clock_NotMeasured
        // text.
        var reading = HubClock.Read(response, Sent, Received, null);

        Assert.Null(reading.Behind);
        Assert.False(reading.BlocksSignature);
        Assert.False(reading.Noticeable);
        Assert.Contains("503", HubClock.Report(reading));
        Assert.Equal(LocalizationManager.Instance["Clock_NotMeasured"], HubClock.Describe(reading));
    }

    [Fact]
    public void TheHubTimeIsReportedInUtcWhateverOffsetItIsStatedWith()
    {
        using var response = new HttpResponseMessage(HttpStatusCode.OK);

        // 14:00:01 at +02:00 is 12:00:01 UTC, which is exactly Middle, so Behind is zero and the
        // report shows the UTC form.
        var reading = HubClock.Read(response, Sent, Received, "2026-03-01T14:00:01+02:00");

        Assert.Equal(TimeSpan.Zero, reading.Behind);
        Assert.Contains("2026-03-01 12:00:01 UTC", HubClock.Report(reading));
    }

    [Fact]
    public async Task AHubThatCannotBeReachedIsAReadingWithItsProblem()
    {
        // The 10 s timeout bounds how long the request can take. Whatever happens to the request,
        // the reading must have no difference and its report must name the version endpoint.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        var reading = await HubClock.MeasureAsync(client, CancellationToken.None);

        Assert.Null(reading.Behind);
        Assert.Contains(AltevoEndpoints.AltevoHubVersion, HubClock.Report(reading));
    }

    [Fact]
    public void DirectionAndDescriptionCarryTheDifference()
    {
        // 432 s is 7 min 12 s, past the 301 s that blocks above, so blocking describes the
        // HashValidity limit. inSync, 4 s off, is described with its own difference.
        var behind = TimeSpan.FromSeconds(432);

        Assert.NotEqual(HubClock.Direction(behind), HubClock.Direction(-behind));
        Assert.Contains("7 min 12 s", HubClock.Direction(-behind));

        using var response = new HttpResponseMessage(HttpStatusCode.OK);
        var blocking = HubClock.Read(response, Sent, Received, Middle.Add(behind).ToString("o"));
        var inSync = HubClock.Read(response, Sent, Received, Middle.AddSeconds(4).ToString("o"));

        Assert.Contains(HubClock.FormatDifference(HubClock.HashValidity), HubClock.Describe(blocking));
        Assert.Contains("4 s", HubClock.Describe(inSync));
        Assert.NotEqual(HubClock.Describe(blocking), HubClock.Describe(inSync));
    }

    [Theory]
    [InlineData(0, "0 s")]
    [InlineData(59.6, "1 min")]
    [InlineData(-432, "7 min 12 s")]
    [InlineData(7500, "2 h 5 min")]
    [InlineData(90000, "25 h")]
    public void DifferenceIsWrittenInItsLargestUnits(double seconds, string expected)
    {
        // 59.6 s shows as "1 min", so seconds are rounded before being split into units. -432 s
        // loses its sign. 7500 s is "2 h 5 min". 90000 s stays "25 h" rather than being turned
        // into days, and a zero part is left out.
        Assert.Equal(expected, HubClock.FormatDifference(TimeSpan.FromSeconds(seconds)));
    }
}
