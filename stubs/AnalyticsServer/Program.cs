// Starts the analytics server stand-in: dotnet run --project stubs/AnalyticsServer -- PORT EVENTS.json
using System.Text.Json;
using PelteRel.AnalyticsServer;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: AnalyticsServer PORT EVENTS.json");
    return 2;
}

var events = JsonSerializer.Deserialize<List<UsageEvent>>(File.ReadAllText(args[1]), JsonSerializerOptions.Web) ?? [];
using var server = new AnalyticsServer(events, port);
server.Start();
Console.WriteLine($"Analytics server on http://127.0.0.1:{port}/ with {events.Count} events; Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
