using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using LanteRix.Resources;

namespace LanteRix.Services;

/// <summary>
/// How far this machine's clock is from AltevoHUB's. AltevoHUB accepts a request's signature only while the
/// time signed in it is within <see cref="HashValidity"/> of its own, so a clock that runs off refuses every call.
/// </summary>
public static class HubClock
{
    /// <summary>How far apart the clocks may be before AltevoHUB refuses the signature of a request.</summary>
    public static readonly TimeSpan HashValidity = TimeSpan.FromMinutes(5);

    /// <summary>A difference from this size on is worth telling, although the signature still passes.</summary>
    private static readonly TimeSpan NoticeableDifference = TimeSpan.FromMinutes(1);

    /// <summary>The forms the hub states its time in: ISO 8601 (with or without fraction and offset) or RFC 1123.</summary>
    private static readonly string[] StatedTimeFormats = ["o", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "r"];

    private static LocalizationManager Loc => LocalizationManager.Instance;

    /// <summary>One measurement of the hub's clock.</summary>
    /// <param name="Behind">How far this machine's clock is behind the hub's (negative: ahead); null when the hub's time is not known.</param>
    /// <param name="HubTime">The time the hub stated.</param>
    /// <param name="Source">Where the hub stated it: its <c>/version</c> answer or its <c>Date</c> header.</param>
    /// <param name="RoundTrip">How long the request took – the measurement is uncertain by half of it.</param>
    /// <param name="Problem">Why the hub's time is not known.</param>
    public sealed record Reading(TimeSpan? Behind, DateTimeOffset? HubTime, string? Source, TimeSpan RoundTrip, string? Problem)
    {
        /// <summary>True when the difference is larger than AltevoHUB accepts in a signature.</summary>
        public bool BlocksSignature => Behind is { } behind && behind.Duration() > HashValidity;

        /// <summary>True when the difference is worth telling.</summary>
        public bool Noticeable => Behind is { } behind && behind.Duration() >= NoticeableDifference;
    }

    /// <summary>
    /// The difference from the time the hub stated – its <c>/version</c> answer (<paramref name="serverTime"/>),
    /// else its <c>Date</c> header – against the middle of the request.
    /// </summary>
    public static Reading Read(HttpResponseMessage response, DateTime sent, DateTime received, string? serverTime)
    {
        var roundTrip = received - sent;
        // The hub is assumed to stamp its time halfway through the request. If sent is
        // 12:00:00.000, received is 12:00:00.400 and the hub states 12:00:05.200, Behind is +5 s.
        var middle = new DateTimeOffset(sent.Ticks + roundTrip.Ticks / 2, TimeSpan.Zero);

        // The body may arrive as a quoted JSON string, so quotes are stripped. A stated time
        // without an offset is taken as UTC.
        if (DateTimeOffset.TryParseExact(serverTime?.Trim().Trim('"'), StatedTimeFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var stated))
        {
            return new Reading(stated - middle, stated, "/version", roundTrip, null);
        }

        // The Date header is used only when the body gives no parseable time; it has one-second
        // resolution.
        if (response.Headers.Date is { } date)
        {
            return new Reading(date - middle, date, "Date", roundTrip, null);
        }

        return new Reading(null, null, null, roundTrip,
            $"AltevoHUB neuviedol svoj čas (HTTP {(int)response.StatusCode}, odpoveď bez času a bez hlavičky Date)");
    }

    /// <summary>Asks the hub's version address for its time; a failed call is a reading without a difference.</summary>
    public static async Task<Reading> MeasureAsync(HttpClient client, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var sent = DateTime.UtcNow;
            // With ResponseHeadersRead, received is taken when the headers arrive, so downloading
            // the body does not widen the round trip.
            using var response = await client.GetAsync(AltevoEndpoints.AltevoHubVersion, HttpCompletionOption.ResponseHeadersRead, ct);
            var received = DateTime.UtcNow;
            var serverTime = response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync(ct) : null;
            return Read(response, sent, received, serverTime);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new Reading(null, null, null, watch.Elapsed,
                $"čas AltevoHUB ({AltevoEndpoints.AltevoHubVersion}) sa nepodarilo zistiť: " +
                HttpFailure.Describe(exception, client.Timeout, watch.Elapsed));
        }
    }

    /// <summary>The reading for the log.</summary>
    public static string Report(Reading? reading)
    {
        if (reading?.Behind is not { } behind)
        {
            return reading?.Problem ?? "čas AltevoHUB nie je známy";
        }

        // A difference of exactly HashValidity still passes, because blocking needs it to be
        // strictly larger.
        var verdict = reading.BlocksSignature
            ? $"AltevoHUB podpis odmietne (prijme rozdiel najviac {FormatDifference(HashValidity)})"
            : reading.Noticeable ? "podpis ešte prejde" : "v poriadku";

        return $"hodiny tohto zariadenia {(behind >= TimeSpan.Zero ? "meškajú" : "idú napred")} o {FormatDifference(behind)} – " +
            $"{verdict} (čas AltevoHUB {reading.HubTime?.UtcDateTime:yyyy-MM-dd HH:mm:ss} UTC podľa {reading.Source}, " +
            $"požiadavka trvala {reading.RoundTrip.TotalMilliseconds:0} ms)";
    }

    /// <summary>
    /// Whether the clock explains a refused signature, for the operator – appended to AltevoHUB's refusal.
    /// </summary>
    public static string Describe(Reading? reading)
    {
        if (reading?.Behind is not { } behind)
        {
            return Loc["Clock_NotMeasured"];
        }

        return reading.BlocksSignature
            ? string.Format(Loc["Clock_RowBlocking"], Direction(behind), FormatDifference(HashValidity))
            : string.Format(Loc["Clock_NotTheCause"], FormatDifference(behind));
    }

    /// <summary>The difference with its direction, e.g. "7 min 12 s behind".</summary>
    public static string Direction(TimeSpan behind) =>
        string.Format(Loc[behind >= TimeSpan.Zero ? "Clock_Behind" : "Clock_Ahead"], FormatDifference(behind));

    /// <summary>The size of a difference, whichever way it goes: "2 h 5 min", "7 min 12 s", "3 s".</summary>
    public static string FormatDifference(TimeSpan difference)
    {
        // The difference is rounded to whole seconds first. 432.4 s gives "7 min 12 s", while 3725
        // s gives "1 h 2 min" because seconds are dropped once hours show. Hours are not split
        // into days.
        var seconds = (long)Math.Round(difference.Duration().TotalSeconds);
        var (hours, minutes, rest) = (seconds / 3600, seconds / 60 % 60, seconds % 60);

        if (hours > 0)
        {
            return minutes > 0 ? $"{hours} h {minutes} min" : $"{hours} h";
        }

        if (minutes > 0)
        {
            return rest > 0 ? $"{minutes} min {rest} s" : $"{minutes} min";
        }

        return $"{rest} s";
    }
}
