// Stand-in plumbing: the HTTP listener the stand-ins for AltevoHUB and ALIS answer on. Part of the stand-ins for
// servers that can't be had here, not of the real things.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LanteRix.Stubs;

/// <summary>Listens on 127.0.0.1 and hands every request to a handler, until stopped.</summary>
public sealed class StandInListener : IDisposable
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();

    /// <summary>The base address, e.g. <c>http://127.0.0.1:5123</c>.</summary>
    public string Url { get; }

    /// <summary>Starts listening on <paramref name="port"/>, or on a free port when it is 0.</summary>
    public StandInListener(int port, Func<HttpListenerContext, Task> handle)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(() => ServeAsync(handle));
    }

    private async Task ServeAsync(Func<HttpListenerContext, Task> handle)
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await handle(context);
                }
                catch (Exception exception)
                {
                    // A stand-in that fails says so with a server error, never with an empty success.
                    try
                    {
                        context.Response.StatusCode = 500;
                    }
                    catch (InvalidOperationException)
                    {
                        // The answer had already begun.
                    }

                    Console.Error.WriteLine($"{context.Request.HttpMethod} {context.Request.Url}: {exception.Message}");
                }
                finally
                {
                    context.Response.Close();
                }
            });
        }
    }

    /// <summary>Writes <paramref name="value"/> as the JSON answer with the given status.</summary>
    public static async Task AnswerAsync(HttpListenerResponse response, int status, object value,
        string contentType = "application/json")
    {
        var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, Json));
        response.StatusCode = status;
        response.ContentType = contentType + "; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
    }

    /// <summary>Stops and closes in one call: a Close after a Stop would bind the port once more to let it go.</summary>
    public void Dispose() => _listener.Close();
}
