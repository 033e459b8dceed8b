// Starts a stand-in for a server that can't be had here – not the real server:
//   dotnet run --project stubs -- hub <folder> [port]   AltevoHUB, serving the versions of <folder>/catalog.json
//   dotnet run --project stubs -- licence [port]        ALIS, refusing every licence
using LanteRix.Stubs;

var port = 0;
IDisposable? standIn = null;
string? url = null;

switch (args)
{
    case ["hub", var folder, ..] when Directory.Exists(folder) && (args.Length == 2 || int.TryParse(args[2], out port)):
        var hub = new AltevoHubStandIn(folder);
        (standIn, url) = (hub, hub.Start(port));
        Console.WriteLine($"AltevoHUB (stand-in) for {Path.GetFullPath(folder)}: {url}");
        break;

    case ["licence", ..] when args.Length == 1 || int.TryParse(args[1], out port):
        var alis = new AlisStandIn();
        (standIn, url) = (alis, alis.Start(port));
        Console.WriteLine($"ALIS (stand-in): {url}");
        break;

    default:
        Console.Error.WriteLine("Usage: hub <folder> [port] | licence [port]");
        return 2;
}

using var stopped = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.Set();
};
Console.WriteLine("Ctrl+C stops it.");
stopped.Wait();
standIn.Dispose();
return 0;
