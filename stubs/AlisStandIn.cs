// Stand-in for ALIS, the vendor's licence server, which can't be had here – not the real licence server. It
// grants no licence: every licence request is answered with a refusal and its reason.
using System.Net;
using System.Text.Json.Nodes;

namespace LanteRix.Stubs;

/// <summary>The ALIS stand-in: refuses every licence it is asked about.</summary>
public sealed class AlisStandIn : IDisposable
{
    private StandInListener? _listener;

    /// <summary>Starts answering; returns the base address.</summary>
    public string Start(int port = 0)
    {
        _listener = new StandInListener(port, HandleAsync);
        return _listener.Url;
    }

    public void Stop() => _listener?.Dispose();

    public void Dispose() => Stop();

    private static async Task HandleAsync(HttpListenerContext context)
    {
        string? installCode = null;
        try
        {
            installCode = (await JsonNode.ParseAsync(context.Request.InputStream))?["installationCode"]?.GetValue<string>();
        }
        catch (Exception)
        {
            // A request without a readable installation code is refused all the same.
        }

        await StandInListener.AnswerAsync(context.Response, 200, new
        {
            isValid = false,
            installCode,
            message = $"Licencia inštalácie {installCode ?? "(bez kódu)"} nie je platná.",
            expiryReason = "Odpovedá náhradný licenčný server (stand-in), ktorý nepozná žiadnu licenciu a každú odmietne."
        });
    }
}
