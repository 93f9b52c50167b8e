// Stand-in for ObviRo's relay server and licence server, for running the program and its tests
// without the real servers. Usage: dotnet run --project stubs/Relay -- ws://127.0.0.1:8766
using ObviRo.Relay;

var url = args.Length > 0 ? args[0] : "ws://127.0.0.1:8766";
using var relay = new RelayServer(url);
relay.Start();
Console.WriteLine($"Relay-stand-in luistert op {url} (Ctrl+C stopt).");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
