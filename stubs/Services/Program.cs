// Stand-in for the outside servers: starts every service of stubs/Services on 127.0.0.1 and prints the
// environment variables that point the program at it.
//   dotnet run --project stubs/Services -- [--port N] [--chat-port N]
using StubServices;

int Port(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 0;

await using var host = await ServicesHost.StartAsync(Port("--port"), Port("--chat-port"));
Console.WriteLine("stubs/Services is running. Point the program at it with:");
foreach (var (name, value) in host.Variables) Console.WriteLine($"  {name}={value}");
Console.WriteLine("Ctrl+C ends it.");
var ended = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; ended.TrySetResult(); };
await ended.Task;
